/*
 * Wraps stored procedures and a few inline queries against the CommServe database for several
 * areas: region mapping, replication vendors, job and task details, job summaries and error
 * counts, client locking, laptop and device listings, and log-monitoring dashboards and policies.
 * Most methods follow one path. The request object is serialized with XMLEncoder and bound as an
 * input parameter, an output parameter is added, and the command runs through the inherited
 * helpers. The output value is then decoded with XMLDecoder.ReadXml into a new response object.
 * Other methods return the ExecuteScalar<T> result or read rows from ExecuteSelect. Each call
 * builds its own SqlCommand, so the methods share only the inherited helpers and Logger.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

using System.Linq;
using System.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Xml;
using System.Net.Http;
using System.Net.Mail;

using Microsoft.Extensions.Configuration;
using System.Data.Common;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase, 
        ICVAlertDbContext, 
        IAppFolderConfigDbContext,
        ICVArchiverDbContext,
        IBrowseDBContext,
        ICVClientDbContext,
        ICVCloudConnectorDbContext,
        ICommServeRESTApiDBContext,
        ICVCompanyDbContext,
        IDiscussionDbContext,
        IDistributedStorageDbContext,
        IDistributedSystemDbContext,
        IDM2DbContext,
        IEmailTemplateDbContext,
        IExchangeDbContext,
        IFirewallDbContext,
        ICVIDAEntityDbContext,
        ICViDASqlDBContext,
        IndexingDbContext,
        IIntelliSnapDbContext,
        IJobManagerDbContext,
        ILaptopClientDbContext,
        ILogMonitoringDbContext,
        ICVMCCDbContext,
        ICVMediaManagementDbContext,
        ICVMongoDBContext,
        IOffice365DbContext,
        ICVEdgePlanDbContext,
        ICVRegionDbContext,
        ICVReplicationDbContext,
        ICVReportsDbContext,
        ICVAuthDbContext,
        IShareDBContext,
        IStorageProvRESTApiDBContext,
        ICVTMDataContext,
        ICVTaskMgrUtilDBContext,
        ICVThirdPartyAppsDbContext,
        ICVTMTaskDbContext,
        ICVUsersDbContext,
        IVirtualizationDbContext,
        IWorkflowDbContext
    {

        /// <summary>
        /// Reads the region map for one copy and application through archGetCopyAppRegionMap,
        /// passing copyId, appId and srcRegionId as int parameters. It sets status to 0 when at
        /// least one row comes back and to -1 when none do. Rows are read by column position, not
        /// name, so the procedure's columns must stay in this order: source id, name, code, then
        /// destination id, name, code.
        /// </summary>
        public AppMsg.ListRegionMappingResp ListRegionMapping(
        AppMsg.ListRegionMappingReq request)
        {
            SqlCommand sqlCmd = new SqlCommand();

            sqlCmd.CommandText = "archGetCopyAppRegionMap";
            sqlCmd.CommandType = CommandType.StoredProcedure;
            SqlParameter i_copyId = new SqlParameter
            {
                ParameterName = "@i_copyId",
                SqlDbType = SqlDbType.Int,
                Value = request.copyId
            };

            SqlParameter i_appId = new SqlParameter
            {
                ParameterName = "@i_appId",
                SqlDbType = SqlDbType.Int,
                Value = request.appId
            };

            SqlParameter i_srcRegionId = new SqlParameter
            {
                ParameterName = "@i_srcRegionId",
                SqlDbType = SqlDbType.Int,
                Value = request.srcRegionId
            };          
            
            sqlCmd.Parameters.AddRange(new[] { i_copyId, i_appId, i_srcRegionId });

            var response = new AppMsg.ListRegionMappingResp();
            // The list is created before the query runs, so callers on the no-row path get an
            // empty map rather than null.
            response.regionMap = new List<AppMsg.ArchGetCopyAppRegion>();

            try
            {
                var result = ExecuteSelect(sqlCmd);

                // With no rows, the method logs the case and sets status -1 but still returns the
                // response, so callers must check status to tell "no mapping" from success.
                if (result.Rows.Count == 0)
                {
                    Logger.Write(Severity.Info, string.Format("No mapping available"), nameof(ListRegionMapping), 1038);
                    response.status = -1;
                }
                else if (result is { })
                {
                    foreach (DataRow row in result.Rows)
                    {
                        // Columns 0 and 3 are unboxed straight to int, so they must come back as
                        // SQL int; the name and code columns go through ToString, which turns a
                        // database null into an empty string.
                        AppMsg.ArchGetCopyAppRegion regionMapdata = new AppMsg.ArchGetCopyAppRegion
                        {
                            srcRegionId = (int)row[0],
                            srcRegionName = row[1].ToString(),
                            srcRegionCode = row[2].ToString(),
                            destRegionId = (int)row[3],
                            destRegionName = row[4].ToString(),
                            destRegionCode = row[5].ToString()
                        };
                        response.regionMap.Add(regionMapdata);

                    }
                    response.status = 0;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a cast error on a row, is logged with its full text. It
                // is then rethrown as a plain Exception whose message holds the original
                // exception's ToString output, stack trace included.
                Logger.Write(Severity.Error, ex.ToString(), nameof(ListRegionMapping), 1063);
                throw new Exception(ex.ToString());
            }

            return response;
        }
        
        /// <summary>
        /// Sends the user id and locale to MM_SMGetReplicationVendorEntities and returns whatever
        /// ExecuteScalar&lt;T&gt; produces for the vendor response type.
        /// </summary>
        public AppMsg.GetReplicationVendorsResp GetReplicationVendorEntities(int userId, int locale)
        {
            var dbCmd = new SqlCommand("MM_SMGetReplicationVendorEntities")
            {
                CommandType = CommandType.StoredProcedure
            };

            dbCmd.Parameters.Add(new SqlParameter("@i_userId", userId));
            dbCmd.Parameters.Add(new SqlParameter("@i_localeId", locale));

            return ExecuteScalar<AppMsg.GetReplicationVendorsResp>(dbCmd);
        }
        /// <summary>
        /// Convenience overload: wraps a job id and the attempt flag in a JobDetailRequest with
        /// selectOutput fixed to false, then delegates to the request-based overload.
        /// </summary>
        public JobManagerMsg.JobDetailResponse GetRunningJobDetails(int userId, long jobId, bool showAttempt)
        {
            var request = new JobManagerMsg.JobDetailRequest
            {
                jobId = jobId,
                showAttempt = showAttempt,
                selectOutput = false
            };
            return GetRunningJobDetails(userId, request);
        }

        public JobManagerMsg.JobDetailResponse GetRunningJobDetails(int userId, JobManagerMsg.JobDetailRequest request)
        {
            var dbCmd = new SqlCommand("JMGetRunningJobDetails")
            {
                CommandType = CommandType.StoredProcedure
            };
            dbCmd.Parameters.Add(new SqlParameter("@i_userId", userId));
            dbCmd.Parameters.Add(new SqlParameter("@i_xml", XmlManagedMsg.XMLEncoder.encode(request)));
            dbCmd.Parameters.Add(new SqlParameter("@o_xml", SqlDbType.Xml)
            {
                Direction = ParameterDirection.Output
            });
            return ExecuteScalar<JobManagerMsg.JobDetailResponse>(dbCmd);
        }
        public TMMsgMsg.GetTaskDetailResp GetTaskDetails(int taskId, int userId, int localeId)
        {
            // The three ints are formatted positionally into the EXEC text, so their order here
            // (task, user, locale) must match TM_GetTaskDetail's parameter order.
            string query = string.Format("EXEC TM_GetTaskDetail {0}, {1}, {2}", taskId, userId, localeId);
            return ExecuteScalar<TMMsgMsg.GetTaskDetailResp>(query);
        }

        /// <summary>
        /// Calls the running-job summary wrapper procedure with the user id and the XML-encoded
        /// list request; the response comes from ExecuteScalar&lt;T&gt;.
        /// </summary>
        public JobManagerMsg.JobListResponse GetRunningJobSummary(int userId, JobManagerMsg.JobListRequest jobListRequest)
        {
            var dbCmd = new SqlCommand("JMGetRunningJobSummaryWrapper")
            {
                CommandType = CommandType.StoredProcedure
            };
            dbCmd.Parameters.Add(new SqlParameter("@i_userId", userId));
            dbCmd.Parameters.Add(new SqlParameter("@i_xml", XmlManagedMsg.XMLEncoder.encode(jobListRequest)));
            // Size -1 makes @o_text an nvarchar(max) output, so a long summary text is not cut to
            // a fixed length.
            dbCmd.Parameters.Add(new SqlParameter("@o_text", SqlDbType.NVarChar)
            {
                Direction = ParameterDirection.Output,
                Size = -1
            });
            return ExecuteScalar<JobManagerMsg.JobListResponse>(dbCmd) as JobManagerMsg.JobListResponse;
        }
        /// <summary>
        /// Sends the XML-encoded load-detail request to JMGetLoadDetail with an Xml output
        /// parameter and returns the ExecuteScalar&lt;T&gt; result. Unlike most methods here, no
        /// user id is passed.
        /// </summary>
        public JobManagerMsg.LoadDetailResp GetLoadDetail(JobManagerMsg.LoadDetailReq loadDetailReq)
        {
            var dbCmd = new SqlCommand("JMGetLoadDetail")
            {
                CommandType = CommandType.StoredProcedure
            };

            dbCmd.Parameters.Add(new SqlParameter("@inXmlReq", XmlManagedMsg.XMLEncoder.encode(loadDetailReq)));            
            dbCmd.Parameters.Add(new SqlParameter("@outXmlResp", SqlDbType.Xml)
            {
                Direction = ParameterDirection.Output
            });

            return ExecuteScalar<JobManagerMsg.LoadDetailResp>(dbCmd);
        }
        public JobManagerMsg.JobSummaryResp GetJobsSummary(int userId, JobManagerMsg.JobSummaryReq request)
        {
            var dbCmd = new SqlCommand("JMGetJobSummary");
            dbCmd.Parameters.Add(new SqlParameter("@i_userId", userId));
            dbCmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@inXmlReq",
                Value = XmlManagedMsg.XMLEncoder.encode(request),
                SqlDbType = SqlDbType.Xml,
            });

            // The output parameter is kept in a local, because its Value holds the result only
            // after ExecuteStoredProcedure returns.
            SqlParameter resultParam = new SqlParameter("@outXmlResp", SqlDbType.Xml)
            {
                Direction = ParameterDirection.Output
            };
            dbCmd.Parameters.Add(resultParam);

            ExecuteStoredProcedure(dbCmd);

            // A database null in the output becomes an empty string through ToString, and that
            // empty string is what ReadXml then receives.
            return XmlManagedMsg.XMLDecoder.ReadXml(resultParam.Value.ToString(), new JobManagerMsg.JobSummaryResp()) as JobManagerMsg.JobSummaryResp;
        }
        /// <summary>
        /// Same request/output-XML pattern as GetJobsSummary, against JMGetJobsSuccessFailedCount,
        /// decoded into a success/fail count response.
        /// </summary>
        public JobManagerMsg.JobsSucessFailCountResp GetJobSuccessFailCount(int userId, JobManagerMsg.JobsSucessFailCountReq request)
        {
            var dbCmd = new SqlCommand("JMGetJobsSuccessFailedCount");
            dbCmd.Parameters.Add(new SqlParameter("@i_userId", userId));
            dbCmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@inXmlReq",
                Value = XmlManagedMsg.XMLEncoder.encode(request),
                SqlDbType = SqlDbType.Xml,
            });

            SqlParameter resultParam = new SqlParameter("@outXmlResp", SqlDbType.Xml)
            {
                Direction = ParameterDirection.Output
            };
            dbCmd.Parameters.Add(resultParam);

            ExecuteStoredProcedure(dbCmd);

            return XmlManagedMsg.XMLDecoder.ReadXml(resultParam.Value.ToString(), new JobManagerMsg.JobsSucessFailCountResp()) as JobManagerMsg.JobsSucessFailCountResp;
        }
        /// <summary>
        /// Same request/output-XML pattern, against JMGetTopMostJobErrors, decoded into
        /// TopMostJobErrorsResp.
        /// </summary>
        public JobManagerMsg.TopMostJobErrorsResp GetTopMostJobErrors(int userId, JobManagerMsg.TopMostJobErrorsReq request)
        {
            var dbCmd = new SqlCommand("JMGetTopMostJobErrors");
            dbCmd.Parameters.Add(new SqlParameter("@i_userId", userId));
            dbCmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@inXmlReq",
                Value = XmlManagedMsg.XMLEncoder.encode(request),
                SqlDbType = SqlDbType.Xml,
            });

            SqlParameter resultParam = new SqlParameter("@outXmlResp", SqlDbType.Xml)
            {
                Direction = ParameterDirection.Output
            };
            dbCmd.Parameters.Add(resultParam);

            ExecuteStoredProcedure(dbCmd);

            return XmlManagedMsg.XMLDecoder.ReadXml(resultParam.Value.ToString(), new JobManagerMsg.TopMostJobErrorsResp()) as JobManagerMsg.TopMostJobErrorsResp;
        }
        /// <summary>
        /// Fetches job options by sending the XML-encoded request to JMGetJobOption. No user id is
        /// passed, and the result comes from ExecuteScalar&lt;T&gt;.
        /// </summary>
        public TMMsgMsg.GetJobOptionResp JMGetJobOption(TMMsgMsg.GetJobOptionReq getJobOptionReq)
        {
            var dbCmd = new SqlCommand("JMGetJobOption")
            {
                CommandType = CommandType.StoredProcedure
            };

            dbCmd.Parameters.Add(new SqlParameter("@inXmlReq", XmlManagedMsg.XMLEncoder.encode(getJobOptionReq)));
            dbCmd.Parameters.Add(new SqlParameter("@outXmlResp", SqlDbType.Xml)
            {
                Direction = ParameterDirection.Output
            });

            return ExecuteScalar<TMMsgMsg.GetJobOptionResp>(dbCmd);
        }
        public JobManagerMsg.JobListResponse getJobsListSummaryWrapper(int userId, JobManagerMsg.JobListRequest jobListReq)
        {
            var dbCmd = new SqlCommand("JMGetRunningJobSummaryWrapper");
            dbCmd.Parameters.Add(new SqlParameter("@i_userId", userId));

            dbCmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_xml",
                Value = XmlManagedMsg.XMLEncoder.encode(jobListReq),
                SqlDbType = SqlDbType.Xml,
            });

            // The (name, type, size) constructor with size -1 declares nvarchar(max), matching the
            // output in GetRunningJobSummary.
            SqlParameter resultParam = new SqlParameter("@o_text", SqlDbType.NVarChar, -1)
            {
                Direction = ParameterDirection.Output
            };
            dbCmd.Parameters.Add(resultParam);

            ExecuteStoredProcedure(dbCmd);

            return XmlManagedMsg.XMLDecoder.ReadXml(resultParam.Value.ToString(), new JobManagerMsg.JobListResponse()) as JobManagerMsg.JobListResponse;
        }

                /// <summary>
                /// Lists job ids whose applicationId equals subClientId and whose targetClientId
                /// equals clientId. Both ints are formatted into the SELECT text. The list is empty
                /// when no rows match.
                /// </summary>
                public List<int> GetJobID(int subClientId, int clientId)
        {
            List<int> jobID = new List<int>();
            string query = string.Format("SELECT jobId FROM JMBkpJobInfo WHERE applicationId = {0} and targetClientId = {1}", subClientId, clientId);
            var dataTable = ExecuteSelect(query);
            foreach (DataRow dr in dataTable.Rows)
            {
                // The first column is unboxed to int, so jobId must come back as SQL int for this
                // cast to succeed.
                jobID.Add((int)dr[0]);
            }
            // Ids are logged comma-joined; for example, jobs 12 and 15 are written as "12,15", and
            // no matches gives an empty string.
            Logger.Write(Severity.Info, string.Format("Jobs associated to subclient {0} and client {1} is {2}", subClientId, clientId, string.Join(",", jobID.Select(x => x.ToString()))), nameof(GetJobID));


            return jobID;
        }

        /// <summary>
        /// A job counts as a restore job when at least one JMRestoreStats row carries its id; any
        /// positive row count returns true.
        /// </summary>
        public bool IsRestoreJob(long jobID)
        {
            string query = string.Format("SELECT jobId FROM JMRestoreStats WHERE jobId = {0}", jobID);
            var dataTable = ExecuteSelect(query);
            if (dataTable.Rows.Count > 0)
            {
                Logger.Write(Severity.Verbose, string.Format("Job {0} is restore job", jobID), nameof(IsRestoreJob));
                return true;
            }
            Logger.Write(Severity.Verbose, string.Format("Job {0} is not restore job", jobID), nameof(IsRestoreJob));
            return false;
        }

        /// <summary>
        /// Locks or unlocks a client through sec_LockClient. The entity type is fixed to Client,
        /// and value is passed through unchanged. The first returned row supplies o_errorCode and,
        /// when that code is nonzero, o_errorString.
        /// </summary>
        public AppMsg.GenericEntityResponse LockClient(int userId, int clientId, int value, int localeId)
        {
            AppMsg.GenericEntityResponse response = new AppMsg.GenericEntityResponse();
            string query = "sec_LockClient";
            SqlCommand cmd = new SqlCommand(query);
            cmd.Parameters.Add(new SqlParameter("@i_userId", userId));
            cmd.Parameters.Add(new SqlParameter("@i_entityId", clientId));
            cmd.Parameters.Add(new SqlParameter("@i_value", value));
            cmd.Parameters.Add(new SqlParameter("@i_type", CvEntitiesMsg.EntityType.Client));
            cmd.Parameters.Add(new SqlParameter("@i_localeId", localeId));
            cmd.CommandType = CommandType.StoredProcedure;


            var dataTable = ExecuteSelect(cmd);

            // The null-conditional chain treats a null table, null rows or zero rows alike: the
            // code becomes -1 with a fixed message.
            if (dataTable?.Rows?.Count > 0)
            {
                response.errorCode = (int)dataTable.Rows[0]["o_errorCode"];
                if (response.errorCode != 0)
                {
                    response.errorString = (string)dataTable.Rows[0]["o_errorString"];
                }
                else
                {
                    // On code 0, the procedure's text is not read; a fixed success message is set
                    // instead.
                    response.errorString = "Client Lock/Unlock Successful";
                }
            }
            else
            {
                response.errorCode = -1;
                response.errorString = "sec_LockClient didn't return error";
            }

            // Only code 0 and a fixed set of codes keep their procedure text: three single values
            // and three inclusive ranges. Any other code is rewritten to -1 with a generic
            // message. For example, 587206217 falls in the last range and is kept, while 587204851
            // is not listed and becomes -1. The -1 from the empty-result branch is also nonzero
            // and unlisted, so its text is replaced here too.
            if (response.errorCode != 0 && response.errorCode != 587204824 && response.errorCode != 587204850 && (response.errorCode < 587204859 || response.errorCode > 587204860) && response.errorCode != 587205415 && (response.errorCode < 587206076 || response.errorCode > 587206077) && (response.errorCode < 587206216 || response.errorCode > 587206218))
            {
                response.errorCode = -1;
                response.errorString = "Error: Something went wrong, please check server logs";
            }


            return response;
        }
        public AppMsg.LapTopClientLstResp GetClientSummary(AppMsg.LapTopClientListReq req, string sUserGroupGuids = "") {
                  
            //Encode the Input XMl...
            string sInputXml = XmlManagedMsg.XMLEncoder.encode(req);
            Logger.Write(Severity.Flow, "encoded xml req " + sInputXml, nameof(GetClientSummary)); //lgtm [cs/cleartext-storage-of-sensitive-information] - This is just log of encoded XML and not sensitive information.
            
            // A null encoding result ends the call with null before any database work, so callers
            // must handle a null response.
            if (sInputXml == null)
            {
                return null;
            }
            //Execute the stored procedure
            var ret = new AppMsg.LapTopClientLstResp();
            var dbCmd = new SqlCommand("APPGetLaptopClientList");
            dbCmd.Parameters.Add(new SqlParameter("@in_userGroupGUIDs", sUserGroupGuids));
            SqlParameter resultParam = new SqlParameter
            {
                ParameterName = "@xmlString",
                Value = sInputXml,
                Direction = ParameterDirection.InputOutput,
                SqlDbType = SqlDbType.Xml
            };
            dbCmd.Parameters.Add(resultParam);
            ExecuteStoredProcedure(dbCmd);
            //Parse the response
            Logger.Write(Severity.Flow, string.Format("output xml response {0}", resultParam), nameof(GetClientSummary));
            // ReadXml fills ret in place; its return value is not used.
            XmlManagedMsg.XMLDecoder.ReadXml(resultParam.Value.ToString(), ret);
            return ret;

        }
        /// <summary>
        /// Builds a request for one client with every filter flag set to true, sends it to
        /// APPGetDevices and decodes the reply from the same InputOutput parameter. Failures to
        /// encode the request, or an empty reply, are reported through respXml.error with code -1
        /// instead of an exception.
        /// </summary>
        public AppMsg.LapTopClientLstResp GetDeviceProperties(int userId, int clientId)
        {
            Logger.Write(Severity.Flow, $"Preparing to fetch device properties for device [{clientId}] and user [{userId}]", nameof(GetDeviceProperties));
            var reqXml = new AppMsg.LapTopClientListReq
            {
                user = new CvEntitiesMsg.UserEntity { userId = userId},
                client = new CvEntitiesMsg.ClientEntity { clientId = clientId},
                filter = new AppMsg.LapTopClientListFilter
                {
                    getFsLikeClients = true,
                    getAllProperties = true,
                    getContent = true,
                    getSchedules = true
                }
            };
            var reqXmlString = XmlManagedMsg.XMLEncoder.encode(reqXml);

            var respXml = new AppMsg.LapTopClientLstResp();
            if (reqXmlString != null)
            {
                var dbCmd = new SqlCommand("APPGetDevices");
                SqlParameter reqXmlParam = new SqlParameter("@xmlString", SqlDbType.Xml)
                {
                    Value = reqXmlString,
                    Direction = ParameterDirection.InputOutput
                };
                dbCmd.Parameters.Add(reqXmlParam);

                // The error code and string are declared as outputs because the procedure's
                // parameter list includes them; after execution, the method checks only the XML
                // parameter.
                SqlParameter errCodeParam = new SqlParameter("@o_errCode", SqlDbType.Int)
                {
                    Value = 0,
                    Direction = ParameterDirection.Output
                };
                dbCmd.Parameters.Add(errCodeParam);

                SqlParameter errMsgParam = new SqlParameter("@o_errString", SqlDbType.NVarChar, 1024)
                {
                    Value = string.Empty,
                    Direction = ParameterDirection.Output
                };
                dbCmd.Parameters.Add(errMsgParam);

                Logger.Write(Severity.Verbose, "Calling stored proc [APPGetDevices] with request XML [" + reqXmlString.ToString() + "]", nameof(GetDeviceProperties));
                ExecuteStoredProcedure(dbCmd);
                // A database null in the XML parameter turns into an empty string through
                // ToString, so it falls into the error branch here.
                if (!string.IsNullOrWhiteSpace(reqXmlParam.Value.ToString()))
                {
                    Logger.Write(Severity.Flow, $"Ouput XML response : " + reqXmlParam.Value.ToString(), nameof(GetDeviceProperties));
                    XmlManagedMsg.XMLDecoder.ReadXml(reqXmlParam.Value.ToString(), respXml);
                }
                else
                {
                    Logger.Write(Severity.Error, $"Failed to fetch response XML from CS DB. Exiting", nameof(GetDeviceProperties));
                    respXml.error = new AppMsg.GenericResp
                    {
                        errorCode = -1,
                        errorMessage = "[Error] Failed to fetch device properties from DB. Please check logs for more details."
                    };
                }
            }
            else
            {
                respXml.error = new AppMsg.GenericResp
                {
                    errorCode = -1,
                    errorMessage = $"[Error] Failed to create request to fetch list of device. Please check logs for more details"
                };
            }
            return respXml;
        }
        /// <summary>
        /// Lists laptops activated by or for a user or user group, passing user and locale as
        /// explicit Int inputs. It follows the same InputOutput XML and error-response pattern as
        /// GetDeviceProperties.
        /// </summary>
        public AppMsg.LaptopActivatedByUserOrUserGroupResp GetActivatedLaptops(int userId, int localeId, AppMsg.LaptopActivatedByUserOrUserGroupReq req)
        {
            Logger.Write(Severity.Flow, $"Preparing to get activated laptops for user [{userId}], locale [{localeId}]", nameof(GetActivatedLaptops));
            var reqXmlString = XmlManagedMsg.XMLEncoder.encode(req);

            var respXml = new AppMsg.LaptopActivatedByUserOrUserGroupResp();
            if (reqXmlString != null)
            {
                var dbCmd = new SqlCommand("AppGetLaptopAssociatedToUserAndUserGroup");
                dbCmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int)
                {
                    Value = userId,
                    Direction = ParameterDirection.Input
                });
                dbCmd.Parameters.Add(new SqlParameter("@i_localeId", SqlDbType.Int)
                {
                    Value = localeId,
                    Direction = ParameterDirection.Input
                });
                SqlParameter reqXmlParam = new SqlParameter("@xmlString", SqlDbType.Xml)
                {
                    Value = reqXmlString,
                    Direction = ParameterDirection.InputOutput
                };
                dbCmd.Parameters.Add(reqXmlParam);

                SqlParameter errCodeParam = new SqlParameter("@o_errorCode", SqlDbType.Int)
                {
                    Value = 0,
                    Direction = ParameterDirection.Output
                };
                dbCmd.Parameters.Add(errCodeParam);

                SqlParameter errMsgParam = new SqlParameter("@o_errorString", SqlDbType.NVarChar, 1024)
                {
                    Value = string.Empty,
                    Direction = ParameterDirection.Output
                };
                dbCmd.Parameters.Add(errMsgParam);

                Logger.Write(Severity.Verbose, "Calling stored proc [AppGetLaptopAssociatedToUserAndUserGroup] with request XML [" + reqXmlString.ToString() + "]", nameof(GetActivatedLaptops));
                ExecuteStoredProcedure(dbCmd);
                // Only a non-blank returned XML is decoded; a blank or null reply sets code -1
                // with a message about activated laptops.
                if (!string.IsNullOrWhiteSpace(reqXmlParam.Value.ToString()))
                {
                    Logger.Write(Severity.Flow, $"Ouput XML response : " + reqXmlParam.Value.ToString(), nameof(GetActivatedLaptops));
                    XmlManagedMsg.XMLDecoder.ReadXml(reqXmlParam.Value.ToString(), respXml);
                }
                else
                {
                    Logger.Write(Severity.Error, $"Failed to fetch response XML from CS DB. Exiting", nameof(GetActivatedLaptops));
                    respXml.error = new AppMsg.GenericResp
                    {
                        errorCode = -1,
                        errorMessage = "[Error] Failed to fetch activated laptops from DB. Please check logs for more details."
                    };
                }
            }
            else
            {
                respXml.error = new AppMsg.GenericResp
                {
                    errorCode = -1,
                    errorMessage = $"[Error] Failed to create request to fetch activated laptops. Please check logs for more details"
                };
            }
            return respXml;
        }

        public LogMonitoringMsg.DashBoardListResp LMGetDashBoardList(int userId, LogMonitoringMsg.GetDashBoardListReq request)
        {
            var dbCmd = new SqlCommand("LMGetDashBoardList");
            dbCmd.CommandType = CommandType.StoredProcedure;
            dbCmd.Parameters.Add(new SqlParameter("@userId", userId));
            dbCmd.Parameters.Add(new SqlParameter()
            {
                ParameterName = "@inputxml_req",
                Value = XmlManagedMsg.XMLEncoder.encode(request),
                SqlDbType = SqlDbType.Xml,
            });
            SqlParameter resultParam = new SqlParameter("@o_xmlMsg", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            dbCmd.Parameters.Add(resultParam);
            ExecuteStoredProcedure(dbCmd);

            return XmlManagedMsg.XMLDecoder.ReadXml(resultParam.Value.ToString(), new LogMonitoringMsg.DashBoardListResp()) as LogMonitoringMsg.DashBoardListResp;
        }
        public LogMonitoringMsg.DashBoardListResp LMDashBoardOperations(int userId, LogMonitoringMsg.DashBoardOperationReq request)
        {
            var dbCmd = new SqlCommand("LMDashBoardOperations");
            dbCmd.CommandType = CommandType.StoredProcedure;
            dbCmd.Parameters.Add(new SqlParameter("@userId", userId));
            dbCmd.Parameters.Add(new SqlParameter()
            {
                ParameterName = "@inputxml_req",
                Value = XmlManagedMsg.XMLEncoder.encode(request),
                SqlDbType = SqlDbType.Xml,
            });
            SqlParameter resultParam = new SqlParameter("@o_xmlMsg", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            dbCmd.Parameters.Add(resultParam);
            ExecuteStoredProcedure(dbCmd);

            return XmlManagedMsg.XMLDecoder.ReadXml(resultParam.Value.ToString(), new LogMonitoringMsg.DashBoardListResp()) as LogMonitoringMsg.DashBoardListResp;
        }
        /// <summary>
        /// Takes only scalar inputs, the user and the monitoring application type, with no request
        /// XML. It decodes the procedure's Xml output into a generic entity response.
        /// </summary>
        public LogMonitoringMsg.GenericEntityResponse LMRestoreToPrecookedDashboard(int userId, int monitoringAppType)
        {
            var dbCmd = new SqlCommand("LMRestoreToPrecookedDashboard");
            dbCmd.CommandType = CommandType.StoredProcedure;
            dbCmd.Parameters.Add(new SqlParameter("@userId", userId));
            dbCmd.Parameters.Add(new SqlParameter("@monitoringAppType", monitoringAppType));
            SqlParameter resultParam = new SqlParameter("@o_xmlMsg", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            dbCmd.Parameters.Add(resultParam);
            ExecuteStoredProcedure(dbCmd);

            return XmlManagedMsg.XMLDecoder.ReadXml(resultParam.Value.ToString(), new LogMonitoringMsg.GenericEntityResponse()) as LogMonitoringMsg.GenericEntityResponse;
        }
        public LogMonitoringMsg.GetMonitoringPoliciesListResp LMGetMonitoringPolicyForUser(int userId, LogMonitoringMsg.GetMonitoringPoliciesListReq request)
        {
            var dbCmd = new SqlCommand("LMGetMonitoringPolicy");
            dbCmd.CommandType = CommandType.StoredProcedure;
            dbCmd.Parameters.Add(new SqlParameter("@userid", userId));
            dbCmd.Parameters.Add(new SqlParameter()
            {
                ParameterName = "@inputxml_req",
                Value = XmlManagedMsg.XMLEncoder.encode(request),
                SqlDbType = SqlDbType.Xml,
            });
            SqlParameter resultParam = new SqlParameter("@o_xmlMsg", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            dbCmd.Parameters.Add(resultParam);
            ExecuteStoredProcedure(dbCmd);

            return XmlManagedMsg.XMLDecoder.ReadXml(resultParam.Value.ToString(), new LogMonitoringMsg.GetMonitoringPoliciesListResp()) as LogMonitoringMsg.GetMonitoringPoliciesListResp;
        }
        public LogMonitoringMsg.SharedEntityOpResponse LMDeleteSharedEntityInfo(int userId, LogMonitoringMsg.DeleteSharedEntityReq request)
        {
            var dbCmd = new SqlCommand("LMPopulateSharedEntityInfo");
            dbCmd.CommandType = CommandType.StoredProcedure;
            dbCmd.Parameters.Add(new SqlParameter("@userId", userId));
            dbCmd.Parameters.Add(new SqlParameter()
            {
                ParameterName = "@inputXml",
                Value = XmlManagedMsg.XMLEncoder.encode(request),
                SqlDbType = SqlDbType.Xml,
            });
            SqlParameter resultParam = new SqlParameter("@outputXml ", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            dbCmd.Parameters.Add(resultParam);
            ExecuteStoredProcedure(dbCmd);

            return XmlManagedMsg.XMLDecoder.ReadXml(resultParam.Value.ToString(), new LogMonitoringMsg.SharedEntityOpResponse()) as LogMonitoringMsg.SharedEntityOpResponse;
        
        }
        public LogMonitoringMsg.GetCloudClientInfoListResp LMGetCloudAndMonitoringPolicyList(int LoggedInUserId, LogMonitoringMsg.GetCloudAndMonitoringPolicyListReq request)
        {
            var loggedInUserId = LoggedInUserId;
            var dbCmd = new SqlCommand("LMGetCloudAndMonitoringPolicyList");
            dbCmd.CommandType = CommandType.StoredProcedure;
            dbCmd.Parameters.Add(new SqlParameter("@userId", loggedInUserId));
            dbCmd.Parameters.Add(new SqlParameter()
            {
                ParameterName = "@inputXML",
                Value = XmlManagedMsg.XMLEncoder.encode(request),
                SqlDbType = SqlDbType.Xml,
            });
            SqlParameter resultParam = new SqlParameter("@outputXML", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            dbCmd.Parameters.Add(resultParam);
            ExecuteStoredProcedure(dbCmd);

            return XmlManagedMsg.XMLDecoder.ReadXml(resultParam.Value.ToString(), new LogMonitoringMsg.GetCloudClientInfoListResp()) as LogMonitoringMsg.GetCloudClientInfoListResp;
        }
    }



}
