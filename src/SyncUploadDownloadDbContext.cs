/*
 * Reads and writes rows of two SQL tables for the server's sync upload and download paths.
 * SYNCUPLOADINFO is keyed by a request id and holds an upload's entity, user, destination and
 * local paths, size, chunk offset and a flag word. DMResultSet holds retrieved items keyed by
 * document id. Upload code adds an entry through AddCacheInfo, reads it back by request id,
 * rewrites its local path and low flag bits, and deletes it either singly or as a set of
 * duplicates. The duplicate lookups only match rows whose low four flag bits are zero, so writing
 * nonzero low bits removes a row from that set. Download code adds result items through stored
 * procedures and reads them by document id; UpdateDMResultSetFileInfo sets attribute bit 128,
 * which GetFileInfoFromCache then reports as no new version.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Schema;
using DM2ContentIndexingMsg;
using XmlManagedMsg;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Database access for sync upload and download. Logger, ExecuteSelect, ExecuteStoredProcedure
    /// and ExecuteCommand are called unqualified, so they come from the DM2DBContext base. The
    /// class keeps no state of its own.
    /// </summary>
    public class SyncUploadDownloadDbContext : DM2DBContext, ISyncUploadDownloadDbContext
    {
        /// <summary>
        /// Passes the provider to the base constructor and does no other setup.
        /// </summary>
        public SyncUploadDownloadDbContext(IServiceProvider provider )
            : base(provider)
        {
            
        }

        /// <summary>
        /// returns the path of local file or location provided by client.
        /// </summary>
        /// <param name="requestId"> unique request Id of request obtained from client</param>
        public bool GetCacheInfoPath(string requestId, out string cachePath, out int flag, out Int64 fileSize, out Int64 chunkOffset)
        {
            // success stays true on every path, including when no row matches. Callers must look
            // at the outputs to tell a hit from a miss.
            bool success = true;
            // Each output gets its default before the query runs. A missing row or a NULL column
            // therefore leaves cachePath null and the numbers at zero.
            cachePath = null;
            flag = 0;
            fileSize = 0;
            chunkOffset = 0;
            Logger.Write(Severity.Verbose, "db call retrieving cache info path for request " + requestId);
            // The request id is bound as a parameter rather than pasted into the SQL. Only the
            // first row is read if several rows share the id.
            var dbTable = ExecuteSelect("SELECT LOCALPATH, FLAG, FILESIZE, CHUNKOFFSET FROM SYNCUPLOADINFO " +
                                "WHERE REQUESTID = @i_requestId",
                new ValueTuple<string, object>("@i_requestId", requestId));

            // The null-conditional chain makes a null table or a null Rows collection count as no
            // data, because a null count compared with 0 is false.
            if (dbTable?.Rows?.Count > 0)
            {
                if (dbTable.Rows[0]["LOCALPATH"] != DBNull.Value)
                {
                    cachePath = dbTable.Rows[0]["LOCALPATH"].ToString();
                }

                if (dbTable.Rows[0]["FLAG"] != DBNull.Value) 
                {
                    // These are unboxing casts, so FLAG must come back as an int. A column of any
                    // other numeric type throws InvalidCastException rather than converting.
                    flag = (int)dbTable.Rows[0]["FLAG"];
                }

                if (dbTable.Rows[0]["FILESIZE"] != DBNull.Value) 
                {
                    // FILESIZE and CHUNKOFFSET must come back as bigint for this cast and the one
                    // below to succeed.
                    fileSize = (Int64)dbTable.Rows[0]["FILESIZE"];
                } 

                if (dbTable.Rows[0]["CHUNKOFFSET"] != DBNull.Value) 
                {
                    chunkOffset = (Int64)dbTable.Rows[0]["CHUNKOFFSET"];
                }

                Logger.Write(Severity.Verbose, string.Format("db call cache info path for request {0} retrieved : cachePath[{1}], flag[{2}], fileSize[{3}], chunkOffset[{4}]",
                                            requestId,
                                            cachePath,
                                            flag,
                                            fileSize,
                                            chunkOffset));

            }
            else
            {
                // On a miss the outputs keep the defaults set at the top, and the method still
                // returns true.
                Logger.Write(Severity.Verbose, "db call cache info path for request " + requestId + " retrieved no data");
            }

            return success;
        }


        /// <summary>
        /// Calls APP_Upload_AddCacheInfo with each argument bound as a named parameter and returns
        /// the count the helper gives back, which the log reports as affected rows. Nothing here
        /// checks whether requestId already has a row.
        /// </summary>
        public int AddCacheInfo(bool header,
                                int entityId,
                                int entityType,
                                int userId,
                                string requestId,
                                string destPath,
                                string localPath,
                                long fileSize,
                                long chunkOffset,
                                int flag,
                                int timestamp)
        {
            // header is converted to 1 or 0 here and again below, so the log shows the same value
            // that is bound.
            Logger.Write(Severity.Verbose, string.Format("db call adding cache info : @i_header={0}, @i_entityId={1}, @i_entityType={2}, @i_userId={3}, @i_requestId={4}, @i_destPath={5}, @i_localPath={6}, @i_fileSize={7}, @i_chunkOffset={8}, @i_flag={9}, @i_timestamp={10}.", header ? 1 : 0, entityId, entityType, userId, requestId, destPath, localPath, fileSize, chunkOffset, flag, timestamp));

            // The stored procedure receives header as an integer 1 or 0, not a bool.
            var structSize = ExecuteStoredProcedure(
                                    "APP_Upload_AddCacheInfo",
                                    new ValueTuple<string, object>("@i_header", header ? 1 : 0),
                                    new ValueTuple<string, object>("@i_entityId", entityId),
                                    new ValueTuple<string, object>("@i_entityType", entityType),
                                    new ValueTuple<string, object>("@i_userId", userId),
                                    new ValueTuple<string, object>("@i_requestId", requestId),
                                    new ValueTuple<string, object>("@i_destPath", destPath),
                                    new ValueTuple<string, object>("@i_localPath", localPath),
                                    new ValueTuple<string, object>("@i_fileSize", fileSize),
                                    new ValueTuple<string, object>("@i_chunkOffset", chunkOffset),
                                    new ValueTuple<string, object>("@i_flag", flag),
                                    new ValueTuple<string, object>("@i_timestamp", timestamp));
            // The logged count is passed back to the caller unchanged.
            Logger.Write(Severity.Verbose, string.Format("db call to add cache info affected {0} rows.", structSize));

            return structSize;
        }

        /// <summary>
        /// Rewrites the local path and the low flag bits of the row for requestId. It also rewrites
        /// entityId, but only when a positive entityId is given. Returns true on every path.
        /// </summary>
        public bool UpdateLocalFilePathAndFlags(string requestId, string localFilePath, int flags, int entityId)
        {
            bool success = true;


            // The SQL text is chosen by whether entityId is positive. The parameters added below
            // must match the placeholders in the chosen text.
            Logger.Write(Severity.Verbose, string.Format("db call updating local file path and flags for request {0} : @i_localFilePath={1}, @i_flags={2}, @i_entityId={3}.", requestId, localFilePath, flags, entityId));

            
            // Create and execute a new command.
            SqlCommand cmd = new SqlCommand(entityId > 0 ? "UPDATE SyncUploadInfo SET localPath = @i_localPath, " +
                                                                                      "flag = (flag & 0xFFFFFFF0) | @i_flag, " +
                                                                                      "entityId = @i_entityId " +
                                                                                      "WHERE requestId = @i_requestId" 
                                                 :  "UPDATE SyncUploadInfo SET localPath = @i_localPath, " +
                                                                              "flag = (flag & 0xFFFFFFF0) | @i_flag " +
                                                                              "WHERE requestId = @i_requestId");

            // The flag expression keeps the stored upper bits and ORs in flags. For a stored 0x35
            // and flags 2: (0x35 & 0xFFFFFFF0) | 2 = 0x32. Any bits of flags above the low four
            // are also ORed in, so they can be set here but never cleared.
            cmd.Parameters.AddWithValue("@i_localPath", localFilePath);
            cmd.Parameters.AddWithValue("@i_flag", flags);
            cmd.Parameters.AddWithValue("@i_requestId", requestId);

            // @i_entityId is bound only when entityId is positive, matching the statement variant
            // that sets entityId. Zero or a negative value leaves the stored entityId unchanged.
            if (entityId > 0) 
            {
                cmd.Parameters.AddWithValue("@i_entityId", entityId);
            }

            // The update runs through ExecuteSelect and its result is dropped. The method does not
            // learn how many rows matched requestId.
            ExecuteSelect(cmd);
            Logger.Write(Severity.Verbose, "db call updated local file path and flags for request " + requestId + ".");

            // Returns true whether or not a row was updated.
            return success;
        }


        /// <summary>
        /// Looks for an earlier upload of the same file by the same user to the same destination,
        /// and returns its request id and chunk offset. The caller can then continue that upload
        /// instead of starting a new one.
        /// </summary>
        public bool CheckCacheForDuplicate(int entityType, 
                                        int entityId, 
                                        int userId, 
                                        string destPath, 
                                        Int64 fileSize, 
                                        int flag, 
                                        out string requestId,
                                        out Int64 chunkOffset)
        {
            // success starts false and becomes true only when the query returns at least one row.
            bool success = false;

            requestId = null;
            chunkOffset = 0;

            Logger.Write(Severity.Verbose, string.Format("db call checking cache duplicates for entityType = {0}, entityId = {1}, userId = {2}, destPath = {3}, fileSize = {4} and flag = {5}.", entityType, entityId, userId, destPath, fileSize, flag));

            // This query is to search for incomplete or paused uploads that have been done before. if found, the server will send back the requestId 
            // of the original request and the amount of upload done so that the client can resume the upload from the position  
            // that was paused.  
            var dbTable = ExecuteSelect("SELECT    REQUESTID, CHUNKOFFSET " +
                                        "FROM      SYNCUPLOADINFO " +
                                        "WHERE     ENTITYTYPE   = @entityType " +
                                                "AND ENTITYID     = @entityId " +
                                                "AND USERID       = @userId " +
                                                "AND DESTPATH     = @destPath " +
                                                "AND FILESIZE     = @fileSize " +
                                                "AND (FLAG & 0xF) = 0",
                new ValueTuple<string, object>("@entityType", entityType), 
                new ValueTuple<string, object>("@entityId", entityId),
                new ValueTuple<string, object>("@userId", userId),
                new ValueTuple<string, object>("@destPath", destPath),
                new ValueTuple<string, object>("@fileSize", fileSize));
            // The query requires an exact match on entity type, entity id, user, destination path
            // and file size, and requires the stored FLAG to have its low four bits zero. A row
            // whose low bits were set through UpdateLocalFilePathAndFlags is not matched here.
            if (dbTable?.Rows?.Count > 0)
            {
                // The query has no ORDER BY, so when several rows match, which one is read is not
                // fixed.
                if (dbTable.Rows[0]["REQUESTID"] != DBNull.Value)
                {
                    // A matching row with a NULL REQUESTID still yields true, with requestId left
                    // null.
                    requestId = dbTable.Rows[0]["REQUESTID"].ToString();
                }

                if (dbTable.Rows[0]["CHUNKOFFSET"] != DBNull.Value) 
                {
                    // CHUNKOFFSET must be bigint for this cast to succeed. A NULL leaves
                    // chunkOffset at 0, which means resuming from the start of the file.
                    chunkOffset = (Int64)dbTable.Rows[0]["CHUNKOFFSET"];
                }

                Logger.Write(Severity.Verbose, string.Format("db call found duplicate record for request {0}, chunkOffset[{1}].", requestId, chunkOffset));

                // true here means a row exists; it says nothing about whether requestId or
                // chunkOffset were non-NULL.
                success = true;
            }
            else
            {
                // On a miss, requestId stays null and chunkOffset stays 0.
                Logger.Write(Severity.Verbose, string.Format("db call found no records while checking cache duplicates for entityType = {0}, entityId = {1}, userId = {2}, destPath = {3}, fileSize = {4} and flag = {5}.", entityType, entityId, userId, destPath, fileSize, flag));
            }

            return success;
        }

        /// <summary>
        /// This method makes a database call to delete the duplicate records.
        /// </summary>
        /// <param name="requestIds">request ids of duplicate records deleted.</param>
        /// 
        public bool DeleteCacheForDuplicate(int entityType, int entityId, int userId, string destPath, Int64 fileSize, int flag, out List<string> requestIds)
        {
            // Returns true on every path. requestIds lists the ids that were found and targeted
            // for deletion.
            var success = true;
            requestIds = new List<string>();

            Logger.Write(Severity.Verbose, $"db call deleting cache duplicates for entityType = {entityType}, entityId = {entityId}, userId = {userId}, destPath = {destPath}, fileSize = {fileSize} and flag = {flag}.");

            // This SELECT uses the same conditions as CheckCacheForDuplicate, so it targets every
            // row that lookup could return. The \r\n and spaces in the literal are layout only.
            var dbTable = ExecuteSelect("SELECT   REQUESTID\r\n                                       FROM     SYNCUPLOADINFO \r\n                                       WHERE        ENTITYTYPE   = @entityType \r\n                                                AND ENTITYID     = @entityId \r\n                                                AND USERID       = @userId \r\n                                                AND DESTPATH     = @destPath \r\n                                                AND FILESIZE     = @fileSize \r\n                                                AND (FLAG & 0xF) = 0",
                new ValueTuple<string, object>("@entityType", entityType),
                new ValueTuple<string, object>("@entityId", entityId),
                new ValueTuple<string, object>("@userId", userId),
                new ValueTuple<string, object>("@destPath", destPath),
                new ValueTuple<string, object>("@fileSize", fileSize));

            if (dbTable?.Rows?.Count > 0)
            {
                // Replaces the list created above with another empty one, so the state is the
                // same.
                requestIds = new List<string>();

                // sb builds a quoted, comma-separated id list that is used only in the log
                // message. The DELETE below binds each id as a parameter instead.
                System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
                var deleteParameters = new List<ValueTuple<string, object>>();

                for (int i = 0; i < dbTable?.Rows?.Count; ++i)
                {
                    object s = dbTable.Rows[i][0];

                    // Rows with a NULL REQUESTID are skipped: they are neither logged, returned
                    // nor deleted.
                    if (s != DBNull.Value)
                    {
                        sb.Append(sb.Length == 0 ? "'" : ",'");
                        sb.Append(s);
                        sb.Append("'");

                        requestIds.Add(s.ToString());
                        // Parameter names are numbered from the current list size, giving
                        // @requestId0, @requestId1 and so on. Each name is unique and matches one
                        // placeholder in the IN list.
                        deleteParameters.Add(new ValueTuple<string, object>("@requestId" + deleteParameters.Count, s.ToString()));
                    }
                }

                string requestIdsToDelete = sb.ToString();

                // For ids "a" and "b" the statement becomes DELETE FROM SYNCUPLOADINFO WHERE
                // REQUESTID IN (@requestId0,@requestId1), with those values bound. If every id was
                // NULL, nothing runs and the count is 0.
                int noofRowsAffected = deleteParameters.Count > 0
                    ? ExecuteCommand("DELETE FROM SYNCUPLOADINFO " +
                                    "WHERE REQUESTID IN (" + string.Join(",", deleteParameters.Select(p => p.Item1)) + ")",
                        deleteParameters.ToArray())
                    : 0;

                // The log shows the deleted count next to the number of ids collected, followed by
                // the quoted list from sb.
                Logger.Write(Severity.Verbose,
                    $"db call deleted {noofRowsAffected} out of {requestIds.Count} duplicate record for the following request ids : {requestIdsToDelete}.");
            }
            else
            {
                // When nothing matches, requestIds stays empty and no DELETE runs.
                Logger.Write(Severity.Verbose, $"db call found no records while checking cache duplicates for entityType = {entityType}, entityId = {entityId}, userId = {userId}, destPath = {destPath}, fileSize = {fileSize} and flag = {flag}.");
            }

            return success;
        }

        /// <summary>
        /// Same lookup as the overload below, with the found-record flag discarded.
        /// </summary>
        public bool GetCacheInfo(string requestId,
                                 out int entityId,
                                 out int entityType,
                                 out string destPath,
                                 out string localPath,
                                 out Int64 fileSize,
                                 out Int64 chunkOffset,
                                 out int flag)
        {
            return GetCacheInfo(requestId, out entityId, out entityType, out destPath, out localPath, out fileSize, out chunkOffset, out flag, out bool _);
        }
        /// <summary>
        /// Reads the full SyncUploadInfo row for requestId. foundRecord is the only signal of a
        /// miss, because the return value is always true.
        /// </summary>
        public bool GetCacheInfo(string requestId,
                                out int entityId, 
		                        out int entityType, 
                                out string destPath, 
                                out string localPath, 
                                out Int64 fileSize, 
                                out Int64 chunkOffset, 
                                out int flag,
                                out bool foundRecord)
        {
            // Unlike GetCacheInfoPath, the string outputs here default to empty rather than null.
            bool success = true;
            entityId = 0;
            entityType = 0;
            flag = 0;
            destPath = string.Empty;
            localPath = string.Empty;
            fileSize = 0;
            chunkOffset = 0;
            foundRecord = false;

            Logger.Write(Severity.Verbose, "db call retrieving cache info for requestId " + requestId + " ");

            // userId, created and modified are selected but not copied to any output.
            var dbTable = ExecuteSelect(
                @"SELECT entityType, entityId, userId, destPath, localPath, fileSize, chunkOffset, flag, created, modified 
                  FROM SyncUploadInfo 
                  WHERE requestId = @i_requestId",
                new ValueTuple<string, object>("@i_requestId", requestId));
            // Only the first row is read.
            if (dbTable?.Rows?.Count > 0)
            {
                if (dbTable.Rows[0]["entityType"] != DBNull.Value)
                {
                    // entityType, entityId and flag must be int columns, and fileSize and
                    // chunkOffset bigint, for the unboxing casts in this block to succeed.
                    entityType = (int)dbTable.Rows[0]["entityType"];
                }

                if (dbTable.Rows[0]["entityId"] != DBNull.Value)
                {
                    entityId = (int)dbTable.Rows[0]["entityId"];
                }

                if (dbTable.Rows[0]["destPath"] != DBNull.Value)
                {
                    destPath = dbTable.Rows[0]["destPath"].ToString();
                }

                if (dbTable.Rows[0]["localPath"] != DBNull.Value)
                {
                    localPath = dbTable.Rows[0]["localPath"].ToString();
                }

                if (dbTable.Rows[0]["fileSize"] != DBNull.Value)
                {
                    fileSize = (Int64)dbTable.Rows[0]["fileSize"];
                } 

                if (dbTable.Rows[0]["chunkOffset"] != DBNull.Value) 
                {
                    chunkOffset = (Int64)dbTable.Rows[0]["chunkOffset"];
                }

                if (dbTable.Rows[0]["flag"] != DBNull.Value)
                {
                    flag = (int)dbTable.Rows[0]["flag"];
                }

                // foundRecord becomes true for any matching row, even if every column in it is
                // NULL.
                foundRecord = true;
                Logger.Write(Severity.Verbose, string.Format("db call cache info for requestId {0} retrieved : entityType[{1}] entityId[{2}] destPath[{3}] localPath[{4}] fileSize[{5}] chunkOffset[{6}] flag[{7}] ",
                                            requestId,
                                            entityType,
                                            entityId,
                                            destPath,
                                            localPath,
                                            fileSize,
                                            chunkOffset,
                                            flag));
            }

            // Returns true on every path; check foundRecord to tell a hit from a miss.
            return success;
        }


        /// <summary>
        /// Deletes the SYNCUPLOADINFO row for requestId and returns true whether or not a row
        /// existed.
        /// </summary>
        public bool DeleteCacheInfo(string requestId)
        {
            bool success = true;


            Logger.Write(Severity.Verbose, "db call to delete requestId " + requestId + " ");

            // The DELETE runs through ExecuteSelect and its result is dropped, so the number of
            // rows removed is not known here.
            var unused = ExecuteSelect("DELETE SYNCUPLOADINFO WHERE REQUESTID = @i_requestId",
                new ValueTuple<string, object>("@i_requestId", requestId));

            Logger.Write(Severity.Verbose, "db call to delete requestId " + requestId + " complete.");
            return success;
        }


        /// <summary>
        /// Reads owner and target data for a request. filePath is filled from the destPath column,
        /// not from localPath.
        /// </summary>
        public bool GetRequestInfo(string requestId,
            out string filePath,
            out int entityType,
            out int entityId,
            out int userId,
            out int flag)
        {
            // Returns true on every path. On a miss the outputs stay at zero and empty, which is
            // the only sign that nothing was found.
            bool success = true;
            entityId = 0;
            entityType = 0;
            flag = 0;
            userId = 0;
            filePath = string.Empty;

            Logger.Write(Severity.Verbose, "db call to retrieve requestId " + requestId + " ");

            var dbTable = ExecuteSelect(
                @"SELECT entityId, entityType, destPath, userId, flag FROM SyncUploadInfo 
                  WHERE requestId = @i_requestId",
                new ValueTuple<string, object>("@i_requestId", requestId));

            // Only the first row is read.
            if (dbTable?.Rows?.Count > 0)
            {
                if (dbTable.Rows[0]["entityId"] != DBNull.Value)
                {
                    entityId = (int)dbTable.Rows[0]["entityId"];
                }

                // The name here differs in case from the selected entityType. DataTable column
                // lookup falls back to a case-insensitive match, so the column is still found.
                if (dbTable.Rows[0]["entitytype"] != DBNull.Value)
                {
                    entityType = (int)dbTable.Rows[0]["entitytype"];
                }

                if (dbTable.Rows[0]["destPath"] != DBNull.Value)
                {
                    filePath = dbTable.Rows[0]["destPath"].ToString();
                }

                if (dbTable.Rows[0]["userId"] != DBNull.Value)
                {
                    userId = (int)dbTable.Rows[0]["userId"];
                }

                if (dbTable.Rows[0]["flag"] != DBNull.Value)
                {
                    // userId and flag must be int columns for these casts to succeed.
                    flag = (int)dbTable.Rows[0]["flag"];
                }
                Logger.Write(Severity.Verbose, string.Format("db call for requestId {0} retrieved : entityType[{1}] entityId[{2}] userId[{3}] flag[{4}] filePath[{5}] ",
                                                                requestId,
                                                                entityType,
                                                                entityId,
                                                                userId,
                                                                flag,
                                                                filePath));
            }

            return success;
        }



        /// <summary>
        /// Links an upload request to a document id, index GUID and app id through
        /// AppSyncAddUploadFileForDownload. The returned count is only logged.
        /// </summary>
        public void AddEdgeDownloadEntry(string requestId, string itemGUID,
            string indexGuid, int appId)
        {
            Logger.Write(Severity.Verbose, $"db call to add download entry @i_uploadReqId={requestId}, @i_documentId={itemGUID}, @i_indexGuid={indexGuid}, @i_appId={appId}");
            // @i_CCN is always bound as 0.
            var i_CCN = 0;

            var inserted = ExecuteStoredProcedure("AppSyncAddUploadFileForDownload",
                new ValueTuple<string, object>("@i_CCN", i_CCN),
                new ValueTuple<string, object>("@i_uploadReqId", requestId),
                new ValueTuple<string, object>("@i_documentId", itemGUID),
                new ValueTuple<string, object>("@i_indexGuid", indexGuid),
                new ValueTuple<string, object>("@i_appId", appId));

            Logger.Write(Severity.Verbose, $"db call to add download entry affected {inserted} rows.");

        }

        /// <summary>
        /// Serializes item to XML with XMLEncoder.encode and passes it to sp_dm2_AddResultSet along
        /// with the container, user, attribute and restore time. Returns the id from the first
        /// column of the first result row, or an empty string.
        /// </summary>
        public string InsertRetrieveRequestInfo(GResultItem item, int attribute, string containerGUID, string restoreUserGuid, string restoreTime="")
        {
            string resultItemId = "";
            string inputXML = XMLEncoder.encode(item);

            Logger.Write(Severity.Verbose,
                string.Format(
                    "db call to add DMResultItem @i_inputXML ={0}, @i_ContainerID  ={1}, @i_userGuid  ={2}, @i_attribute  ={3}, @i_restoreTime  = {4}",
                    inputXML, containerGUID, restoreUserGuid, attribute, restoreTime));

            SqlCommand cmd = new SqlCommand("sp_dm2_AddResultSet");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@i_inputXML", inputXML);
            cmd.Parameters.AddWithValue("@i_ContainerID", containerGUID);
            cmd.Parameters.AddWithValue("@i_userGuid", restoreUserGuid);
            cmd.Parameters.AddWithValue("@i_attribute", attribute);
            // restoreTime defaults to an empty string, so the procedure receives an empty string
            // rather than NULL when none is given.
            cmd.Parameters.AddWithValue("@i_restoreTime", restoreTime);
            var resultIdTable = ExecuteSelect(cmd);
            // The (string) cast below requires the first column to be character data. A NULL value
            // or an empty result leaves resultItemId as an empty string.
            if (resultIdTable?.Rows?.Count > 0 && resultIdTable.Rows[0][0] != DBNull.Value)
            {
                resultItemId = (string)resultIdTable.Rows[0][0];
                Logger.Write(Severity.Verbose, "db call to add DMResultItem returned resultItemId " + resultItemId);
            }
            else
            {
                Logger.Write(Severity.Verbose, "db call to add DMResultItem did not return any resultId");
            }

            return resultItemId;
        }

        /// <summary>
        /// Returns true when sp_dm2_GetResultItemStatus returns at least one row. The contents of
        /// the rows are not read.
        /// </summary>
        public bool IsDMResultItemFound(string commcellId, string aFileId, string aFileOffset,
            string containerId, Dictionary<string, string> values, string turboGuid)
        {
            bool success = false;
            
            Logger.Write(Severity.Verbose, "db call to check if DMResultIem @i_aFileId ="+aFileId+", @i_aFileOffset ="+aFileOffset+", @i_CommCellNumber ="+commcellId+", @i_ContainerID ="+containerId+", @i_IndexGUID = "+turboGuid);

            SqlCommand cmd = new SqlCommand("sp_dm2_GetResultItemStatus");
            cmd.CommandType = CommandType.StoredProcedure;
            // A null, empty or whitespace aFileId, aFileOffset or commcellId is sent as "0".
            // containerId and turboGuid are passed as given.
            cmd.Parameters.AddWithValue("@i_aFileId", string.IsNullOrWhiteSpace(aFileId) ? "0" : aFileId);
            cmd.Parameters.AddWithValue("@i_aFileOffset", string.IsNullOrWhiteSpace(aFileOffset) ? "0" : aFileOffset);
            cmd.Parameters.AddWithValue("@i_CommCellNumber", string.IsNullOrWhiteSpace(commcellId) ? "0" : commcellId);
            cmd.Parameters.AddWithValue("@i_ContainerID", containerId);
            cmd.Parameters.AddWithValue("@i_IndexGUID", turboGuid);
            
            var dbTable = ExecuteSelect(cmd);
            if (dbTable?.Rows?.Count > 0)
            {
                success = true;
            }


            // The log message is built the same way on both paths; only the word "no" changes
            // between a hit and a miss.
            Logger.Write(Severity.Verbose, "db call found " + (success ? "" : "no") + " records while checking DMResultSet for DMResultIem @i_aFileId ="+aFileId+", @i_aFileOffset ="+aFileOffset+", @i_CommCellNumber ="+commcellId+", @i_ContainerID ="+containerId+", @i_IndexGUID = "+turboGuid);

            return success;
        }

        /// <summary>
        /// True when DMResultSet has a row for documentId that passes the filter used by the
        /// methods below.
        /// </summary>
        public bool isItemInDMResultCache(string documentId)
        {
            bool isItemInCache = false;

            Logger.Write(Severity.Verbose, "db call to check if documentId " + documentId + " is in cache");

            // This filter is shared with the three methods that follow: aFileId and aFileOffset
            // both zero, and Attribute bit 512 clear. Rows outside it are invisible to all of
            // them.
            var dbTable = ExecuteSelect("SELECT 1 AS itemFound FROM DMResultSet WHERE documentId = @i_docID and ((afileId=0 and aFileOffset=0 ) and Attribute & 512 = 0)",
                                        new ValueTuple<string, object>("@i_docID", documentId));
            if (dbTable?.Rows?.Count > 0)
            {
                // SELECT 1 yields an int, so the cast holds. The comparison with 1 is true for any
                // row returned.
                isItemInCache = dbTable.Rows[0]["itemFound"] != DBNull.Value && ((int)dbTable.Rows[0]["itemFound"]) == 1;
            }

            Logger.Write(Severity.Verbose, "documentId " + documentId + " is " + (isItemInCache ? "" : "not") + " found in db");
            return isItemInCache;
        }

        public bool UpdateDMResultSetFileInfo(string documentId, string newFilePath)
        {
            // This is always returned as true. Nothing here reports whether any row matched
            // documentId.
            bool success = true;
            Logger.Write(Severity.Verbose, "db call to update documentId " + documentId + " with filePath " + newFilePath);

            // For matching rows this sets DestinationPath and ORs bit 128 into Attribute; for
            // example, Attribute 4 becomes 132. Afterward GetFileInfoFromCache reports
            // newVersionExists as false for those rows.
            var unused = ExecuteSelect("UPDATE DMResultSet SET DestinationPath = @i_newFilePath, Attribute = Attribute | 128 WHERE documentId = @i_documentId and ((afileId=0 and aFileOffset=0 ) and Attribute & 512 = 0)",
                        new ValueTuple<string, object>("@i_newFilePath", newFilePath),
                        new ValueTuple<string, object>("@i_documentId", documentId));

            Logger.Write(Severity.Verbose, "db call to update documentId " + documentId + " with filePath " + newFilePath + " succeeded");

            return success;
        }

        /// <summary>
        /// Reads the local path, title, attribute and result set id for documentId. Returns true
        /// when a row passes the shared filter.
        /// </summary>
        public bool GetFileInfoFromCache(string documentId,
                out string localPath, out string realFileName,
                out bool newVersionExists, out string resultSetID)
        {
            bool success = false;
            int attribute = 0;
            resultSetID = "";
            realFileName = "";
            localPath = "";
            newVersionExists = false;

            Logger.Write(Severity.Verbose, "db call to get info of documentId " + documentId);

            // The aliases rename destinationPath to localPath and title to realFileName. The reads
            // below use these aliases.
            var dbTable = ExecuteSelect("SELECT destinationPath AS localPath, title As realFileName, attribute As attribute, ResultSetID as resultSetID FROM DMResultSet WHERE documentId = @i_docID and ((afileId=0 and aFileOffset=0 ) and Attribute & 512 = 0)",
                new ValueTuple<string, object>("@i_docID", documentId));

            if (dbTable?.Rows?.Count > 0)
            {
                if (dbTable.Rows[0]["localPath"] != DBNull.Value)
                {
                    // The (string) casts here require the columns to be character data. NULL
                    // values leave the outputs as empty strings.
                    localPath = (string)dbTable.Rows[0]["localPath"];
                }

                if (dbTable.Rows[0]["realFileName"] != DBNull.Value)
                {
                    realFileName = (string)dbTable.Rows[0]["realFileName"];
                }

                if (dbTable.Rows[0]["attribute"] != DBNull.Value)
                {
                    attribute = (int)dbTable.Rows[0]["attribute"];
                    // newVersionExists is true while bit 128 is clear: attribute 4 gives true and
                    // 132 gives false. A NULL attribute leaves it false.
                    newVersionExists = (attribute & 128) == 0;
                }

                if (dbTable.Rows[0]["resultSetID"] != DBNull.Value)
                {
                    resultSetID = (string)dbTable.Rows[0]["resultSetID"];
                }
                // true for any matching row, even if every column in it is NULL.
                success = true;
            }

            Logger.Write(Severity.Verbose, $"db call to get info of documentId {documentId} completed: localPath [{localPath}], realFileName [{realFileName}], attribute [{attribute}], newVersionExists[{newVersionExists}], resultSetID[{resultSetID}]");
            return success;
        }

        /// <summary>
        /// The outputs are ref rather than out. A miss or a NULL column leaves the caller's value
        /// in place, and the log prints whatever ends up in each one.
        /// </summary>
        public bool getItemInfoInDMResultCache(string documentId, ref string destinationPath, ref string originalFullPath, ref Int64 aFileId, ref Int64 aFileLength, ref int ccNumber, ref int attribute, ref int restoreStatus)
        {
            bool success = false;


            Logger.Write(Severity.Verbose, "db call to get info of documentId " + documentId);

            // TOP 1 limits the read to one row that passes the shared filter. With no ORDER BY,
            // which row that is is not fixed.
            var dbTable = ExecuteSelect("SELECT TOP 1 DestinationPath, OriginalFullPath, aFileID, aFileLength, CommCellNumber, Attribute, RestoreStatus FROM DMResultSet WHERE documentId=@i_docID and ((afileId=0 and aFileOffset=0 ) and Attribute & 512 = 0)",
                                        new ValueTuple<string, object>("@i_docID", documentId));

            if (dbTable?.Rows?.Count > 0)
            {
                if (dbTable.Rows[0]["DestinationPath"] != DBNull.Value)
                {
                    destinationPath = dbTable.Rows[0]["DestinationPath"].ToString();
                }

                if (dbTable.Rows[0]["OriginalFullPath"] != DBNull.Value)
                {
                    originalFullPath = dbTable.Rows[0]["OriginalFullPath"].ToString();
                }

                if (dbTable.Rows[0]["aFileID"] != DBNull.Value)
                {
                    // aFileID and aFileLength must be bigint, and CommCellNumber, Attribute and
                    // RestoreStatus must be int, for these unboxing casts to succeed.
                    aFileId = (Int64)dbTable.Rows[0]["aFileID"];
                }

                if (dbTable.Rows[0]["aFileLength"] != DBNull.Value)
                {
                    aFileLength = (Int64)dbTable.Rows[0]["aFileLength"];
                }

                if (dbTable.Rows[0]["CommCellNumber"] != DBNull.Value)
                {
                    ccNumber = (int)dbTable.Rows[0]["CommCellNumber"];
                }

                if (dbTable.Rows[0]["Attribute"] != DBNull.Value)
                {
                    attribute = (int)dbTable.Rows[0]["Attribute"];
                }

                if (dbTable.Rows[0]["RestoreStatus"] != DBNull.Value)
                {
                    restoreStatus = (int)dbTable.Rows[0]["RestoreStatus"];
                }

                // true for any returned row, whichever columns were NULL.
                success = true;
            }

            Logger.Write(Severity.Verbose, $"db call to get info of documentId {documentId} completed: destinationPath[{destinationPath}], originalFullPath[{originalFullPath}] aFileId[{aFileId}] aFileLength[{aFileLength}] ccNumber[{ccNumber}] attribute[{attribute}] restoreStatus[{restoreStatus}]");
            return success;
        }

        public bool AddEdgeMultiFileDownloadEntry(string userGUID, string documentId, string containerId, string downloadSetId, ref string downloadId, bool setRestoreDone)
        {
            bool success = false;

            Logger.Write(Severity.Verbose, "FileGUID to be inserted for download : [" + documentId + "]");

            var unused = new SqlCommand("AppSyncAddMultiFileForDownload");
            unused.CommandType = CommandType.StoredProcedure;
            unused.Parameters.AddWithValue("@i_downloadId", downloadId);
            unused.Parameters.AddWithValue("@i_documentId", documentId);
            unused.Parameters.AddWithValue("@i_containerId", containerId);
            unused.Parameters.AddWithValue("@i_downloadSetId", downloadSetId);
            unused.Parameters.AddWithValue("@i_userGUID", userGUID);
            // setRestoreDone is bound as a bool, which SqlClient sends as a bit parameter.
            unused.Parameters.AddWithValue("@i_setRestoreDone", setRestoreDone);

            var dbTable = ExecuteSelect(unused);

            // The explicit null checks have the same effect as the ?. chain used in the other
            // methods.
            if (dbTable != null && dbTable.Rows != null && dbTable.Rows.Count > 0)
            {
                if (dbTable.Rows[0]["downloadId"] != DBNull.Value)
                {
                    downloadId = (string) dbTable.Rows[0]["downloadId"];
                }

                // true when any row comes back, even if its downloadId was NULL and the caller's
                // value was kept.
                success = true;
            }

            Logger.Write(Severity.Verbose, $"Output: retValue[{success}] downloadId[{downloadId}].");
            return success;
        }
    }

    /// <summary>
    /// Represents a record of result obtain from appcomon stored procedure "AppGetStoragePolicyForUser"
    /// </summary>
    public class GetStoragePolicyForUserResult
    {
        private int _storagePolicyId;
        /// <summary>
        /// The setter writes only when the value differs. The write has no other effect, so the
        /// property behaves like a plain auto-property with default 0.
        /// </summary>
        public int storagePolicyId
        {
            get
            {
                return _storagePolicyId;
            }
            set
            {
                if (_storagePolicyId != value)
                {
                    _storagePolicyId = value;
                }
            }
        }

        private string _storagePolicyName;
        /// <summary>
        /// Same pattern as storagePolicyId. The default is null.
        /// </summary>
        public string storagePolicyName
        {
            get
            {
                return _storagePolicyName;
            }
            set
            {
                if (_storagePolicyName != value)
                {
                    _storagePolicyName = value;
                }
            }
        }
    }

    /// <summary>
    /// Holds a response XML string. The setter follows the same compare-then-write pattern, which
    /// behaves like plain assignment; the default is null.
    /// </summary>
    public class AppJobDetailUpdateSubscriptionResp
    {
        private string _o_responseXML;
        public string o_responseXML
        {
            get
            {
                return _o_responseXML;
            }
            set
            {
                if (_o_responseXML != value)
                {
                    _o_responseXML = value;
                }
            }
        }
    }

    /// <summary>
    /// A set of nine int properties, all with the same compare-then-write setter. No validation is
    /// done and every property defaults to 0.
    /// </summary>
    public class TM_BackupEntity
    {
        private int _appId;
        public int appId
        {
            get
            {
                return _appId;
            }
            set
            {
                if (_appId != value)
                {
                    _appId = value;
                }
            }
        }

        private int _appTypeId;
        public int appTypeId
        {
            get
            {
                return _appTypeId;
            }
            set
            {
                if (_appTypeId != value)
                {
                    _appTypeId = value;
                }
            }
        }

        private int _clientId;
        public int clientId
        {
            get
            {
                return _clientId;
            }
            set
            {
                if (_clientId != value)
                {
                    _clientId = value;
                }
            }
        }

        private int _instanceId;
        public int instanceId
        {
            get
            {
                return _instanceId;
            }
            set
            {
                if (_instanceId != value)
                {
                    _instanceId = value;
                }
            }
        }

        private int _backupsetId;
        public int backupsetId
        {
            get
            {
                return _backupsetId;
            }
            set
            {
                if (_backupsetId != value)
                {
                    _backupsetId = value;
                }
            }
        }

        private int _status;
        public int status
        {
            get
            {
                return _status;
            }
            set
            {
                if (_status != value)
                {
                    _status = value;
                }
            }
        }

        private int _bkpLevel;
        public int bkpLevel
        {
            get
            {
                return _bkpLevel;
            }
            set
            {
                if (_bkpLevel != value)
                {
                    _bkpLevel = value;
                }
            }
        }

        private int _parentJobId;
        public int parentJobId
        {
            get
            {
                return _parentJobId;
            }
            set
            {
                if (_parentJobId != value)
                {
                    _parentJobId = value;
                }
            }
        }

        private int _parentAppId;
        public int parentAppId
        {
            get
            {
                return _parentAppId;
            }
            set
            {
                if (_parentAppId != value)
                {
                    _parentAppId = value;
                }
            }
        }
    }

    /// <summary>
    /// Auto-properties with no logic. SubTask stays null until it is assigned, and the ints default
    /// to 0.
    /// </summary>
    public class TaskPreview
    {
        public TmSubTask SubTask { get; set; } 
        public int InstanceId { get; set; }
        public int CommCellId { get; set; }
        public int SubClientId { get; set; }
        public int AppTypeId { get; set; }
        public int SourceClientId { get; set; }
    }
}
