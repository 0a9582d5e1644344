/*
 * Supplies the connection string for the database named DM2 and runs favorites procedures against
 * it through the retrying helpers inherited from DatabaseContextBase. The string is built from
 * configuration and, for SQL logins, a decrypted credential blob, then stored in the application
 * cache under a permanent rule so later reads skip that work. Adding and removing favorites send a
 * caller-built DataTable as one structured parameter and report the outcome as a bool. Reading
 * favorites maps result rows into FavoriteItem objects and lets failures reach the caller.
 */
using AppMsg;
using AppMgrCppSharp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public class DM2DBContext : DatabaseContextBase, IDM2GenericDbContext
    {
        /// <summary>
        /// Kept so the cache and configuration services can be resolved when the connection string
        /// is first needed.
        /// </summary>
        private readonly IServiceProvider provider;

        public DM2DBContext(IServiceProvider provider) : base(provider) { this.provider = provider; }
        protected override string ConnectionString
        {
            get
            {
                var cacher = provider.GetService<IApplicationCacheService>();
                // On a cache miss, whatever GetDM2DBConnectionString returns, including an empty
                // or null result, is passed to Set with a permanent rule.
                if (!cacher.TryGet(cacher.CacheKey.APP_CACHEKEY_DM2DB_CONN_STRING, out string result))
                {
                    result = GetDM2DBConnectionString();
                    cacher.Set(cacher.CacheKey.APP_CACHEKEY_DM2DB_CONN_STRING, result, ApplicationCacheEvictionRule.Permanent);

                }
                return result;
            }
        }
        /// <summary>
        /// Wraps the native decrypt call; size goes in as the capacity of decryptedString, and the
        /// caller treats any nonzero return as failure.
        /// </summary>
        private static int DecryptString(string encryptedString, ref StringBuilder decryptedString, ref int size)
        {
            return (int)QSDKApiCppSharp.QDecryptPasswordAnsi(encryptedString, decryptedString, ref size);
        }
        private string GetDM2DBConnectionString()
        {
            var connectionString = string.Empty;
            var config = provider.GetService<IConfiguration>();
            // A missing or non-numeric auth type parses to 0 and so takes the SQL-login branch;
            // only the value 1 selects integrated security.
            long.TryParse(config[ConfigurationKey.Database.SQLAuthType], out long instanceAuthType);
            string DM2Name = config[ConfigurationKey.Database.DM2Instance];
            string DM2DBName = "DM2";
            if (1L == instanceAuthType)
            {
                connectionString = string.Format("server={0};database={1};Integrated Security=True;", DM2Name, DM2DBName);
            }
            else
            {
                var userName = string.Empty;
                var password = string.Empty;
                var encrytedData = config[ConfigurationKey.Database.DM2Access];
                // The 1024 capacity is what DecryptString receives as the size argument.
                var decryptedData = new StringBuilder(1024);
                var decryptString = decryptedData.Capacity;
                if (string.IsNullOrWhiteSpace(encrytedData))
                {
                    Logger.Write(Severity.Error, " ERROR:: Connection string Cannot be found in the registry. For key [Database\\pDM2ACCESS]");
                    // Missing credentials yield an empty string, while a decrypt failure below
                    // yields null.
                    return string.Empty;
                }
                Int32 retVal;
                if ((retVal = DecryptString(encrytedData, ref decryptedData, ref decryptString)) != 0)
                {
                    Logger.Write(Severity.Error, string.Format("Decrypt of password failed with return value {0} ", retVal));
                    return null; // Decryption Failed
                }

                Int32 userNameLength;
                if (decryptedData != null)
                {
                    var retainedPassword = decryptedData.ToString();
                    // The decrypted text is a two-digit user-name length, the name, then the
                    // password: "04userpass" gives length 4, name "user" and password "pass". A
                    // non-numeric prefix makes Int32.Parse throw FormatException, and a length
                    // past the end makes Substring throw.
                    userNameLength = Int32.Parse(retainedPassword.Substring(0, 2));
                    userName = retainedPassword.Substring(2, userNameLength);
                    password = retainedPassword.Substring((userNameLength + 2));
                }
                // Same server and database as the integrated branch, with the decrypted SQL login
                // in place of integrated security.
                connectionString = "server=" + DM2Name + ";database=" + DM2DBName + ";uid=" + userName + ";pwd=" + password + ";";
            }
            return connectionString;
        }
        /// <summary>
        /// Sends the whole table in one stored-procedure call as a table-valued parameter of type
        /// DMFavoritesType, so tblItems' columns must match that type. Any exception, including the
        /// one rethrown after all retries fail, becomes false.
        /// </summary>
        public bool AddFavorites(DataTable tblItems)
        {
            try
            {
                SqlCommand objCmd = new SqlCommand("sp_dm2_AddFavorites");
                objCmd.CommandType = CommandType.StoredProcedure;

                SqlParameter sqlParam = objCmd.Parameters.AddWithValue("@FavoriteList", tblItems);
                sqlParam.SqlDbType = SqlDbType.Structured;
                sqlParam.TypeName = "DMFavoritesType";
                ExecuteStoredProcedure(objCmd);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public List<FavoriteItem> GetFavorites(int userId, int clientId)
        {
            try
            {
                // Both ids are bound as parameters of an exec text statement, which ExecuteSelect
                // runs as plain text through its retry loop.
                var tblGetFavoritesResult = ExecuteSelect("exec sp_dm2_GetFavorites @userId, @clientId", ("@userId", userId), ("@clientId", clientId));
                var favoritesList = new List<FavoriteItem>();
                // The null-conditional bound is a nullable int, so a null table or Rows makes the
                // comparison false and the loop ends at once with an empty list.
                for (int i = 0; i < tblGetFavoritesResult?.Rows?.Count; i++)
                {
                    // Rows without a file path are skipped. Other columns are cast directly, so a
                    // DBNull there throws InvalidCastException, except for the display name, which
                    // falls back to empty. The modification time must be stored as int and is then
                    // widened to long.
                    if (tblGetFavoritesResult.Rows[i][FavoritesColumns.filePath.ToString()] != DBNull.Value)
                    {
                        favoritesList.Add(new FavoriteItem
                        {
                            clientId = (int)tblGetFavoritesResult.Rows[i][FavoritesColumns.clientId.ToString()],
                            subclientId = (int)tblGetFavoritesResult.Rows[i][FavoritesColumns.subclientId.ToString()],
                            Path = (string)tblGetFavoritesResult.Rows[i][FavoritesColumns.filePath.ToString()],
                            displayName = (string)(tblGetFavoritesResult.Rows[i][FavoritesColumns.fileDisplayName.ToString()] == DBNull.Value ? string.Empty : tblGetFavoritesResult.Rows[i][FavoritesColumns.fileDisplayName.ToString()]),
                            modificationTime = (long)(int)tblGetFavoritesResult.Rows[i][FavoritesColumns.fileModificationTime.ToString()],
                            isFolder = (int)tblGetFavoritesResult.Rows[i][FavoritesColumns.isFolder.ToString()],
                            isLiveBrowse = (int)tblGetFavoritesResult.Rows[i][FavoritesColumns.isLiveBrowse.ToString()]
                        });
                    }
                }

                return favoritesList;
            }
            catch (Exception e)
            {
                // Exceptions from the query or the casts reach the caller, unlike the add and
                // remove methods, which return false.
                throw e;
            }
        }

        /// <summary>
        /// Mirrors AddFavorites with the removal procedure and the same table type; failures also
        /// become false.
        /// </summary>
        public bool RemoveFavorites(DataTable tblItems)
        {
            try
            {
                SqlCommand objCmd = new SqlCommand("sp_dm2_RemoveFavorites");
                objCmd.CommandType = CommandType.StoredProcedure;

                SqlParameter sqlParam = objCmd.Parameters.AddWithValue("@FavoriteList", tblItems);
                sqlParam.SqlDbType = SqlDbType.Structured;
                sqlParam.TypeName = "DMFavoritesType";
                ExecuteStoredProcedure(objCmd);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
