/*
 * Declares the database layer for upload and download caching and for streaming documents to the
 * browser viewer. Cache records are reached by a string requestId: AddCacheInfo receives it, and
 * GetCacheInfo, GetCacheInfoPath, UpdateLocalFilePathAndFlags, GetRequestInfo and DeleteCacheInfo
 * all take that same id to read, change or remove the record. The viewer methods instead take a
 * documentId to reach items in the result cache.
 */
using System.Collections.Generic;
using DM2ContentIndexingMsg;

namespace GALLANIX.WebServer.Services
{
    public interface ISyncUploadDownloadDbContext
    {
        // Methods for upload and download cache management
        bool GetCacheInfoPath(string requestId, out string cachePath, out int flag, out long fileSize, out long chunkOffset);

        /// <summary>
        /// The caller supplies requestId here, the same id the lookups below take, and gets an int
        /// back.
        /// </summary>
        int AddCacheInfo(bool header, int entityId, int entityType, int userId, string requestId, string destPath, string localPath, long fileSize, long chunkOffset, int flag, int timestamp);

        bool UpdateLocalFilePathAndFlags(string requestId, string localFilePath, int flags, int entityId = 0);

        /// <summary>
        /// Takes the same entity, user, path, size and flag inputs as DeleteCacheForDuplicate; this
        /// one yields a single requestId and chunkOffset, the other a list of requestIds.
        /// </summary>
        bool CheckCacheForDuplicate(int entityType, int entityId, int userId, string destPath, long fileSize, int flag, out string requestId, out long chunkOffset);

        bool DeleteCacheForDuplicate(int entityType, int entityId, int userId, string destPath, long fileSize, int flag, out List<string> requestIds);

        bool GetCacheInfo(string requestId, out int _entityId, out int _entityType, out string _destPath, out string _localPath, out long _fileSize, out long _chunkOffset, out int _flag);

        /// <summary>
        /// Same as the overload above but adds foundRecord, an extra out flag separate from the
        /// bool result.
        /// </summary>
        bool GetCacheInfo(string requestId, out int _entityId, out int _entityType, out string _destPath, out string _localPath, out long _fileSize, out long _chunkOffset, out int _flag, out bool foundRecord);

        bool DeleteCacheInfo(string requestId);

        bool GetRequestInfo(string requestId, out string _filePath, out int _entityType, out int _entityId, out int _userId, out int _flag);

        void AddEdgeDownloadEntry(string requestId, string itemGUID, string indexGuid, int appId);

        // Methods for streaming for open in browser - document viewer
        string InsertRetrieveRequestInfo(GResultItem item, int attribute, string containerGUID, string restoreUserGuid, string restoreTime = "");

        bool IsDMResultItemFound(string commcellId, string aFileId, string aFileOffset, string containerId, Dictionary<string, string> values, string turboGuid);

        bool isItemInDMResultCache(string documentId);

        bool UpdateDMResultSetFileInfo(string documentId, string newFilePath);

        bool GetFileInfoFromCache(string documentId, out string localPath, out string realFileName, out bool newVersionExists, out string resultSetID);

        /// <summary>
        /// Unlike most methods here, results come back through ref, so every argument must be
        /// assigned before the call.
        /// </summary>
        bool getItemInfoInDMResultCache(string documentId,
    ref string destinationPath, ref string originalFullPath, ref long aFileId, ref long aFileLength, ref int ccNumber, ref int attribute, ref int restoreStatus);

        bool AddEdgeMultiFileDownloadEntry(string userGUID, string documentId, string containerId, string downloadSetId, ref string downloadId, bool setRestoreDone);
    }
}
