/*
 * Reads and maintains smart folders for the web server. Stored procedures return a user's folder
 * tree as XML, folder associations, enum values for filters and the folders holding an entity, and
 * they refresh or delete folders. Plain SQL against App_SmartFolder lists automatic folders, loads
 * folder rows and raw XML, and rewrites a folder definition. AppGetAutomaticFolders yields ids
 * that GetFolderDetails can turn into rows, and every call goes through the shared ExecuteSelect,
 * ExecuteScalar or ExecuteStoredProcedure helpers of this partial class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.Extensions.Configuration;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext
    {

        /// <summary>
        /// Returns the procedure's XML through the ref argument instead of a return value; the
        /// initial Value of 0 is only a placeholder, and a NULL result arrives as DBNull and
        /// becomes an empty string.
        /// </summary>
        public void AppGetSmartFoldersForUser(int userId, int folderType, int onlyFirstLevelFolders, ref string o_responseXML)
        {
            SqlCommand comm = new SqlCommand(Convert.ToString("AppGetSmartFoldersForUser"));
            comm.CommandType = CommandType.StoredProcedure;
            SqlParameter outputXml = new SqlParameter() { ParameterName = "@o_responseXML", Value = 0, Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Xml };
            comm.Parameters.AddWithValue("@userId", userId);
            comm.Parameters.AddWithValue("@folderType", folderType);
            comm.Parameters.AddWithValue("@onlyFirstLevelFolders", onlyFirstLevelFolders);
            comm.Parameters.Add(outputXml);
            ExecuteStoredProcedure(comm);
            o_responseXML = outputXml.Value.ToString();
        }

        public string GetSmartFolderAssociations(string input)
        {
            // Passes the caller's XML to GetSmartFolderAssociations and returns the scalar string
            // result unchanged.
            SqlCommand comm = new SqlCommand(Convert.ToString("GetSmartFolderAssociations"));
            comm.CommandType = CommandType.StoredProcedure;
            comm.Parameters.AddWithValue("@inputxml", input);
            return ExecuteScalar<String>(comm);
        }

        /// <summary>
        ///  /// This SP populates the available criteria to show in filter for given entity type. 
        ///Stored Procedure  AppSmartFolderGetEnumValues: 
        ///Inputs  Output
        ///integer     i_userId,
        ///integer     i_localeId,
        ///smallint    i_folderType,
        ///varchar(64) i_enumName
        ///   xml     o_xmlEnum
        /// </summary>
        public string AppSmartFolderGetEnumValues(int userId, int localeid, int folderType, string enumName)
        {
            SqlCommand comm = new SqlCommand(Convert.ToString("AppSmartFolderGetEnumValues"));
            comm.CommandType = CommandType.StoredProcedure;
            comm.Parameters.AddWithValue("@i_userId", userId);
            comm.Parameters.AddWithValue("@i_localeId", localeid);
            comm.Parameters.AddWithValue("@i_folderType", folderType);
            comm.Parameters.AddWithValue("@i_enumName", enumName);
            string enumxmlStr="";
            // The enum XML is the first column of the first row; no rows or a NULL value give an
            // empty string, never null.
            DataTable result = ExecuteSelect(comm);

            if (result != null && result.Rows != null && result.Rows.Count > 0 && result.Rows[0][0]!=DBNull.Value)
            {
                enumxmlStr = Convert.ToString(result.Rows[0][0]);
            }
            return enumxmlStr;
        }

        /// <summary>
        /// Returns all automatic folders that needs to be processed by Web server. 
        ///    
        ///All smart folders where flag & 1 > 0 (automatic) are returned
        /// </summary>
        public List<int> AppGetAutomaticFolders()
        {
            // Bit 1 of flag marks a folder automatic: flag 3 or 5 is returned, flag 2 or 0 is not.
            SqlCommand comm = new SqlCommand("Select id from app_smartfolder where flag & @flag > 0");
            comm.Parameters.AddWithValue("@flag", 1);
            DataTable result = ExecuteSelect(comm);
            List<int> automaticfolders = new List<int>();
            // An empty result gives an empty list, not null.
            if (result != null && result.Rows != null && result.Rows.Count > 0)
            {

                foreach (DataRow row in result.Rows)
                {
                    automaticfolders.Add(Convert.ToInt32(row[0]));
                }
            }
            return automaticfolders;
        }

        public DataTable GetFolderDetails(List<int> folderIds)
        {
            // An empty list returns null instead of a table, so callers must check for null. The
            // ids are ints joined with commas, so [4, 9] produces in (4,9).
            if (folderIds.Count > 0)
            {
                SqlCommand comm = new SqlCommand(String.Format("Select id,name,rawXml,folderType from App_SmartFolder with (nolock) where id in ({0})", String.Join(",", folderIds)));
                return ExecuteSelect(comm);
            }
            return null;
        }
        /// <summary>
        /// Stored Procedure   AppSFGetSmartFolderForEntity: 
        ///Inputs  Output
        ///iUserId, iEntityType, iEntityId FolderIds
        /// </summary>
        public List<int> AppSFGetSmartFolderForEntity(int userId, int entityType, int entityId)
        {
            SqlCommand comm = new SqlCommand(Convert.ToString("AppSFGetSmartFolderForEntity"));
            comm.CommandType = CommandType.StoredProcedure;
            comm.Parameters.AddWithValue("@i_uid", userId);
            comm.Parameters.AddWithValue("@i_entityType", entityType);
            comm.Parameters.AddWithValue("@i_entityId", entityId);
            // Each result row's first column is one folder id; an entity in no folder gives an
            // empty list.
            DataTable result = ExecuteSelect(comm);
            List<int> automaticfolders = new List<int>();
            if (result != null && result.Rows != null && result.Rows.Count > 0)
            {

                foreach (DataRow row in result.Rows)
                {
                    automaticfolders.Add(Convert.ToInt32(row[0]));
                }
            }
            return automaticfolders;
        }
        /// <summary>
        /// Stored Procedure   AppSmartFolderUpdate: 
        ///Inputs  Output 
        ///         iEntityID iEntityType
        /// </summary>
        public void AppSmartFolderUpdate(int entityId, int entityType)
        {
            // AppSmartFolderUpdate is given only the entity id and type, and no result is read
            // back.
            SqlCommand comm = new SqlCommand(Convert.ToString("AppSmartFolderUpdate"));
            comm.CommandType = CommandType.StoredProcedure;
            comm.Parameters.AddWithValue("@i_entityId", entityId);
            comm.Parameters.AddWithValue("@i_entityType", entityType);
            ExecuteStoredProcedure(comm);
        }

        /// <summary>
        /// Stored Procedure   AppSmartFolderDelete: 
        ///Inputs  Output 
        ///i FolderId
        /// </summary>
        public void AppSmartFolderDelete(int folderId)
        {
            // Deletes by folder id through AppSmartFolderDelete; no result is read back.
            SqlCommand comm = new SqlCommand(Convert.ToString("AppSmartFolderDelete"));
            comm.CommandType = CommandType.StoredProcedure;
            comm.Parameters.AddWithValue("@i_folderId", folderId);

            ExecuteStoredProcedure(comm);
        }
        /// <summary>
        /// Returns the raw xml of the folder
        ///Inputs  Output 
        ///i FolderId
        /// </summary>
        public string GetRawXml(int folderId)
        {
            // Parameterized lookup of the folder's rawXml column; ExecuteScalar<String> supplies
            // the value of the matching row.
            SqlCommand comm = new SqlCommand("Select rawXml from App_SmartFolder with(nolock) where id=@folderId");
            comm.Parameters.AddWithValue("@folderId", folderId);
            return ExecuteScalar<String>(comm);
        }
        /// <summary>
        /// Updates the folder definition
        ///Inputs  Output 
        ///i FolderId
        /// </summary>

        public void UpdateFolder(int folderId, string name, string description, int folderType, int flag, int status, string rawXml, string ruleQuery, int modified)
        {
                        // Overwrites every editable column of the folder row in one statement, run
                        // through ExecuteSelect with its returned table discarded. String
                        // arguments are expected to be non-null, since SqlClient does not send a
                        // parameter whose Value is null.
                        SqlCommand comm = new SqlCommand("update App_SmartFolder set name=@name,description=@description,folderType=@folderType,flag=@flag,status=@status,rawXml=@rawXml,ruleQuery=@ruleQuery,modified=@modified where id=@folderId");
            comm.Parameters.AddWithValue("@name", name);
            comm.Parameters.AddWithValue("@description", description);
            comm.Parameters.AddWithValue("@folderType", folderType);
            comm.Parameters.AddWithValue("@flag", flag);
            comm.Parameters.AddWithValue("@status", status);
            comm.Parameters.AddWithValue("@rawXml", rawXml);
            comm.Parameters.AddWithValue("@ruleQuery", ruleQuery);
            comm.Parameters.AddWithValue("@modified", modified);
            comm.Parameters.AddWithValue("@folderId", folderId);
            ExecuteSelect(comm);            
        }
    }
}
