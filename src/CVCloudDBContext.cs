/*
 * Gives the web server's billing, contract-management and metrics code its access to the cloud SQL
 * database. Nearly every public method builds a SqlCommand for a stored procedure, most often
 * CM_RptContractManagement, CM_ManageBillingGroup or CM_AssociateClientGroupToContract. The
 * integer @i_Option parameter picks the operation, and the command goes to the base class's
 * ExecuteSelect, ExecuteScalar or ExecuteStoredProcedure, which run it over the ConnectionString
 * property. That property builds the connection string once from configuration, decrypting stored
 * SQL credentials when Windows authentication is off, and then keeps it in the application cache
 * service. Request messages are serialized to XML before being passed as procedure text, and an
 * XML query result is decoded back into a message object.
 */
using AppMsg;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// One class implements both the billing and the CV reports database-context interfaces. Each
    /// wrapper below therefore runs over the same ConnectionString override and the same base-class
    /// execution helpers, whichever interface it is reached through.
    /// </summary>
    public class CVCloudDBContext : DatabaseContextBase, IBillingCVCloudDbContext, ICVReportsCVCloudDbContext
    {
        /// <summary>
        /// Kept from the constructor so that ConnectionString and IsMetricsReportingServer can
        /// resolve the cache service, the CommServe REST context and the reports context at the
        /// moment of each call rather than at construction.
        /// </summary>
        private IServiceProvider provider;
        #region Constructor
        /// <summary>
        /// The provider goes to the base class and is also stored locally, because this class
        /// resolves its own services later.
        /// </summary>
        public CVCloudDBContext(IServiceProvider provider) : base(provider)
        {
            this.provider = provider;
        }
        #endregion

        #region Protected Variable
        /// <summary>
        /// Overrides the base class's connection source. The first read computes the string through
        /// GetCloudDBConnectionString and stores it under a Permanent eviction rule. Later reads
        /// through the same cache service return the stored value without touching configuration or
        /// the native decryption again, so a changed configuration value is not picked up while
        /// that entry stays cached.
        /// </summary>
        protected override string ConnectionString
        {
            get
            {
                var cacheService = provider.GetService<IApplicationCacheService>();
                string connStr;

                // TryGet reports a hit through its return value. Only on a miss is the string
                // rebuilt, which keeps the configuration reads and the decryption out of the
                // per-query path.
                if (!cacheService.TryGet(cacheService.CacheKey.APP_CACHEKEY_CVCLOUDDB_CONN_STRING, out connStr))
                {
                    connStr = this.GetCloudDBConnectionString();

                    // Cache the connection string retrieved from registry.
                    cacheService.Set(cacheService.CacheKey.APP_CACHEKEY_CVCLOUDDB_CONN_STRING, connStr, ApplicationCacheEvictionRule.Permanent);
                }

                return connStr;
            }
        }
        #endregion Protected Variable

        #region Public Methods

        #region Contract Management

        public System.Data.DataTable GetSKU(Int32 id)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 9, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = id, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetSKUs()
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 4, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable CreateSKU(WebReportMsg.BillingGroup request)
        {
            // The procedure sees only this encoded XML, so a field added to the BillingGroup
            // message reaches the database only if XMLEncoder.encode emits it.
            String billingGroup = XmlManagedMsg.XMLEncoder.encode(request);
            SqlCommand cmd = new SqlCommand("CM_ManageBillingGroup");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 1, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_XML", Value = billingGroup, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable UpdateSKU(WebReportMsg.BillingGroup request)
        {
            String billingGroup = XmlManagedMsg.XMLEncoder.encode(request);
            SqlCommand cmd = new SqlCommand("CM_ManageBillingGroup");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 2, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_XML", Value = billingGroup, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable DeleteSKU(WebReportMsg.BillingGroup request)
        {
            String billingGroup = XmlManagedMsg.XMLEncoder.encode(request);
            SqlCommand cmd = new SqlCommand("CM_ManageBillingGroup");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 3, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_XML", Value = billingGroup, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        /// <summary>
        /// Option 1 of the report procedure, sent without an id. Because option numbers belong to
        /// each procedure separately, this is unrelated to option 1 of CM_ManageBillingGroup.
        /// </summary>
        public System.Data.DataTable GetAllBillingGroups()
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 1, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetBillingGroup(Int32 id)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 10, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = id, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable CreateContract(WebReportMsg.Contract request)
        {
            String contract = XmlManagedMsg.XMLEncoder.encode(request);
            SqlCommand cmd = new SqlCommand("CM_ManageContract");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 1, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_XML", Value = contract, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable UpdateContract(WebReportMsg.Contract request)
        {
            String contract = XmlManagedMsg.XMLEncoder.encode(request);
            SqlCommand cmd = new SqlCommand("CM_ManageContract");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 2, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_XML", Value = contract, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable DeleteContract(WebReportMsg.Contract request)
        {
            String contract = XmlManagedMsg.XMLEncoder.encode(request);
            SqlCommand cmd = new SqlCommand("CM_ManageContract");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 3, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_XML", Value = contract, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetLicenses()
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 5, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetAgents()
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 6, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetSKUsInShortFormat()
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 8, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetAllBillingGroupsInShortFormat()
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 7, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetCommcellGroups(String clientGroups)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 3, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = 0, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ClientGroups", Value = clientGroups, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        /// <summary>
        /// Same parameter shape as GetCommcellGroups, with option 2 in place of option 3.
        /// </summary>
        public System.Data.DataTable GetCommcellGroupAssociation(String clientGroups)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 2, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = 0, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ClientGroups", Value = clientGroups, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        /// <summary>
        /// Association writes go to CM_AssociateClientGroupToContract. Option 3 needs only the
        /// group id and the contract id. The fee, billing type and PO flag that the option 1 path
        /// sends are left out.
        /// </summary>
        public System.Data.DataTable DeleteCommcellGroupAssociation(Int32 groupid, Int32 contractid)
        {
            SqlCommand cmd = new SqlCommand("CM_AssociateClientGroupToContract");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 3, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_GroupId", Value = groupid, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ContractId", Value = contractid, SqlDbType = SqlDbType.Int });
            
            return ExecuteSelect(cmd);
        }

        /// <summary>
        /// Option 1 stores the association together with its fee, billing type and PO flag.
        /// minimumfee is a C# float (single precision) sent as SqlDbType.Float, a double-precision
        /// SQL type. A value such as 0.1f therefore reaches the server widened to about
        /// 0.100000001490116.
        /// </summary>
        public System.Data.DataTable CreateCommcellGroupAssociation(Int32 groupid, Int32 contractid, float minimumfee, Int32 billingtype, Int32 useaspo)
        {
            SqlCommand cmd = new SqlCommand("CM_AssociateClientGroupToContract");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 1, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_GroupId", Value = groupid, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ContractId", Value = contractid, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_MinimumFee", Value = minimumfee, SqlDbType = SqlDbType.Float });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_BillingType", Value = billingtype, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_UseAsPO", Value = useaspo, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable UpdateCommcellGroupAssociation(Int32 groupid, Int32 contractid, float minimumfee, Int32 billingtype, Int32 useaspo)
        {
            SqlCommand cmd = new SqlCommand("CM_AssociateClientGroupToContract");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 1, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_GroupId", Value = groupid, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ContractId", Value = contractid, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_MinimumFee", Value = minimumfee, SqlDbType = SqlDbType.Float });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_BillingType", Value = billingtype, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_UseAsPO", Value = useaspo, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetContractDetailsForCommcellGroup(Int32 groupid)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 15, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = groupid, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetCurrencies()
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 11, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetTenantsForCommcellGroup(Int32 groupid)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 26, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = groupid, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetCommCellGroupList(Int32 aggregator, string clientGroups)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            int option = aggregator == 1 || aggregator == 3 ? 17 : 24;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = option, SqlDbType = SqlDbType.Int });
            int rptId = aggregator == 3 ? 1 : 0;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = rptId, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ClientGroups", Value = clientGroups, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetPlansForCommcellGroup(Int32 groupid)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 27, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = groupid, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetBasePlansForCommcellGroup(Int32 groupid)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 28, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = groupid, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetServiceProviders(String clientGroups)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 16, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = 0, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ClientGroups", Value = clientGroups, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetParteners(String clientGroups)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 23, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = 0, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ClientGroups", Value = clientGroups, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetServiceProviderDetailForGroup(Int32 groupid)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 18, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = groupid, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetPartnerDetailForGroup(Int32 groupid)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 25, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = groupid, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetServiceProviderAssociations(String clientGroups)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 12, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = 0, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ClientGroups", Value = clientGroups, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetPartnerAssociations(String clientGroups)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 20, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = 0, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ClientGroups", Value = clientGroups, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetAvailableServiceProviders(String clientGroups)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 13, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = 0, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ClientGroups", Value = clientGroups, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetAvailablePartners(String clientGroups)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 21, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = 0, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ClientGroups", Value = clientGroups, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable CreateServiceProviderAssociation(Int32 serviceProviderId, Int32 billingGroupId, float minimumfee, Int32 billingtype, Int32 useaspo)
        {
            SqlCommand cmd = new SqlCommand("CM_AssociateClientGroupToContract");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 4, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_GroupId", Value = serviceProviderId, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ContractId", Value = billingGroupId, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_MinimumFee", Value = minimumfee, SqlDbType = SqlDbType.Float });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_BillingType", Value = billingtype, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_UseAsPO", Value = useaspo, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable UpdateServiceProviderAssociation(Int32 serviceProviderId, Int32 billingGroupId, float minimumfee, Int32 billingtype, Int32 useaspo)
        {
            SqlCommand cmd = new SqlCommand("CM_AssociateClientGroupToContract");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 5, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_GroupId", Value = serviceProviderId, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ContractId", Value = billingGroupId, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_MinimumFee", Value = minimumfee, SqlDbType = SqlDbType.Float });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_BillingType", Value = billingtype, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_UseAsPO", Value = useaspo, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable DeleteServiceProviderAssociation(Int32 serviceProviderId)
        {
            SqlCommand cmd = new SqlCommand("CM_AssociateClientGroupToContract");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 6, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_GroupId", Value = serviceProviderId, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ContractId", Value = 0, SqlDbType = SqlDbType.Int });

            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable CreatePartnerAssociation(Int32 partnerId, Int32 billingGroupId, float minimumfee, Int32 billingtype, Int32 useaspo)
        {
            SqlCommand cmd = new SqlCommand("CM_AssociateClientGroupToContract");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 7, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_GroupId", Value = partnerId, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ContractId", Value = billingGroupId, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_MinimumFee", Value = minimumfee, SqlDbType = SqlDbType.Float });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_BillingType", Value = billingtype, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_UseAsPO", Value = useaspo, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable UpdatePartnerAssociation(Int32 partnerId, Int32 billingGroupId, float minimumfee, Int32 billingtype, Int32 useaspo)
        {
            SqlCommand cmd = new SqlCommand("CM_AssociateClientGroupToContract");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 8, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_GroupId", Value = partnerId, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ContractId", Value = billingGroupId, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_MinimumFee", Value = minimumfee, SqlDbType = SqlDbType.Float });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_BillingType", Value = billingtype, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_UseAsPO", Value = useaspo, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable DeletePartnerAssociation(Int32 partnerId)
        {
            SqlCommand cmd = new SqlCommand("CM_AssociateClientGroupToContract");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 9, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_GroupId", Value = partnerId, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ContractId", Value = 0, SqlDbType = SqlDbType.Int });

            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetCommcellGroupDetail(String clientGroupId)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 17, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = 0, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ClientGroups", Value = clientGroupId, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetServiceProviderDetail(Int32 spId)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 14, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = spId, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetPartnerDetail(Int32 partner)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 22, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = partner, SqlDbType = SqlDbType.Int });
            return ExecuteSelect(cmd);
        }

        /// <summary>
        /// Service providers are written through CM_ManageBillingGroup with the encoded
        /// BillingGroup message. CreateServiceProvider, UpdateServiceProvider and
        /// DeleteServiceProvider use options 4, 5 and 6.
        /// </summary>
        public System.Data.DataTable CreateServiceProvider(WebReportMsg.BillingGroup request)
        {
            String billingGroup = XmlManagedMsg.XMLEncoder.encode(request);
            SqlCommand cmd = new SqlCommand("CM_ManageBillingGroup");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 4, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_XML", Value = billingGroup, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable CreatePartner(WebReportMsg.BillingGroup request)
        {
            String billingGroup = XmlManagedMsg.XMLEncoder.encode(request);
            SqlCommand cmd = new SqlCommand("CM_ManageBillingGroup");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 4, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_XML", Value = billingGroup, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable DeleteServiceProvider(WebReportMsg.BillingGroup request)
        {
            String billingGroup = XmlManagedMsg.XMLEncoder.encode(request);
            SqlCommand cmd = new SqlCommand("CM_ManageBillingGroup");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 6, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_XML", Value = billingGroup, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable DeletePartner(WebReportMsg.BillingGroup request)
        {
            String billingGroup = XmlManagedMsg.XMLEncoder.encode(request);
            SqlCommand cmd = new SqlCommand("CM_ManageBillingGroup");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 9, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_XML", Value = billingGroup, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable UpdateServiceProvider(WebReportMsg.BillingGroup request)
        {
            String billingGroup = XmlManagedMsg.XMLEncoder.encode(request);
            SqlCommand cmd = new SqlCommand("CM_ManageBillingGroup");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 5, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_XML", Value = billingGroup, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable UpdatePartner(WebReportMsg.BillingGroup request)
        {
            String billingGroup = XmlManagedMsg.XMLEncoder.encode(request);
            SqlCommand cmd = new SqlCommand("CM_ManageBillingGroup");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 5, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_XML", Value = billingGroup, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        public System.Data.DataTable GetCurrencySymbol(String currencyCode)
        {
            SqlCommand cmd = new SqlCommand("CM_RptContractManagement");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_Option", Value = 19, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_RptId", Value = 0, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_ClientGroups", Value = currencyCode, SqlDbType = SqlDbType.Text });
            return ExecuteSelect(cmd);
        }

        #endregion Contract Management

        /// <summary>
        /// Process-wide cache of the UseExecAccessForCSDB flag, where null means the flag has not
        /// been read yet. Because the field is static, once it is set every instance reuses it, and
        /// later configuration changes are not seen.
        /// </summary>
        private static Boolean? m_UseExecAccess = null;
        /// <summary>
        /// Static cache of the configuration key name that AccessKey picks. Once it is set, every
        /// instance in the process reads credentials from the same key on the fallback path.
        /// </summary>
        private static String m_AccessKey = null;

        /// <summary>
        /// Wraps the native password decryption. The caller allocates the decryptedString buffer
        /// and passes its capacity in size. The native status comes back as an int, and
        /// GetCloudDBConnectionString treats any nonzero value as failure.
        /// </summary>
        private static int DecryptString(String encryptedString, ref StringBuilder decryptedString, ref int size)
        {
            return (int)AppMgrCppSharp.QSDKApiCppSharp.QDecryptPasswordAnsi(encryptedString, decryptedString, ref size);
        }

        /// <summary>
        /// Builds the connection string for the cvcloud database from configuration. The instance
        /// comes from the cloud-instance key, or else from the general instance key; only in that
        /// fallback is an optional port added. SQLAuthType then selects Windows authentication or
        /// SQL credentials decrypted from configuration. The result is empty when no instance or no
        /// encrypted credential is configured, and null when decryption reports a nonzero status.
        /// </summary>
        public string GetCloudDBConnectionString()
        {
            String connString;
            String username = string.Empty;
            String password = string.Empty;

            string instance = Configuration[ConfigurationKey.Database.CVCloudInstance];
            bool isPackageCopy = false;
            int? portInt = null;
            // Fallback path: the general instance key is used, isPackageCopy is set, and a
            // parsable port is appended later as ",port". A missing or non-numeric port leaves
            // portInt null, so the server part is the bare instance name.
            if (string.IsNullOrWhiteSpace(instance))
            {
                Logger.Write(Severity.Info, " ERROR:: Connection string Cannot be found in the registry for key [Database\\sCLOUDINSTANCE]. Use [Database\\sINSTANCE] instead.");

                instance = Configuration[ConfigurationKey.Database.Instance];
                if (string.IsNullOrWhiteSpace(instance))
                {
                    Logger.Write(Severity.Error, " ERROR:: Connection string Cannot be found in the registry key for [Database\\sCLOUDINSTANCE] and [Database\\sINSTANCE].");

                    return string.Empty;
                }

                // isPackageCopy later switches the credential key from pCLOUDACCESS to the key
                // name AccessKey returns.
                isPackageCopy = true;

                int port;
                if (int.TryParse(Configuration[ConfigurationKey.Database.Port], out port))
                {
                    portInt = port;
                }
            }

            // A missing or unparsable SQLAuthType leaves authenticationType at 0, because
            // long.TryParse writes 0 on failure, and 0 selects SQL authentication. Only an exact
            // value of 1 selects Windows authentication.
            long authenticationType = 0;
            long.TryParse(Configuration[ConfigurationKey.Database.SQLAuthType], out authenticationType);
            if (1 == authenticationType)
            {
                // use windows authentication
                connString = "server=" + instance;
                // Example: instance SQLHOST with port 1433 from the fallback path gives
                // "server=SQLHOST,1433;database=cvcloud;Integrated Security=True;". With the
                // cloud-instance key set, no port is added.
                if (portInt != null)
                {
                    connString += string.Format(",{0}", portInt);
                }
                connString += ";database=cvcloud;Integrated Security=True;";
            }
            else
            {
                // use sql authentication
                string keypassword = isPackageCopy ? AccessKey : "pCLOUDACCESS";
                // The encrypted credential is read from the Database section under the chosen key
                // name, for example Database:pCLOUDACCESS when the cloud-instance key was found.
                string strconn = Configuration["Database:" + keypassword];
                // A 1024-character buffer receives the decrypted text, and its capacity is the
                // size the native call is told it may write.
                StringBuilder strPassword = new StringBuilder(1024);
                int cmpsize = strPassword.Capacity;

                // No encrypted credential means no usable string, so an empty string is returned,
                // as it is when no instance is configured.
                if (string.IsNullOrWhiteSpace(strconn))
                {
                    Logger.Write(Severity.Error, " ERROR:: Connection string Cannot be found in the registry. For key [Database\\" + keypassword + "]");

                    return string.Empty;
                }

                if (DecryptString(strconn, ref strPassword, ref cmpsize) != 0)
                {
                    return null;
                }

                if (strPassword != null)
                {
                    // The decrypted text packs both credentials. Its first two characters give the
                    // user-name length in decimal, followed by the user name and then the
                    // password. For "04userpass1", the length is 4, the username is "user" and the
                    // password is "pass1". A prefix that is not a number, or a length longer than
                    // the text, makes int.Parse or Substring throw out of this method.
                    string out_password = strPassword.ToString();
                    int length_username = int.Parse(out_password.Substring(0, 2));
                    username = out_password.Substring(2, length_username);
                    password = out_password.Substring(length_username + 2);

                }
                // Example without a port: "server=SQLHOST;database=cvcloud;uid=user;pwd=pass1;".
                connString = "server=" + instance;
                if (portInt != null)
                {
                    connString += string.Format(",{0}", portInt);
                }
                connString += ";database=cvcloud;uid=" + username + ";pwd=" + password + ";";
            }
            return connString;

        }

        /// <summary>
        /// Checks if this server can act as the Metrics Reporting Server
        /// </summary>
        /// <returns>True/False</returns>
        public bool IsMetricsReportingServer()
        {
            // The flag starts false, so any branch that does not set it explicitly reports false.
            // The connection check below calls GetCloudDBConnectionString directly instead of the
            // cached ConnectionString, so every call repeats the configuration reads and the
            // decryption.
            bool bCanReportCVCloudMetrics = false;
            int iCommServeClientID = 2;

            //If unable to retrieve the connection string, no need to proceed further. 
            if (string.IsNullOrWhiteSpace(this.GetCloudDBConnectionString()))
            {
                Logger.Write(Severity.Error, "Failed to get Private Metrics Reporting Server db connection string");
                bCanReportCVCloudMetrics = false;
            }
            else
            {
                var sdk = provider.GetService<ICommServeRESTApiDBContext>();
                int iClientID = -1;

                // iClientID is filled through the ref argument. If it stays at -1 it cannot match
                // the CommServe id, so the decision falls to the configuration check.
                sdk.GetDestinationClientID(ref iClientID, false/*bIsDataMover*/);

                // When the destination client id equals iCommServeClientID (2), the reports
                // context decides, and its answer counts as yes only when it is exactly 1.
                if (iClientID == iCommServeClientID)
                {
                    int ret = provider.GetService<ICVReportsDbContext>().IsMetricsReportingServer(iClientID, "");
                    Logger.Write(Severity.Info, "Private Metrics Reporting Server is " + (ret == 1 ? "available" : "not available")  + " in this commserver/webserver");
                    bCanReportCVCloudMetrics = ret == 1;
                }
                else if (IsCloudDBConnectionStringExist())
                {
                    // On any other client id, a configured cloud-instance key alone makes the
                    // answer yes, without querying the reports context.
                    Logger.Write(Severity.Info, "Private Metrics reporting Server is available in this webserver");
                    bCanReportCVCloudMetrics = true;
                }
                else
                {
                    Logger.Write(Severity.Info, "Private Metrics reporting Server is not available in this webserver");
                    bCanReportCVCloudMetrics = false;
                }
            }
            return bCanReportCVCloudMetrics;
        }

        /// <summary>
        /// Chooses which of two configuration key names holds the SQL credential on the fallback
        /// path. When Database:UseExecAccessForCSDB is absent, the flag defaults to true and the
        /// key is pEXECACCESS. A value that does not parse as a boolean makes TryParse yield false,
        /// which gives pACCESS. Both the flag and the result are kept in static fields, so the
        /// lookup happens once per process.
        /// </summary>
        private String AccessKey
        {
            get
            {
                if (string.IsNullOrEmpty(m_AccessKey))
                {
                    if (m_UseExecAccess == null)
                    {
                        bool cfg = false;
                        // The ?? supplies the text "True" only when the key is absent. An explicit
                        // value such as "False" or "yes" is parsed as it stands.
                        Boolean.TryParse(Configuration["Database:UseExecAccessForCSDB"] ?? Boolean.TrueString,
                            out cfg);
                        m_UseExecAccess = cfg;
                        Logger.Write(Severity.Error, String.Format("INFO: Registry UseExecAccessConnection value = [{0}]", m_UseExecAccess.Value));
                    }

                    m_AccessKey =
                        (m_UseExecAccess ?? false) ? "pEXECACCESS" : "pACCESS";
                }

                return m_AccessKey;
            }
        }

        /// <summary>
        /// Only checks that the cloud-instance value is non-blank. It does not validate the value
        /// or attempt a connection.
        /// </summary>
        public bool IsCloudDBConnectionStringExist()
        {
            return !string.IsNullOrWhiteSpace(Configuration[ConfigurationKey.Database.CVCloudInstance]);  
        }

        /// <summary>
        /// AddWithValue infers the SQL type from the .NET string, so the association text is sent
        /// as nvarchar. ExecuteStoredProcedure reads no result back.
        /// </summary>
        public void UpdateCommCellGroupAssociation(string currentAssociation)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "UpdateCommCellGroupAssociation";
            cmd.Parameters.AddWithValue("@i_Association", currentAssociation);
            ExecuteStoredProcedure(cmd);
        }

        /// <summary>
        /// A zero in either id is rejected with an exception before any query runs.
        /// </summary>
        public WebReportMsg.CommCell GetCommcellInfoByCommUniId(Int32 userId, Int32 commcellID)
        {
            if (userId == 0 || commcellID == 0)
            {
                throw new Exception(string.Format("userId and commcellID are Mandatory, userId:[{0}],commcellID:[{1}]", userId, commcellID));
            }

            try
            {
                WebReportMsg.CommCell commcellinfo = null;
                // FOR XML PATH('WebReport_CommCell') makes the query return a single XML string
                // whose element name and @-prefixed attribute columns line up with the CommCell
                // message, so the decoder can read it directly. Both ids are bound as parameters
                // rather than formatted into the text.
                String cmdText = "select CommCellID AS '@commcellId', DisplayName AS '@commcellName', CommServGUID AS '@commCellGUID', CommServTimeZone AS '@timeZone', CommServVersion AS '@version' "
                    + "from cf_SurveyResultFuncV1(2, @i_commUniId, 1, NULL, NULL, @i_userId, -1) FOR XML PATH('WebReport_CommCell')";


                SqlCommand cmd = new SqlCommand(cmdText);
                cmd.Parameters.Add(new SqlParameter("@i_commUniId", SqlDbType.Int) { Value = commcellID });
                cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId });

                // ExecuteScalar<String> takes the first column of the first row, which here is the
                // whole XML. The decoded object is cast with as, so a result of another type
                // yields null instead of throwing.
                commcellinfo = XmlManagedMsg.XMLDecoder.ReadXml(
                            ExecuteScalar<String>(cmd)
                   , commcellinfo) as WebReportMsg.CommCell;

                return commcellinfo;
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex.ToString());
                // The original exception is wrapped in a new Exception whose message is the full
                // ex.ToString() text. Callers see the original details only as text, not as an
                // InnerException.
                throw new Exception(ex.ToString());
            }
        }
        //License usage
        public int RptGetLicenseServerUpdate_Wrapper(string ccguid, out string outputMessage)
        {
            // Returns 0 when the procedure ran and -1 when it threw. The useful result is the
            // string placed in outputMessage, which stays empty on failure because the assignment
            // never completes.
            int iRetVal = 0;
            outputMessage = "";

            try
            {
                SqlCommand cmd = new SqlCommand("RptGetLicenseServerUpdate");
                cmd.CommandType = CommandType.StoredProcedure;

                // The commcell GUID is bound as NVarChar with a declared size of 128.
                cmd.Parameters.Add(new SqlParameter("@i_commcellGUID", SqlDbType.NVarChar, 128)
                {
                    Value = ccguid,
                    Direction = ParameterDirection.Input
                });

                outputMessage = ExecuteScalar<String>(cmd);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex);

                iRetVal = -1;
            }

            return iRetVal;
        }

        #region Metrics Information

        public void ManageMetricsUsers(int operation, int userId, WebReportMsg.CloudMetricsUserResp userProp)
        {
            // The tuple overload of ExecuteStoredProcedure takes name/value pairs. userProp is
            // XML-encoded first, so the procedure receives it as text alongside the operation code
            // and the user id.
            ExecuteStoredProcedure("ManageMetricsUsers"
                , ("@Operation", operation)
                , ("@UserId", userId)
                , ("@UserProp", XmlManagedMsg.XMLEncoder.encode(userProp))
                );
        }  

        /// <summary>
        /// Executes a stored procedure that processes collected metadata and stores it into a data warehouse
        /// </summary>
        /// <returns>returns 1 for successful analysis calculation, 0 for an error</returns>
        public int ProcessCollectedResults()
        {
            // 24 * 60 * 60 is 86400, the number of seconds in 24 hours, and the $-prefixed entries
            // pass the timeout and the retry count to the helper. Any exception is swallowed here
            // and turned into 0, the documented error value, so callers cannot tell a timeout from
            // any other failure.
            try
            {
                // 24 hours timeout, 1 retry
                return ExecuteStoredProcedure("ProcessCollectedResults"
                    , ("@isPrintOn", 0)
                    , ("$CUSTOM_TIMEOUT", 24 * 60 * 60)
                    , ("$CUSTOM_RETRY", 1)
                );
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Given userid and group id , gets server health status counts
        /// </summary>
        /// <param name="userid"></param>
        /// <param name="csuid"></param>
        /// <param name="groupid"></param>
        /// <returns></returns>
        public List<HealthStatusCounts> GetCommcellHealthStatusCount(int userid, int csuid, int groupid)
        {
            List<HealthStatusCounts> healthStatusCount;
            // The generic overload returns the procedure's rows through the out list as
            // HealthStatusCounts objects. i_IsLocal and i_aggregate are fixed at 0 and 1, so
            // callers choose only the user, the CommServe id and the group.
            this.ExecuteStoredProcedure <HealthStatusCounts>("RptGetServerHealth", out healthStatusCount
                , ("i_CommServUniqueId", csuid)
                , ("i_userId", userid)
                , ("i_GroupId", groupid)
                , ("i_IsLocal", 0)
                , ("i_aggregate", 1)
            );
            return healthStatusCount;
        }
        #endregion

        #region Output reports

        /// <summary>
        /// Turns the procedure's outcome into a GenericResp. No exception gives errorCode 0 with a
        /// success message. Any exception is logged and gives errorCode 1 with the fixed text
        /// "Invalid XML request", whatever the actual cause. The request is encoded before the try
        /// block, so a failure inside XMLEncoder.encode propagates instead of becoming errorCode 1.
        /// </summary>
        public GenericResp ManageMetricsReports(int userId, WebReportMsg.ReportConfigReq req)
        {
            SqlCommand cmd = new SqlCommand("Wr_ManageMetricsReports");
            cmd.CommandType = CommandType.StoredProcedure;
            GenericResp resp = new GenericResp();
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_UserId", Value = userId, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_XMLString", Value = XmlManagedMsg.XMLEncoder.encode(req), SqlDbType = SqlDbType.NVarChar });

            try
            {
                ExecuteStoredProcedure(cmd);
                resp.errorCode = 0;
                resp.errorMessage = "Updated successfully";
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex);
                resp.errorCode = 1;
                resp.errorMessage = "Invalid XML request";
            }
            return resp;
        }

        #endregion

        #region IP filtering
        /// <summary>
        /// A GUID passes only when the lookup returns exactly one row whose CommCellID is greater
        /// than zero. No match, or an id of zero or below, gives false. TOP 1 caps the result at
        /// one row, so the Count == 1 test amounts to "a match exists".
        /// </summary>
        public bool IsValidChildCommCell(string ccguid)
        {
            bool bApproved = false;
            // The GUID is bound as @ccGUID rather than concatenated into the query text.
            SqlCommand cmd = new SqlCommand("SELECT TOP 1 CommCellID FROM cf_CommcellIdNameMap WHERE CommServGUID = @ccGUID");
            cmd.Parameters.AddWithValue("@ccGUID", ccguid);
            var result = ExecuteSelect(cmd);
            if (result != null && result.Rows != null && result.Rows.Count == 1)
            {
                var row = result.Rows[0];
                if (Convert.ToInt32(row["CommCellID"]) <= 0)
                {
                    return false;
                }

                return true;
            }
            return bApproved;
        }
        #endregion
        #endregion Public Methods
    }

    public partial class HealthStatusCounts
    {
        /// <summary>
        /// JsonProperty fixes the camelCase names that Newtonsoft.Json reads and writes for these
        /// members, whatever the C# property names are. The class is declared partial, so other
        /// parts of it may add members.
        /// </summary>
        [JsonProperty("serverType")]
        public long ServerType { get; set; }

        [JsonProperty("serverTypeName")]
        public string ServerTypeName { get; set; }

        [JsonProperty("healthCount")]
        public long HealthCount { get; set; }
    }
}
