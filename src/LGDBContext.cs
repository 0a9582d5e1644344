/*
 * Builds the SQL Server connection string for the CvLicGen database from configuration, caches it
 * through the application cache service, and runs two report stored procedures against it. On a
 * cache miss, ConnectionString calls GetLGDBConnectionString. That method picks Windows integrated
 * security, or a SQL login whose user and password come from decrypting a configured value through
 * the native QDecryptPasswordAnsi call. Each report method serializes its request to XML, passes
 * it as one xml parameter, and hands the command to the base class's ExecuteScalar, typed to the
 * response.
 */
using AppMgrCppSharp;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Class for Interaction with LG Database 
    /// </summary>
    public class LGDBContext : DatabaseContextBase, ICVReportsLGDbContext
    {
        /// <summary>
        /// Kept so ConnectionString can resolve the cache service each time it is read.
        /// </summary>
        private IServiceProvider provider;

        /// <summary>
        /// Constructor for LGDBContext
        /// Initializes base class as well 
        /// </summary>
        /// <param name="provider"></param>
        public LGDBContext(IServiceProvider provider) : base(provider)
        {
            this.provider = provider;
        }

        /// <summary>
        /// Fetch connection string for LGDBContext
        /// </summary>
        protected override string ConnectionString
        {
            get
            {
                var cacheService = provider.GetService<IApplicationCacheService>();
                // A non-empty result is cached permanently, so later reads skip configuration and
                // decryption; an empty or null result is returned but not cached, so the next read
                // builds it again.
                if (!cacheService.TryGet<string>(cacheService.CacheKey.APP_CACHEKEY_LGDB_CONN_STRING, out string connString))
                {
                    connString = GetLGDBConnectionString();
                    if (!string.IsNullOrEmpty(connString))
                        cacheService.Set(cacheService.CacheKey.APP_CACHEKEY_LGDB_CONN_STRING, connString, ApplicationCacheEvictionRule.Permanent);
                }
                return connString;
            }
        }

        private static bool? m_UseExecAccess = null;
        private static string m_AccessKey = null;
        /// <summary>
        /// Wraps the native decrypt call: decryptedString receives the plain text, size starts as
        /// the buffer capacity, and a zero status means success, as the caller checks.
        /// </summary>
        private static int DecryptString(string encryptedString, ref StringBuilder decryptedString, ref int size)
        {
            uint result = AppMgrCppSharp.QSDKApiCppSharp.QDecryptPasswordAnsi(encryptedString, decryptedString, ref size);
            return (int)result;
        }

        /// <summary>
        /// An internal method to get LGDB connection string
        /// </summary>
        public string GetLGDBConnectionString()
        {
            string connectionString;
            string uid = string.Empty;
            string pwd = string.Empty;
            string lgInstance = Configuration[ConfigurationKey.Database.LGInstance];
            long authValue = 0;
            // A missing or non-numeric auth type leaves authValue at 0, which falls to the SQL
            // login branch; only exactly 1 selects integrated security.
            long.TryParse(Configuration[ConfigurationKey.Database.SQLAuthType], out authValue);
            if (1 == authValue)
            {
                // The database name is fixed; only the server comes from configuration.
                connectionString = "server=" + lgInstance + ";"
                                   + "database=" + "CvLicGen" + ";"
                                   + "Integrated Security=True;";
            }
            else
            {
                string key = Configuration[ConfigurationKey.Database.LGAccess];
                // The 1024-character capacity is the buffer size handed to the decrypt call
                // through size.
                StringBuilder data = new StringBuilder(1024);
                int size = data.Capacity;
                if (String.IsNullOrWhiteSpace(key))
                {
                    Logger.Write(Severity.Error, " ERROR:: Connection string Cannot be found in the registry. For key [Database\\pLGACCESS]", nameof(GetLGDBConnectionString), 75);
                    return string.Empty;
                }
                if (DecryptString(key, ref data, ref size) == 0)
                {
                    string strconnuidpwd = (data != null) ? data.ToString() : null;
                    if (strconnuidpwd != null)
                    {
                        // The decrypted text is a two-digit user name length, then the user name,
                        // then the password; for "04userpass", uidlength is 4, uid is "user" and
                        // pwd is "pass". A non-numeric prefix or a string shorter than its
                        // declared length throws here.
                        int uidlength = int.Parse(strconnuidpwd.Substring(0, 2));
                        uid = strconnuidpwd.Substring(2, uidlength);
                        pwd = strconnuidpwd.Substring(2 + uidlength);
                    }
                }
                else
                {
                    // Null here differs from the empty string returned for a missing key, and
                    // neither one is cached by ConnectionString.
                    return null;
                }
                connectionString = "server=" + lgInstance + ";"
                                   + "database=" + "CvLicGen" + ";"
                                   + "uid=" + uid + ";"
                                   + "pwd=" + pwd + ";";
            }
            return connectionString;
        }

        #region Report API

        /// <summary>
        /// returns list of sku details
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        public WebReportMsg.GetCommCellSKUsResp GetSKUQuantityInfo(WebReportMsg.GetCommCellSKUsReq req)
        {
            SqlCommand cmd = new SqlCommand();

            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "GetSKUQuantityInfo";
            // The whole request object becomes one XML document, so the stored procedure reads
            // every field from @i_xml.
            string xml = XMLEncoder.encode(req);
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_xml", Value = xml, SqlDbType = SqlDbType.Xml });

            // The typed response comes from the base class's ExecuteScalar for this command.
            return ExecuteScalar<WebReportMsg.GetCommCellSKUsResp>(cmd);
        }

        /// <summary>
        /// returns list of CC details
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        public WebReportMsg.GetCommCellSiteResp GetCommCellSiteInfo(WebReportMsg.GetCommCellSiteReq req)
        {
            SqlCommand cmd = new SqlCommand();

            cmd.CommandType = CommandType.StoredProcedure;
            // Same pattern as GetSKUQuantityInfo, differing only in procedure name and request and
            // response types.
            cmd.CommandText = "GetCommCellSiteInfo";
            string xml = XMLEncoder.encode(req);
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_xml", Value = xml, SqlDbType = SqlDbType.Xml });

            return ExecuteScalar<WebReportMsg.GetCommCellSiteResp>(cmd);
        }

        #endregion Report API
    }
}
