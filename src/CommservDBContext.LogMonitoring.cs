/*
 * Wraps log-monitoring stored procedures and one direct query behind methods on the shared
 * database context. Most methods follow one path. They build a stored-procedure SqlCommand, encode
 * the request message to XML with XMLEncoder, add an XML output parameter, run
 * ExecuteStoredProcedure, and decode the reply into a fresh response object with
 * XMLDecoder.ReadXml. Some pass the user id as its own parameter, and some write the raw reply to
 * the log before decoding. UpdateLMSubTaskOptions builds on LMGetSearchList: it drops tasks of
 * other monitoring app types and fills each remaining task's search option from the matching
 * search. GetSyslogStatus runs a parameterised select through ExecuteSelect and returns the
 * policies together with an error string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using XmlManagedMsg;
using TMMsgMsg;
using LogMonitoringMsg;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace GALLANIX.WebServer.Services
{
	using CvEntitiesMsg;
	public partial class CommservDBContext
	{
		/// <summary>
		/// Replaces any userEntity already on the request with a new one holding the logged-in
		/// user's id, so the procedure gets the user inside the encoded XML rather than as a
		/// separate parameter; the caller's request object is changed as a side effect.
		/// </summary>
		public GetCloudClientInfoListResp GetLMCloudClientList(int LoggedInUserId, GetCloudClientInfoListReq req)
		{
			req.userEntity = new UserEntity();
			req.userEntity.userId = LoggedInUserId;

			var cmd = new SqlCommand("GetLMCloudClientList");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter
			{
				ParameterName = "@i_xml",
				Value = XMLEncoder.encode(req),
				SqlDbType = SqlDbType.Xml
			});
			// The procedure writes its reply XML to this parameter, so it can only be read after
			// ExecuteStoredProcedure has returned.
			var output = new SqlParameter("@o_xml", SqlDbType.Xml);
			output.Direction = ParameterDirection.Output;
			cmd.Parameters.Add(output);

			ExecuteStoredProcedure(cmd);
			// The new response instance passed as the second argument gives ReadXml the target to
			// fill; the 'as' cast yields null if the decoded object is not a
			// GetCloudClientInfoListResp.
			return (XMLDecoder.ReadXml(output.Value.ToString(), new GetCloudClientInfoListResp()) as GetCloudClientInfoListResp);
		}

		/// <summary>
		/// Same encode, execute and decode path as above, but the request is sent unchanged, with
		/// no user id added.
		/// </summary>
		public GetDisplayNameForFieldNamesResp GetLMNamesFromSolrFieldNames(GetDisplayNameForFieldNamesReq req)
		{
			var cmd = new SqlCommand("GetLMNamesFromSolrFieldNames");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter
			{
				ParameterName = "@i_xml",
				Value = XMLEncoder.encode(req),
				SqlDbType = SqlDbType.Xml
			});
			var output = new SqlParameter("@o_xml", SqlDbType.Xml);
			output.Direction = ParameterDirection.Output;
			cmd.Parameters.Add(output);

			ExecuteStoredProcedure(cmd);
			return (XMLDecoder.ReadXml(output.Value.ToString(), new GetDisplayNameForFieldNamesResp()) as GetDisplayNameForFieldNamesResp);
		}

		/// <summary>
		/// Takes a request keyed by template id and calls the same GetLMListOfTemplate procedure as
		/// the GetListOfTemplatesReq overload further down, so both return the same response type.
		/// </summary>
		public GetListOfTemplatesResp GetGetListOfTemplate(GetListOfTemplatesByTemplateId request)
		{
			SqlCommand cmd = new SqlCommand("GetLMListOfTemplate");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter
			{
				ParameterName = "@i_xml",
				Value = XMLEncoder.encode(request),
				SqlDbType = SqlDbType.Xml
			});
			var output = new SqlParameter("@o_xml ", SqlDbType.Xml);
			output.Direction = ParameterDirection.Output;
			cmd.Parameters.Add(output);

			ExecuteStoredProcedure(cmd);
			return XMLDecoder.ReadXml(output.Value.ToString(), new GetListOfTemplatesResp()) as GetListOfTemplatesResp;
		}

		/// <summary>
		/// The user id goes in as its own parameter with no SqlDbType set, so its SQL type is
		/// inferred from the int value; the request XML follows in a second parameter.
		/// </summary>
		public SharedListResp LMGetSharedList(int userId, GetSharedListReq request)
		{
			var cmd = new SqlCommand("LMGetSharedList");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter
			{
				ParameterName = "@userid",
				Value = userId,
			});

			cmd.Parameters.Add(new SqlParameter
			{
				ParameterName = "@inputxml_req",
				Value = XMLEncoder.encode(request),
				SqlDbType = SqlDbType.Xml
			});
			// Parameter names here differ from the "@o_xml" form used by other methods; each name
			// has to match what the called procedure declares, or the call fails or the reply is
			// not bound.
			var output = new SqlParameter("@o_xmlMsg", SqlDbType.Xml);
			output.Direction = ParameterDirection.Output;
			cmd.Parameters.Add(output);

			ExecuteStoredProcedure(cmd);
			return XMLDecoder.ReadXml(output.Value.ToString(), new SharedListResp()) as SharedListResp;
		}


        /// <summary>
        /// Reads the status of uploaded files, using the same single-request-in, single-XML-out
        /// pattern.
        /// </summary>
        public LMUploadedFileStatusResp GetLMUploadedFileStatus(LMUploadedFileStatusReq request)
        {
			var cmd = new SqlCommand("GetLMUploadedFileStatus");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter
			{
				ParameterName = "@i_xml",
                Value = XMLEncoder.encode(request),
				SqlDbType = SqlDbType.Xml,
			});
            var output = new SqlParameter("@o_xml ", SqlDbType.Xml);
            output.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(output);

            ExecuteStoredProcedure(cmd);
            return XMLDecoder.ReadXml(output.Value.ToString(), new LMUploadedFileStatusResp()) as LMUploadedFileStatusResp;
        }


        /// <summary>
        /// Also called by UpdateLMSubTaskOptions, which builds its own GetSearchListReq to fetch
        /// every search for one app type.
        /// </summary>
        public SearchListResp LMGetSearchList(int userId, GetSearchListReq request)
		{
			var cmd = new SqlCommand("LMGetSearchList");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter
			{
				ParameterName = "@userId",
				Value = userId,
			});

			cmd.Parameters.Add(new SqlParameter
			{
				ParameterName = "@inputxml_req",
				Value = XMLEncoder.encode(request),
				SqlDbType = SqlDbType.Xml
			});
			var output = new SqlParameter("@o_xmlMsg", SqlDbType.Xml);
			output.Direction = ParameterDirection.Output;
			cmd.Parameters.Add(output);

			ExecuteStoredProcedure(cmd);
			return XMLDecoder.ReadXml(output.Value.ToString(), new SearchListResp()) as SearchListResp;
		}

		/// <summary>
		/// Sends the unshare request to the LMPopulateSharedEntityInfo procedure; the user id is
		/// added through the SqlParameter(name, value) constructor, so its type is inferred from
		/// the int.
		/// </summary>
		public SharedEntityOpResponse LMUnshareSharedEntityInfo(int userId, UnShareSharedEntityReq request)
		{
			var cmd = new SqlCommand("LMPopulateSharedEntityInfo");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter("@userId", userId));

			cmd.Parameters.Add(new SqlParameter
			{
				ParameterName = "@inputXml",
				Value = XMLEncoder.encode(request),
				SqlDbType = SqlDbType.Xml
			});
			var output = new SqlParameter("@outputXml ", SqlDbType.Xml);
			output.Direction = ParameterDirection.Output;
			cmd.Parameters.Add(output);

			ExecuteStoredProcedure(cmd);
			return XMLDecoder.ReadXml(output.Value.ToString(), new SharedEntityOpResponse()) as SharedEntityOpResponse;
		}

		/// <summary>
		/// Sends a template operation to LMPopulateTemplateInfo and decodes the reply as a template
		/// list rather than a separate operation result.
		/// </summary>
		public GetListOfTemplatesResp LMtemplateOperations(int userId, LMTemplateOperationReq request)
		{
			SqlCommand cmd = new SqlCommand("LMPopulateTemplateInfo");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter("@userId", userId));
			cmd.Parameters.Add(new SqlParameter
			{
				ParameterName = "@inputXml",
				Value = XMLEncoder.encode(request),
				SqlDbType = SqlDbType.Xml
			});
			var output = new SqlParameter("@outputXml ", SqlDbType.Xml);
			output.Direction = ParameterDirection.Output;
			cmd.Parameters.Add(output);

			ExecuteStoredProcedure(cmd);
			return XMLDecoder.ReadXml(output.Value.ToString(), new GetListOfTemplatesResp()) as GetListOfTemplatesResp;
		}

		/// <summary>
		/// Overload taking a GetListOfTemplatesReq; same procedure and response as the template-id
		/// overload above.
		/// </summary>
		public GetListOfTemplatesResp GetGetListOfTemplate(GetListOfTemplatesReq request)
		{
			SqlCommand cmd = new SqlCommand("GetLMListOfTemplate");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter
			{
				ParameterName = "@i_xml",
				Value = XMLEncoder.encode(request),
				SqlDbType = SqlDbType.Xml
			});
			var output = new SqlParameter("@o_xml ", SqlDbType.Xml);
			output.Direction = ParameterDirection.Output;
			cmd.Parameters.Add(output);

			ExecuteStoredProcedure(cmd);
			return XMLDecoder.ReadXml(output.Value.ToString(), new GetListOfTemplatesResp()) as GetListOfTemplatesResp;
		}

		/// <summary>
		/// Overload of LMGetSharedList with the request first and the user id second; it calls the
		/// same procedure with the same parameters.
		/// </summary>
		public SharedListResp LMGetSharedList(GetSharedListReq request, int userId)
		{
			var cmd = new SqlCommand("LMGetSharedList");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter
			{
				ParameterName = "@userid",
				Value = userId,
			});

			cmd.Parameters.Add(new SqlParameter
			{
				ParameterName = "@inputxml_req",
				Value = XMLEncoder.encode(request),
				SqlDbType = SqlDbType.Xml
			});
			var output = new SqlParameter("@o_xmlMsg ", SqlDbType.Xml);
			output.Direction = ParameterDirection.Output;
			cmd.Parameters.Add(output);

			ExecuteStoredProcedure(cmd);
			return XMLDecoder.ReadXml(output.Value.ToString(), new SharedListResp()) as SharedListResp;
		}

		/// <summary>
		/// Looks up one search by id; only the int id is sent, with no request XML.
		/// </summary>
		public SearchInfo LMGetSearchInfoById(int searchId)
		{
			var cmd = new SqlCommand("LMGetSearchInfoById");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter
			{
				ParameterName = "@searchId",
				Value = searchId
			});
			var output = new SqlParameter("@o_xmlMsg ", SqlDbType.Xml);
			output.Direction = ParameterDirection.Output;
			cmd.Parameters.Add(output);

			ExecuteStoredProcedure(cmd);
			return XMLDecoder.ReadXml(output.Value.ToString(), new SearchInfo()) as SearchInfo;
		}

		/// <summary>
		/// Unlike the other methods, this one passes null as the decode target and casts
		/// afterwards, so the response type is not fixed before decoding.
		/// </summary>
		public ProcessingInfoBase LMSearchOperations(SearchOperationReq request, int userId)
		{
			// Set only in the null branch below, where it is both logged and kept locally.
			string errorMessage = string.Empty;
			SqlCommand cmd = new SqlCommand("LMSearchOperations");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter
			{
				ParameterName = "@userId",
				Value = userId
			});

			cmd.Parameters.Add(new SqlParameter
			{
				ParameterName = "@inputxml_req",
				Value = XMLEncoder.encode(request),
				SqlDbType = SqlDbType.Xml
			});
			var output = new SqlParameter("@o_xmlMsg ", SqlDbType.Xml);
			output.Direction = ParameterDirection.Output;
			cmd.Parameters.Add(output);

			ExecuteStoredProcedure(cmd);

			var result = XMLDecoder.ReadXml(output.Value.ToString(), null);

			// A null decode result is logged as an error and replaced by an empty
			// ProcessingInfoBase, so callers get an object instead of null in that case; a
			// non-null result of another type still turns into null through the 'as' cast.
			if (result == null)
			{
				errorMessage = "Invalid response received from DB";
				Logger.Write(Severity.Error, errorMessage, nameof(this.LMSearchOperations));
				result = new ProcessingInfoBase();
			}

			return result as ProcessingInfoBase;
		}

        /// <summary>
        /// Reads the field list for monitoring policies; the raw reply string is logged at Info
        /// level before it is decoded.
        /// </summary>
        public GetDisplayNameForFieldNamesResp FieldsForMonitoringPolicy(GetDisplayNameForFieldNamesReq request)
        {
			var cmd = new SqlCommand("AppFieldsForMonitoringPolicy");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter("@i_xml", SqlDbType.Xml) {Value = XMLEncoder.encode(request), Direction = ParameterDirection.Input });

			// Declared InputOutput with an empty-string value, so an empty string is also sent
			// into the procedure as this parameter's input before the reply replaces it.
			var output = new SqlParameter("@o_xml", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.InputOutput };
			cmd.Parameters.Add(output);

			ExecuteStoredProcedure(cmd);

			var outputString = output.Value.ToString();
			Logger.Write(Severity.Info, "Database Response : " + outputString, nameof(this.FieldsForMonitoringPolicy));
			return XMLDecoder.ReadXml(outputString, new GetDisplayNameForFieldNamesResp()) as GetDisplayNameForFieldNamesResp;
		}

		/// <summary>
		/// Only the user id is sent; the reply is the global policy list, logged at Info level and
		/// then decoded.
		/// </summary>
		public LogMonitoringMsg.GetMonitoringPolicyResponse GetGlobalMonitoringPolicyList(int userId)
        {
			SqlCommand cmd = new SqlCommand("LMGetGlobalMonitoringPolicy");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });

			var output = new SqlParameter("@o_xmlMsg", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.InputOutput };
			cmd.Parameters.Add(output);

			ExecuteStoredProcedure(cmd);

			var outputString = output.Value.ToString();
			Logger.Write(Severity.Info, "Database Response : " + outputString, nameof(this.GetGlobalMonitoringPolicyList));
			return XMLDecoder.ReadXml(outputString, new LogMonitoringMsg.GetMonitoringPolicyResponse()) as LogMonitoringMsg.GetMonitoringPolicyResponse;
		}

		/// <summary>
		/// Sends the user id and the encoded request together; the reply is logged at Info level
		/// before decoding.
		/// </summary>
		public GetMonitoringPoliciesListResp LMGetMonitoringPolicyList(GetMonitoringPoliciesListReq request, int userId)
        {
			var cmd = new SqlCommand("LMGetMonitoringPolicy");
			cmd.CommandType = CommandType.StoredProcedure;

			cmd.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
			cmd.Parameters.Add(new SqlParameter("@inputxml_req", SqlDbType.Xml) { Value = XMLEncoder.encode(request), Direction = ParameterDirection.Input });
			var output = new SqlParameter("@o_xmlMsg", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.InputOutput };
			cmd.Parameters.Add(output);

			ExecuteStoredProcedure(cmd);

			var outputString = output.Value.ToString();
			Logger.Write(Severity.Info, "Database Response : " + outputString, nameof(this.LMGetMonitoringPolicyList));
			return XMLDecoder.ReadXml(outputString, new GetMonitoringPoliciesListResp()) as GetMonitoringPoliciesListResp;
		}

		/// <summary>
		/// Works on resp in place: it removes tasks whose search app type differs from
		/// monitoringAppType and copies search details into the tasks that remain; nothing is
		/// returned.
		/// </summary>
		public void UpdateLMSubTaskOptions(GetTaskListResp resp, int monitoringAppType, int userId)
		{
			// A null response, a null task list or an empty task list leaves resp untouched and
			// skips the database call.
			if(resp == null || resp.taskDetail == null || resp.taskDetail.Count == 0)
			{
				return;
			}
			// Asks for searches from every owner, not just the caller, at basic info level and
			// with no paging, limited to status 2 and the requested app type.
			GetSearchListReq getSearchListReq = new GetSearchListReq();
			getSearchListReq.includeMySearchesOnly = false;
			getSearchListReq.infoLevel = LogMonitoringMsg.InfoLevel.LevelBasic;
			getSearchListReq.pageInfo = null;

			getSearchListReq.status = 2;
			getSearchListReq.appType = (MonitoringApplicationType)monitoringAppType;

			SearchListResp searchListResp = LMGetSearchList(userId, getSearchListReq);
            // With no searches returned, the method stops here, so no task is removed and no
            // option is filled in.
            if (searchListResp == null || searchListResp.searchInfoList == null || searchListResp.searchInfoList.Count == 0)
            {
				return;
            }
			// Indexes searches by searchId for lookup per task; null entries are skipped, and for
			// a duplicate id the first entry is kept.
			Dictionary<UInt64, SearchInfo> searchResultDic = new Dictionary<ulong, SearchInfo>();
			foreach (SearchInfo info in searchListResp.searchInfoList)
			{

				if (info == null)
				{
					continue;
				}

				if (!searchResultDic.ContainsKey(info.searchId))
				{
					searchResultDic[info.searchId] = info;
				}
			}

			// The index is managed by hand because tasks are removed from the list while it is
			// being walked.
			for (int i = 0; i < resp.taskDetail.Count; ++i)
            {
				TaskInfo taskInfo = resp.taskDetail[i];
				if(taskInfo == null || taskInfo.subTasks ==null || taskInfo.subTasks.Count == 0)
                {
					continue;
                }
				// Only the first subtask is examined; missing option objects along the chain are
				// created here, so the tasks end up holding these new empty options and the reads
				// below cannot hit a null.
				if(taskInfo.subTasks[0].options == null)
				{
					taskInfo.subTasks[0].options = new JobOption();
				}
				if(taskInfo.subTasks[0].options.adminOpts ==null)
				{
					taskInfo.subTasks[0].options.adminOpts = new AdminOption();
				}
				if (taskInfo.subTasks[0].options.adminOpts.logMonitoringSearchOption == null)
				{
					taskInfo.subTasks[0].options.adminOpts.logMonitoringSearchOption = new LogMonitoringSearchOption();
				}
				if (taskInfo.subTasks[0].options.adminOpts.logMonitoringSearchOption.search == null)
				{
					taskInfo.subTasks[0].options.adminOpts.logMonitoringSearchOption.search = new SearchInfoOption();
				}
				//as the search info is not updated with the view for no of logs hence considering every thing as a log 
				if (taskInfo.subTasks[0].options.adminOpts.logMonitoringSearchOption.search.appType == MonitoringApplicationType.MONITOR_APP_UNKNOWN)
				{
					// As a result, a task with an unknown app type is kept only when
					// monitoringAppType is the log viewer type and is removed for any other type.
					taskInfo.subTasks[0].options.adminOpts.logMonitoringSearchOption.search.appType = TMMsgMsg.MonitoringApplicationType.MONITOR_APP_LOGVIEWER;
				}

				//if the res.taskdetail not matched with the current App id , then remove it from the resp
				if (taskInfo.subTasks[0].options.adminOpts.logMonitoringSearchOption.search.appType != (MonitoringApplicationType)monitoringAppType)
				{
					// After RemoveAt, the next task shifts into index i, so i is decremented; for
					// example, removing index 2 of 5 moves the old index 3 to 2, and the ++i
					// brings the loop back to 2 instead of skipping it.
					resp.taskDetail.RemoveAt(i);
					i--;

				}
				else if (searchResultDic.ContainsKey(taskInfo.subTasks[0].options.adminOpts.logMonitoringSearchOption.search.searchId))
				{
					// Copies name, privacy flag, creator, status and URL info from the matching
					// search into the task's search option; a task whose searchId has no match
					// keeps its existing values.
					var searchInfo = searchResultDic[taskInfo.subTasks[0].options.adminOpts.logMonitoringSearchOption.search.searchId];
					if (searchInfo != null)
					{
						taskInfo.subTasks[0].options.adminOpts.logMonitoringSearchOption.search.searchName = searchInfo.searchName;
						taskInfo.subTasks[0].options.adminOpts.logMonitoringSearchOption.search.isPrivate = searchInfo.isPrivate;
						taskInfo.subTasks[0].options.adminOpts.logMonitoringSearchOption.search.creator = searchInfo.creator;
						taskInfo.subTasks[0].options.adminOpts.logMonitoringSearchOption.search.status = searchInfo.status;
						taskInfo.subTasks[0].options.adminOpts.logMonitoringSearchOption.search.urlInfo = searchInfo.urlInfo;
					}
				}

			}


		}
        /// <summary>
        /// The enum is sent as its int value through the SqlParameter(name, value) constructor.
        /// </summary>
        public MonitoringPolicyEntityListResp GetMonitoringPolicyListForType(MonitoringType type)
        {
			SqlCommand cmd = new SqlCommand("LMGetMonitoringPolicyListForType");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter("@monitoringPolicyType", (int)type));
			var output = new SqlParameter("@o_xmlMsg ", SqlDbType.Xml);
			output.Direction = ParameterDirection.Output;
			cmd.Parameters.Add(output);

			ExecuteStoredProcedure(cmd);
			return XMLDecoder.ReadXml(output.Value.ToString(), new MonitoringPolicyEntityListResp()) as MonitoringPolicyEntityListResp;

		}

        /// <summary>
        /// The typed reply comes from ExecuteScalar for reIndexTimeRangeResp instead of from
        /// ExecuteStoredProcedure followed by decoding the output parameter.
        /// </summary>
        public reIndexTimeRangeResp LMGetUnloadedCoresTimeInterval(int userId, GetReIndexTimeRangeReq request)
        {
			var cmd = new SqlCommand("LMGetUnloadedCoresTimeInterval");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
			cmd.Parameters.Add(new SqlParameter("@inputXml", SqlDbType.Xml) { Value = XMLEncoder.encode(request), Direction = ParameterDirection.Input });
			var output = new SqlParameter("@outputXml ", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output };
			cmd.Parameters.Add(output);

			return ExecuteScalar<reIndexTimeRangeResp>(cmd);
		}

        /// <summary>
        /// Overload without a user id: the request is encoded as the caller built it, with no
        /// userEntity set, and the raw reply is logged at Info level before decoding.
        /// </summary>
        public GetCloudClientInfoListResp GetLMCloudClientList(GetCloudClientInfoListReq request)
        {
			var cmd = new SqlCommand("GetLMCloudClientList");
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add(new SqlParameter("@i_xml", SqlDbType.Xml) { Value = XMLEncoder.encode(request), Direction = ParameterDirection.Input });

			var output = new SqlParameter("@o_xml", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.InputOutput };
			cmd.Parameters.Add(output);

			ExecuteStoredProcedure(cmd);

			var outputString = output.Value.ToString();
			Logger.Write(Severity.Info, "Database Response : " + outputString, nameof(this.GetLMCloudClientList));
			return XMLDecoder.ReadXml(outputString, new GetCloudClientInfoListResp()) as GetCloudClientInfoListResp;
        }
        
		/// <summary>
		/// Returns the syslog policies and an error string in one tuple; the error string stays
		/// empty on success, and on failure the list comes back empty rather than null.
		/// </summary>
		public (List<SyslogPolicyEntity>, string) GetSyslogStatus()
        {
			var syslogPolicies = new List<SyslogPolicyEntity>();
			string error = string.Empty;

			// Joins each policy to its property row named by @sendToSyslog and leaves out deleted
			// policies; both tables are read WITH (NOLOCK), so the read does not wait on locks
			// held by writers.
			string selectQuery = "select MP.MonitorPolicyName, MP.status, " +
						"MPProp.attrVal " +
						"from APP_MonitoringPolicy MP with (NOLOCK), " +
						"APP_MonitoringPolicyProp MPProp with (NOLOCK) " +
						"where MP.monitorPolicyId = MPProp.monitorPolicyId " +
						"AND MPProp.attrName = @sendToSyslog " +
						"AND MP.status <> @status";
			// The property name and the deleted-status value go in as parameters instead of being
			// concatenated into the SQL text.
			var dt = ExecuteSelect(selectQuery, ("@sendToSyslog", (object)"Send to Syslog"), ("@status", (object)(int)MonitorPolicyStatus.MP_STATUS_DELETED));
			// The null-conditional check sends a null table, a null row collection and zero rows
			// down the same else branch, so a system with no matching policies also returns the
			// error string.
			if (dt?.Rows?.Count > 0)
			{
				foreach (DataRow dr in dt.Rows)
				{
					var syslogPolicy = new SyslogPolicyEntity();
					// The entity's name is taken from the property's attrVal column, not from
					// MonitorPolicyName.
					syslogPolicy.name = dr["attrVal"].ToString();
					// Deleted policies were already filtered out by the query, so any status other
					// than disabled counts as enabled.
					syslogPolicy.enabled = !(Convert.ToInt32(dr["status"]) == (int)MonitorPolicyStatus.MP_STATUS_DISABLED);
					syslogPolicies.Add(syslogPolicy);
					
				}
			}
			else
            {
				Logger.Write(Severity.Error, $"Error while getting syslog policies.", nameof(GetSyslogStatus));
				error = "Error while getting syslog policies.";
			}

			return (syslogPolicies, error);

		}
	}

}
