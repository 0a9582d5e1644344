/*
 * Declares data access for smart folders and their entity security: reading folders for a user,
 * creating, updating, deleting and previewing them by rule query, and setting or reading creators,
 * audits and security associations. Results come back in several shapes, as XML strings, DataTable
 * rows, int id lists, or through ref parameters, so each caller must handle the shape its method
 * uses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Xml.XPath;
using System.Xml.Serialization;
using Microsoft.Win32;
using AppMsg;
using CvEntitiesMsg;

namespace GALLANIX.WebServer.Services
{
    public interface IAppFolderConfigDbContext
    {
        /// <summary>
        /// Returns its XML through the ref parameter rather than a return value, so the caller
        /// supplies the string variable to be filled.
        /// </summary>
        void AppGetSmartFoldersForUser(int userId, int folderType, int onlyFirstLevelFolders, ref string o_responseXML);
        string GetSmartFolderAssociations(string input);
        string AppSmartFolderGetEnumValues(int userId, int localeid, int folderType, string enumName);
        List<int> AppGetAutomaticFolders();
        DataTable GetFolderDetails(List<int> folderIds);
        List<int> AppSFGetSmartFolderForEntity(int userId, int entityType, int entityId);
        void AppSmartFolderUpdate(Int32 entityId, Int32 entityType);
        void AppSmartFolderDelete(int folderId);
        string GetRawXml(int folderId);
        void UpdateFolder(int folderId, string name, string description, int folderType, int flag, int status, string rawXml, string ruleQuery, int modified);
        /// <summary>
        /// Takes the same folder fields as UpdateFolder plus ownerId and created, and hands back an
        /// int instead of void.
        /// </summary>
        int CreateAppSmartFolder(string name, string description, int folderType, int flag, int status, string rawXml, string ruleQuery, int ownerId, int created, int modified);
        bool DoesFolderAlreadyExist(string folderName, Int32 parentFolderId);
        string AppSmartFolderGetPropertyDetails(Int32 userId, Int32 localeId, Int32 folderType, Int32 propId);
        void AppSmartFolderPopulateAssoc(Int32 folderId, string ruleQuery);
        void Sec_deleteSecurityAssociationsForEntity(
                        int entityType1,
                        Int32 entityId1);

        /// <summary>
        /// Reports failure through the ref errCode and errString pair instead of a return value, so
        /// both must be assigned before the call.
        /// </summary>
        void Sec_setCreatorForEntity(
                        int loggedInUserId,
                        int creatorRoleId,
                        String creatorPermissions,
                        ref int errCode,
                        ref String errString,
                        int entityType1,
                        Int32 entityId1,
                        int creatorUserId);

        String AppSmartFolderPreview(Int32 userId, Int32 folderType, String rule);

        int Sec_getCreatorForEntity(
           CvEntitiesMsg.EntityType entityType,
           Int32 entityId);
        void DoAudit(string auditReq);
        AppMsg.SecurityAssociationForEntityList GetSecurityAssociationForEntity(Int32 userId, Int32 entityType, Int32 entityId);
    }
}
