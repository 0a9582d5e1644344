/*
 * Media-management queries for a partial database context. Each method builds a SqlCommand, mostly
 * for a stored procedure, binds typed parameters, runs it through base-class helpers
 * (ExecuteStoredProcedure, ExecuteScalar, ExecuteSelect, ExecuteCommand) and turns the result into
 * a message object. Most results come from decoding an XML output parameter with XMLDecoder, and
 * requests that carry a message are encoded with XMLEncoder first. A few lookups are inline SQL
 * with named parameters. The MongoDB methods build a connection URL from encrypted credentials and
 * a TLS setting that is cached across calls, and gather MongoDB clients by querying two package
 * ids in turn.
 */
using AppMsg;
using CvEntitiesMsg;
using EVGuiMsg;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using static AppMgrCppSharp.CVClientCppSharp;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext,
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
        // Runs MMGetMountPathInfo with the caller's user, library and mount path ids and the
        // summary switch, then decodes the @xmlString output parameter into a
        // MediaAgentMountPathInfo. The procedure returns its whole answer through that one XML
        // output, so no result set is read.
        public MediaAgentMountPathInfo GetMountPathInfo(int i_userId, int i_libraryId, int i_mountPathId, int i_isSummary)
        {
            SqlCommand command = new SqlCommand("MMGetMountPathInfo");
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_userId", Value = i_userId, SqlDbType = SqlDbType.Int });
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_libraryId", Value = i_libraryId, SqlDbType = SqlDbType.Int });
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_mountPathId", Value = i_mountPathId, SqlDbType = SqlDbType.Int });
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_isSummary", Value = i_isSummary, SqlDbType = SqlDbType.Int });
            SqlParameter pamameter = new SqlParameter { ParameterName = "@xmlString", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            command.Parameters.Add(pamameter);

            ExecuteStoredProcedure(command);

            // The 'as' cast gives null rather than throwing if the decoded object is not a
            // MediaAgentMountPathInfo.
            return XmlManagedMsg.XMLDecoder.ReadXml(pamameter.Value.ToString(), new MediaAgentMountPathInfo()) as MediaAgentMountPathInfo;
        }

        // Lists media agents through AppGetMediaAgentList. The procedure reports its status in
        // @o_errCode and @o_errString and its payload in @o_xmlText. The error code decides which
        // message type the payload is decoded into, and both types are returned through the shared
        // ProcessingInfoBase return type.
        public ProcessingInfoBase GetMediaAgents(int i_userId, int i_localeId, int i_extendedInfo, int i_excludeDeconfigured, int i_includeMAWithWebserverOnly, ref int o_errorCode, ref string o_errStr)
        {
            SqlCommand command = new SqlCommand("AppGetMediaAgentList");

            command.Parameters.Add(new SqlParameter { ParameterName = "@i_userId", Value = i_userId, SqlDbType = SqlDbType.Int });
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_localeId", Value = i_localeId, SqlDbType = SqlDbType.Int });
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_includeExtendedInfo", Value = i_extendedInfo, SqlDbType = SqlDbType.Int });
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_excludeDeconfigured", Value = i_excludeDeconfigured, SqlDbType = SqlDbType.Int });
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_includeOnlyWebserverMA", Value = i_includeMAWithWebserverOnly, SqlDbType = SqlDbType.Int });
            SqlParameter pamameter = new SqlParameter { ParameterName = "@o_xmlText", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            command.Parameters.Add(pamameter);
            SqlParameter pamameterErrCode = new SqlParameter { ParameterName = "@o_errCode", SqlDbType = SqlDbType.Int, Direction = ParameterDirection.Output };
            command.Parameters.Add(pamameterErrCode);
            // Size -1 maps to NVARCHAR(MAX), so a long error text is not cut short on the way
            // back.
            SqlParameter paramErrStr = new SqlParameter { ParameterName = "@o_errString", SqlDbType = SqlDbType.NVarChar, Size = -1, Value = string.Empty, Direction = ParameterDirection.Output };
            command.Parameters.Add(paramErrStr);
            ExecuteStoredProcedure(command);

            // The ref values are only overwritten when the procedure returned a non-NULL value;
            // otherwise the caller's values stay. Callers should therefore pass o_errorCode as 0,
            // or a NULL code will send the call down the error branch below.
            if (paramErrStr.Value != DBNull.Value)
            {
                o_errStr = (string)paramErrStr.Value;
            }
            if (pamameterErrCode.Value != DBNull.Value)
            {
                o_errorCode = (int)pamameterErrCode.Value;
            }

            // Example: a code of 0 decodes the XML as AppMsg.GenericEntityResp holding the media
            // agent list; any other code, such as 5, decodes it as CVGuiMsg.GenericResp carrying
            // the error.
            if (o_errorCode != 0)
            {
                return XmlManagedMsg.XMLDecoder.ReadXml(pamameter.Value.ToString(), new CVGuiMsg.GenericResp()) as CVGuiMsg.GenericResp;
            }

            return XmlManagedMsg.XMLDecoder.ReadXml(pamameter.Value.ToString(), new AppMsg.GenericEntityResp()) as AppMsg.GenericEntityResp;
        }

        // ISNULL around the subquery turns both a missing policy row and a NULL column into 0, so
        // the scalar is never NULL, and the CAST returns the stored value as an int. NOLOCK lets
        // the read proceed without waiting on writers, so it may see uncommitted values.
        public int GetDefaultSnapCopy(int storagePolicyId)
        {
            string sqlQuery = "SELECT ISNULL((SELECT CAST(defaultSnapCopy AS INT) FROM archgroup WITH(NOLOCK) WHERE id = @storagePolicyId), 0)";
            return ExecuteScalar<int>(sqlQuery, ("@storagePolicyId", storagePolicyId));
        }

        // Returns the client id of an active controller of the library, or 0 when there is none.
        // LibraryControllerActive <> 0 filters out inactive controllers, and TOP 1 with no ORDER
        // BY means any one of several active controllers may be returned.
        public int GetMediaAgentForLibrary(int libraryId)
        {
            string sqlQuery = "SELECT ISNULL((SELECT TOP 1 ClientId FROM MMLibraryController WITH(NOLOCK) WHERE LibraryId = @libraryId AND LibraryControllerActive <> 0), 0)";
            return ExecuteScalar<int>(sqlQuery, ("@libraryId", libraryId));
        }

        // Fetches the storage policies visible to a user from daGetStoragePolicyForUser and maps
        // each row to a StoragePolicyEntity with only its id and name filled. The bool switches
        // are sent as 1 or 0. The returned message always has a non-null list, which is empty when
        // nothing matches.
        public UserStoragePolicyMsg GetStoragePolicesForUser(UserEntity oUser, bool fetchOnlyCIEnabledPolicies, int userCapability, bool bNoPlanEntities, bool getAllSchedules)
        {
            UserStoragePolicyMsg usrStPoliciesMsg = new UserStoragePolicyMsg();
            usrStPoliciesMsg.policies = new List<StoragePolicyEntity>();
            SqlCommand command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "daGetStoragePolicyForUser";
            
            command.Parameters.AddWithValue("@i_userId", oUser.userId);
            command.Parameters.AddWithValue("@i_fetchOnlyCIEnabled", fetchOnlyCIEnabledPolicies ? 1 : 0);
            command.Parameters.AddWithValue("@i_capability", userCapability);
            command.Parameters.AddWithValue("@i_filter", bNoPlanEntities ? 1 : 0);
            command.Parameters.AddWithValue("@getAllSchedules", getAllSchedules ? 1 : 0);

            try
            {
                // The DataView sorts rows by archGroupName, so policies come out in name order
                // whatever order the procedure returns them in; the empty row filter keeps every
                // current row.
                DataView dataView = new DataView(ExecuteSelect(command), string.Empty, "archGroupName", System.Data.DataViewRowState.CurrentRows);
                DataRow dr = null;

                for (int i = 0; i < dataView.Count; i++)
                {
                    dr = dataView[i].Row;
                    StoragePolicyEntity spEntity = new StoragePolicyEntity();
                    spEntity.storagePolicyId = Convert.ToInt32(dr["archGroupId"]);
                    spEntity.storagePolicyName = Convert.ToString(dr["archGroupName"]);
                    usrStPoliciesMsg.policies.Add(spEntity);
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether in the query or in converting a row, is logged and
                // swallowed. Policies added before the failure stay in the list, so the caller
                // gets a partial result rather than an exception.
                Logger.Write(Severity.Error, ex, "GetStoragePolicesForUser");
            }
            return usrStPoliciesMsg;
        }

        // Runs AppGetStoragePolicyInfo for one storage policy and decodes the @o_xmlText output
        // into a StoragePolicyInfoResp; iPrimaryCopyOnly is passed straight through as an int
        // switch.
        public AppMsg.StoragePolicyInfoResp GetStoragePolicyProperties(int iSpId , int iUserId,int  iPrimaryCopyOnly)
        {
            SqlCommand command = new SqlCommand("AppGetStoragePolicyInfo");

            command.Parameters.Add(new SqlParameter { ParameterName = "@i_storagePolicyId  ", Value = iSpId, SqlDbType = SqlDbType.Int });
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_primaryCopyOnly", Value = iPrimaryCopyOnly, SqlDbType = SqlDbType.Int });

            SqlParameter pamameter = new SqlParameter { ParameterName = "@o_xmlText", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            command.Parameters.Add(pamameter);

            ExecuteStoredProcedure(command);

            return XmlManagedMsg.XMLDecoder.ReadXml(pamameter.Value.ToString(), new AppMsg.StoragePolicyInfoResp()) as AppMsg.StoragePolicyInfoResp;
        }

        // Overload of GetMediaAgents that lists index server clients for a user from
        // AppGetIndexServerClients. The result always carries an errorObject: no error when rows
        // came back, ErrHSM_INVALID_INPUT_DATA when there were no rows, and
        // ErrHSM_INVALID_POLICY_ID when userId is 0.
        public DM2ContentIndexingMsg.WARegisteredSitesResp GetMediaAgents(int userId)
        {
            SqlCommand command = new SqlCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "AppGetIndexServerClients";

            command.Parameters.Add(new SqlParameter { ParameterName = "@i_userId   ", Value = userId, SqlDbType = SqlDbType.Int });
            // The query runs before the userId check, so it executes even for 0; in that case its
            // rows are not used.
            DataTable dataTable = ExecuteSelect(command);

            DM2ContentIndexingMsg.WARegisteredSitesResp resp = null;
            if (userId != 0)
            {
                if (dataTable != null && dataTable.Rows != null && dataTable.Rows.Count > 0)
                {
                    resp = new DM2ContentIndexingMsg.WARegisteredSitesResp();
                    resp.listOfSites = new List<DM2ContentIndexingMsg.WARegisterSiteData>();
                    DM2ContentIndexingMsg.WARegisterSiteData obj_;

                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        obj_ = new DM2ContentIndexingMsg.WARegisterSiteData();
                        // Columns are read by position: column 1 is the site data and column 0 the
                        // permission. The procedure's column order must stay as it is.
                        obj_.siteData = dataTable.Rows[i][1].ToString();
                        // The permission is read as text and then parsed, so a non-numeric cell
                        // throws a FormatException out of this method.
                        obj_.userPermission = Convert.ToInt32(dataTable.Rows[i][0].ToString());
                        resp.listOfSites.Add(obj_);
                    }

                    resp.errorObject = new DM2ContentIndexingMsg.Error();
                    resp.errorObject.errorCode = (int)DM2ContentIndexingMsg.Error.ErrorCode.ErrHSM_NO_ERROR;
                    resp.errorObject.errLogMessage = "List of MA found";
                }
                else
                {
                    // When there is no table or it has no rows, the response has no site list,
                    // only the error object.
                    resp = new DM2ContentIndexingMsg.WARegisteredSitesResp();
                    resp.errorObject = new DM2ContentIndexingMsg.Error();
                    resp.errorObject.errorCode = (int)DM2ContentIndexingMsg.Error.ErrorCode.ErrHSM_INVALID_INPUT_DATA;
                    resp.errorObject.errLogMessage = "Query returns null. Some error occurred.";
                }
            }
            else
            {
                resp = new DM2ContentIndexingMsg.WARegisteredSitesResp();
                resp.errorObject = new DM2ContentIndexingMsg.Error();
                resp.errorObject.errorCode = (int)DM2ContentIndexingMsg.Error.ErrorCode.ErrHSM_INVALID_POLICY_ID;
                resp.errorObject.errLogMessage = "Something wrong with Input Data";
            }
            return resp;
        }

        // Asks AppGetFBRMAList for the media agents usable for the given OS type. The user and
        // locale travel inside the request message's processing-instruction info rather than as
        // separate parameters. The whole message is encoded to XML as the single @xmlText input,
        // and ExecuteScalar reads the procedure's reply back as the same message type.
        public AppMsg.GetFBRMAList GetFBRMAList(AppMsg.OSType osType, int userId, int localeId)
        {
            SqlCommand command = new SqlCommand("AppGetFBRMAList");
            command.CommandType = CommandType.StoredProcedure;

            AppMsg.GetFBRMAList request = new AppMsg.GetFBRMAList()
            {
                osType = osType,
                processinginstructioninfo = new CvEntitiesMsg.ProcessingInstructionInfo()
                {
                    user = new CvEntitiesMsg.UserEntity()
                    {
                        userId = userId
                    },
                    locale = new CvEntitiesMsg.LocaleEntity()
                    {
                        localeId = localeId
                    }
                }
            };
            command.Parameters.Add(new SqlParameter
            {
                ParameterName = "@xmlText",
                SqlValue = XmlManagedMsg.XMLEncoder.encode(request),
                SqlDbType = SqlDbType.Xml
            });
            return ExecuteScalar<AppMsg.GetFBRMAList>(command);
        }

        // Sends the encoded request in @inOutXmlReq, an InputOutput parameter. The procedure reads
        // the request from it and writes its reply into the same parameter, which is then decoded
        // as InfrastructurePoolResp.
        public AppMsg.InfrastructurePoolResp GetInfrastructurePoolDetails(AppMsg.InfrastructurePoolGetReq request)
        {
            SqlCommand command = new SqlCommand("MMInfrastructurePoolGet");

            string inOutXmlReq = XmlManagedMsg.XMLEncoder.encode(request);
            SqlParameter inOutParameter = new SqlParameter { ParameterName = "@inOutXmlReq", Value = inOutXmlReq, SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.InputOutput };
            command.Parameters.Add(inOutParameter);
            ExecuteStoredProcedure(command);
            return XmlManagedMsg.XMLDecoder.ReadXml(inOutParameter.Value.ToString(), new AppMsg.InfrastructurePoolResp()) as AppMsg.InfrastructurePoolResp;
        }

        // The storage-replication calls below share one pattern: encode the request message to
        // XML, pass it as @xmlTextInput, and decode the @o_xmlText output into the matching
        // response type. They differ only in procedure name and message types, so a change to the
        // pattern has to be made in each of them.
        public AppMsg.GetReplicationStoragePolicyListResp GetReplicationStoragePolicyList(AppMsg.GetReplicationStoragePolicyListReq req)
        {
            SqlCommand command = new SqlCommand("SRGetReplicationStoragePolicyList");

            string xml = XmlManagedMsg.XMLEncoder.encode(req);
            SqlParameter pamameter = new SqlParameter { ParameterName = "@xmlTextInput", Value = xml, SqlDbType = SqlDbType.Xml };
            command.Parameters.Add(pamameter);
            SqlParameter outputPamameter = new SqlParameter { ParameterName = "@o_xmlText", Value = xml, SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            command.Parameters.Add(outputPamameter);

            ExecuteStoredProcedure(command);
            return XmlManagedMsg.XMLDecoder.ReadXml(outputPamameter.Value.ToString(), new AppMsg.GetReplicationStoragePolicyListResp()) as AppMsg.GetReplicationStoragePolicyListResp;
        }

        // Same pattern for the copies of replication storage policies; this procedure name has no
        // SR prefix.
        public AppMsg.GetReplicationStoragePolicyCopyListResp GetReplicationStoragePolicyCopyList(AppMsg.GetReplicationStoragePolicyCopyListReq req)
        {
            SqlCommand command = new SqlCommand("GetReplicationStoragePolicyCopyList");

            string xml = XmlManagedMsg.XMLEncoder.encode(req);
            SqlParameter pamameter = new SqlParameter { ParameterName = "@xmlTextInput", Value = xml, SqlDbType = SqlDbType.Xml };
            command.Parameters.Add(pamameter);
            SqlParameter outputPamameter = new SqlParameter { ParameterName = "@o_xmlText", Value = xml, SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            command.Parameters.Add(outputPamameter);

            ExecuteStoredProcedure(command);
            return XmlManagedMsg.XMLDecoder.ReadXml(outputPamameter.Value.ToString(), new AppMsg.GetReplicationStoragePolicyCopyListResp()) as AppMsg.GetReplicationStoragePolicyCopyListResp;
        }

        // Same encode, run and decode sequence, returning the entity details that the request asks
        // for.
        public AppMsg.GetStorageReplicationEntityDetailsResp GetStorageReplicationEntityDetails(AppMsg.GetStorageReplicationEntityDetailsReq req)
        {
            SqlCommand command = new SqlCommand("SRGetStorageReplicationEntityDetails");

            string xml = XmlManagedMsg.XMLEncoder.encode(req);
            SqlParameter pamameter = new SqlParameter { ParameterName = "@xmlTextInput", Value = xml, SqlDbType = SqlDbType.Xml };
            command.Parameters.Add(pamameter);
            SqlParameter outputPamameter = new SqlParameter { ParameterName = "@o_xmlText", Value = xml, SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            command.Parameters.Add(outputPamameter);

            ExecuteStoredProcedure(command);
            return XmlManagedMsg.XMLDecoder.ReadXml(outputPamameter.Value.ToString(), new AppMsg.GetStorageReplicationEntityDetailsResp()) as AppMsg.GetStorageReplicationEntityDetailsResp;
        }

        // Same sequence, listing storage replication entities.
        public AppMsg.GetStorageReplicationEntityListResp GetStorageReplicationEntityList(AppMsg.GetStorageReplicationEntityListReq req)
        {
            SqlCommand command = new SqlCommand("SRGetStorageReplicationEntityList");

            string xml = XmlManagedMsg.XMLEncoder.encode(req);
            SqlParameter pamameter = new SqlParameter { ParameterName = "@xmlTextInput", Value = xml, SqlDbType = SqlDbType.Xml };
            command.Parameters.Add(pamameter);
            SqlParameter outputPamameter = new SqlParameter { ParameterName = "@o_xmlText", Value = xml, SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            command.Parameters.Add(outputPamameter);

            ExecuteStoredProcedure(command);
            return XmlManagedMsg.XMLDecoder.ReadXml(outputPamameter.Value.ToString(), new AppMsg.GetStorageReplicationEntityListResp()) as AppMsg.GetStorageReplicationEntityListResp;
        }

        // Same sequence, sending a SetStorageReplicationEntityReq. Whatever the procedure writes
        // to @o_xmlText is decoded as SetStorageReplicationEntityResp.
        public AppMsg.SetStorageReplicationEntityResp SetStorageReplicationEntity(AppMsg.SetStorageReplicationEntityReq req)
        {
            SqlCommand command = new SqlCommand("SRSetStorageReplicationEntity");

            string xml = XmlManagedMsg.XMLEncoder.encode(req);
            SqlParameter pamameter = new SqlParameter { ParameterName = "@xmlTextInput", Value = xml, SqlDbType = SqlDbType.Xml };
            command.Parameters.Add(pamameter);
            SqlParameter outputPamameter = new SqlParameter { ParameterName = "@o_xmlText", Value = xml, SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            command.Parameters.Add(outputPamameter);

            ExecuteStoredProcedure(command);
            return XmlManagedMsg.XMLDecoder.ReadXml(outputPamameter.Value.ToString(), new AppMsg.SetStorageReplicationEntityResp()) as AppMsg.SetStorageReplicationEntityResp;
        }

        // Runs archGetStoragePolicyCopyInfoWithPrecedenceForAC for a backup set, subclient and
        // user, and returns the procedure's first value as a string without decoding it here.
        public string ArchGetStoragePolicyCopyInfoWithPrecedenceForAC(int i_BackupSetId, int i_SubclientId, int i_UserId)
        {
            SqlCommand command = new SqlCommand("archGetStoragePolicyCopyInfoWithPrecedenceForAC")
            {
                CommandType = CommandType.StoredProcedure,
            };

            command.Parameters.Add(new SqlParameter { ParameterName = "@i_BackupSetId", Value = i_BackupSetId, SqlDbType = SqlDbType.Int });
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_SubclientId", Value = i_SubclientId, SqlDbType = SqlDbType.Int });
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_UserId", Value = i_UserId, SqlDbType = SqlDbType.Int });

            return ExecuteScalar<string>(command);
        }

        // Decides from the storage pool's archGroup flags whether deduplication is supported. The
        // pool is found by id when the id is set, otherwise by name; with neither set, the method
        // throws before touching the database. The answer is true when either of the two flag bits
        // is on.
        public bool DoesStorageSupportDeduplication(StoragePoolEntity entity)
        {
            const int FlagOnDisk = 0x100;
            const int FlagSIS = 0x2000000;

            // Only the WHERE clause varies. The id or name goes in as a named parameter, not into
            // the SQL text.
            StringBuilder query = new StringBuilder("select flags from archGroup");
            if (entity.isstoragePoolIdSet)
            {
                query.Append(" where id = @storageId");
            }
            else if(entity.isstoragePoolNameSet)
            {
                query.Append(" where name = @storageName");
            }
            else
            {
                throw new Exception("StoragePoolEntity has no id or name set.");
            }

            int flag;
            // The same test as above picks the matching parameter, so the id keeps precedence over
            // the name when both are set.
            if(entity.isstoragePoolIdSet)
            {
                flag = ExecuteScalar<int>(query.ToString(), ("@storageId", entity.storagePoolId));
            }
            else
            {
                flag = ExecuteScalar<int>(query.ToString(), ("@storageName", entity.storagePoolName));
            }

            // Example: flags 0x2000104 has the FlagSIS bit, so true; 0x104 lacks it but has
            // FlagOnDisk (0x100), so true; 0x4 has neither, so false.
            if((flag & FlagSIS) > 0)
            {
                return true;
            }
            else if((flag & FlagOnDisk) > 0)
            {
                return true;
            }

            return false;
        }

        // Gets the resource pool for a plan and app type from AppResourcePoolGetFromPlan, sending
        // the enum as its int value. The @x_xmlData output is read back by name from the command's
        // parameter collection and decoded into GetResourcePoolDetailsResp.
        public ApiMsg.GetResourcePoolDetailsResp GetResourcePoolFromPlan(int planId, ApiMsg.ResourcePoolAppType resourcepoolAppType, int storagePoolId,int userId, int localeId)
        {
            String xmlData = String.Empty;

            SqlCommand command = new SqlCommand("AppResourcePoolGetFromPlan")
            {
                CommandType = CommandType.StoredProcedure,
            };

            command.Parameters.Add(new SqlParameter { ParameterName = "@i_userId", Value = userId, SqlDbType = SqlDbType.Int });
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_localeId", Value = localeId, SqlDbType = SqlDbType.Int });
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_planId", Value = planId, SqlDbType = SqlDbType.Int });
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_storagePoolId", Value = storagePoolId, SqlDbType = SqlDbType.Int });
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_resourcePoolAppType", Value = (int)resourcepoolAppType, SqlDbType = SqlDbType.Int });

            command.Parameters.Add(new SqlParameter { ParameterName = "@x_xmlData", Value = xmlData, SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output });
            ExecuteStoredProcedure(command);

            return XmlManagedMsg.XMLDecoder.ReadXml(command.Parameters["@x_xmlData"].Value.ToString(), new ApiMsg.GetResourcePoolDetailsResp()) as ApiMsg.GetResourcePoolDetailsResp;
        }

        // Deletes the resource pool row whose id is in the request and logs how many rows were
        // removed. The response always reports errorCode 0, even when no row matched.
        public ApiMsg.DeleteResourcePoolResp DeleteResourcePool(ApiMsg.DeleteResourcePoolReq request)
        {
            string query = "DELETE FROM App_ResourcePool WHERE resourcePoolId=@resourcePoolId";
            // request.resourcePool must be set; its id is the only input used.
            var rows=ExecuteCommand(query, ("@resourcePoolId", request.resourcePool.resourcePoolId));
            Logger.Write(Severity.Verbose, string.Format("Rows affected {0}", rows), "DeleteResourcePool");
            return new ApiMsg.DeleteResourcePoolResp()
            {
                error = new ApiMsg.GenericResp()
                {
                    errorCode = 0
                }
            };
        }
        
        // Tells whether MongoDB connections should use TLS, based on the enabledSSLMongoDB value
        // under DM2WebSearchServer in the registry. The parsed bool is stored in the web cache
        // under MongoDbSettings, so the registry is read only on a cache miss and later calls
        // reuse the value.
        private bool IsMongoDbSSLEnabled()
        {
            bool isMongoDbSSLEnabled = false;
            string enabledSSLMongoDBRegValue = string.Empty;
            const string enabledMongoDBSslRegKey = "enabledSSLMongoDB";

            // Fetch from cache
            object cachedEnabledSSLMongoDBRegValue = CVWebLibStandard.CVWebCache.CacheImpl.Get(enabledMongoDBSslRegKey,
                CVWebLibStandard.CVWebCache.CacheImpl.CacheEntity.MongoDbSettings);

            if (cachedEnabledSSLMongoDBRegValue == null)
            {
                // A missing registry value becomes an empty string, so the checks below need no
                // null test.
                enabledSSLMongoDBRegValue = CVWebLibStandard.CVWebConf.readRegistry(null, "DM2WebSearchServer", enabledMongoDBSslRegKey) ?? string.Empty;

                Logger.Write(Severity.Verbose, "Fetched [" + enabledSSLMongoDBRegValue + "] from registry key : [" + enabledMongoDBSslRegKey + "]");

                // Blank text, exactly "False", or text that bool.TryParse rejects all give false.
                // TryParse ignores case, so "true" leaves isMongoDbSSLEnabled set to true even
                // though the exact "True" test below does not match, while "FALSE" yields false.
                if (String.IsNullOrWhiteSpace(enabledSSLMongoDBRegValue)
                    || bool.FalseString == enabledSSLMongoDBRegValue
                    || !bool.TryParse(enabledSSLMongoDBRegValue, out isMongoDbSSLEnabled))
                {
                    isMongoDbSSLEnabled = false;

                    Logger.Write(Severity.Verbose,
                        string.Format("[{0}] registry key value is Empty, Adding Default values. [{1}]",
                            enabledMongoDBSslRegKey,
                            isMongoDbSSLEnabled));
                }
                else if (bool.TrueString == enabledSSLMongoDBRegValue)
                {
                    isMongoDbSSLEnabled = true;
                }

                // Add in cache.
                CVWebLibStandard.CVWebCache.CacheImpl.Add(enabledMongoDBSslRegKey,
                    isMongoDbSSLEnabled,
                    CVWebLibStandard.CVWebCache.CacheImpl.CacheEntity.MongoDbSettings);
            }
            else if(cachedEnabledSSLMongoDBRegValue != null)
            {
                // The cached object is the bool stored above; the (bool) unboxing would throw if
                // another type were stored under this key.
                isMongoDbSSLEnabled = (bool)cachedEnabledSSLMongoDBRegValue;
            }

            return isMongoDbSSLEnabled;
        }

        // Builds a MongoDB connection URL for a client from APPGetMongoConnectionString, where a
        // client id of 0 means the local client. The first returned row supplies host, port, error
        // code and encrypted credentials, and TLS is switched on when IsMongoDbSSLEnabled says so.
        // An empty string comes back when no rows arrive, the row carries an error, or the host is
        // blank.
        public string GetMongoDBConnectionString(int _clientId = 0, int socketTimeoutSecs = 2, int connectionTimeoutSecs = 5)
        {
            SqlCommand command = new SqlCommand("APPGetMongoConnectionString");
            command.CommandType = CommandType.StoredProcedure;

            if(_clientId == 0)
            {
                uint localClientId = 0;
                // The helper fills localClientId by reference; the uint is then narrowed to int
                // for the SqlDbType.Int parameter.
                GetLocalClientIdHelper(ref localClientId);
                _clientId = (int)localClientId;
            }

            command.Parameters.Add(new SqlParameter("@clientId", SqlDbType.Int) { Value = _clientId, Direction = ParameterDirection.Input });

            List<MongoConnectionDataRow> mongoConnectionDataRows;
            // The procedure's rows are mapped to MongoConnectionDataRow objects, and only the
            // first one is used.
            ExecuteStoredProcedure(command, out mongoConnectionDataRows);

            string decryptedUsername = null;
            string decryptedPassword = null;

            if (mongoConnectionDataRows != null && mongoConnectionDataRows.Count > 0)
            {
                var connectionDataRow = mongoConnectionDataRows[0];

                if (connectionDataRow.errorCode == (int)MongoConnectionError.NoError)
                {
                    if (!string.IsNullOrWhiteSpace(connectionDataRow.authcred))
                    {
                        // GetDecryptedPassword turns the stored authcred into the length-prefixed
                        // text parsed below.
                        string encodedUserCredentials = CVWebLibStandard.CVWebConf.GetDecryptedPassword(connectionDataRow.authcred);

                        int usernameLength = 0;

                        // The decrypted credential holds a two-digit username length, then the
                        // username, then the password; for "05admin" + "secret" the length is 5,
                        // username is "admin" and password is "secret". If the first two
                        // characters do not parse, both stay unset and the URL is built without
                        // credentials.
                        if (Int32.TryParse(encodedUserCredentials.Substring(0, 2), out usernameLength))
                        {
                            decryptedUsername = encodedUserCredentials.Substring(2, usernameLength);
                            decryptedPassword = encodedUserCredentials.Substring(2 + usernameLength);
                        }
                    }

                    // A row without a host yields no URL, even when the credentials decoded; the
                    // method falls through to return an empty string.
                    if (!string.IsNullOrWhiteSpace(connectionDataRow.host))
                    {
                        MongoDB.Driver.MongoUrlBuilder urlBuilder = new MongoDB.Driver.MongoUrlBuilder();

                        // MongoServerAddress pairs the host and port into the single server entry
                        // of the URL.
                        urlBuilder.Server = new MongoDB.Driver.MongoServerAddress(connectionDataRow.host, connectionDataRow.port);

                        // Both stay null when authcred was blank or its length prefix did not
                        // parse, which produces a URL with no credentials.
                        urlBuilder.Username = decryptedUsername;
                        urlBuilder.Password = decryptedPassword;

                        // Setting UseTls with AllowInsecureTls false keeps certificate validation
                        // on for the server connection.
                        if (IsMongoDbSSLEnabled())
                        {
                            urlBuilder.UseTls = true;
                            urlBuilder.AllowInsecureTls = false;
                        }

                        return urlBuilder.ToMongoUrl().Url;
                    }
                }
                else
                {
                    // A non-zero error code in the row is logged at Fatal level with the
                    // procedure's message, and an empty string is returned.
                    Logger.Write(Severity.Fatal, "Failed to get MongoDB connection string. Error : " + connectionDataRow.errorMessage);
                }
            }

            return string.Empty;
        }

        // Collects the clients that have the MongoDB or MongoDB Lite package and that the user can
        // see. It calls GetClientsForPackageForUser once per package id, passing the user id and
        // an encoded GetClientsForPackage request. Results are appended in package order without
        // merging duplicates, and a failure for one package is logged and skipped so the other is
        // still queried.
        public List<CvEntitiesMsg.ClientEntity> GetMongoDBClientList(int userId)
        {
            List<int> mongoDBPackageIds = new List<int>
            {
                (int)CvCommon.PackageId.PackageIdMongoDBLite,
                (int)CvCommon.PackageId.PackageIdMongoDB
            };

            TMMsgMsg.GetClientsForPackage clientsForPackageXml;
            List<CvEntitiesMsg.ClientEntity> clientList = new List<CvEntitiesMsg.ClientEntity>();

            foreach (int mongoDBPackageId in mongoDBPackageIds)
            {
                clientsForPackageXml = new TMMsgMsg.GetClientsForPackage();

                    TMMsgMsg.GetClientsForPackage getClientsForPackageXml = new TMMsgMsg.GetClientsForPackage
                    {
                        packageInfo = new CvEntitiesMsg.PackageEntity
                        {
                            packageId = mongoDBPackageId
                        }
                    };

                    try
                    {
                        SqlCommand sqlCommand = new SqlCommand("GetClientsForPackageForUser");
                        sqlCommand.CommandType = CommandType.StoredProcedure;

                        sqlCommand.Parameters.Add(new SqlParameter("@userId", userId));
                        // The request message holds only the package id; the user is sent as its
                        // own parameter.
                        sqlCommand.Parameters.Add(new SqlParameter("@inputxml", XmlManagedMsg.XMLEncoder.encode(getClientsForPackageXml)));

                        Logger.Write(Severity.Info, "Sending request to stored proc [GetClientsForPackageForUser] to fetch MongoDB clients for user : [" + userId + "]; packageId : [" + mongoDBPackageId + "]");

                        // ExecuteScalar reads the procedure's reply back as a GetClientsForPackage
                        // message; a null reply is logged below as a warning.
                        clientsForPackageXml = ExecuteScalar<TMMsgMsg.GetClientsForPackage>(sqlCommand);

                        if (null != clientsForPackageXml)
                        {
                            // The reply is re-encoded only to log it and to check that it
                            // serializes; an empty encoding is treated as a bad reply and its
                            // clients are not added.
                            var xmlString = XmlManagedMsg.XMLEncoder.encode(clientsForPackageXml);

                            if (!string.IsNullOrEmpty(xmlString))
                            {
                                Logger.Write(Severity.Verbose, "Response from stored proc [GetClientsForPackageForUser] : [" + xmlString + "]");

                                Logger.Write(Severity.Info, "Stored proc returned [" + (clientsForPackageXml?.clients?.Count ?? 0) + "] mongodb clients.");

                                // A reply with no clients list, or an empty one, adds nothing.
                                if (null != clientsForPackageXml && null != clientsForPackageXml.clients && clientsForPackageXml.clients.Count > 0)
                                {
                                    clientList.AddRange(clientsForPackageXml.clients);
                                }
                            }
                            else
                            {
                                Logger.Write(Severity.Error, "Failed to unserialize XML response from stored proc [GetClientsForPackageForUser]. Please check request and stored proc for issues");
                            }
                        }
                        else
                        {
                            Logger.Write(Severity.Warning, "Failed to fetch XML response object from stored proc [GetClientsForPackageForUser]. Please check request and stored proc for issues");
                        }
                    }
                    catch (Exception exp)
                    {
                        // Exceptions are caught per package, so the loop moves on to the next id
                        // and the method still returns what was gathered.
                        Logger.Write(Severity.Fatal, "[Exception] Failed to fetch mongodb clients for user : [" + userId + "]. Exception : " + exp.ToString());
                    }
                }

            return clientList;
        }
    }
}
