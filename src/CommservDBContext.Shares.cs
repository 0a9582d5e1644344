/*
 * Share, invite, notification and edge-drive data access for the partial CommservDBContext. Each
 * method sends a stored procedure or a parameterized text query through the base class helpers
 * ExecuteStoredProcedure, ExecuteScalar, ExecuteSelect or ExecuteCommand, then maps the result
 * into message objects or plain values. XML is the main exchange format: requests are serialized
 * with XmlManagedMsg.XMLEncoder, and XML coming back is decoded with
 * XmlManagedMsg.XMLDecoder.ReadXml into a response object created beforehand. These methods share
 * no fields. Share invite requests live as 'Share Id' rows in UMUsersProp, which
 * UpdateShareInviteDetails writes and GetShareInviteList reads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Xml.Linq;
using System.Linq;
using Newtonsoft.Json;
using System.Xml;


namespace GALLANIX.WebServer.Services
{
	public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext, IAppFolderConfigDbContext, ICVArchiverDbContext,
		IBrowseDBContext, ICVClientDbContext, ICVCloudConnectorDbContext, ICommServeRESTApiDBContext, ICVCompanyDbContext,
		IDiscussionDbContext, IDistributedStorageDbContext, IDistributedSystemDbContext, IDM2DbContext,
		IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext, ICVIDAEntityDbContext, ICViDASqlDBContext, IndexingDbContext,
		IIntelliSnapDbContext, IJobManagerDbContext, ILaptopClientDbContext, ILogMonitoringDbContext, ICVMCCDbContext,
		ICVMediaManagementDbContext, ICVMongoDBContext, IOffice365DbContext, ICVEdgePlanDbContext, ICVRegionDbContext,
		ICVReplicationDbContext, ICVReportsDbContext, ICVAuthDbContext, IShareDBContext, IStorageProvRESTApiDBContext, ICVTMDataContext,
		ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext, ICVTMTaskDbContext, ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext
	{

		/// <summary>
		/// Asks the stored procedure for the user's single-session setting. It returns true only
		/// when the scalar is exactly 1; 0 or any other number gives false.
		/// </summary>
		public bool GetIsSingleSessionPerUser(int userId)
		{
			SqlCommand cmd = new SqlCommand("AppGetSingleSessionPerSessionSettingValue");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter("@userId", SqlDbType.NVarChar){Value = userId, Direction=ParameterDirection.Input});
		
			int result = ExecuteScalar<Int32>(cmd);
			if (result == 1)
			{
				return true;
			}
			
			
			return false;
		}

		/// <summary>
		/// Passes the request XML to the association procedure and decodes the response XML it
		/// returns into a GenericResp. Callers always get an object back, either decoded or filled
		/// with the error values below.
		/// </summary>
		public AppMsg.GenericResp setServiceCommcellAssociation(string requestXML)
		{
			AppMsg.GenericResp result = new AppMsg.GenericResp();
			SqlCommand cmd = new SqlCommand("sec_addServiceCommcellAssociations");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter("@requestXML", SqlDbType.Xml) { Value = requestXML, Direction = ParameterDirection.Input });
				
			// The response comes back through this output parameter, which is sized to 2048
			// characters.
			SqlParameter outParam = new SqlParameter("@o_responseXML", SqlDbType.NVarChar, 2048) { Value = "", Direction = ParameterDirection.Output };
			cmd.Parameters.Add(outParam);

			ExecuteStoredProcedure(cmd);

			// DBNull.ToString() yields an empty string, so both a NULL and an empty output take
			// the else branch and produce errorCode 500 with "DB error".
			if (outParam.Value.ToString() != "")
			{
				XmlManagedMsg.XMLDecoder.ReadXml(outParam.Value.ToString(), result);
			}
			else
			{
				result.errorCode = 500;
				result.errorMessage = "DB error";
			}

			return result;
		}

		/// <summary>
		/// Reads one share's details from AppSharingGetSharedFolderInfo into the ref arguments,
		/// then looks for a password in the share's XML config. The return value is not a
		/// found/not-found flag. It is true only when the config decodes to a ShareBrowseInfo
		/// carrying password bytes, and false otherwise, including when decoding fails. All share
		/// fields are assigned before that check, so they hold the database values even when false
		/// is returned. password and isPswdSet change only on the true path.
		/// </summary>
		public bool GetShareInfoForShareId(int shareId, ref string osharePath, ref string oshareName, ref int oClientId,
			ref string oclientName, ref int oAppTypeId, ref int oSubclientId, ref int oUserId, ref string ouserName, ref string ouserGuid,
			ref int oStatus, ref int ociEnabled, ref int oCloudId, ref int odirectory, ref XElement oxmlConfig, ref int osharedBy, ref string password, ref bool isPswdSet)
		{
			
			string methodName = "GetShareInfoForShareId";

			SqlCommand cmd = new SqlCommand("AppSharingGetSharedFolderInfo");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter("i_shareId", SqlDbType.Int)
				{ Value = shareId, Direction = ParameterDirection.Input });

			// io_sharePath is the only InputOutput parameter, so the caller's current osharePath
			// is sent to the procedure. Every other ref value is registered as Output only, so its
			// incoming value is not sent.
			SqlParameter osharePathParam = new SqlParameter("io_sharePath", SqlDbType.NVarChar, -1)
				{ Value = osharePath, Direction = ParameterDirection.InputOutput };
			cmd.Parameters.Add(osharePathParam);

			SqlParameter oshareNameParam = new SqlParameter("o_shareName", SqlDbType.NVarChar, -1)
				{ Value = oshareName, Direction = ParameterDirection.Output };
			cmd.Parameters.Add(oshareNameParam);

			SqlParameter oClientIdParam =
				new SqlParameter("o_clientId", SqlDbType.Int) { Value = oClientId, Direction = ParameterDirection.Output };
			cmd.Parameters.Add(oClientIdParam);

			SqlParameter oClientNameParam = new SqlParameter("o_clientName", SqlDbType.NVarChar, -1)
				{ Value = oclientName, Direction = ParameterDirection.Output };
			cmd.Parameters.Add(oClientNameParam);

			SqlParameter oAppTypeIdParam =
				new SqlParameter("o_appTypeId", SqlDbType.Int) { Value = oAppTypeId, Direction = ParameterDirection.Output };
			cmd.Parameters.Add(oAppTypeIdParam);

			SqlParameter oSubclientIdParam =
				new SqlParameter("o_subclientId", SqlDbType.Int) { Value = oSubclientId, Direction = ParameterDirection.Output };
			cmd.Parameters.Add(oSubclientIdParam);

			SqlParameter oUserIdParam = new SqlParameter("o_userId", SqlDbType.Int)
				{ Value = oUserId, Direction = ParameterDirection.Output };
			cmd.Parameters.Add(oUserIdParam);

			SqlParameter oUserNameParam = new SqlParameter("o_userName", SqlDbType.NVarChar, -1)
				{ Value = ouserName, Direction = ParameterDirection.Output };
			cmd.Parameters.Add(oUserNameParam);

			SqlParameter oUserGuidParam = new SqlParameter("o_userGuid", SqlDbType.NVarChar, -1)
				{ Value = ouserGuid, Direction = ParameterDirection.Output };
			cmd.Parameters.Add(oUserGuidParam);

			SqlParameter oStatusParam =
				new SqlParameter("o_status", SqlDbType.Int) { Value = oStatus, Direction = ParameterDirection.Output };
			cmd.Parameters.Add(oStatusParam);

			SqlParameter ociEnabledParam =
				new SqlParameter("o_ciEnabled", SqlDbType.Int) { Value = ociEnabled, Direction = ParameterDirection.Output };
			cmd.Parameters.Add(ociEnabledParam);

			SqlParameter oCloudIdParam =
				new SqlParameter("o_cloudId", SqlDbType.Int) { Value = oCloudId, Direction = ParameterDirection.Output };
			cmd.Parameters.Add(oCloudIdParam);

			SqlParameter odirectoryParam =
				new SqlParameter("o_directory", SqlDbType.Int) { Value = odirectory, Direction = ParameterDirection.Output };
			cmd.Parameters.Add(odirectoryParam);

			SqlParameter osharedByParam =
				new SqlParameter("o_sharedBy", SqlDbType.Int) { Value = osharedBy, Direction = ParameterDirection.Output };
			cmd.Parameters.Add(osharedByParam);

			SqlParameter oxmlConfigParam = new SqlParameter("o_xmlConfig", SqlDbType.Xml)
			{
				Value = oxmlConfig, Direction = ParameterDirection.Output, 
				SqlDbType = SqlDbType.Xml 
			};
			cmd.Parameters.Add(oxmlConfigParam);

			ExecuteStoredProcedure(cmd);

			// Each output is normalized so callers never see DBNull: text becomes an empty string,
			// integers become 0, and the XML config becomes null. The int casts expect the
			// procedure to return int values for these parameters.
			osharePath = osharePathParam.Value == DBNull.Value
				? string.Empty
				: osharePathParam.Value.ToString();
			oshareName = oshareNameParam.Value == DBNull.Value
				? string.Empty
				: oshareNameParam.Value.ToString();
			oClientId = oClientIdParam.Value == DBNull.Value ? 0 : (int) oClientIdParam.Value;
			oclientName = oClientNameParam.Value == DBNull.Value ? string.Empty : oClientNameParam.Value.ToString();
			oAppTypeId = oAppTypeIdParam.Value == DBNull.Value ? 0 : (int) oAppTypeIdParam.Value;
			oSubclientId = oSubclientIdParam.Value == DBNull.Value ? 0 : (int) oSubclientIdParam.Value;
			oUserId = oUserIdParam.Value == DBNull.Value ? 0 : (int) oUserIdParam.Value;
			ouserName = oUserNameParam.Value == DBNull.Value ? string.Empty : oUserNameParam.Value.ToString();
			ouserGuid = oUserGuidParam.Value == DBNull.Value ? string.Empty : oUserGuidParam.Value.ToString();
			oStatus = oStatusParam.Value == DBNull.Value ? 0 : (int) oStatusParam.Value;
			ociEnabled = ociEnabledParam.Value == DBNull.Value ? 0 : (int) ociEnabledParam.Value;
			oCloudId = oCloudIdParam.Value == DBNull.Value ? 0 : (int) oCloudIdParam.Value;
			odirectory = odirectoryParam.Value == DBNull.Value ? 0 : (int) odirectoryParam.Value;
			// The XML output is read back as a string and re-parsed into an XElement for the
			// caller.
			oxmlConfig =
				oxmlConfigParam.Value == DBNull.Value ? null : XElement.Parse(oxmlConfigParam.Value.ToString());
			osharedBy = osharedByParam.Value == DBNull.Value ? 0 : (int) osharedByParam.Value;

			// When oxmlConfig is null, the ToString call below throws inside this try. The catch
			// then logs the exception and the method returns false.
			try
			{
				AppMsg.ShareBrowseInfo shareBrowseInfo = new AppMsg.ShareBrowseInfo();
				XmlManagedMsg.XMLDecoder.ReadXml(oxmlConfig.ToString(), shareBrowseInfo);
				if(shareBrowseInfo != null &&  shareBrowseInfo.password != null
                   && shareBrowseInfo.password.password != null)
				{
					// The password bytes are decoded as ASCII, so any byte above 127 becomes '?'
					// in the resulting string.
					password = Encoding.ASCII.GetString(shareBrowseInfo.password.password);
					isPswdSet = shareBrowseInfo.password.isSet;
					Logger.Write(Severity.Info, "Share has a token", methodName);
					return true; 
				}
				return false; 
			}
			catch(Exception exception)
			{
				Logger.Write(Severity.Error, exception, methodName);
				return false; 
			}
		}
		
		public AppMsg.FileStoreShares AppGetFileStoreShares(CvEntitiesMsg.UserEntity userEntity)
        {
	        AppMsg.FileStoreShares shares = new AppMsg.FileStoreShares();

			SqlCommand cmd = new SqlCommand("AppGetFileStoreShares");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter("@i_xml", SqlDbType.Xml)
			{
				Value = XmlManagedMsg.XMLEncoder.encode(userEntity),
				Direction = ParameterDirection.Input
			});
			cmd.Parameters.Add(new SqlParameter("@o_xml", SqlDbType.Xml)
			{
				Direction = ParameterDirection.Output
			});

			ExecuteStoredProcedure(cmd);

			string outXMl = cmd.Parameters["@o_xml"].Value == DBNull.Value
				? string.Empty
				: cmd.Parameters["@o_xml"].Value.ToString();

			// The full response XML is written to the log at Verbose level.
			Logger.Write(Severity.Verbose, $"Output of database call: {outXMl}", Utils.GetCurrentMethodName());

			XmlManagedMsg.XMLDecoder.ReadXml(outXMl, shares);

			return shares;
		}

		/// <summary>
		/// Fetches a localized invite email for a share and invitee. The procedure returns a single
		/// XML string whose body attribute is the email text. Nothing here catches failures: a null
		/// or malformed scalar makes XElement.Parse throw, and an element with no body attribute
		/// makes the Value access throw.
		/// </summary>
		public string GetInviteEmailBody(int shareId, int inviteeUserid, int localeid)
		{
			var emailBody = string.Empty;

			SqlCommand command = new SqlCommand("AppSharingRequestInviteEmail");
			command.CommandType = CommandType.StoredProcedure;

			command.Parameters.Add(new SqlParameter("i_shareId", shareId) { Direction = ParameterDirection.Input });
			command.Parameters.Add(new SqlParameter("i_inviteeUserId", inviteeUserid) { Direction = ParameterDirection.Input });
			command.Parameters.Add(new SqlParameter("i_localeId", localeid) { Direction = ParameterDirection.Input });

			var xmlString = ExecuteScalar<string>(command);
			var msgXml = XElement.Parse(xmlString);
			emailBody = msgXml.Attribute("body").Value;

			return emailBody;
		}

		/// <summary>
		/// Records or removes a user's access request for a share as a 'Share Id' property row in
		/// UMUsersProp. Nothing runs unless both ids are positive; otherwise the out flag stays
		/// false. The out flag reports whether a row existed before this call, so with toDelete
		/// true it is true when a row was just deleted.
		/// </summary>
		public void UpdateShareInviteDetails(int shareId, int userId, out bool isalreadyRequested, bool toDelete = false)
		{
			isalreadyRequested = false;

			if (userId > 0 && shareId > 0)
			{
				SqlCommand command = new SqlCommand(@"SELECT 1 FROM UMUsersProp WITH(NOLOCK) 
	                                                    WHERE attrName = 'Share Id' AND componentNameId = @userId
	                                                    AND attrVal = @shareId");
				command.Parameters.AddWithValue("@userId", userId);
				// The share id is bound as its decimal string, matching how the batch below stores
				// attrVal, so lookups, inserts and deletes all compare the same text.
				command.Parameters.AddWithValue("@shareId", shareId.ToString());

				if (this.ExecuteSelect(command)?.Rows?.Count > 0)
				{
					isalreadyRequested = true;
				}

				// The batch repeats the existence check inside SQL. With toDelete 0 it inserts
				// only when no row exists, so repeated requests never duplicate the row; the new
				// row gets created set to the current Unix time and modified set to 0. With
				// toDelete 1 it deletes the row. Only the 0/1 literal is interpolated into the
				// text, and the ids stay bound parameters.
				string query = $@"  DECLARE @propName VARCHAR(200) = 'Share Id'
                                            DECLARE @currentTime INT = dbo.GetUnixTime(GETUTCDATE())
                                            DECLARE @toDelete INT = {(toDelete ? 1 : 0)}
                                            IF NOT EXISTS (SELECT 1 FROM UMUsersProp WITH(NOLOCK) 
	                                            WHERE attrName = @propName AND componentNameId = @userId
	                                            AND attrVal = @shareId) AND @toDelete = 0
                                            BEGIN
                                                INSERT INTO UMUsersProp (componentNameId, attrName, attrType, attrVal, created, modified)
	                                            VALUES (@userId, @propName, 1, @shareId, @currentTime, 0) 
                                            END
                                            ELSE IF @toDelete = 1
                                                DELETE FROM UMUsersProp WHERE componentNameId = @userId AND attrVal = @shareId AND attrName = @propName
                                            ";
				this.ExecuteCommand(query, ("@userId", (object)userId), ("@shareId", (object)shareId.ToString()));
			}
		}

		/// <summary>
		/// Lists every user who has a 'Share Id' request row for the share, joined with UMUsers for
		/// name, login and email. A non-positive shareId skips the query and returns an empty list.
		/// </summary>
		public List<ApiMsg.ShareInviteRequestor> GetShareInviteList(int shareId)
		{
			List<ApiMsg.ShareInviteRequestor> requestors = new List<ApiMsg.ShareInviteRequestor>();

			if (shareId > 0)
			{
				string query = @"  SELECT U.id, U.name, U.login, U.email, UP.created
                                            FROM UMUsersProp UP WITH(NOLOCK)
                                                JOIN UMUsers U WITH(NOLOCK) ON UP.componentNameId = U.id
                                            WHERE UP.attrName = 'Share Id' AND Up.attrVal = @shareId ";

				var users = this.ExecuteSelect(query, ("@shareId", (object)shareId.ToString()));

				for (int i = 0; i < (users.Rows?.Count ?? 0); i++)
				{
					ApiMsg.ShareInviteRequestor inviteRequestor = new ApiMsg.ShareInviteRequestor();
					inviteRequestor.id = (int)users.Rows[i]["id"];
					// The display name falls back to the login when the user's name is empty; for
					// example, name "" with login "user1" gives fullName "user1".
					inviteRequestor.fullName = string.IsNullOrEmpty(users.Rows[i]["name"].ToString()) 
						? users.Rows[i]["login"].ToString() : users.Rows[i]["name"].ToString();
					inviteRequestor.email = users.Rows[i]["email"].ToString();
					// created holds the Unix time written by UpdateShareInviteDetails and is cast
					// straight to int into CVDate.time.
					inviteRequestor.requested = new CvEntitiesMsg.CVDate { time = (int)users.Rows[i]["created"] };

					requestors.Add(inviteRequestor);
				}
			}

			return requestors;
		}

		public ApiMsg.GenericResp ToggleNotificationAndAlertSubscriptionsForUserOnShare(string addShareNotificationReqXml, int userId, int localeId = 0)
		{
			ApiMsg.GenericResp result = new ApiMsg.GenericResp();

			SqlCommand cmd = new SqlCommand("AppSharingAddNotificatonAndAlertSubscriptionForShares");
			cmd.CommandType = CommandType.StoredProcedure;

			SqlParameter io_xmlValue = new SqlParameter("@i_xmlString", addShareNotificationReqXml);
			// Setting DbType after construction replaces the type inferred from the string value,
			// so the XML is sent as non-Unicode text.
			io_xmlValue.DbType = DbType.AnsiString;

			SqlParameter io_userIdValue = new SqlParameter("@i_userId", userId);
			io_userIdValue.DbType = DbType.Int32;

			SqlParameter io_localeIdValue = new SqlParameter("@inLocaleId", localeId);
			io_localeIdValue.DbType = DbType.Int32;

			SqlParameter o_xmlValue = new SqlParameter("@o_xmlString", SqlDbType.Xml);
			o_xmlValue.Direction = ParameterDirection.Output;

			cmd.Parameters.AddRange(new SqlParameter[] { io_xmlValue, io_userIdValue, io_localeIdValue, o_xmlValue });

			ExecuteStoredProcedure(cmd);

			// A DBNull output becomes an empty string before it reaches the decoder.
			string outXMl = cmd.Parameters["@o_xmlString"].Value == DBNull.Value
				? string.Empty
				: cmd.Parameters["@o_xmlString"].Value.ToString();

			Logger.Write(Severity.Verbose, $"Output of database call: {outXMl}", "ToggleNotificationAndAlertSubscriptionsForUserOnShare");

			XmlManagedMsg.XMLDecoder.ReadXml(outXMl, result);

			if(result != null && result.errorCode != 0)
			{
				Logger.Write(Severity.Error, $"Error occurred while executing SP ErrorCode[{result.errorCode}] ErrorMsg[{result.errorMessage}]",
				 "ToggleNotificationAndAlertSubscriptionsForUserOnShare");
			}

			return result;
		}

		/// <summary>
		/// Returns true only when exactly one client row is found and bit 0x10000000 of its status
		/// is set. For example, status 0x10000004 masks to 0x10000000 and gives true, while
		/// 0x00000004 gives false. A missing client gives false.
		/// </summary>
		public bool IsEdgeClient(int clientId)
		{
			bool isEdgeClient = false;
			SqlCommand command = new SqlCommand("select top 1 status from APP_client where id = @id");
			command.Parameters.AddWithValue("@id", clientId);
			DataTable result = ExecuteSelect(command);
			if(result != null && result.Rows != null && result.Rows.Count == 1)
			{
			    if((Convert.ToInt32(result.Rows[0]["status"]) & 0x10000000) != 0x10000000)
			    {
			        return false;
			    }
			    return true;
			}

			return isEdgeClient;
		}
		/// <summary>
		/// Finds a subclient for one of the user's sync folders whose flag has bit 0x10 set and
		/// whose sync config has syncType 1. It returns 0 when no row matches (logged as an error)
		/// or when subclientId is NULL, so 0 means not found.
		/// </summary>
		public int GetEdgeDriveSubClient(int userId)
		{
			int subclientId = 0;
			var cmd = new SqlCommand(@"SELECT TOP 1 SC.subclientId
                                FROM App_SyncCloudFolder SF WITH(NOLOCK)
                                INNER JOIN App_SyncCloudConfig SC WITH(NOLOCK) ON SF.syncWebFolderId = Sc.syncWebFolderId 
                                WHERE SF.ownerId = @userId 
                                AND SF.flag & 0x10 <> 0 AND SC.syncType = 1");
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.AddWithValue("@userId", userId);
			var result = ExecuteSelect(cmd);
			if(result == null || result.Rows.Count == 0)
			{
				Logger.Write(Severity.Error,$"No entry found for specified user id: [{userId}]", Utils.GetCurrentMethodName());
			}
			else 
			{
			 	object val = result.Rows[0]["subclientId"];
				if(val != DBNull.Value)
				{
					subclientId = Convert.ToInt32(val);
				}
			}

			return subclientId;
		}
		/// <summary>
		/// Collects the ids from the first column of the procedure's result set. The list is null
		/// when ExecuteSelect gives no table and empty when the table has no rows, so callers must
		/// handle both cases.
		/// </summary>
		public List<int> GetLocalGroupsForUser(int userId)
		{
			List<int> groups = null;

			var cmd = new SqlCommand("sec_getLocalUserGroupsOfUser");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.AddWithValue("@i_userId", userId);

			var result = ExecuteSelect(cmd);
			if(result != null && result.Rows != null)
			{
				groups = new List<int>();
				foreach (DataRow row in result.Rows)
				{
					groups.Add((int)row[0]);
				}
			}

			return groups;
		}

        public ApiMsg.GenericResp ToggleNotificationAndAlertSubscriptionsForUserOnShare(ApiMsg.AddShareNotificationSubscriptionReq request, int localeId, int userId)
        {
			SqlCommand cmd = new SqlCommand("AppSharingAddNotificatonAndAlertSubscriptionForShares");
			cmd.CommandType = CommandType.StoredProcedure;

			SqlParameter io_xmlValue = new SqlParameter("@i_xmlString", SqlDbType.Xml) { 
				Value = XmlManagedMsg.XMLEncoder.encode(request), 
				Direction = ParameterDirection.Input
			};
			cmd.Parameters.Add(io_xmlValue);

			SqlParameter io_userIdValue = new SqlParameter("@i_userId", SqlDbType.Int) { 
				Value = userId,
				Direction = ParameterDirection.Input
			};
			cmd.Parameters.Add(io_userIdValue);

			SqlParameter io_localeIdValue = new SqlParameter("@inLocaleId", SqlDbType.Int) { 
				Value = localeId, 
				Direction = ParameterDirection.Input
			};
			cmd.Parameters.Add(io_localeIdValue);

			SqlParameter o_xmlValue = new SqlParameter("@o_xmlString", SqlDbType.Xml) ;
			o_xmlValue.Direction = ParameterDirection.Output;
			cmd.Parameters.Add(o_xmlValue);

			return this.ExecuteScalar<ApiMsg.GenericResp>(cmd);
        }

        public ApiMsg.GetShareNotificationSubscriptionResp GetNotificationAndAlertSubscriptionsForUserOnShare(int shareId, int localeId, int userId)
		{
			SqlCommand cmd = new SqlCommand("AppSharingGetNotificatonAndAlertSubscriptionForShares");
			cmd.CommandType = CommandType.StoredProcedure;

			SqlParameter i_shareIdValue = new SqlParameter("@i_shareId", SqlDbType.Int)
			{
				Value = shareId,
				Direction = ParameterDirection.Input
			};
			cmd.Parameters.Add(i_shareIdValue);

			SqlParameter io_userIdValue = new SqlParameter("@i_userId", SqlDbType.Int)
			{
				Value = userId,
				Direction = ParameterDirection.Input
			};
			cmd.Parameters.Add(io_userIdValue);

			SqlParameter io_localeIdValue = new SqlParameter("@inLocaleId", SqlDbType.Int)
			{
				Value = localeId,
				Direction = ParameterDirection.Input
			};
			cmd.Parameters.Add(io_localeIdValue);

			SqlParameter o_xmlValue = new SqlParameter("@o_xmlString", SqlDbType.Xml);
			o_xmlValue.Direction = ParameterDirection.Output;
			cmd.Parameters.Add(o_xmlValue);

			return this.ExecuteScalar<ApiMsg.GetShareNotificationSubscriptionResp>(cmd);
		}
		

		public List<CvEntitiesMsg.ClientEntity> GetClientInformation(List<int> lstClientId)
		{
			List<CvEntitiesMsg.ClientEntity> lstClient = new List<CvEntitiesMsg.ClientEntity>();
			var listids = string.Join(",",lstClientId.Select((f, i) => "@id" + i));
			var query = $"SELECT id, name FROM App_Client WHERE id in ({listids})";
			var parameters = lstClientId.Select((f, i) => ("@id" + i, (object)f)).ToArray();
			
			foreach (DataRow row in ExecuteSelect(query, parameters).Rows)
			{
				lstClient.Add(new CvEntitiesMsg.ClientEntity()
				{
					clientId = int.Parse(row["id"].ToString()),
					clientName = row["name"].ToString()
				});
			}
			return lstClient;
		}
		
		/// <summary>
		/// Loads the client ids blacklisted for the user's sync folders and returns true only when
		/// every client in lstClient is among them. A blacklisted client must have folder flag bit
		/// 0x10 set, both low syncType bits set and config flag bit 0x20 set. For example,
		/// lstClient [5, 7] with blacklist [7] leaves [5] after Except, so the result is false;
		/// with blacklist [5, 7, 9] nothing remains, so it is true. An empty lstClient also leaves
		/// nothing and returns true.
		/// </summary>
		public bool IsClientBlackListed(List<int> lstClient, int userId)
		{
			var isClientIsBlackListed = false;
			List<int> blacklistClientIds = new List<int>();
			String query =
				"SELECT CF.clientId from App_SyncCloudConfig CF INNER JOIN App_SyncCloudFolder SF ON SF.syncWebFolderId = CF.syncWebFolderId" +
				"	where SF.ownerId = @userId AND SF.flag & 0x10 <> 0 AND CF.syncType & 3 = 3 AND CF.FLAG & 0x20 = 0x20";
			DataTable dt = ExecuteSelect(query, ("@userId", (object)userId));
			foreach (DataRow row in dt.Rows)
			{
				blacklistClientIds.Add((int) row[0]);
			}

			if (dt != null && dt is DataTable)
			{
				var filteredClient = lstClient.Except(blacklistClientIds).ToList();
				if (filteredClient != null && filteredClient.Any())
				{
					Logger.Write(Severity.Verbose,
						$"Clients {string.Join(",", filteredClient.Select(f => f.ToString()))} is not blacklisted",
						Utils.GetCurrentMethodName());
				}
				else
				{
					isClientIsBlackListed = true;
				}
			}
			Logger.Write(Severity.Info,
				$"returned {isClientIsBlackListed} for Clients {string.Join(",", lstClient.Select(x => x.ToString()))} and userID {userId}",
				Utils.GetCurrentMethodName());
			return isClientIsBlackListed;
		}
		
		/// <summary>
		/// Packs the operation, subclient and clients into a BacklistClientsRequest and sends its
		/// XML as Unicode text to AppSyncBlackList. The return value only reports whether the call
		/// threw. A response with a non-zero errorCode is logged but still returns true, and only
		/// an exception returns false.
		/// </summary>
		public bool blackListEdgeDriveClients(int subclientId, List<int> clientIdList, AppMsg.BlackListOperation operation)
		{
			var spName = "AppSyncBlackList";
            var io_xmlValue = string.Empty;

			AppMsg.BacklistClientsRequest request = new AppMsg.BacklistClientsRequest();
			AppMsg.BacklistClientsResponse response = new AppMsg.BacklistClientsResponse();

			request.operation = operation;
			request.subclient = new CvEntitiesMsg.SubClientEntity();
			request.subclient.subclientId = subclientId;
			request.clients = new List<CvEntitiesMsg.ClientEntity>();
			foreach(var clientId in clientIdList)
			{
				CvEntitiesMsg.ClientEntity entity = new CvEntitiesMsg.ClientEntity();
				entity.clientId = clientId;
				request.clients.Add(entity);
			}

			io_xmlValue = XmlManagedMsg.XMLEncoder.encode(request);

			try
			{
                var cmd = new SqlCommand(spName);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter
					{
                    ParameterName = "i_xmlString",
                    Value = io_xmlValue,
                    Direction = ParameterDirection.Input,
					SqlDbType = SqlDbType.NChar,
					Size = -1,
				});
				
				Logger.Write(Severity.Verbose, "Calling AppSyncBlackList with value [" + io_xmlValue + "].", 
					Utils.GetCurrentMethodName());
                // The response object comes from ExecuteScalar<T>. A response whose status is null
                // takes the success branch below.
                response = ExecuteScalar<AppMsg.BacklistClientsResponse>(cmd);

				Logger.Write(Severity.Error,
					$"Blacklisting edge drive client(s) for subclientId [{subclientId}] clientList [{clientIdList.ToString()}].", 
					Utils.GetCurrentMethodName());
				if(response.status != null && response.status.errorCode != 0){
					Logger.Write(Severity.Error, $"Failed to blacklisted edge drive client(s) for subclientId [{subclientId}] clientList [{clientIdList.ToString()}]. Proc returned error [{response.status.errorCode} - {response.status.errorMessage}]",
						Utils.GetCurrentMethodName());
				}else{
					Logger.Write(Severity.Error, $"Blacklisted edge drive client(s) for subclientId [{subclientId}] clientList [{clientIdList.ToString()}].",
						Utils.GetCurrentMethodName());
				}
			}
			catch (Exception ex)
			{
				Logger.Write(Severity.Error, $"AppSyncBlackList failed.",
						Utils.GetCurrentMethodName());
				Logger.Write(Severity.Error, ex, Utils.GetCurrentMethodName());
				return false;
			}
			return true;
		}
	
		/// <summary>
		/// Resolves the user and group names in an AddPermissionsReq to ids through the procedure
		/// and writes the result back into the same object. The request is passed by ref because a
		/// blank response replaces it with null, so the caller's variable must be checked for null
		/// afterwards.
		/// </summary>
		public void PopulateIdsFromUserAndGroupNames(ref ApiMsg.AddPermissionsReq xmlReq, int userId, int localeId)
		{
			var reqXmlString = XmlManagedMsg.XMLEncoder.encode(xmlReq);
			string responseXMlString = string.Empty;

			var cmd = new SqlCommand("AppSharingGetIdsFromUserAndGroupNames");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.AddWithValue("@i_xmlString", reqXmlString);
			cmd.Parameters.AddWithValue("@i_userId", userId);
			cmd.Parameters.AddWithValue("@i_localeId", localeId);

			responseXMlString = ExecuteScalar<string>(cmd);

			if(string.IsNullOrWhiteSpace(responseXMlString))
            {
                xmlReq = null;
                return;
            }

			// A non-blank response is decoded onto the existing request instance rather than into
			// a new one.
			XmlManagedMsg.XMLDecoder.ReadXml(responseXMlString, xmlReq);
		}
	
	}
}
