/*
 * Reads client, subclient, ownership and restore-destination data from the CommServ database for
 * the web server. The methods take one of two shapes. In the first, a stored procedure is called,
 * often with a request message XML-encoded into an input parameter. The reply is then either read
 * from an output XML parameter after ExecuteStoredProcedure, or taken from the first column of
 * each row returned by ExecuteSelect, and decoded into a response object. In the second, a
 * parameterized text query runs and the first row is read, with DBNull checks, into a local that
 * starts at a "not found" default. Each method builds its own SqlCommand and keeps no state
 * between calls; some catch and log exceptions while others let them reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using ApiMsg;
using AppMsg;
using AppMgrCppSharp;
using CommonMsg;
using CvEntitiesMsg;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext
    {
        /// <summary>
        /// Encodes the whole request as XML, runs AppGetclientlistAndPropsForAdminConsole, and
        /// decodes the reply from the output XML parameter into a fresh response. Any exception
        /// inside the try block is logged and swallowed. The caller then gets a response that holds
        /// only what was decoded before the failure, or nothing at all.
        /// </summary>
        public GetClientPropertiesResponse AppGetClientPropertiesForAdminConsole(GetClientPropertiesRequest request)
        {
            const string FUNCTION_NAME = "AppGetClientPropertiesForAdminConsole";
            GetClientPropertiesResponse response = new GetClientPropertiesResponse();

            // This log line sits outside the try block. A request with no
            // processinginstructioninfo or user therefore throws a NullReferenceException straight
            // to the caller instead of being logged.
            Logger.Write(Severity.Flow, string.Format("Sending AppGetclientlistAndPropsForAdminConsole request for User {0}", request.processinginstructioninfo.user.userId), FUNCTION_NAME);
            try
            {
                var command = new SqlCommand("AppGetclientlistAndPropsForAdminConsole");
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@xmlText", SqlDbType.Xml)
                {
                    Value = XmlManagedMsg.XMLEncoder.encode(request), Direction = ParameterDirection.Input
                });

                // The reply parameter is InputOutput and is seeded with an empty string so that it
                // is sent with a value. After execution its Value holds whatever the procedure
                // assigned to it.
                var respXmlTmp = string.Empty;
                var respXmlParam = new SqlParameter("@o_xmlResp", SqlDbType.Xml)
                {
                    Value = respXmlTmp, Direction = ParameterDirection.InputOutput
                };
                command.Parameters.Add(respXmlParam);

                ExecuteStoredProcedure(command);

                // If the procedure leaves the parameter NULL, Value is DBNull, whose ToString is
                // an empty string. Decoding is skipped and the empty response is returned.
                if (!string.IsNullOrWhiteSpace(respXmlParam.Value.ToString()))
                {
                    XmlManagedMsg.XMLDecoder.ReadXml(respXmlParam.Value.ToString(), response);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, FUNCTION_NAME);
            }
            
            return response;
        }

        public GetSubClientPropertiesResponse AppGetSubclientProperties(int userId, int localeId, GetSubClientPropertiesRequest request)
        {
            const string FUNCTION_NAME = "AppGetSubclientProperties";
            GetSubClientPropertiesResponse response = new GetSubClientPropertiesResponse();

            Logger.Write(Severity.Flow, $"Sending APPGetSubclientProperties request for User {userId}", FUNCTION_NAME);
            try
            {
                SqlCommand command = new SqlCommand("APPGetSubclientProperties");
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@xmlInput", SqlDbType.Xml)
                {
                    Value = XmlManagedMsg.XMLEncoder.encode(request), Direction = ParameterDirection.Input
                });
                command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int)
                {
                    Value = userId, Direction = ParameterDirection.Input
                });
                command.Parameters.Add(new SqlParameter("@localeId", SqlDbType.Int)
                {
                    Value = localeId, Direction = ParameterDirection.Input
                });
                command.Parameters.Add(new SqlParameter("@mode", SqlDbType.Int)
                {
                    Value = 0, Direction = ParameterDirection.Input
                });

                DataTable dt = ExecuteSelect(command);

                if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                {
                    // Every returned row's first column is decoded in row order into the same
                    // response object. With a single row, the response is exactly that row's XML.
                    foreach (DataRow dr in dt.Rows)
                    {
                        XmlManagedMsg.XMLDecoder.ReadXml(dr[0].ToString(), response);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, FUNCTION_NAME);
            }

            return response;
        }

        /// <summary>
        /// Returns null when the procedure produces no XML, so callers must null-check the result.
        /// This method has no try/catch, so database errors propagate. mqClientId defaults to 0
        /// when omitted.
        /// </summary>
        public MQConnectionInfo CT_GetMQConnectionString(int mqClientId = 0)
        {
            var command = new SqlCommand("CT_appGetMQConnectionString");
            var @param = new SqlParameter()
            {
                ParameterName = "@clientId", SqlDbType = System.Data.SqlDbType.Int, Value = mqClientId, Direction = ParameterDirection.Input
            };
            command.Parameters.Add(@param);

            string respXml = string.Empty;
            var @param1 = new SqlParameter()
            {
                ParameterName = "@out_xml", SqlDbType = System.Data.SqlDbType.Xml, Value = respXml, Direction = ParameterDirection.InputOutput
            };
            command.Parameters.Add(@param1);

            // @connectionType (2) and @generateOutput (1) are the same on every call. Only the
            // client id varies between calls.
            var @param2 = new SqlParameter()
            {
                ParameterName = "@connectionType", SqlDbType = System.Data.SqlDbType.Int, Value = 2, Direction = ParameterDirection.Input
            };
            command.Parameters.Add(@param2);

            var @param3 = new SqlParameter()
            {
                ParameterName = "@generateOutput", SqlDbType = System.Data.SqlDbType.Int, Value = 1, Direction = ParameterDirection.Input
            };
            command.Parameters.Add(@param3);

            ExecuteStoredProcedure(command);

            // param1 and @param1 are the same variable; the leading @ is C#'s verbatim-identifier
            // marker, not part of the name. A NULL output becomes an empty string here and leads
            // to the null return below.
            respXml = param1.Value.ToString();
            MQConnectionInfo mqConnectionInfo = null;
            if (!string.IsNullOrEmpty(respXml))
            {
                mqConnectionInfo = new MQConnectionInfo();
                XmlManagedMsg.XMLDecoder.ReadXml(respXml, mqConnectionInfo);
            }
            return mqConnectionInfo;
        }

        /// <summary>
        /// Counts the owners of clientId taken from sec_getClientOwners(1), excluding the given
        /// user. The result is the number of other users who own the client. Example: if users 5
        /// and 7 both own client 12, GetClientOwner(5, 12) returns 1, and GetClientOwner(9, 12)
        /// returns 2.
        /// </summary>
        public int GetClientOwner(int userId, int clientId)
        {
            string query = @"select count(s.userId) countUser from sec_getClientOwners(1) s where s.userId <> @userId and s.clientId = @clientId";
            int countUser = 0;

            // A COUNT with no GROUP BY yields exactly one row even when nothing matches, so the
            // "no data" branch is reached only if ExecuteSelect returns no rows at all. COUNT
            // returns an SQL int, which is why the direct (int) unboxing works.
            DataTable dt = ExecuteSelect(query, ("@userId", userId), ("@clientId", clientId));

            if (dt.Rows.Count > 0)
            {
                if (dt.Rows[0]["countUser"] != DBNull.Value)
                {
                    countUser = (int)dt.Rows[0]["countUser"];
                }
                Logger.Write(Severity.Verbose, $"db call count for given userId [{userId}] and clientId [{clientId}] retrieved : Value [{countUser}]"); ;
            }
            else
            {
                Logger.Write(Severity.Verbose, $"db call count for given userId [{userId}] and clientId [{clientId}] retrieved no data");
            }
            return countUser;
        }
        
        /// <summary>
        /// Returns the simPackageID of every row in simInstalledPackages for the client, in the
        /// order the query returns them. The list is empty when no rows match.
        /// </summary>
        public List<int> GetInstalledPackageList(int iclientId)
        {
            string query = @"SELECT simPackageID AS simPackageID FROM simInstalledPackages (NOLOCK) WHERE ClientId = @clientId";

            var command = new SqlCommand(query);
            var @param = new SqlParameter("@clientId", SqlDbType.Int) { Value = iclientId };
            command.Parameters.Add(@param);


            DataTable dt = ExecuteSelect(command);
            List<int> packages = new List<int>();
            foreach (DataRow dr in dt?.Select())
            {
                // Each value is unboxed directly to int, so the column must come back as a
                // non-null int.
                packages.Add((int)dr["simPackageID"]);
            }
            return packages;
        }

        /// <summary>
        /// Returns the appTypeId of every APP_IDAName row for the client, one list entry per row
        /// with duplicates kept. The list is empty when there are none.
        /// </summary>
        public List<int> GetAgentList(int iclientId)
        {
            string query = @"SELECT appTypeId AS appTypeId FROM APP_IDAName (NOLOCK) WHERE clientId = @clientId";

            var command = new SqlCommand(query);
            var @param = new SqlParameter("@clientId", SqlDbType.Int) { Value = iclientId };
            command.Parameters.Add(@param);


            DataTable dt = ExecuteSelect(command);
            List<int> agents = new List<int>();
            foreach (DataRow dr in dt?.Select())
            {
                agents.Add((int)dr["appTypeId"]);
            }
            return agents;
        }

        /// <summary>
        /// Counts group owners of clientId other than externalGroupId. Rows with externalGroupId 0
        /// are excluded from the count. Example: groups 3 and 9 own client 12, and a user-owner row
        /// with group 0 also exists; GetUserGroupAddedAsClientOwner(3, 12) returns 1.
        /// </summary>
        public int GetUserGroupAddedAsClientOwner(int externalGroupId, int clientId)
        {
            string query = @"select count(s.externalGroupId) countGroupOwner from sec_getClientOwners(1) s where s.externalGroupId <> @externalGroupId and s.clientId = @clientId and s.externalGroupId <> 0";
            int countGroupOwner = 0;

            DataTable dt = ExecuteSelect(query, ("@externalGroupId", externalGroupId), ("@clientId", clientId));

            if (dt.Rows.Count > 0)
            {
                if (dt.Rows[0]["countGroupOwner"] != DBNull.Value)
                {
                    countGroupOwner = (int)dt.Rows[0]["countGroupOwner"];
                }
                Logger.Write(Severity.Verbose, $"db call count for given groupId [{externalGroupId}] and clientId [{clientId}] retrieved : Value [{countGroupOwner}]");
            }
            else
            {
                Logger.Write(Severity.Verbose, $"db call count for given groupId [{externalGroupId}] and clientId [{clientId}] retrieved no data");
            }
            return countGroupOwner;
        }

        /// <summary>
        /// Returns null when no APP_Client row has this id. Otherwise it returns a Client with only
        /// cvdPort and evmgrcPort set, and every other field left at its default.
        /// </summary>
        public AppMsg.Client GetClientDetails(int iclientId)
        {
            string query = @"SELECT cvdPort, evmgrcPort FROM APP_Client (NOLOCK) WHERE id = @clientId";
            var command = new SqlCommand(query);
            var @param = new SqlParameter("@clientId", SqlDbType.Int) { Value = iclientId };
            command.Parameters.Add(@param);

            DataTable dt = ExecuteSelect(command);
            if ((dt?.Rows?.Count ?? 0) == 0)
            {
                return null;
            }
            // Both port columns are unboxed without DBNull checks, so they must be non-null ints.
            return new AppMsg.Client { evmgrcPort = (int)dt.Rows[0]["evmgrcPort"], cvdPort = (int)dt.Rows[0]["cvdPort"] };
        }

        public int GetOnboardedSubclientForVM(string vmName)
        {
            // Prefix match on the VM name, excluding subclients with status bits 2 or 4 set. With
            // several matches the first row's id is returned, and the shortest name comes first, so
            // the VM's own subclient goes before one of a VM whose name begins with this one.
            string query = @"SELECT distinct id, LEN(subclientName) AS nameLength from APP_Application (NOLOCK) where subclientName like @vmName + '%' and subclientstatus &(2|4) = 0 ORDER BY nameLength";
            // Stays 0 when nothing matches. Because the query uses LIKE, any % or _ inside vmName
            // acts as a wildcard rather than a literal character.
            int onBoardedSubclientId = 0;

            DataTable dt = ExecuteSelect(query, ("@vmName", vmName));

            if (dt.Rows.Count > 0)
            {
                if (dt.Rows[0]["id"] != DBNull.Value)
                {
                    onBoardedSubclientId = (int)dt.Rows[0]["id"];
                }
                Logger.Write(Severity.Verbose, $"db call to find subclientId for given VM [{vmName}] retrieved : Value [{onBoardedSubclientId}]");
            }
            else
            {
                Logger.Write(Severity.Verbose, $"db call to find subclientId for given VM [{vmName}] retrieved no data");
            }
            return onBoardedSubclientId;
        }

        public string OnboardedUserIdForSubclient(int subclientId)
        {
            // Picks the value whose created time equals the latest created time for this
            // subclient. Both the outer query and the subquery filter by componentNameId; if
            // several rows share that created time, the first row returned wins.
            string query = @"SELECT attrVal from APP_SubClientProp (NOLOCK) WHERE attrName = 'OnBoarded Company ID' AND componentNameId = @subclientId
                          AND created = (SELECT MAX(created) from APP_SubClientProp where attrName = 'OnBoarded Company ID' 
                          AND componentNameId = @subclientId)";
            // Stays an empty string when there is no matching property row or its value is NULL.
            // The value is returned as stored, with no parsing into a number.
            string userId = string.Empty;

            DataTable dt = ExecuteSelect(query, ("@subclientId", subclientId));

            if (dt.Rows.Count > 0)
            {
                if (dt.Rows[0]["attrVal"] != DBNull.Value)
                {
                    // The direct (string) cast requires attrVal to come back as a character type.
                    userId = (string)dt.Rows[0]["attrVal"];
                }
                Logger.Write(Severity.Verbose, $"db call to find onboarded userId for given subclientId [{subclientId}] retrieved : Value [{userId}]");
            }
            else
            {
                Logger.Write(Severity.Verbose, $"db call to find onboarded userId for given subclientId [{subclientId}] retrieved no data");
            }
            return userId; 
        }
        //
        // Summary:
        //    SP call transaction to Commser DB for getting client list for IP addresses
        public AppMsg.GetClientsForIPAddressResponse FetchClientsForIPAddressesFromDB(AppMsg.GetClientsForIPAddressRequest request)
        {
            // Returned even when the procedure yields no rows or throws. In those cases it is an
            // empty response and the problem is only logged.
            AppMsg.GetClientsForIPAddressResponse response = new AppMsg.GetClientsForIPAddressResponse();

            try
            {
                var command = new SqlCommand("AppGetClientsForIP");
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@xmlRequest", SqlDbType.Xml) { Value = XmlManagedMsg.XMLEncoder.encode(request), Direction = ParameterDirection.Input });
                // The reply arrives as a result set. Each row's first column is XML-decoded into
                // the same response object in row order.
                DataTable dt = ExecuteSelect(command);

                if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        XmlManagedMsg.XMLDecoder.ReadXml(dr[0].ToString(), response);
                    }
                }
                else
                {
                    Logger.Write(Severity.Error, $"GetClientsForIPAddressRequest returned null response from AppGetClientsForIP.sp");
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the stack trace is not kept.
                Logger.Write(Severity.Error, $"GetClientsForIPAddressRequest returned unknown response [{ex.Message}] from AppGetClientsForIP.sp");
            }

            return response;
        }

        /// <summary>
        /// Finds a subclient id by five names. The client and the app type are matched with "="
        /// against subqueries, so each of those names must resolve to at most one row; more than
        /// one raises an SQL error. Backup set and instance names are matched with IN and may
        /// resolve to several ids. Returns 0 when nothing matches. With several matches, the id
        /// comes from the first row, and that order is unspecified because the query has no ORDER
        /// BY.
        /// </summary>
        public int GetSubclientIdByClientName(string subclientName, string clientName, string appName, string backupsetName, string instanceName)
        {
            string query = @"SELECT id FROM App_application (NOLOCK) where subclientName = @subclientName and clientId = (SELECT id from APP_Client (NOLOCK) where name = @clientName) 
                           and appTypeId = (SELECT type FROM APP_iDAType (NOLOCK) where name = @appName) and 
                           backupSet IN (SELECT id from App_BackupSetName where name = @backupsetName) AND instance IN 
                          (SELECT ID FROM APP_InstanceName where name = @instanceName)";
            int subclientId = 0;

            DataTable dt = ExecuteSelect(query, ("@subclientName", subclientName), ("@clientName", clientName), ("@appName", appName), ("@instanceName", instanceName), ("@backupsetName", backupsetName));

            if (dt.Rows.Count > 0)
            {
                if (dt.Rows[0]["id"] != DBNull.Value)
                {
                    subclientId = (int)dt.Rows[0]["id"];
                }
                Logger.Write(Severity.Verbose, $"db call to find subclient id for given client [{clientName}]  and subclient name [{subclientName}] retrieved : Value [{subclientId}]");
            }
            else
            {
                Logger.Write(Severity.Verbose, $"db call to find subclient id for given client [{clientName}]  and subclient name [{subclientName}] retrieved no data");
            }

            return subclientId;
        }

        /// <summary>
        /// Returns -1 when the subclient is missing or its status is NULL, which keeps "not found"
        /// distinct from a real status of 0. GetOnboardedSubclientForVM tests the same column: a
        /// status of 6 has bits 2 and 4 set and is excluded there, while a status of 1 passes.
        /// </summary>
        public int GetSubclientStatus(int subclientId)
        {
            string query = @"SELECT subclientstatus from APP_Application (NOLOCK) where id = @subclientId";
            int subclientStatus = -1;

            DataTable dt = ExecuteSelect(query, ("@subclientId", subclientId));

            if (dt.Rows.Count > 0)
            {
                if (dt.Rows[0]["subclientstatus"] != DBNull.Value)
                {
                    subclientStatus = (int)dt.Rows[0]["subclientstatus"];
                }
                Logger.Write(Severity.Verbose, $"db call to find subclient status for given id [{subclientId}] retrieved : Value [{subclientStatus}]");
            }
            else
            {
                Logger.Write(Severity.Verbose, $"db call to find subclient status for given id [{subclientId}] retrieved no data");
            }
            return subclientStatus;
        }

        /// <summary>
        /// Inserts one client property through AppInsertClientProp and reports the outcome only in
        /// the log. All exceptions are caught and logged as Fatal, and the method returns nothing.
        /// Callers therefore cannot learn from the call itself whether the insert happened.
        /// </summary>
        public void InsertClientProperties(int clientId, int isPIT, long createdTime, String attrName, int attrType, string newAttrval)
        {
            try
            {
                SqlCommand command = new SqlCommand("AppInsertClientProp")
                {
                    CommandType = CommandType.StoredProcedure
                };
                command.Parameters.Add(new SqlParameter("@componentId", SqlDbType.Int) { Value = clientId, Direction = ParameterDirection.Input });
                command.Parameters.Add(new SqlParameter("@isPIT", SqlDbType.Int) { Value = isPIT, Direction = ParameterDirection.Input });
                command.Parameters.Add(new SqlParameter("@createdTime", SqlDbType.Int) { Value = createdTime, Direction = ParameterDirection.Input });
                command.Parameters.Add(new SqlParameter("@attrName", SqlDbType.NVarChar) { Value = attrName, Direction = ParameterDirection.Input });
                command.Parameters.Add(new SqlParameter("@attrType", SqlDbType.Int) { Value = attrType, Direction = ParameterDirection.Input });
                command.Parameters.Add(new SqlParameter("@newAttrval", SqlDbType.NVarChar) { Value = newAttrval, Direction = ParameterDirection.Input });

                // ExecuteSelect is used instead of ExecuteStoredProcedure because the outcome
                // comes back as a result row rather than an output parameter.
                DataTable dt = ExecuteSelect(command);
                if (dt?.Rows?.Count > 0)
                {
                    // Reads the second column of the first row. A value of 1 is logged as a new
                    // insert, and any other number as the same value already existing. A
                    // non-numeric value makes int.Parse throw a FormatException, which the catch
                    // below logs.
                    if (int.Parse(dt.Rows[0][1].ToString()) == 1)
                    {
                        Logger.Write(Severity.Flow, $"Value [{newAttrval}] inserted into App_clientProp table for client Id [{clientId}] with attrName [{attrName}]");
                    }
                    else
                    {
                        Logger.Write(Severity.Warning, $"Same Value [{newAttrval}] exists in App_clientProp table for client Id [{clientId}] with attrName [{attrName}]");
                    }
                }
                else
                {
                    Logger.Write(Severity.Error, $"Failed to insert into AppClientProp Table with componentNameId [{clientId}] atttval [{newAttrval}] attrname [{attrName}]");
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Fatal, $"Failed to insert into AppClientProp Table with componentNameId [{clientId}] atttval [{newAttrval}] attrname [{attrName}]");
                Logger.Write(Severity.Fatal, ex.ToString());
            }
        }

        //
        // Summary:
        //    SP call transaction to Commserv DB for getting the entity extraction rules
        // Return Value:
        //   Error code.
        // Parameters:
        //   out_xmlResp (string)
        //   userId (int)
        //   localeId (int)
        //   propertyLevel (int)
        //   getDisabled (int)
        public int AppEntityExtractionRulesGet(int userId, int localeId, int propertyLevel, int getDisabled, out string respXml, out int errCode, out string errString)
        {
            // The three output parameters are read back after execution into the out arguments, so
            // they are assigned whenever ExecuteStoredProcedure returns without throwing.
            SqlCommand command = new SqlCommand("AppEntityExtractionRulesGet");
            command.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_localeId", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_propertyLevel", SqlDbType.Int) { Value = propertyLevel, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_getDisabled", SqlDbType.Int) { Value = getDisabled, Direction = ParameterDirection.Input });

            string respXmlTmp = string.Empty;
            // The response XML parameter is InputOutput and seeded with an empty string, while the
            // error code and error string are pure Output parameters.
            SqlParameter respXmlParam = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Value = respXmlTmp, Direction = ParameterDirection.InputOutput };
            command.Parameters.Add(respXmlParam);

            int errCodeTmp = 0;
            SqlParameter errCodeParam = new SqlParameter("@o_errCode", SqlDbType.Int) { Value = errCodeTmp, Direction = ParameterDirection.Output };
            command.Parameters.Add(errCodeParam);

            string errStringTmp = string.Empty;
            // A variable-length output parameter needs an explicit Size for SqlClient to accept
            // it. 1024 caps the error text that can be returned.
            SqlParameter errStringParam = new SqlParameter("@o_errString", SqlDbType.NVarChar, 1024) { Value = errStringTmp, Direction = ParameterDirection.Output };
            command.Parameters.Add(errStringParam);

            ExecuteStoredProcedure(command);

            respXml = respXmlParam.Value.ToString();
            errCode = CVWebUtil.ConvertToType<int>(errCodeParam.Value.ToString());
            errString = errStringParam.Value.ToString();

            // The return value equals the errCode out argument, so callers can check either one.
            return errCode;
        }

        /// <summary>
        /// Finds the user linked to a subclient through its 'Edge Drive User Id' property, joining
        /// the property's attrVal to UMUsers.id. Only rows with modified = 0 whose checksum column
        /// matches the name are considered. Returns null when no row matches; otherwise the first
        /// row is used.
        /// </summary>
        public UserEntity GetUserEntityForSubclient(int subClientId)
        {
            UserEntity userEntry = null;
            // The \r\n sequences inside the SQL text are only whitespace to the server and do not
            // change the query.
            SqlCommand selectSqlCommand = new SqlCommand("SELECT U.id,U.userGuid,U.login from APP_SubClientProp SCP WITH(NOLOCK)\r\n                                INNER JOIN UMUsers U WITH(NOLOCK) ON U.id = SCP.attrVal\r\n                                WHERE SCP.componentNameId = @subClientId and \r\n                                SCP.attrName = 'Edge Drive User Id' AND SCP.cs_attrname = checksum(N'Edge Drive User Id') AND SCP.modified = 0 ");

            selectSqlCommand.CommandType = CommandType.Text;
            // The parameter is declared BigInt while an int is supplied, which widens without
            // loss.
            selectSqlCommand.Parameters.Add(new SqlParameter("@subClientId", SqlDbType.BigInt)
            {
                Value = subClientId,
                Direction = ParameterDirection.Input
            });

            DataTable dt = ExecuteSelect(selectSqlCommand);
            if (dt?.Rows?.Count > 0)
            {
                DataRow r = dt.Rows[0];
                // Convert.ToString turns a NULL guid or login into an empty string.
                // Convert.ToInt32 would throw on a NULL id, but id is the join key and so comes
                // from a matched user row.
                userEntry = new UserEntity
                {
                    userId = Convert.ToInt32(r["id"]),
                    userGUID = Convert.ToString(r["userGuid"]),
                    userName = Convert.ToString(r["login"])
                };
            }

            return userEntry;
        }

        /// <summary>
        /// METHOD: Gets the destination clients and client apptype for a particular user.
        /// </summary>
        /// <param name="userId"> User id of the loggged in user</param>
        /// <param name="appId"> Application Id of the source </param>
        /// <param name="flag"> Flag to deteermine the recovery type</param>
        public ApiMsg.GetClientsForRestoreResponse GetDestinationsToRestore(int userId, int clientId, int appId, int flag, string instanceName, int instanceId)
        {
            // Builds the list of clients a user may restore to from a source client and app type.
            // The flag picks which procedure is used, and an exception yields a response that
            // carries a generic Abort error instead of the list.
            Logger.Write(Severity.Info, $"Get destinations for restore for appId=[{appId}], instanceName = [{instanceName}], instanceID = [{instanceId}], clientId = [{clientId}]");

            ApiMsg.GetClientsForRestoreResponse resp = new ApiMsg.GetClientsForRestoreResponse();
            List<GenericEntity> data = new List<GenericEntity>();
            try
            {
                // The recall, copy and restore-style flags listed first go to
                // AppGetClientListByAppType. Browse, download, out-of-place restore, custom
                // webview and any unlisted flag value fall to getCompatAppClient. instanceName and
                // instanceId are used only by that second procedure.
                switch (flag)
                {
                    case (int)CommonMsg.UserAuthorization.UA_RESTORE:
                    case (int)CommonMsg.UserAuthorization.UA_COPY_BIN:
                    case (int)CommonMsg.UserAuthorization.UA_FILE_RECALL:
                    case (int)CommonMsg.UserAuthorization.UA_ARCHIVE_RECALL:
                    case (int)CommonMsg.UserAuthorization.UA_DDB_RECALL:
                    case (int)CommonMsg.UserAuthorization.UA_NC_PRUNED:
                    case (int)CommonMsg.UserAuthorization.UA_DOCUMENT_RESTORE:
                        {
                            SqlCommand command = new SqlCommand("AppGetClientListByAppType");
                            command.CommandType = CommandType.StoredProcedure;
                            command.Parameters.Add(new SqlParameter("@userIdParam", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
                            command.Parameters.Add(new SqlParameter("@apptypeParam", SqlDbType.Int) { Value = appId, Direction = ParameterDirection.Input });
                            command.Parameters.Add(new SqlParameter("@inClientId", SqlDbType.Int) { Value = clientId, Direction = ParameterDirection.Input });
                            command.Parameters.Add(new SqlParameter("@flag", SqlDbType.Int) { Value = flag, Direction = ParameterDirection.Input });

                            DataTable dtable = ExecuteSelect(command);

                            if (dtable != null && dtable.Rows != null && dtable.Rows.Count > 0)
                            {
                                // These locals are declared outside the loop. A NULL column in a
                                // row therefore keeps the previous row's value, or 0 or an empty
                                // string for the first row, instead of resetting.
                                int dClientId = 0, dAppType = 0;
                                string dClientName = string.Empty;
                                string dClientDisplayName = string.Empty;
                                foreach (DataRow dr in dtable.Rows)
                                {
                                    if (dr["t_id"] != DBNull.Value)
                                    {
                                        dClientId = (int)dr["t_id"];
                                    }
                                    if (dr["t_appTypeId"] != DBNull.Value)
                                    {
                                        dAppType = (int)dr["t_appTypeId"];
                                    }
                                    if (dr["clientName"] != DBNull.Value)
                                    {
                                        dClientName = (string)dr["clientName"];
                                    }
                                    if (dr["clientDisplayName"] != DBNull.Value)
                                    {
                                        dClientDisplayName = (string)dr["clientDisplayName"];
                                    }

                                    data.Add(new GenericEntity() { clientId = dClientId, applicationId = dAppType, clientName = dClientName, displayName = dClientDisplayName });
                                }
                            }
                        }
                        break;
                    case (int)CommonMsg.UserAuthorization.UA_BROWSE:
                    case (int)CommonMsg.UserAuthorization.UA_DOWNLOAD:
                    case (int)CommonMsg.UserAuthorization.UA_OOP_RESTORE:
                    case (int)CommonMsg.UserAuthorization.UA_CUSTOM_WEBVIEW:
                    default:
                        {
                            SqlCommand command = new SqlCommand("getCompatAppClient");
                            command.CommandType = CommandType.StoredProcedure;
                            command.Parameters.Add(new SqlParameter("@userIdParam", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
                            command.Parameters.Add(new SqlParameter("@apptypeParam", SqlDbType.Int) { Value = appId, Direction = ParameterDirection.Input });
                            command.Parameters.Add(new SqlParameter("@clientIdParam", SqlDbType.Int) { Value = clientId, Direction = ParameterDirection.Input });
                            command.Parameters.Add(new SqlParameter("@InstanceNameParam", SqlDbType.Text) { Value = instanceName, Direction = ParameterDirection.Input });
                            command.Parameters.Add(new SqlParameter("@restoreFlag", SqlDbType.Int) { Value = flag, Direction = ParameterDirection.Input });
                            command.Parameters.Add(new SqlParameter("@instanceIdParam", SqlDbType.Int) { Value = instanceId, Direction = ParameterDirection.Input });
                            DataTable dtable = ExecuteSelect(command);

                            if (dtable != null && dtable.Rows != null && dtable.Rows.Count > 0)
                            {
                                // Holds the client id of the last row added to the list. It is
                                // used to drop back-to-back rows for the same client.
                                int mainClientId = 0;
                                int dClientId = 0;
                                int dAppType = 0;
                                int dInstance = 0;
                                string dClientName = string.Empty;
                                string dClientDisplayName = string.Empty;
                                string dinstancename = string.Empty;

                                foreach (DataRow dr in dtable.Rows)
                                {
                                    if (dr["clientId"] != DBNull.Value)
                                    {
                                        dClientId = (int)dr["clientId"];
                                    }
                                    if (dr["destappType"] != DBNull.Value)
                                    {
                                        dAppType = (int)dr["destappType"];
                                    }
                                    if (dr["instance"] != DBNull.Value)
                                    {
                                        dInstance = (int)dr["instance"];
                                    }
                                    if (dr["clientName"] != DBNull.Value)
                                    {
                                        dClientName = (string)dr["clientName"];
                                    }
                                    if (dr["clientDisplayName"] != DBNull.Value)
                                    {
                                        dClientDisplayName = (string)dr["clientDisplayName"];
                                    }
                                    if (dr["instanceName"] != DBNull.Value)
                                    {
                                        dinstancename = (string)dr["instanceName"];
                                    }
                                    // For app types other than Namespace and VirtualServer, a row
                                    // whose client id matches the client just added is skipped.
                                    // Only adjacent repeats are removed: rows for clients 4, 4, 7
                                    // give two entries, but 4, 7, 4 gives three. Namespace and
                                    // VirtualServer keep one entry per row, so each instance is
                                    // listed.
                                    if (mainClientId > 0 && mainClientId == dClientId && appId != (int)DataSourceAppType.Namespace_Id && appId != (int)DataSourceAppType.VirtualServer_Id)
                                        continue;
                                    // For Namespace and VirtualServer, a row with no instance name
                                    // is skipped because the entry must name an instance. A NULL
                                    // instanceName in a later row inherits the previous row's
                                    // name, as noted above.
                                    if (appId == (int)DataSourceAppType.Namespace_Id || appId == (int)DataSourceAppType.VirtualServer_Id)
                                    {
                                        if (dinstancename.Length <= 0)
                                            continue;
                                    }

                                    Logger.Write(Severity.Info, "Decoding data");
                                    // Updated only after a row passes both filters, so skipped
                                    // rows never change the duplicate check.
                                    mainClientId = (int)dr["clientId"];
                                    GenericEntity tempEntityItem = new GenericEntity();
                                    tempEntityItem.clientId = dClientId;
                                    tempEntityItem.clientName = dClientName;
                                    tempEntityItem.displayName = dClientDisplayName;
                                    tempEntityItem.applicationId = dAppType;
                                    if (appId == (int)DataSourceAppType.Namespace_Id || appId == (int)DataSourceAppType.VirtualServer_Id)
                                    {
                                        if (dinstancename.Length > 0)
                                        {
                                            tempEntityItem.instanceName = dinstancename;
                                            tempEntityItem.instanceId = dInstance;
                                        }
                                    }
                                    else if (appId == (int)DataSourceAppType.DepartmentDocs)
                                    {
                                        string adUserName = string.Empty;
                                        int iRet = new ApplicationTypeGranADManagedCppSharp((uint)dClientId, (uint)appId).getADUserName(ref adUserName);
                                        if (iRet == (int)ErrorCode.ErrorCode_NoError)
                                        {
                                            if (adUserName.Length > 0)
                                                tempEntityItem.userName = adUserName;
                                        }
                                        else
                                        {
                                            Logger.Write(Severity.Error, $"Error getting AD user name for clientId: [{dClientId}]  Errorcode: [{iRet}]");
                                        }
                                    }
                                    data.Add(tempEntityItem);
                                }
                            }
                            else
                            {
                                Logger.Write(Severity.Error, "Empty destination client/Apptype list");
                            }
                        }
                        break;
                }
                Logger.Write(Severity.Info, $"Final response: [{XmlManagedMsg.XMLEncoder.encode(resp)}]");
                // The list is attached only after the switch completes. If an exception occurs,
                // genericEntityList stays unset and only genericerror is filled in.
                resp.genericEntityList = data;
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged, not the exception message.
                Logger.Write(Severity.Error, ex.StackTrace);
                resp.genericerror = new ApiMsg.GenericResp()
                {
                    errorCode = (int)ErrorCode.ErrorCode_Abort,
                    errorMessage = "Couldn't process the request",
                };
            }
            return resp;
        }
    }
}
