/*
 * Wraps SQL Server stored procedures for listing database clients, choosing workflow clients,
 * storage provisioning (LUNs, hosts, application clients, arrays, storage pools, identifiers,
 * allocation policies, reports and storage import) and saving a copy's region mapping. Most
 * methods follow one path: the request object is turned into XML by XMLEncoder and passed as an
 * Xml input parameter. An Xml output parameter is registered, ExecuteStoredProcedure runs the
 * command, and XMLDecoder.ReadXml turns the output text back into a new response object. Each
 * method builds its own SqlCommand and parameters and keeps no fields between calls, so the
 * methods can be called in any order. GetWorkflowClient returns through ExecuteScalar instead,
 * GetFeatureIdsResp maps an integer output to a one-item feature list, and AddRegionMapping reads
 * an error code and message from the first row of a result set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using XmlManagedMsg;
using EVGuiMsg;
using WorkflowMsg;
using StorageProvisioningMsg;
using MongoDB.Bson;
using AppMsg;
using System.Data.Common;


namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext, IAppFolderConfigDbContext, ICVArchiverDbContext, IBrowseDBContext, ICVClientDbContext, ICVCloudConnectorDbContext, ICommServeRESTApiDBContext, ICVCompanyDbContext, IDiscussionDbContext, IDistributedStorageDbContext, IDistributedSystemDbContext, IDM2DbContext, IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext, ICVIDAEntityDbContext, ICViDASqlDBContext, IndexingDbContext, IIntelliSnapDbContext, IJobManagerDbContext, ILaptopClientDbContext, ILogMonitoringDbContext, ICVMCCDbContext, ICVMediaManagementDbContext, ICVMongoDBContext, IOffice365DbContext, ICVEdgePlanDbContext, ICVRegionDbContext, ICVReplicationDbContext, ICVReportsDbContext, ICVAuthDbContext, IShareDBContext, IStorageProvRESTApiDBContext, ICVTMDataContext, ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext, ICVTMTaskDbContext, ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext
    {
        #region Destination Selection
        
        //
        // Summary:
        //     <para>
        //       API to list database Clients
        //     </para>
        //
        // Parameters:
        //   userId:
        //     Identifies the Security instance that provides control to this operation
        //
        //   locale:
        //      Requested output locale.
        //
        //   request:
        //     GetClientInfoReq
        //
        //
        // Returns:
        //     The List of database Clients
        public GetDatabaseClientsResp GetDatabaseClients(int userId, int locale, GetClientInfoReq request)
        {
            // Database layer to interface Get Database Clients
            // This method parses the request and invokes the Get Database Clients in commserv database
            // returns the list of Clients available on the CommCell
            SqlCommand command = new SqlCommand("MM_SMGetDatabaseClients");
            // The two-argument SqlParameter constructor infers the SQL type from the boxed int, so
            // @userId is sent as an Int even though no SqlDbType is set.
            command.Parameters.Add(new SqlParameter("@userId", userId));

            // All fields of GetClientInfoReq reach the procedure only through this one XML
            // document; adding a field to the request class changes what is sent here without any
            // change to this method.
            command.Parameters.Add(
                new SqlParameter
                {
                    ParameterName = "@xmlTextInput",
                    Value = XMLEncoder.encode(request),
                    SqlDbType = SqlDbType.Xml
                });
            // The output parameter has to be in the collection before execution so the procedure
            // can fill it. Its Value is only meaningful after ExecuteStoredProcedure returns.
            SqlParameter output = new SqlParameter();
            output.ParameterName = "@o_xmlText";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            command.Parameters.Add(output);

            ExecuteStoredProcedure(command, 0, 0);

            // ReadXml fills the new GetDatabaseClientsResp from the returned XML text. The as cast
            // yields null rather than throwing if the decoded object is not that type, so callers
            // should expect a possible null.
            GetDatabaseClientsResp clients = XMLDecoder.ReadXml(output.Value.ToString(), new GetDatabaseClientsResp()) as GetDatabaseClientsResp;

            return clients;
        }

        //
        // Summary:
        //     <para>
        //       API to return the list of clients for selection criteria for Workflow
        //     </para>
        //
        // Parameters:
        //      userId:
        //      Identifies the Security instance that provides control to this operation
        //      request: GetClientForWorkflowReq
        //     
        // Returns:
        //     List of selective entities for the source - WorkflowMsg.GetClientForWorkflowResp
        //
        public GetClientForWorkflowResp GetWorkflowClient(int userId, GetClientForWorkflowReq request)
        {
            // Unlike the output-parameter methods in this file, no Xml output is declared here.
            // The response comes from the command's result through ExecuteScalar instead.
            SqlCommand command = new SqlCommand("WFGetWorkflowClient");
            command.CommandType = CommandType.StoredProcedure;

            // The caller's user id travels as a separate scalar next to the XML request, so it is
            // not part of the serialized GetClientForWorkflowResp input.
            command.Parameters.Add(new SqlParameter("@userId", userId));
            command.Parameters.Add(
                new SqlParameter
                {
                    ParameterName = "@i_xmlText",
                    Value = XMLEncoder.encode(request),
                    SqlDbType = SqlDbType.Xml
                });

            // No XMLDecoder step happens in this method. Any conversion of the scalar result into
            // GetClientForWorkflowResp is left to the generic ExecuteScalar helper.
            GetClientForWorkflowResp resp = ExecuteScalar<GetClientForWorkflowResp>(command);
            return resp;
        }
        #endregion

        #region 

        //
        // Summary:
        //     <para>
        //       API to get Luns As response
        //     </para>
        //
        // Parameters:
        //   req:
        //     MMSProvInfo
        //
        // Returns:
        //     MMSProvGUIResponseLunsTable
        public MMSProvGUIResponseLunsTable GetLunsResp(MMSProvInfo req)
        {
            // The request is serialized before the command is built, so a request that XMLEncoder
            // cannot encode fails before anything is sent to the database.
            string strXmlReq = XMLEncoder.encode(req);

            // This procedure uses the @ipxml/@opxml names, while the MM_SProvOperations callers
            // below use @xmlip/@xmlop. Parameter names have to match the procedure being called,
            // so copying a method to a new procedure means checking both names.
            SqlCommand cmd = new SqlCommand("MM_SProvGetLunsInfo");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@ipxml",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });

            // The Xml output is where the LUN table comes back. Without this parameter the
            // procedure's result would have nowhere to land.
            SqlParameter output = new SqlParameter();
            output.ParameterName = "@opxml";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            // The returned XML is decoded into a new MMSProvGUIResponseLunsTable. The as cast
            // yields null if the decoded object has another type.
            MMSProvGUIResponseLunsTable lunresp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvGUIResponseLunsTable()) as MMSProvGUIResponseLunsTable;
            return lunresp;
        }

        //
        // Summary:
        //     <para>
        //       API to get Hosts As response
        //     </para>
        //
        // Parameters:
        //   req:
        //     MMSProvInfo
        //
        // Returns:
        //     MMSProvGUIResponseHostsTable
        public MMSProvGUIResponseHostsTable GetHostsResp(MMSProvInfo req)
        {
            string strXmlReq = XMLEncoder.encode(req);

            // This follows the same shape as GetLunsResp; only the procedure name and the decoded
            // response type differ.
            SqlCommand cmd = new SqlCommand("MM_SProvGetHostsInfo");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@ipxml",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });

            SqlParameter output = new SqlParameter();
            output.ParameterName = "@opxml";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            // The host table is rebuilt from the output XML text in the same way as the LUN table
            // above.
            MMSProvGUIResponseHostsTable hostresp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvGUIResponseHostsTable()) as MMSProvGUIResponseHostsTable;
            return hostresp;
        }

        /// <summary>
        /// GetClientsResp
        /// </summary>
        public MMSProvGUIResponseHostsTable GetClientsResp(MMSProvInfo req)
        {
            string strXmlReq = XMLEncoder.encode(req);

            // Application clients are decoded into the same MMSProvGUIResponseHostsTable type that
            // GetHostsResp uses, so both lists share one response shape.
            SqlCommand cmd = new SqlCommand("MM_SProvGetAPPClientsInfo");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@ipxml",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });

            SqlParameter output = new SqlParameter();
            output.ParameterName = "@opxml";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            // The decoded type is MMSProvGUIResponseHostsTable even though the procedure lists
            // application clients rather than hosts.
            MMSProvGUIResponseHostsTable hostresp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvGUIResponseHostsTable()) as MMSProvGUIResponseHostsTable;
            return hostresp;
        }

        /// <summary>
        /// ListLunsToImportResp
        /// </summary>
        public MMSProvLUNImport ListLunsToImportResp(MMSProvInfo req)
        {
            string strXmlReq = XMLEncoder.encode(req);

            // MM_SProvOperations is called by ListLunsToImportResp, GetAddCapabilitiesResp,
            // GetHostDetailsResp, GetUnMapParamsResp and GetLunDetailsResp with identical command
            // text and parameters. The only thing that can tell the procedure which operation to
            // run is therefore the content of req.
            SqlCommand cmd = new SqlCommand("MM_SProvOperations");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@xmlip",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });

            // For MM_SProvOperations the output parameter is named @xmlop, matching the @xmlip
            // input above.
            SqlParameter output = new SqlParameter();
            output.ParameterName = "@xmlop";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            // Among the MM_SProvOperations callers, only this one decodes the output as
            // MMSProvLUNImport; the other four decode it as MMSProvInfo.
            MMSProvLUNImport resp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvLUNImport()) as MMSProvLUNImport;
            return resp;
        }

        /// <summary>
        /// GetAddCapabilitiesResp
        /// </summary>
        public MMSProvInfo GetAddCapabilitiesResp(MMSProvInfo req)
        {
            string strXmlReq = XMLEncoder.encode(req);

            // This is the same procedure and parameters as ListLunsToImportResp. The caller's
            // MMSProvInfo must carry whatever selects the add-capabilities operation.
            SqlCommand cmd = new SqlCommand("MM_SProvOperations");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@xmlip",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });

            SqlParameter output = new SqlParameter();
            output.ParameterName = "@xmlop";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            // The result is decoded back into MMSProvInfo, the same type as the request, so one
            // class carries both the query and its answer.
            MMSProvInfo resp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvInfo()) as MMSProvInfo;
            return resp;
        }

        /// <summary>
        /// GetArraysResp
        /// </summary>
        public MMSProvArrayFamilyInfo GetArraysResp(MMSProvArrayFamilyInfo req)
        {
            string strXmlReq = XMLEncoder.encode(req);

            // Both the request and the decoded response are MMSProvArrayFamilyInfo, so the array
            // list comes back in the same type the caller sent.
            SqlCommand cmd = new SqlCommand("MM_SProvGetArrays");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@ipxml",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });

            SqlParameter output = new SqlParameter();
            output.ParameterName = "@opxml";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            MMSProvArrayFamilyInfo resp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvArrayFamilyInfo()) as MMSProvArrayFamilyInfo;
            return resp;
        }

        /// <summary>
        /// GetHostDetailsResp
        /// </summary>
        public MMSProvInfo GetHostDetailsResp(MMSProvInfo req)
        {
            string strXmlReq = XMLEncoder.encode(req);

            // This is another MM_SProvOperations call; host-detail selection depends entirely on
            // what req holds.
            SqlCommand cmd = new SqlCommand("MM_SProvOperations");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@xmlip",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });

            SqlParameter output = new SqlParameter();
            output.ParameterName = "@xmlop";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            MMSProvInfo resp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvInfo()) as MMSProvInfo;
            return resp;
        }

        /// <summary>
        /// GetFeatureIdsResp
        /// </summary>
        public MMSProvFeatureList GetFeatureIdsResp(int iUser, int iDef, string sPermission)
        {
            // The list and its single entry are built locally. featureList is assigned in both
            // branches below, so the returned object always holds exactly one feature.
            MMSProvFeatureList lists = new MMSProvFeatureList();
            List<MMSProvFeatureIds> features = new List<MMSProvFeatureIds>();

            // This capability check takes scalar inputs and reports its answer through an Int
            // output parameter, rather than exchanging XML like the provisioning calls in this
            // file.
            SqlCommand cmd = new SqlCommand("sec_userHasCapability");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_userId",
                Value = iUser,
                SqlDbType = SqlDbType.Int
            });

            // iDef is sent as BigInt for @i_capability. An int widens to BigInt without loss, so
            // every int value fits.
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_capability",
                Value = iDef,
                SqlDbType = SqlDbType.BigInt
            });

            // The procedure's answer arrives only through this Int output. Its value is read after
            // execution below.
            SqlParameter output = new SqlParameter();
            output.ParameterName = "@o_userHasCapability";
            output.SqlDbType = SqlDbType.Int;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);

            // The same iDef value also fills @i_returnCursor and @i_anyCapability, so all three
            // parameters change together whenever iDef changes.
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_returnCursor",
                Value = iDef,
                SqlDbType = SqlDbType.Int
            });

            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_anyCapability",
                Value = iDef,
                SqlDbType = SqlDbType.Int
            });

            // No Size is set here, so SqlClient sizes the VarChar parameter from the length of
            // sPermission.
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_permissionId",
                Value = sPermission,
                SqlDbType = SqlDbType.VarChar
            });
            ExecuteStoredProcedure(cmd, 0, 0);
            // result starts at 0, so a DBNull output falls through to the Default branch instead
            // of failing on the unboxing cast.
            int result = 0;
            if (output.Value != System.DBNull.Value)
                result = (int)output.Value;
            // Only an exact 1 grants LunImport. For example, an output of 1 gives featureId 1
            // named LunImport, while 0, 2 or DBNull all give featureId 0 named Default.
            if (result==1)
            {
                MMSProvFeatureIds feature = new MMSProvFeatureIds();
                feature.featureId = 1;
                feature.featureName = "LunImport";
                features.Add(feature);
                lists.featureList = features;
            }
            else
            {
                MMSProvFeatureIds feature = new MMSProvFeatureIds();
                feature.featureId = 0;
                feature.featureName = "Default";
                features.Add(feature);
                lists.featureList = features;
            }
            return lists;
        }

        /// <summary>
        /// GetHostReports
        /// </summary>
        public MMSProvRegHostReportsInfo GetHostReports(MMSProvArrayFamilyInfo req)
        {
            string strXmlReq = XMLEncoder.encode(req);

            // Host reports take an MMSProvArrayFamilyInfo request but are decoded into
            // MMSProvRegHostReportsInfo, so the request and response types differ here.
            SqlCommand cmd = new SqlCommand("MM_SProvHostReports");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@ipxml",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });

            SqlParameter output = new SqlParameter();
            output.ParameterName = "@opxml";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            // The report object is rebuilt from the output XML text; the as cast yields null on a
            // type mismatch.
            MMSProvRegHostReportsInfo resp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvRegHostReportsInfo()) as MMSProvRegHostReportsInfo;
            return resp;
        }

        /// <summary>
        /// GetIdentifiersResp
        /// </summary>
        public MMSProvInfo GetIdentifiersResp(MMSProvInfo req)
        {
            string strXmlReq = XMLEncoder.encode(req);

            // Identifier listing uses the @ipxml/@opxml naming, and both the request and the
            // response are MMSProvInfo.
            SqlCommand cmd = new SqlCommand("MM_SProvListIdentifiers");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@ipxml",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });

            SqlParameter output = new SqlParameter();
            output.ParameterName = "@opxml";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            MMSProvInfo resp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvInfo()) as MMSProvInfo;
            return resp;
        }

        /// <summary>
        /// ImportStorageResp
        /// </summary>
        public MMSProvInfo ImportStorageResp(MMSProvInfo req, int reserveInt, string reserveStr)
        {
            // req becomes the XML input, while the two reserve arguments travel as separate scalar
            // parameters next to it.
            string strXmlReq = XMLEncoder.encode(req);

            // SProv_ImportStorage names its XML input @xmlText but its output @xmlop, which mixes
            // the naming styles used by the other procedures in this file.
            SqlCommand cmd = new SqlCommand("SProv_ImportStorage");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@xmlText",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });
            // reserveInt is passed through unchanged as an Int; this method does not validate or
            // interpret it.
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@reserveInt",
                Value = reserveInt,
                SqlDbType = SqlDbType.Int
            });
            // Size bounds @reserveStr at 1024 characters for this call, so a longer string is cut
            // to that length when sent.
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@reserveStr",
                Value = reserveStr,
                SqlDbType = SqlDbType.VarChar,
                Size = 1024
            });
            SqlParameter output = new SqlParameter();
            output.ParameterName = "@xmlop";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            // The import result comes back as MMSProvInfo, decoded from @xmlop after the call
            // completes.
            MMSProvInfo resp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvInfo()) as MMSProvInfo;
            return resp;
        }

        /// <summary>
        /// GetListLunsToMountResp
        /// </summary>
        public MMSProvInfo GetListLunsToMountResp(MMSProvInfo req)
        {
            string strXmlReq = XMLEncoder.encode(req);

            // Listing LUNs to mount follows the standard pattern with @ipxml/@opxml and an
            // MMSProvInfo on both sides.
            SqlCommand cmd = new SqlCommand("MM_SProvListLunsToMount");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@ipxml",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });

            SqlParameter output = new SqlParameter();
            output.ParameterName = "@opxml";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            MMSProvInfo resp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvInfo()) as MMSProvInfo;
            return resp;
        }

        /// <summary>
        /// GetSProvListPolicyResp
        /// </summary>
        public MMSProvPolicyInfo GetSProvListPolicyResp(MMSProvPolicyInfo req)
        {
            string strXmlReq = XMLEncoder.encode(req);

            // This allocation-policy listing uses the @xmlip/@xmlop names, the same as
            // MM_SProvOperations, and its request and response are both MMSProvPolicyInfo.
            SqlCommand cmd = new SqlCommand("MM_SProvListAllocationPolicies");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@xmlip",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });

            SqlParameter output = new SqlParameter();
            output.ParameterName = "@xmlop";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            MMSProvPolicyInfo resp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvPolicyInfo()) as MMSProvPolicyInfo;
            return resp;
        }

        /// <summary>
        /// GetSProvListPolicyTypeResp
        /// </summary>
        public MMSProvAllocationPolicyTypeList GetSProvListPolicyTypeResp(MMSProvAllocationPolicyType req)
        {
            string strXmlReq = XMLEncoder.encode(req);

            // A single MMSProvAllocationPolicyType is sent in, and the answer is decoded as the
            // list type MMSProvAllocationPolicyTypeList.
            SqlCommand cmd = new SqlCommand("MM_SProvListPolicyType");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@ipxml",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });

            SqlParameter output = new SqlParameter();
            output.ParameterName = "@opxml";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            MMSProvAllocationPolicyTypeList resp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvAllocationPolicyTypeList()) as MMSProvAllocationPolicyTypeList;
            return resp;
        }

        /// <summary>
        /// GetUnMapParamsResp
        /// </summary>
        public MMSProvInfo GetUnMapParamsResp(MMSProvInfo req)
        {
            string strXmlReq = XMLEncoder.encode(req);

            // Unmap parameters come from the shared MM_SProvOperations procedure; req alone
            // selects this operation.
            SqlCommand cmd = new SqlCommand("MM_SProvOperations");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@xmlip",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });

            SqlParameter output = new SqlParameter();
            output.ParameterName = "@xmlop";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            MMSProvInfo resp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvInfo()) as MMSProvInfo;
            return resp;
        }

        /// <summary>
        /// GetLunDetailsResp
        /// </summary>
        public MMSProvInfo GetLunDetailsResp(MMSProvInfo req)
        {
            string strXmlReq = XMLEncoder.encode(req);

            // LUN details also go through MM_SProvOperations with the same parameters as the four
            // other callers; only req's content differs.
            SqlCommand cmd = new SqlCommand("MM_SProvOperations");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@xmlip",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });

            SqlParameter output = new SqlParameter();
            output.ParameterName = "@xmlop";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            MMSProvInfo resp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvInfo()) as MMSProvInfo;
            return resp;
        }

        /// <summary>
        /// GetVendorReport
        /// </summary>
        public MMSProvInfo GetVendorReport(MMSProvArrayFamilyInfo req)
        {
            string strXmlReq = XMLEncoder.encode(req);

            // A vendor report takes array-family input and is decoded into the general MMSProvInfo
            // type.
            SqlCommand cmd = new SqlCommand("MM_SProvReports");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@ipxml",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });

            SqlParameter output = new SqlParameter();
            output.ParameterName = "@opxml";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            MMSProvInfo resp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvInfo()) as MMSProvInfo;
            return resp;
        }

        /// <summary>
        /// GetStoragePoolsResp
        /// </summary>
        public MMSProvArrayFamilyInfo GetStoragePoolsResp(MMSProvArrayFamilyInfo req)
        {
            string strXmlReq = XMLEncoder.encode(req);

            // Storage pools use the same request and response type as GetArraysResp but call a
            // different procedure.
            SqlCommand cmd = new SqlCommand("MM_SProvGetStoragePools");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@ipxml",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });

            SqlParameter output = new SqlParameter();
            output.ParameterName = "@opxml";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            MMSProvArrayFamilyInfo resp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvArrayFamilyInfo()) as MMSProvArrayFamilyInfo;
            return resp;
        }

        /// <summary>
        /// GetDeletePolicyResp
        /// </summary>
        public MMSProvAllocationPolicy GetDeletePolicyResp(MMSProvAllocationPolicy req)
        {
            string strXmlReq = XMLEncoder.encode(req);

            // Despite the Get prefix, this command runs MM_SProvDeleteAllocationPolicy. The
            // returned MMSProvAllocationPolicy is whatever the procedure writes to @xmlop.
            SqlCommand cmd = new SqlCommand("MM_SProvDeleteAllocationPolicy");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@xmlip",
                SqlDbType = SqlDbType.Xml,
                Value = strXmlReq
            });

            SqlParameter output = new SqlParameter();
            output.ParameterName = "@xmlop";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);
            ExecuteStoredProcedure(cmd, 0, 0);

            MMSProvAllocationPolicy resp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvAllocationPolicy()) as MMSProvAllocationPolicy;
            return resp;
        }

        /// <summary>
        /// GetPolicyStorageInfoResp
        /// </summary>
        public MMSProvInfo GetPolicyStorageInfoResp(int policyId, MMSProvAllocationPolicy req)
        {
            string strXmlReq = XMLEncoder.encode(req);

            // The policy is selected by the scalar @policyId rather than by an XML input document.
            SqlCommand cmd = new SqlCommand("SProv_GetPolicyInfo");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@policyId",
                SqlDbType = SqlDbType.Int,
                Value = policyId
            });
            // @outputArrayTableArg and @outputStPoolArg keep the default Input direction, so
            // nothing the procedure writes to them comes back to this method.
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@outputArrayTableArg",
                SqlDbType = SqlDbType.NVarChar,
                Size = 1024,
                Value = ""
            });
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@outputStPoolArg",
                SqlDbType = SqlDbType.NVarChar,
                Size = 1024,
                Value = ""
            });


            // @opxmlgetInfo is the output that this method decodes and returns.
            SqlParameter output = new SqlParameter();
            output.ParameterName = "@opxmlgetInfo";
            output.SqlDbType = SqlDbType.Xml;
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);

            // A second Xml output is registered next to @opxmlgetInfo. This method never reads it,
            // so data written to @opxmlForEdit is discarded after the call.
            SqlParameter outputEditInfo = new SqlParameter();
            outputEditInfo.ParameterName = "@opxmlForEdit";
            outputEditInfo.SqlDbType = SqlDbType.Xml;
            outputEditInfo.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(outputEditInfo);
            ExecuteStoredProcedure(cmd, 0, 0);

            // Only the get-info XML is turned into the returned MMSProvInfo.
            MMSProvInfo resp = XMLDecoder.ReadXml(output.Value.ToString(), new MMSProvInfo()) as MMSProvInfo;
            return resp;
        }
        #endregion

        #region Add Region Mapping Info
        /// <summary>
        /// Add region mapping info
        /// </summary>
        /// <param name="copyId">policy id</param>
        /// <param name="regionMap">RegionMap</param>
        /// <returns>AddRegionMappingResp</returns>
        public AddRegionMappingResp AddRegionMapping(int copyId, RegionMap regionMap)
        {
            // The RegionMap is serialized before the try block, so an encoding failure here
            // escapes without being logged by the handler below.
            string strXml = XMLEncoder.encode(regionMap);
            // CommandType is set explicitly. The outcome comes back in a result set rather than
            // through an output parameter.
            SqlCommand sqlCommand = new SqlCommand() { CommandText = "archSetCopyAppRegionMap", CommandType = CommandType.StoredProcedure };
            SqlParameter copyIdPara = new SqlParameter() { ParameterName = "@i_copyId", SqlDbType = SqlDbType.Int, Value = copyId };
            SqlParameter regionMapXmlPara = new SqlParameter() { ParameterName = "@i_regionMapXml", SqlDbType = SqlDbType.Xml, Value = strXml };
            // copyId and the region map XML are the only inputs; the map's entries reach the
            // procedure only inside the XML.
            sqlCommand.Parameters.AddRange(new SqlParameter[] { copyIdPara, regionMapXmlPara });

            // The defaults mean success. If the procedure returns no rows, or a cell is null or
            // cannot be parsed, the caller gets errorCode 0 and an empty message.
            AddRegionMappingResp errorInfo = new AddRegionMappingResp() { errorCode = 0, errorMessage = "" };
            try
            {
                
                // The procedure's rows come back as a DataTable, and only row 0 is inspected:
                // column 0 as the code and column 1 as the message.
                DataTable regionReturnValues = ExecuteSelect(sqlCommand);
                if (regionReturnValues != null && regionReturnValues.Rows.Count > 0)
                {
                    int errCode;
                    // Column 0 is parsed through its string form. A value of 5 or "5" sets
                    // errorCode 5, while text such as "abc" leaves the default 0.
                    if ((regionReturnValues.Rows[0][0] != null) && (regionReturnValues.Rows[0][0] != DBNull.Value) && int.TryParse(regionReturnValues.Rows[0][0].ToString(), out errCode))
                    {
                        errorInfo.errorCode = errCode;
                    }
                    // Column 1 replaces the empty default only when it holds non-empty text. A
                    // result with fewer than two columns makes this index throw, which the catch
                    // below logs and rethrows.
                    if ((regionReturnValues.Rows[0][1] != null) && (regionReturnValues.Rows[0][1] != DBNull.Value) && !string.IsNullOrEmpty(regionReturnValues.Rows[0][1].ToString()))
                    {
                        errorInfo.errorMessage = regionReturnValues.Rows[0][1].ToString();
                    }
                }
            }
            catch (Exception exp)
            {
                // The full exception text, including its stack trace, is logged as an error under
                // this method's name before the rethrow.
                Logger.Write(Severity.Error, exp.ToString(), "AddRegionMapping", 992);
                // Rethrowing as a new plain Exception keeps the original details only as message
                // text, so callers cannot catch by the original exception type.
                throw new Exception(exp.ToString());
            }

            return errorInfo;
        }
        #endregion Add Region Mapping Info

    }
}
