/*
 * Reads and updates the server database for file sharing and storage provisioning. Share lookups
 * take sync paths, user ids, group ids or share ids. Each list is joined into one comma-separated
 * string, and the SQL side splits it with dbo.split. The results are mapped into UserGroupDetails
 * lists, share id lists or a server-to-shares dictionary. The storage provisioning calls encode a
 * request object to XML, run a stored procedure and decode its XML output parameter back into a
 * message object. Each method builds its own command, and they share no state beyond the base
 * query helpers and Logger.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext
    {
        /// <summary>
        /// Resolves user ids and group ids to login, display name, provider domain and share user
        /// type in one round trip, returning an empty list when nothing matches.
        /// </summary>
        public List<UserGroupDetails> GetUserAndGroupDetailsForPermissions(List<int> userIds, List<int> groupIds)
        {
            List<UserGroupDetails> _userGroupDetails = new List<UserGroupDetails>();
            // Ids are sent as one delimited string, so [5, 7] becomes "5,7". The server-side
            // dbo.split call turns it back into rows for the IN filters.
            string _userIds = string.Join(',', userIds?.ToArray());
            string _groupIds = string.Join(',', groupIds?.ToArray());

            // The first SELECT returns users, always with userType 1. The second returns groups:
            // provider id 0 gives userType 3 and the bare group name, and any other provider gives
            // userType 4 and "domain\name". For example, group "Admins" under provider "CORP" (id
            // 2) becomes "CORP\Admins" with userType 4. UNION also drops identical rows.
            System.Data.SqlClient.SqlCommand sqlQuery = new System.Data.SqlClient.SqlCommand($@"SELECT 
	                                U.id as id, U.login as loginName, U.name as displayName, P.domainName as providerName, 1/*USER*/ as userType
                                FROM UMUsers U WITH(NOLOCK)
                                JOIN UMDSProviders P WITH(NOLOCK) ON U.umDSproviderId = P.id
                                WHERE U.id IN (SELECT ts.Data FROM dbo.split(@userIds,',') ts)
                                UNION
                                SELECT
	                                G.id as id, (CASE WHEN P.id <> 0 THEN P.domainName + '\' + G.name ELSE G.name END) as loginName, NULL as displayName, P.domainName as providerName, 
		                                (CASE WHEN P.id = 0 THEN 3 ELSE 4 END) as userType
                                FROM UMGroups G WITH(NOLOCK)
                                JOIN UMDSProviders P WITH(NOLOCK) ON G.umDSproviderId = P.id
                                WHERE G.id IN (SELECT ts.Data FROM dbo.split(@groupIds,',') ts)");

            sqlQuery.CommandType = CommandType.Text;
            // Both lists go in as plain string parameters, so no id value is ever spliced into the
            // SQL text.
            sqlQuery.Parameters.AddWithValue("@userIds", _userIds);
            sqlQuery.Parameters.AddWithValue("@groupIds", _groupIds);

            var _dataTable = base.ExecuteSelect(sqlQuery);
            // Rows are only mapped when the table exists and is non-empty. Otherwise an error is
            // logged and the caller gets an empty list, never null.
            if (_dataTable?.Rows?.Count > 0)
            {
                foreach (DataRow drRow in _dataTable.Rows)
                {
                    // Every NULL column falls back to 0, an empty string or
                    // USER_OR_GROUP_NOT_APPLICABLE. userType is parsed from its numeric text ("4"
                    // becomes the enum member with value 4), so the SQL values must stay aligned
                    // with AppMsg.ShareUserType.
                    _userGroupDetails.Add(new UserGroupDetails()
                    {
                        id = drRow["id"] != DBNull.Value ? Convert.ToInt32(drRow["id"]) : 0,
                        loginName = drRow["loginName"] != DBNull.Value ? drRow["loginName"].ToString() : string.Empty,
                        displayName = drRow["displayName"] != DBNull.Value ? drRow["displayName"].ToString() : string.Empty,
                        providerName = drRow["providerName"] != DBNull.Value ? drRow["providerName"].ToString() : string.Empty,
                        userType = drRow["userType"] != DBNull.Value ? (AppMsg.ShareUserType)Enum.Parse(typeof(AppMsg.ShareUserType), drRow["userType"].ToString()) : AppMsg.ShareUserType.USER_OR_GROUP_NOT_APPLICABLE
                    });
                }
            }
            else
            {
                Logger.Write(GALLANIX.WebServer.Services.Severity.Error, $"No entry found for specified users[{_userIds}/group[{_groupIds}]", "GetUserAndGroupDetailsForPermissions", 625);
            }
            return _userGroupDetails;
        }

        /// <summary>
        /// Lists everyone a share is granted to, for all shares configured on the given edge-client
        /// sync paths. Owners, deleted entries and disabled users are excluded, and public sharing
        /// appears as one extra user row.
        /// </summary>
        public List<UserGroupDetails> GetAllShareToUsersForEdgeClientByPath(List<string> syncPaths)
        {
            List<UserGroupDetails> _userGroupDetails = new List<UserGroupDetails>();
            // Paths are joined with ',' and split on ',' in SQL, so a path that itself holds a
            // comma would be matched as separate pieces.
            string _syncPaths = string.Join(',', syncPaths?.ToArray());

            // First the distinct share (syncWebFolder) ids for the paths are collected into
            // @shareIds. Then five UNIONed selects fill #users: the public sharing user when a
            // folder has the public view or public upload flag, email grants to users, email
            // grants to groups, user-id grants, and group-id grants of type 3 or 4. #users is
            // dropped before creation and again after the final SELECT, so a leftover table from
            // an earlier run on the same connection cannot collide.
            System.Data.SqlClient.SqlCommand sqlQuery = new System.Data.SqlClient.SqlCommand(
               @$"DECLARE @flagPublicView		INT = CAST(0x8 AS INT)
                                DECLARE @flagPublicUpload	INT = CAST(0x80 AS INT) 
                                DECLARE @shareIds AS TABLE (shareId INT PRIMARY KEY)
                                INSERT INTO @shareIds
	                                SELECT DISTINCT
		                                SC.syncWebFolderId as syncWebFolderId
	                                FROM App_SyncCloudConfig SC WITH(NOLOCK)
	                                WHERE SC.syncPath IN (SELECT ts.Data FROM dbo.split(@syncPaths,',') ts)

                                IF OBJECT_ID('tempdb.dbo.#users') IS NOT NULL DROP TABLE #users
	                                CREATE TABLE #users(id INT, loginName NVARCHAR(255), displayName NVARCHAR(255), userType INT, permission INT, email NVARCHAR(255))

                                INSERT INTO #users
	                                SELECT 
		                                U.id, U.login, U.name, 1/*user*/, CASE WHEN SF.flag & @flagPublicUpload <> 0 THEN 2 ELSE 1 END, U.email
		                                FROM App_SyncCloudFolder SF WITH(NOLOCK)
		                                JOIN @shareIds S ON SF.syncWebFolderId = S.shareId
		                                JOIN UMUsers U WITH(NOLOCK) ON U.login = @publicSharingUserName
		                                WHERE SF.flag & (@flagPublicView|@flagPublicUpload) <> 0
	                                UNION
	                                SELECT 
		                                U.id, U.login, U.name, SU.userType, SU.permission, U.email
		                                FROM App_SharingUserInfo SU WITH(NOLOCK)
		                                JOIN @shareIds S ON SU.shareId = S.shareId
		                                JOIN UMUsers U WITH(NOLOCK) ON SU.sharedTo = U.email AND U.enabled =1 AND SU.userType = 2/*email*/
		                                WHERE SU.isOwner = 0 AND SU.deleted = 0
	                                UNION
	                                SELECT
		                                G.id, CASE WHEN P.id <> 0 THEN P.domainName + '\' + G.name ELSE G.name END, '', SU.userType, SU.permission, G.email
		                                FROM App_SharingUserInfo SU WITH(NOLOCK)
		                                JOIN @shareIds S ON SU.shareId = S.shareId
		                                JOIN UMGroups G WITH(NOLOCK) ON SU.sharedTo = G.email AND SU.userType = 2/*email*/
		                                JOIN UMDSProviders P WITH(NOLOCK) ON G.umdsProviderId = P.id
		                                WHERE SU.isOwner = 0 AND SU.deleted = 0
	                                UNION
	                                SELECT
		                                U.id, U.login, U.name, SU.userType, SU.permission, U.email
		                                FROM App_SharingUserInfo SU WITH(NOLOCK)
		                                JOIN @shareIds S ON SU.shareId = S.shareId
		                                JOIN UMUsers U WITH(NOLOCK) ON SU.sharedTo = U.id AND U.enabled =1 AND SU.userType = 1/*user*/
		                                WHERE SU.isOwner = 0 AND SU.deleted = 0
	                                UNION
	                                SELECT
		                                G.id, CASE WHEN P.id <> 0 THEN P.domainName + '\' + G.name ELSE G.name END, '', SU.userType, SU.permission, G.email
		                                FROM App_SharingUserInfo SU WITH(NOLOCK)
		                                JOIN @shareIds S ON SU.shareId = S.shareId
		                                JOIN UMGroups G WITH(NOLOCK) ON SU.sharedTo = G.id AND (SU.userType = 3/*COMMCELL_GROUP*/ OR SU.userType = 4/*EXTRENAL_GROUP*/)
		                                JOIN UMDSProviders P WITH(NOLOCK) ON G.umdsProviderId = P.id
		                                WHERE SU.isOwner = 0 AND SU.deleted = 0

                                SELECT * FROM #users
                                IF OBJECT_ID('tempdb.dbo.#users') IS NOT NULL DROP TABLE #users");

            sqlQuery.CommandType = CommandType.Text;
            // A size of -1 makes this an NVARCHAR(MAX) parameter, so long joined path lists are
            // not truncated.
            sqlQuery.Parameters.Add(new System.Data.SqlClient.SqlParameter("@syncPaths", SqlDbType.NVarChar, -1) { Value = _syncPaths, Direction = ParameterDirection.Input });
            // Binds the constant login that the first #users branch looks up in UMUsers, which
            // lets public shares show up as a regular user entry.
            sqlQuery.Parameters.Add(new System.Data.SqlClient.SqlParameter("@publicSharingUserName", SqlDbType.NVarChar, -1) { Value = GALLANIX.WebServer.Handlers.WebServerConstants.SHARE_PUBLIC_USER_NAME, Direction = ParameterDirection.Input });

            var _dataTable = base.ExecuteSelect(sqlQuery);
            if (_dataTable?.Rows?.Count > 0)
            {
                foreach (DataRow drRow in _dataTable.Rows)
                {
                    // Mapping matches the permissions method, plus permission and email. A NULL
                    // permission defaults to ALLOW_VIEW_AND_DOWNLOAD, and non-null values are
                    // parsed from their numeric text into AppMsg.SharePermission.
                    _userGroupDetails.Add(new UserGroupDetails()
                    {
                        id = drRow["id"] != DBNull.Value ? Convert.ToInt32(drRow["id"]) : 0,
                        loginName = drRow["loginName"] != DBNull.Value ? drRow["loginName"].ToString() : string.Empty,
                        displayName = drRow["displayName"] != DBNull.Value ? drRow["displayName"].ToString() : string.Empty,
                        userType = drRow["userType"] != DBNull.Value ? (AppMsg.ShareUserType)Enum.Parse(typeof(AppMsg.ShareUserType), drRow["userType"].ToString()) : AppMsg.ShareUserType.USER_OR_GROUP_NOT_APPLICABLE
                        ,
                        permission = drRow["permission"] != DBNull.Value ? (AppMsg.SharePermission)Enum.Parse(typeof(AppMsg.SharePermission), drRow["permission"].ToString()) : AppMsg.SharePermission.ALLOW_VIEW_AND_DOWNLOAD
                        ,
                        email = drRow["email"] != DBNull.Value ? drRow["email"].ToString() : string.Empty
                    });
                }
            }
            else
            {
                Logger.Write(GALLANIX.WebServer.Services.Severity.Error, $"No entry found for specified syncPaths[{_syncPaths}]", "GetAllShareToUsersForEdgeClientByPath", 728);
            }
            return _userGroupDetails;
        }


        /// <summary>
        /// Returns the ids of shares on the given sync paths that reach userId through any of four
        /// routes: a direct email grant, an email grant to a group the user belongs to, a direct
        /// user-id grant, or a group-id grant to one of the user's groups. It returns null rather
        /// than an empty list when there is no match.
        /// </summary>
        public List<int> GetShareIdsForTheUserByFileGuids(List<string> syncPaths, int userId)
        {
            List<int> _shareIdsForTheUser = null;
            // Removing duplicate paths first keeps the joined parameter string short. The UNIONs
            // already make the returned share ids distinct.
            syncPaths = syncPaths.Distinct().ToList();
            string _syncPaths = string.Join(',', syncPaths?.ToArray());

            // Each branch keeps only non-deleted grants. The two branches that join UMUsers also
            // require the user to be enabled. Group membership is resolved through UMUserGroup.
            System.Data.SqlClient.SqlCommand sqlQuery = new System.Data.SqlClient.SqlCommand(
               @$"DECLARE @shareIds AS TABLE (shareId INT PRIMARY KEY)
                                INSERT INTO @shareIds
	                                SELECT DISTINCT
		                                SC.syncWebFolderId as syncWebFolderId
	                                FROM App_SyncCloudConfig SC WITH(NOLOCK)
	                                WHERE SC.syncPath IN (SELECT ts.Data FROM dbo.split(@syncPaths,',') ts)                                
                                	                               
	                                SELECT 
		                                SU.shareId
		                                FROM App_SharingUserInfo SU WITH(NOLOCK)
		                                JOIN @shareIds S ON SU.shareId = S.shareId
		                                JOIN UMUsers U WITH(NOLOCK) ON SU.sharedTo = U.email 
		                                WHERE SU.deleted = 0 AND U.id = @userId AND U.enabled =1 AND SU.userType = 2/*email*/
	                                UNION
	                                SELECT		                                 
		                                SU.shareId
		                                FROM App_SharingUserInfo SU WITH(NOLOCK)
		                                JOIN @shareIds S ON SU.shareId = S.shareId
		                                JOIN UMGroups G WITH(NOLOCK) ON SU.sharedTo = G.email 
		                                JOIN UMUserGroup UG WITH(NOLOCK) ON UG.groupId = G.id
		                                WHERE SU.deleted = 0 AND SU.userType = 2/*email*/ AND UG.userId = @userId
	                                UNION
	                                SELECT		                                 
		                                SU.shareId
		                                FROM App_SharingUserInfo SU WITH(NOLOCK)
		                                JOIN @shareIds S ON SU.shareId = S.shareId		                            
		                                JOIN UMUsers U WITH(NOLOCK) ON SU.sharedTo = U.id
		                                WHERE SU.deleted = 0  AND U.enabled =1 AND SU.sharedTo = @userId AND SU.userType = 1/*user*/ 
	                                UNION
	                                 SELECT		                                 
		                                SU.shareId
		                                FROM App_SharingUserInfo SU WITH(NOLOCK)
		                                JOIN @shareIds S ON SU.shareId = S.shareId	
		                                JOIN UMUserGroup UG WITH(NOLOCK) ON UG.groupId = SU.sharedTo		                                
		                                WHERE SU.deleted = 0 AND (SU.userType = 3/*COMMCELL_GROUP*/ OR SU.userType = 4/*EXTRENAL_GROUP*/) AND UG.userId = @userId");
            sqlQuery.CommandType = CommandType.Text;
            sqlQuery.Parameters.Add(new System.Data.SqlClient.SqlParameter("@syncPaths", SqlDbType.NVarChar, -1) { Value = _syncPaths, Direction = ParameterDirection.Input });
            // The int userId is bound as a BigInt parameter.
            sqlQuery.Parameters.Add(new System.Data.SqlClient.SqlParameter("@userId", System.Data.SqlDbType.BigInt) { Value = userId, Direction = ParameterDirection.Input });
            var _dataTable = base.ExecuteSelect(sqlQuery);
            if (_dataTable?.Rows?.Count > 0)
            {
                // The list is created only once a row exists, which is what gives callers null for
                // no match.
                _shareIdsForTheUser = new List<int>();
                foreach (DataRow drRow in _dataTable.Rows)
                {
                    // Column 0 is the single shareId column produced by every UNION branch.
                    _shareIdsForTheUser.Add(Convert.ToInt32(drRow[0]));
                }
            }
            return _shareIdsForTheUser;
        }

        /// <summary>
        /// Maps each web server id associated with an edge client to the distinct share ids from
        /// the input that are configured on that client. Keys are web server ids, not share ids. No
        /// match gives an empty dictionary.
        /// </summary>
        public Dictionary<int, List<int>> GetClientIdByShareIds(List<int> shareIds)
        {
            Dictionary<int, List<int>> _webserverLoadBalanceMappingFromGUIDs = new Dictionary<int, List<int>>();

            // Duplicate share ids are dropped before joining, so the parameter string lists each
            // id once.
            shareIds = shareIds.Distinct().ToList();
            string _shareIds = string.Join(',', shareIds?.ToArray());

            // The inner join means shares whose client has no web server association are left out
            // of the result entirely.
            System.Data.SqlClient.SqlCommand sqlQuery = new System.Data.SqlClient.SqlCommand(
               @$"   SELECT SC.syncWebFolderId, EWA.webserverId
	                                FROM App_SyncCloudConfig SC WITH(NOLOCK)                                        
                                    JOIN AppEdgeDriveWebserverAssociation EWA ON EWA.edgeClientId = SC.clientId 
	                                WHERE SC.syncWebFolderId IN (SELECT ts.Data FROM dbo.split(@shareIds,',') ts)");

            sqlQuery.CommandType = CommandType.Text;
            sqlQuery.Parameters.Add(new System.Data.SqlClient.SqlParameter("@shareIds", SqlDbType.NVarChar, -1) { Value = _shareIds, Direction = ParameterDirection.Input });
            var _dataTable = base.ExecuteSelect(sqlQuery);
            if (_dataTable?.Rows?.Count > 0)
            {
                foreach (DataRow drRow in _dataTable.Rows)
                {
                    int _shareId = Convert.ToInt32(drRow["syncWebFolderId"]);
                    int _webServerId = Convert.ToInt32(drRow["webserverId"]);
                    // Rows are grouped by web server with duplicate share ids skipped. Rows (share
                    // 10, server 1), (11, 1), (10, 1) and (12, 2) give {1: [10, 11], 2: [12]}.
                    if (_webserverLoadBalanceMappingFromGUIDs.ContainsKey(_webServerId))
                    {
                        if (!_webserverLoadBalanceMappingFromGUIDs[_webServerId].Contains(_shareId))
                        {
                            _webserverLoadBalanceMappingFromGUIDs[_webServerId].Add(_shareId);
                        }
                    }
                    else
                    {
                        _webserverLoadBalanceMappingFromGUIDs.Add(_webServerId, new List<int> { _shareId });
                    }
                }
            }
            return _webserverLoadBalanceMappingFromGUIDs;
        }

        /// <summary>
        /// Looks up the share configured at an exact sync path that the user can reach. On a hit it
        /// writes the share id into shareId and the config flag into status.
        /// </summary>
        public bool GetShareFolderInfoForUserAndPath(int userId, string path, ref int shareId, ref int status)
        {
            // Implicit joins tie the config, sharing info and folder rows to one share. A row
            // qualifies when the user has a non-deleted grant, or when userId is -20 and the
            // folder has the 0x80 flag. TOP 1 with ORDER BY SU.permission picks the grant with the
            // lowest permission value. READUNCOMMITTED reads without taking shared locks, just
            // like the NOLOCK hints elsewhere.
            SqlCommand sqlCommand = new SqlCommand(@"SELECT TOP 1 SC.syncWebFolderId, SC.flag
                FROM	App_SyncCloudConfig SC WITH(READUNCOMMITTED),
		                App_SharingUserInfo SU WITH(READUNCOMMITTED),
		                App_SyncCloudFolders SF WITH(READUNCOMMITTED)
                WHERE	SC.syncPath = @path
		                AND SC.syncWebFolderId = SU.shareId
		                AND SC.syncWebFolderId = SF.SyncWebFolderId
		                AND 
		                (	
			                (SU.sharedTo = @userId AND SU.deleted = 0)
			                OR
			                (
				                @userId = -20 --SHARE_PUBLIC_USER_ID
				                AND SF.Flag & 0x80 > 0 --SYNC_FOLDER_IS_PUBLIC_UPLOAD_SHARE_FOLDER
			                )
		                )
                ORDER BY SU.permission");
            sqlCommand.CommandType = CommandType.Text;
            sqlCommand.Parameters.AddWithValue("@path", path);
            sqlCommand.Parameters.AddWithValue("@userId", userId);
            DataTable dataTable = ExecuteSelect(sqlCommand);
            // When nothing matches, only a verbose message is logged, and shareId and status keep
            // whatever values the caller passed in.
            if (dataTable == null || dataTable.Rows.Count == 0)
            {
                Logger.Write(Severity.Verbose, string.Format("Share folder info not found for user [{0}] and path [{1}]", userId, path), "GetShareFolderInfoForUserAndPath", 880);
            }
            else
            {
                var shareIdValue = dataTable.Rows[0]["syncWebFolderId"];
                // Each output is assigned only when its column is not NULL, so a NULL column also
                // leaves the caller's value untouched.
                if (shareIdValue != DBNull.Value)
                {
                    shareId = Convert.ToInt32(shareIdValue);
                }
                var statusValue = dataTable.Rows[0]["flag"];
                if (statusValue != DBNull.Value)
                {
                    status = Convert.ToInt32(statusValue);
                }
            }
            // The result is true whether or not a row was found. Callers have to tell a miss apart
            // by the ref values, for example by presetting shareId to a value no share can have.
            return true;
        }

        public StorageProvisioningMsg.MMSProvAllocationPolicy GetSProvCreatePolicyResp(StorageProvisioningMsg.MMSProvAllocationPolicy req)
        {
            SqlCommand sqlCommand;
            SqlParameter sqlParameter;
            string xml;
            StorageProvisioningMsg.MMSProvAllocationPolicy mMSProvAllocationPolicyResp = new StorageProvisioningMsg.MMSProvAllocationPolicy();
            sqlCommand = new SqlCommand("MM_SProvCreateAllocationPolicy");
            sqlCommand.Parameters.Add(new SqlParameter("@xmlip", SqlDbType.Xml) { Value = XmlManagedMsg.XMLEncoder.encode(req), Direction = ParameterDirection.Input });
            // The output parameter is kept in sqlParameter so that its value can be read once the
            // procedure returns. Its initial empty value is replaced by whatever the procedure
            // sets.
            sqlCommand.Parameters.Add(sqlParameter = new SqlParameter("@xmlop", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output });
            ExecuteStoredProcedure(sqlCommand);
            // A NULL output arrives as DBNull.Value, whose ToString() is an empty string, so the
            // decoder then receives empty text.
            xml = sqlParameter.Value.ToString();
            // The "as" cast gives null if the decoder returns an object of any other type.
            mMSProvAllocationPolicyResp = XmlManagedMsg.XMLDecoder.ReadXml(xml, new StorageProvisioningMsg.MMSProvAllocationPolicy()) as StorageProvisioningMsg.MMSProvAllocationPolicy;
            return mMSProvAllocationPolicyResp;
        }
        public StorageProvisioningMsg.MMSProvAllocationPolicyType GetCreatePolicyTypeReq(StorageProvisioningMsg.MMSProvAllocationPolicyType req)
        {
            SqlCommand sqlCommand;
            SqlParameter sqlParameter;
            string text;
            StorageProvisioningMsg.MMSProvAllocationPolicyType policy = new StorageProvisioningMsg.MMSProvAllocationPolicyType();
            sqlCommand = new SqlCommand("MM_SProvAddPolicyType");
            sqlCommand.Parameters.Add(new SqlParameter("@ipxml", SqlDbType.Xml)
            {
                Value = XmlManagedMsg.XMLEncoder.encode(req),
                Direction = ParameterDirection.Input
            });
            sqlCommand.Parameters.Add(sqlParameter = new SqlParameter("@opxml", SqlDbType.Xml)
            {
                Value = string.Empty,
                Direction = ParameterDirection.Output
            });
            this.ExecuteStoredProcedure(sqlCommand);
            text = sqlParameter.Value.ToString();
            policy = (XmlManagedMsg.XMLDecoder.ReadXml(text, new StorageProvisioningMsg.MMSProvAllocationPolicyType()) as StorageProvisioningMsg.MMSProvAllocationPolicyType);
            return policy;
        }
        /// <summary>
        /// Registers hosts through MM_SProvRegisterHosts. Unlike the other provisioning calls, the
        /// result comes from the base ExecuteScalar helper typed to MMSProvGUIResponseHostsTable,
        /// not from decoding the output parameter here.
        /// </summary>
        public StorageProvisioningMsg.MMSProvGUIResponseHostsTable RegisterHostsResp(StorageProvisioningMsg.MMSProvInfo req)
        {
            SqlCommand sqlCommand;
            SqlParameter sqlParameter;
            sqlCommand = new SqlCommand("MM_SProvRegisterHosts");
            sqlCommand.Parameters.Add(new SqlParameter("@ipxml", SqlDbType.Xml) { Value = XmlManagedMsg.XMLEncoder.encode(req), Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(sqlParameter = new SqlParameter("@outxml", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output });
            return ExecuteScalar<StorageProvisioningMsg.MMSProvGUIResponseHostsTable>(sqlCommand);
        }

        /// <summary>
        /// Mirror of host registration for MM_SProvUnRegisterHosts, with the same parameter names
        /// and the same ExecuteScalar-based result.
        /// </summary>
        public StorageProvisioningMsg.MMSProvGUIResponseHostsTable UnRegisterHostsResp(StorageProvisioningMsg.MMSProvInfo req)
        {
            SqlCommand sqlCommand;
            SqlParameter sqlParameter;
            sqlCommand = new SqlCommand("MM_SProvUnRegisterHosts");
            sqlCommand.Parameters.Add(new SqlParameter("@ipxml", SqlDbType.Xml) { Value = XmlManagedMsg.XMLEncoder.encode(req), Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(sqlParameter = new SqlParameter("@outxml", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output });
            return ExecuteScalar<StorageProvisioningMsg.MMSProvGUIResponseHostsTable>(sqlCommand);
        }

        public StorageProvisioningMsg.MMSProvInfo GetOS()
        {
            SqlCommand sqlCommand;
            SqlParameter sqlParameter;
            string xml;
            StorageProvisioningMsg.MMSProvInfo mMSProvInfoResp = new StorageProvisioningMsg.MMSProvInfo();
            sqlCommand = new SqlCommand("MM_SProvGetOS");
            sqlCommand.Parameters.Add(sqlParameter = new SqlParameter("@opxml", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output });
            ExecuteStoredProcedure(sqlCommand);
            xml = sqlParameter.Value.ToString();
            mMSProvInfoResp = XmlManagedMsg.XMLDecoder.ReadXml(xml, new StorageProvisioningMsg.MMSProvInfo()) as StorageProvisioningMsg.MMSProvInfo;
            return mMSProvInfoResp;
        }

        public StorageProvisioningMsg.MMSProvGroupInfo GetSProvUsersResp()
        {
            SqlCommand sqlCommand;
            SqlParameter sqlParameter;
            string xml;
            StorageProvisioningMsg.MMSProvGroupInfo mMSProvGroupInfoResp = new StorageProvisioningMsg.MMSProvGroupInfo();
            sqlCommand = new SqlCommand("MM_SProvGetUsers");
            sqlCommand.Parameters.Add(sqlParameter = new SqlParameter("@xmlop", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output });
            ExecuteStoredProcedure(sqlCommand);
            xml = sqlParameter.Value.ToString();
            mMSProvGroupInfoResp = XmlManagedMsg.XMLDecoder.ReadXml(xml, new StorageProvisioningMsg.MMSProvGroupInfo()) as StorageProvisioningMsg.MMSProvGroupInfo;
            return mMSProvGroupInfoResp;
        }

        public StorageProvisioningMsg.MMSProvInfo GetRemoveCapabilitiesResp(StorageProvisioningMsg.MMSProvInfo req)
        {
            SqlCommand sqlCommand;
            SqlParameter sqlParameter;
            string xml;
            StorageProvisioningMsg.MMSProvInfo mMSProvInfoResp = new StorageProvisioningMsg.MMSProvInfo();
            sqlCommand = new SqlCommand("MM_SProvOperations");
            sqlCommand.Parameters.Add(new SqlParameter("@xmlip", SqlDbType.Xml) { Value = XmlManagedMsg.XMLEncoder.encode(req), Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(sqlParameter = new SqlParameter("@xmlop", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output });
            ExecuteStoredProcedure(sqlCommand);
            xml = sqlParameter.Value.ToString();
            mMSProvInfoResp = XmlManagedMsg.XMLDecoder.ReadXml(xml, new StorageProvisioningMsg.MMSProvInfo()) as StorageProvisioningMsg.MMSProvInfo;
            return mMSProvInfoResp;
        }

        /// <summary>
        /// Same flow as creation, but it calls MM_SProvEditAllocationPolicy to change an existing
        /// allocation policy.
        /// </summary>
        public StorageProvisioningMsg.MMSProvAllocationPolicy GetSProvUpdatePolicyResp(StorageProvisioningMsg.MMSProvAllocationPolicy req)
        {
            SqlCommand sqlCommand;
            SqlParameter sqlParameter;
            string xml;
            StorageProvisioningMsg.MMSProvAllocationPolicy mMSProvAllocationPolicyResp = new StorageProvisioningMsg.MMSProvAllocationPolicy();
            sqlCommand = new SqlCommand("MM_SProvEditAllocationPolicy");
            sqlCommand.Parameters.Add(new SqlParameter("@xmlip", SqlDbType.Xml) { Value = XmlManagedMsg.XMLEncoder.encode(req), Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(sqlParameter = new SqlParameter("@xmlop", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output });
            ExecuteStoredProcedure(sqlCommand);
            xml = sqlParameter.Value.ToString();
            mMSProvAllocationPolicyResp = XmlManagedMsg.XMLDecoder.ReadXml(xml, new StorageProvisioningMsg.MMSProvAllocationPolicy()) as StorageProvisioningMsg.MMSProvAllocationPolicy;
            return mMSProvAllocationPolicyResp;
        }

        /// <summary>
        /// Fetches one policy's details through SProv_GetPolicyInfo. Only req.policyId is used from
        /// the request.
        /// </summary>
        public StorageProvisioningMsg.MMSProvPolicyInfo GetPolicyInfoResp(StorageProvisioningMsg.MMSProvAllocationPolicy req)
        {
            int policyId = 0;
            // Non-positive ids are sent as 0. A policyId of -5 or 0 goes in as 0, and 12 stays 12.
            if (req.policyId > 0)
            {
                policyId = req.policyId;
            }
            SqlCommand sqlCommand;
            SqlParameter sqlParameter;
            string xml;
            StorageProvisioningMsg.MMSProvPolicyInfo mMSProvPolicyInfoResp = new StorageProvisioningMsg.MMSProvPolicyInfo();
            sqlCommand = new SqlCommand("SProv_GetPolicyInfo");
            sqlCommand.Parameters.Add(new SqlParameter("@policyId", SqlDbType.Int) { Value = policyId, Direction = ParameterDirection.Input });
            // These three string inputs are always sent empty. Only the @opxmlgetInfo output is
            // read back.
            sqlCommand.Parameters.Add(new SqlParameter("@outputArrayTableArg", SqlDbType.NVarChar) { Value = "", Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("@outputStPoolArg", SqlDbType.NVarChar) { Value = "", Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("@opxmlForEdit", SqlDbType.NVarChar) { Value = "", Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(sqlParameter = new SqlParameter("@opxmlgetInfo", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output });
            ExecuteStoredProcedure(sqlCommand);
            xml = sqlParameter.Value.ToString();
            mMSProvPolicyInfoResp = XmlManagedMsg.XMLDecoder.ReadXml(xml, new StorageProvisioningMsg.MMSProvPolicyInfo()) as StorageProvisioningMsg.MMSProvPolicyInfo;
            return mMSProvPolicyInfoResp;
        }

        public StorageProvisioningMsg.MMSProvInfo GetReAssignLunsToUserResp(StorageProvisioningMsg.MMSProvInfo req)
        {
            SqlCommand sqlCommand;
            SqlParameter sqlParameter;
            string xml;
            StorageProvisioningMsg.MMSProvInfo mMSProvInfoResp = new StorageProvisioningMsg.MMSProvInfo();
            sqlCommand = new SqlCommand("MM_SProvReAssign");
            sqlCommand.Parameters.Add(new SqlParameter("@xmlip", SqlDbType.Xml) { Value = XmlManagedMsg.XMLEncoder.encode(req), Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(sqlParameter = new SqlParameter("@xmlop", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output });
            ExecuteStoredProcedure(sqlCommand);
            xml = sqlParameter.Value.ToString();
            mMSProvInfoResp = XmlManagedMsg.XMLDecoder.ReadXml(xml, new StorageProvisioningMsg.MMSProvInfo()) as StorageProvisioningMsg.MMSProvInfo;
            return mMSProvInfoResp;
        }

        /// <summary>
        /// Runs dbo.daGetStoragePolicyForUser over the Entity Framework context's own connection
        /// and maps each archGroupId and archGroupName row into a result. It returns null when
        /// there are no rows or when an exception occurs before any row is added.
        /// </summary>
        public List<GetStoragePolicyForUserResult> daGetStoragePolicyForUser(int user_id, CommServDBORMContext dbContext)
        {
            List<GetStoragePolicyForUserResult> daGetStoragePolicyForUserResultList = null;
            Logger.Write(GALLANIX.WebServer.Services.Severity.Flow, String.Format("Sending daGetStoragePolicyForUser request for User {0}", user_id), "daGetStoragePolicyForUser", 696);
            try
            {
                // The connection belongs to the passed context. It is opened only when not already
                // open, and it is not closed here.
                var connection = dbContext.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                using (var command = connection.CreateCommand())
                {
                    // user_id is an int, so the formatted command text is just the procedure name
                    // followed by a number, for example "EXEC dbo.daGetStoragePolicyForUser 42".
                    command.CommandText = string.Format(@"EXEC dbo.daGetStoragePolicyForUser {0}", user_id);
                    var datatable = new DataTable();
                    // The reader is fully loaded into a DataTable and disposed before any mapping
                    // starts.
                    using (var reader = command.ExecuteReader())
                        datatable.Load(reader);
                    if (datatable != null && datatable.Rows != null && datatable.Rows.Count > 0)
                    {
                        daGetStoragePolicyForUserResultList = new List<GetStoragePolicyForUserResult>();
                        foreach (DataRow row in datatable.Rows)
                        {
                            // The direct casts require a non-NULL int archGroupId and a non-NULL
                            // string archGroupName. Any other value throws InvalidCastException
                            // into the catch below.
                            daGetStoragePolicyForUserResultList.Add(new GetStoragePolicyForUserResult { storagePolicyId = (int)row["archGroupId"], storagePolicyName = (string)row["archGroupName"] });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged and swallowed. Since the list is created before the
                // loop, rows added before a failing row are still returned.
                Logger.Write(GALLANIX.WebServer.Services.Severity.Error, ex, "daGetStoragePolicyForUser", 730);
            }

            return daGetStoragePolicyForUserResultList;
        }
    }
}
