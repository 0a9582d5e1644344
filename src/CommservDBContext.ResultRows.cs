/*
 * Defines nested types that CommservDBContext uses to carry query results and column positions.
 * The two MCC result classes are holders with parameterless constructors. MongoConnectionDataRow
 * fills itself from a DataRow through IDataRowInitializable, reading each column by name and
 * falling back to a default when the column is absent. The private enums either number their
 * members consecutively from zero or set values explicitly.
 */
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext, IAppFolderConfigDbContext, ICVArchiverDbContext,
                                        IBrowseDBContext, ICVClientDbContext, ICVCloudConnectorDbContext,
                                        ICommServeRESTApiDBContext, ICVCompanyDbContext, IDiscussionDbContext,
                                        IDistributedStorageDbContext, IDistributedSystemDbContext, IDM2DbContext,
                                        IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext,
                                        ICVIDAEntityDbContext, ICViDASqlDBContext, IndexingDbContext, IIntelliSnapDbContext,
                                        IJobManagerDbContext, ILaptopClientDbContext, ILogMonitoringDbContext,
                                        ICVMCCDbContext, ICVMediaManagementDbContext, ICVMongoDBContext, IOffice365DbContext,
                                        ICVEdgePlanDbContext, ICVRegionDbContext, ICVReplicationDbContext, ICVReportsDbContext,
                                        ICVAuthDbContext, IShareDBContext, IStorageProvRESTApiDBContext, ICVTMDataContext,
                                        ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext, ICVTMTaskDbContext,
                                        ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext
    {

        public partial class MCC_GetCompanyPropertiesForServiceCommcellResult
        {
            /// <summary>
            /// This constructor is empty. Because the class is partial, other declarations of it
            /// may add members.
            /// </summary>
            public MCC_GetCompanyPropertiesForServiceCommcellResult()
            {
            }
        }

        /// <summary>
        /// Its three settable values start as null, null and 0 until a caller assigns them.
        /// </summary>
        public class MCC_SyncCompanyCreateRequestResponseOnGDPResult
        {
            public string modifiedInputXML { get; set; }
            public string companyListErrorString { get; set; }
            public int errorButContinue { get; set; }

            public MCC_SyncCompanyCreateRequestResponseOnGDPResult()
            {
            }
        }

        internal class MongoConnectionDataRow : IDataRowInitializable
        {
            public int errorCode { get; set; }
            public string errorMessage { set; get; }
            public string host { get; set; }
            public int port { get; set; }
            public string authcred { get; set; }
            /// <summary>
            /// Each property is filled from the column of the same name with an r_ prefix when the
            /// table has that column, and set to 0 or null otherwise. For example, a table with
            /// only r_host and r_port leaves errorCode at 0 and errorMessage and authcred null. A
            /// column that is present is cast directly, so it must hold a non-null value of exactly
            /// that type (int for r_errorCode and r_port, string for the rest), or the cast throws
            /// InvalidCastException.
            /// </summary>
            public void Initialize(DataRow dr)
            {
                errorCode   = dr.Table.Columns.Contains("r_errorCode")   ? (int)dr["r_errorCode"] : 0;
                errorMessage = dr.Table.Columns.Contains("r_errorMessage") ? (string)dr["r_errorMessage"] : null;
                host        = dr.Table.Columns.Contains("r_host")        ? (string)dr["r_host"] : null;
                port        = dr.Table.Columns.Contains("r_port")        ? (int)dr["r_port"] : 0;
                authcred    = dr.Table.Columns.Contains("r_authcred")    ? (string)dr["r_authcred"] : null;
            }
        }

        /// <summary>
        /// Members after errorCode take consecutive values, so errorString is 1 and userGuid is 5.
        /// </summary>
        private enum Columns_IsValidAutoLoginUser : int
        {
            errorCode = 0,
            errorString,
            userId,
            login,
            displayName,
            userGuid,
        };

        /// <summary>
        /// SMTPServer is 0 and each later member is one higher, ending with customTFAEmailSubject
        /// at 10.
        /// </summary>
        private enum Columns_TFA_GetEmailSettings : int
        {
            SMTPServer = 0,
            SMTPPort,
            mailFrom,
            credRequired,
            SMTPUsername,
            SMTPPassword,
            SMTPSSL,
            docURL,
            customTFAEmailWithSecret,
            customTFAEmailWithoutSecret,
            customTFAEmailSubject,
        };

        /// <summary>
        /// The members run from userName at 0 through email at 5.
        /// </summary>
        private enum InputColumns_IsValidAutoLoginUser : int
        {
            userName = 0,
            loginType,
            localeId,
            appKey,
            companyNameFromSamlResponse,
            email,
        };

        /// <summary>
        /// Values are set explicitly, and two pairs share a value: CV_COMPONENT_ROUTERCS and
        /// CV_COMPONENT_REDIRECTION_RULES are both 1, and CV_COMPONENT_REMOTECS_FOR_ROUTER_CS and
        /// CV_COMPONENT_REDIRECTION_DOMAINS are both 2. Casting 1 or 2 back to this enum therefore
        /// cannot tell which name was meant.
        /// </summary>
        private enum RouterCSConstants
        {
            CV_COMPONENT_ROUTERCOMMCELL = 1047,
            CV_COMPONENT_ROUTERCOMMCELL_CS_TYPE = 1048,
            CV_COMPONENT_ROUTERCS = 1,
            CV_COMPONENT_REMOTECS_FOR_ROUTER_CS = 2,
            CV_COMPONENT_REDIRECTION_RULES = 1,
            CV_COMPONENT_REDIRECTION_DOMAINS = 2
        }
    }
}
