// Stand-in for the maker's native messaging wrapper and for the CommServe processes behind it.
// A request goes to the CommServe database named in the registry (Galaxy\<instance>\Database) and
// is answered from its tables: UserLookupRequest from UMUsers. Any other request is answered with
// a GenericResp saying that the stand-in does not process it.
using System;
using System.Data.SqlClient;
using System.Text;
using System.Xml.Linq;

namespace AppMgrCppSharp
{
    public static class CVMessageCppSharp
    {
        public const int NotProcessed = 2;

        /// <summary>
        /// Sends requestXml to target (the event manager, the application manager or the database
        /// service); returns 0 with the reply in responseXml, or an error code.
        /// </summary>
        public static int SendMessage(string target, string requestXml, int userId, int localeId, out string responseXml)
        {
            var request = XElement.Parse(requestXml);
            switch (request.Name.LocalName)
            {
                case "App_UserLookupRequest":
                    responseXml = LookupUsers(request);
                    return 0;
                default:
                    responseXml = new XElement("App_GenericResp", new XAttribute("errorCode", NotProcessed),
                        new XAttribute("errorMessage", $"{request.Name.LocalName} is not processed by {target}")).ToString();
                    return 0;
            }
        }

        static string LookupUsers(XElement request)
        {
            string Attr(string name) => (string)request.Attribute(name);
            using var connection = new SqlConnection(CommServConnectionString());
            connection.Open();
            using var command = new SqlCommand(
                "SELECT id, login, userGuid FROM UMUsers WHERE (@id <> 0 AND id = @id) OR login = @login OR email = @email OR userGuid = @guid",
                connection);
            command.Parameters.AddWithValue("@id", int.TryParse(Attr("userId"), out int id) ? id : 0);
            command.Parameters.AddWithValue("@login", (object)Attr("userName") ?? DBNull.Value);
            command.Parameters.AddWithValue("@email", (object)Attr("email") ?? DBNull.Value);
            command.Parameters.AddWithValue("@guid", (object)Attr("userGUID") ?? DBNull.Value);
            var response = new XElement("App_UserLookupResponse");
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                    response.Add(new XElement("users", new XElement("userEntity",
                        new XAttribute("userId", reader.GetInt32(0)), new XAttribute("userName", reader.GetString(1)),
                        new XAttribute("userGUID", reader.IsDBNull(2) ? "" : reader.GetString(2)))));
            }
            if (!response.HasElements)
                return new XElement("App_GenericResp", new XAttribute("errorCode", 1), new XAttribute("errorMessage", "User not found")).ToString();
            return response.ToString();
        }

        /// <summary>
        /// The CommServe database of the registry: server sINSTANCE, port nPort, and the login in
        /// pACCESS (encrypted: a two-digit user name length, the user name, the password).
        /// </summary>
        static string CommServConnectionString()
        {
            using var key = CvDotNetCoreStub.CvRegistry.OpenKey($"Galaxy\\{CVWebLibStandard.AppConf.getFocus()}\\Database");
            string server = key?.GetValue("sINSTANCE", "") as string;
            string port = key?.GetValue("nPort", "") as string;
            var access = new StringBuilder(1024);
            int size = access.Capacity;
            QSDKApiCppSharp.QDecryptPasswordAnsi(key?.GetValue("pACCESS", "") as string, access, ref size);
            string login = access.ToString();
            int length = login.Length >= 2 && int.TryParse(login.Substring(0, 2), out int n) ? n : 0;
            string user = login.Length >= 2 + length ? login.Substring(2, length) : "";
            string password = login.Length >= 2 + length ? login.Substring(2 + length) : "";
            return $"server={server}{(string.IsNullOrEmpty(port) ? "" : "," + port)};database=commserv;uid={user};pwd={password};";
        }
    }
}
