/*
 * Reads and writes DR backup data through stored procedures. It lists backup sets grouped by
 * company and commcell, checks download permission and signs a read token for a storage blob, and
 * reports upload status. It also submits, lists, approves and denies access requests, verifies a
 * commcell license and records upload jobs. Each method fills a SqlCommand, runs it through the
 * inherited ExecuteSelect, then reads output codes and result rows into a response model.
 * VerifyCommCellLicense yields the CVDRBackupLicenseInfo whose commcell id and storage account
 * InsertUploadJobEntry and UpdateUploadJobEntry need, and stored secret keys pass through
 * GetDecryptedString before use.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using AppMgrCppSharp;
using System.Dynamic;
using GALLANIX.WebServer.Services.DRBackup.Models;
using System.Text;
using System.Security.Cryptography;
using System.Net.Http;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Cloud DR backup DbContext.
    /// </summary>
    public class CVCloudDRbackupDbContext : CommservDBContext, ICVCloudDRbackupDbContext
    {
        /// <summary>
        /// Creates a DB Context with the given service provider.
        /// </summary>
        /// <param name="serviceProvider"></param>
        public CVCloudDRbackupDbContext(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
        }

        /// <summary>
        /// Retrieve DR Backup user Info for commcell/ company/all companies
        /// </summary>
        /// <returns>  DRBackupFiles</returns>
        /// <param name="userId">Logged in User</param >
        /// <param name="companyId">Company Id</param>
        /// <param name="commcellId">CommCell GUID</param>
        /// <param name="pageNo">Requires only when real page from which the SPs should execute.</param>
        /// <param name="pageSize">Requires only when the page size should required in the paged result.</param>
        public DRBackupFiles GetCVCloudDRBackupInfo(int userId, bool isCloudAdmin, int companyId = 0, string commcellId = "", int pageNo = 0, int pageSize = 0)
        {
            // Builds a tree from one row per set: companies hold commcells, commcells hold sets,
            // and sets hold files. Nothing here catches exceptions, so a database failure, a NULL
            // in a non-nullable column read below, or malformed XML propagates to the caller. The
            // variables company, commcell and set act as cursors on the nodes the current row
            // belongs to and are reused across rows.
            DRBackupFiles backupFile = new DRBackupFiles();
            Company company = null;
            Commcell commcell = null;
            Set set = null;

            // Every numeric filter of zero or less and a blank commcellId is sent as DBNull. The
            // method's defaults (companyId 0, commcellId "", pageNo 0, pageSize 0) therefore reach
            // the procedure as NULL, not as the value zero or an empty string.
            SqlCommand cmd = new SqlCommand("CVDRBackupInfo");
            cmd.CommandType = CommandType.StoredProcedure;


            SqlParameter userParam = new SqlParameter("userId", SqlDbType.Int);
            if (userId > 0)
                userParam.Value = userId;
            else
                userParam.Value = System.DBNull.Value;

            userParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(userParam);

            SqlParameter companyIdParam = new SqlParameter("companyId", SqlDbType.Int);
            if (companyId > 0)
                companyIdParam.Value = companyId;
            else
                companyIdParam.Value = System.DBNull.Value;
            companyIdParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(companyIdParam);

            SqlParameter commcellParam = new SqlParameter("commcellId", SqlDbType.VarChar, 20);
            if (!String.IsNullOrWhiteSpace(commcellId))
                commcellParam.Value = commcellId;
            else
                commcellParam.Value = System.DBNull.Value;
            commcellParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(commcellParam);

            // pageNo and pageSize of zero or less both go as DBNull, so leaving them at their
            // defaults sends no paging values at all.
            SqlParameter pageNoParam = new SqlParameter("pageNo", SqlDbType.Int);
            if (pageNo > 0)
                pageNoParam.Value = pageNo;
            else
                pageNoParam.Value = System.DBNull.Value;
            pageNoParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(pageNoParam);

            SqlParameter pageSizeParam = new SqlParameter("pageSize", SqlDbType.Int);
            if (pageSize > 0)
                pageSizeParam.Value = pageSize;
            else
                pageSizeParam.Value = System.DBNull.Value;
            pageSizeParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(pageSizeParam);

            // isCloudAdmin is always sent as a bit, true or false, never as DBNull, unlike the
            // filters above.
            SqlParameter isCloudAdminParam = new SqlParameter("isCloudAdmin", SqlDbType.Bit);
            isCloudAdminParam.Value = isCloudAdmin;
            isCloudAdminParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(isCloudAdminParam);

            // A null table skips all grouping, and the caller receives an empty DRBackupFiles with
            // zero counts.
            DataTable dt = ExecuteSelect(cmd);

            if (dt != null)
            {
                // Lookup maps let later rows attach to nodes created by earlier rows instead of
                // duplicating them. Companies are keyed by integer id and commcells by their
                // hexadecimal id string. The commcell map spans all companies, not one company.
                Dictionary<int, Company> backupCompanies = new Dictionary<int, Company>();
                Dictionary<string, Commcell> backupCommcells = new Dictionary<string, Commcell>();

                // Rows are handled in the order the procedure returns them, and that order becomes
                // the order of companies, commcells and sets in the output lists.
                foreach (DataRow dr in dt.AsEnumerable())
                {
                    // Each row describes one set, so a fresh Set is created per row.
                    set = new Set();
                    // These two flags are overwritten on every row, so the caller sees the values
                    // from the last row; a table with no rows leaves them at their defaults.
                    backupFile.cvltEmployee = dr.Field<bool>("IsCVEmployee");
                    backupFile.isApprover = dr.Field<bool>("isApprover");
                    set.setId = dr.Field<int>("SetId");
                    string companyName = dr.Field<string>("company");
                    // Field<int>, Field<bool>, Field<long> and Field<DateTime> throw when the
                    // column is NULL. The procedure must therefore return values for every
                    // non-nullable column read in this loop.
                    int cid = dr.Field<int>("companyId");
                    int commcellIdString = dr.Field<int>("commcellId");
                    // The numeric commcell id becomes upper-case hexadecimal without padding, for
                    // example 4660 gives "1234" and 255 gives "FF". This string is both the map
                    // key and Commcell.commcellId.
                    string commcellIdString1 = commcellIdString.ToString("X");
                    set.setName = dr.Field<string>("parentFolderName");
                    set.accessLevel = dr.Field<int>("accessStatus");
                    // Wraps the fullFileInfo text in SqlXml so it can be walked with an XmlReader
                    // below. StringReader rejects a null string, so this column must not be NULL.
                    var SetFullFileInfo = new SqlXml(new System.Xml.XmlTextReader(new System.IO.StringReader(dr.Field<string>("fullFileInfo"))));
                    // uploadCompleteTime is the fallback timestamp for any file whose own
                    // uploadTime attribute is missing, empty or unparsable.
                    var UploadCompleteTime = dr.Field<DateTime>("uploadCompleteTime");
                    var SetModifiedTime = dr.Field<DateTime>("setModifiedTime");
                    // The 'Z' in this and the other format strings is a literal. The DateTime is
                    // written as it came from the row, to whole seconds, with no time-zone
                    // conversion.
                    set.timeModified = SetModifiedTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                    var TempJobId = dr.Field<int>("commcellJobId");
                    var TempRowNum = dr.Field<long>("RowNum");

                    // For a known company, the commcell is looked up by hex id and either counts
                    // one more set or is created, mapped and appended to that company. Example
                    // rows (company 1, commcell 10), (1, 10), (1, 11), (2, 12) give numCompanies
                    // 2. Company 1 holds commcell "A" with 2 sets and "B" with 1 set, and company
                    // 2 holds "C" with 1 set.
                    if (backupCompanies.TryGetValue(cid, out company))
                    {
                        if (backupCommcells.TryGetValue(commcellIdString1, out commcell))
                        {
                            commcell.numSets++;
                        }
                        else
                        {
                            commcell = new Commcell();
                            backupCommcells.Add(commcellIdString1, commcell);
                            commcell.numSets++;
                            company.commcells.Add(commcell);
                            company.numCommcells++;
                        }
                    }
                    else
                    {
                        // The first row for a company creates the company and a commcell together.
                        // The commcell counts this set, and the company is appended to the result
                        // and counted in numCompanies.
                        company = new Company();
                        backupCompanies.Add(cid, company);
                        commcell = new Commcell();

                        // The map entry is added only when the hex id is absent, because
                        // Dictionary.Add throws on a duplicate key.
                        if (!backupCommcells.ContainsKey(commcellIdString1))
                        {
                            backupCommcells.Add(commcellIdString1, commcell);
                        }
                        commcell.numSets++;

                        company.commcells.Add(commcell);
                        company.numCommcells++;

                        backupFile.numCompanies++;

                        backupFile.companies.Add(company);
                    }

                    // The identity fields are reassigned on every row. For reused nodes this
                    // writes the same values again, and for nodes created in this row it fills
                    // them in.
                    company.companyId = cid;
                    company.companyName = companyName;
                    commcell.commcellId = commcellIdString1;
                    commcell.sets.Add(set);

                    // MoveToContent places the reader on the root element, and each Read then
                    // advances through the nodes after it. Every File element at any depth below
                    // the root becomes one file of the current set.
                    var reader = SetFullFileInfo.CreateReader();
                    reader.MoveToContent();

                    while (reader.Read())
                    {
                        if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.LocalName == "File")
                        {
                            File file = new File();
                            // name, url and size are copied as raw attribute strings. GetAttribute
                            // returns null for a missing attribute, so absent attributes stay null
                            // on the File.
                            file.fileName = reader.GetAttribute("name");
                            file.fileUrl = reader.GetAttribute("url");
                            file.size = reader.GetAttribute("size");
                            var uploadTimeofTheFile = reader.GetAttribute("uploadTime");

                            if (!string.IsNullOrEmpty(uploadTimeofTheFile))
                            {
                                try
                                {
                                    // ParseExact needs exactly three fractional digits and a
                                    // trailing Z. For example, a value ending T11:49:11.860Z is
                                    // written back ending T11:49:11Z, with the milliseconds
                                    // dropped. Any other shape throws and is handled by the catch
                                    // below.
                                    var uploadedTime = DateTime.ParseExact(uploadTimeofTheFile, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture); //2020-08-12 11:49:11.860
                                    file.timeModified = uploadedTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                                }
                                catch (Exception ex)
                                {
                                    // A bad uploadTime is logged with the file name and raw value,
                                    // and the file still gets a time from uploadCompleteTime. One
                                    // malformed attribute therefore neither drops the file nor
                                    // aborts the listing.
                                    Logger.Write(Severity.Error, " UploadTime Received for file [" + file.fileName + "] is [" + uploadTimeofTheFile + "]", nameof(GetCVCloudDRBackupInfo));
                                    file.timeModified = UploadCompleteTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                                }
                            }
                            else
                            {
                                file.timeModified = UploadCompleteTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                            }
                            // Each counter increment in this method is paired with the matching
                            // Add, which keeps numFiles, numSets, numCommcells and numCompanies
                            // equal to their list lengths.
                            set.numFiles++;
                            set.files.Add(file);
                        }
                    }
                }
            }
            return backupFile;
        }

        /// <summary>
        /// Retrieve DR Backup download URL and token for a file of a set
        /// </summary>
        /// <returns> CVDRBackupDownloadItem</returns>
        /// <param name="userId">Logged in User</param >
        /// <param name="setId">Selected Set Id</param>
        /// <param name="fileName">Selected Filename</param>
        public CVDRBackupDownloadItem GetCVCloudDRBackupDownloadURL(int userId, string LoggedInUserName , bool isCloudAdmin, int setId = 0, string fileName = "")
        {
            // The procedure decides whether userId may download fileName from setId. When allowed,
            // it returns the blob URL, storage account name, encrypted account key and token
            // lifetime used below to sign a read token.
            CVDRBackupDownloadItem downloadObject = new CVDRBackupDownloadItem();

            SqlCommand cmd = new SqlCommand("CVDRBackup_Check_Download_Permission");
            cmd.CommandType = CommandType.StoredProcedure;

            SqlParameter userParam = new SqlParameter("@userId", SqlDbType.Int);
            if (userId > 0)
                userParam.Value = userId;
            else
                userParam.Value = System.DBNull.Value;

            userParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(userParam);

            SqlParameter setIdParam = new SqlParameter("@setId", SqlDbType.Int);
            if (setId > 0)
                setIdParam.Value = setId;
            else
                setIdParam.Value = System.DBNull.Value;

            setIdParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(setIdParam);

            // Blank file names go as DBNull; the parameter is VarChar with size 512.
            SqlParameter fileNameParam = new SqlParameter("@fileName", SqlDbType.VarChar, 512);
            if (!String.IsNullOrWhiteSpace(fileName))
                fileNameParam.Value = fileName;
            else
                fileNameParam.Value = System.DBNull.Value;

            fileNameParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(fileNameParam);

            SqlParameter isCloudAdminParam = new SqlParameter("@isCloudAdmin", SqlDbType.Bit);
            isCloudAdminParam.Value = isCloudAdmin;
            isCloudAdminParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(isCloudAdminParam);

            // @returnCode 0 means the download is allowed. Any other value returns at once with
            // @errorMsg and leaves url and token unset.
            SqlParameter paramReturncode = new SqlParameter("@returnCode", SqlDbType.Int);
            paramReturncode.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(paramReturncode);

            SqlParameter paramErrorMsg = new SqlParameter("@errorMsg", SqlDbType.VarChar, 255);
            paramErrorMsg.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(paramErrorMsg);

            // These defaults remain when no row comes back: an empty path, an empty key and zero
            // minutes. An empty key makes GetDecryptedString return null, so no token is built,
            // yet returnCode stays 0.
            string uri = "";
            string accountKey = "";
            string accountName = "";
            int expiryTime = 0;

            try
            {

                DataTable dt = ExecuteSelect(cmd);
                // Output parameters are read only after ExecuteSelect returns. A NULL @returnCode
                // makes Convert.ToInt32 throw on DBNull, which ends in the catch below with code
                // 7.
                downloadObject.returnCode = Convert.ToInt32(((DbParameter)cmd.Parameters["@returnCode"]).Value);

                if (downloadObject.returnCode != 0)
                {
                    downloadObject.errorMsg = Convert.ToString(((DbParameter)cmd.Parameters["@errorMsg"]).Value);
                    return downloadObject;
                }

                var downloadUrl = "";

                if (dt != null)
                {
                    // If several rows come back, the last row's values win for url, account, key
                    // and expiry.
                    foreach (DataRow dr in dt.AsEnumerable())
                    {
                        downloadUrl = dr.Field<string>("fileURL");
                        downloadObject.url = downloadUrl;
                        // Only the path of a well-formed absolute URL is kept for signing, so a
                        // URL whose path is /cont/a.bin gives uri "/cont/a.bin". A relative or
                        // malformed URL leaves uri empty but is still returned as
                        // downloadObject.url.
                        if (Uri.IsWellFormedUriString(downloadUrl, UriKind.Absolute))
                        {
                            Uri fileUri = new Uri(downloadUrl);
                            uri = fileUri.AbsolutePath;
                        }
                        accountName = dr.Field<string>("azureStorageAcName");
                        accountKey = dr.Field<string>("azureSecretKey");
                        expiryTime = dr.Field<Int32>("numOfMinutesForTokenExpiry");
                    }
                }

                // The stored key is decrypted before signing. A null result, from empty input or a
                // non-zero decrypt status, skips token creation and returns the URL without a
                // token.
                var key = GetDecryptedString(accountKey);

                if (!String.IsNullOrEmpty(key))
                {
                    accountKey = key;
                    // expiryTime is the token lifetime in minutes taken from the row. A key that
                    // is not base64 makes the signer throw FormatException, which the catch below
                    // turns into code 7.
                    downloadObject.token = GetAzureSASTokenForDownload(accountKey, accountName, uri, expiryTime);
                    Logger.Write(Severity.Error, $"{LoggedInUserName}: Downloaded File [{fileName}] from SET ID: [{setId}]", nameof(GetCVCloudDRBackupDownloadURL));
                }

            }
            catch (Exception ex)
            {
                // Any exception, whether from the database, the output conversions or token
                // signing, is logged. The caller gets returnCode 7 with a generic message instead
                // of an exception.
                Logger.Write(Severity.Error, ex, nameof(GetCVCloudDRBackupDownloadURL));
                downloadObject.returnCode = 7;
                downloadObject.errorMsg = "Internal server error.";
            }

            return downloadObject;
        }
        /// <summary>
        /// Retrieve DR Backup user Info for commcell/ company/all companies
        /// </summary>
        /// <returns>  CVDRBackupStatusInfo</returns>
        /// <param name="userId">Logged in User</param >
        /// <param name="company">CompanyId</param>
        /// <param name="csGUID">CommServe GUID</param>
        public CVDRBackupStatusInfo GetCVCloudDRBackupStatusInfo(int userId, int company, string csGUID)
        {
            // This method has no try/catch and no output codes, so exceptions propagate to the
            // caller. An empty or null table leaves every field at its default.
            CVDRBackupStatusInfo info = new CVDRBackupStatusInfo();

            SqlCommand cmd = new SqlCommand("CVDRBackup_Get_Status");
            cmd.CommandType = CommandType.StoredProcedure;


            SqlParameter userParam = new SqlParameter("userId", SqlDbType.Int);
            if (userId > 0)
                userParam.Value = userId;
            else
                userParam.Value = System.DBNull.Value;

            userParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(userParam);

            SqlParameter companyParam = new SqlParameter("companyId", SqlDbType.Int);
            if (company > 0)
                companyParam.Value = company;
            else
                companyParam.Value = System.DBNull.Value;
            companyParam.Direction = ParameterDirection.Input;

            cmd.Parameters.Add(companyParam);

            SqlParameter guidParam = new SqlParameter("csGUID", SqlDbType.NVarChar, 40);
            if (!String.IsNullOrWhiteSpace(csGUID))
                guidParam.Value = csGUID;
            else
                guidParam.Value = System.DBNull.Value;

            guidParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(guidParam);


            DataTable dt = ExecuteSelect(cmd);

            if (dt != null)
            {
                foreach (DataRow dr in dt.AsEnumerable())
                {
                    // url is the row's URL with the commcell id appended in upper-case hex, so a
                    // URL ending "/" with id 255 ends "/FF". If several rows come back, the last
                    // one wins.
                    info.url = dr.Field<string>("URL");
                    var id = dr.Field<int>("commcellID");
                    info.url += id.ToString("X");
                    info.status = dr.Field<int>("UploadStatus");
                    // DRLastUploadedTime stays unset when the column is NULL, because
                    // Field<DateTime> would throw on it.
                    if (!dr.IsNull("DRLastUploadedTime"))
                    { 
                        var TempDateTime = dr.Field<DateTime>("DRLastUploadedTime");
                        info.DRLastUploadedTime = TempDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                    }

                }
            }
            return info;
        }
        /// <summary>
        /// Creates Access Request
        /// </summary>
        /// <returns>  CVDRBackupRequestActionResponse</returns>
        /// <param name="userId">Logged in User</param >
        /// <param name="request">Access Request</param>
        /// <param name="requestFlags">Request Flags</param>
        public CVDRBackupRequestActionResponse CreateAccessRequest(int userId, CVDRBackupAccessRequest request, int requestFlags)
        {
            // Submits an access request for a commcell and set. On success it returns the new
            // request id plus the requestor, set and console details the procedure selects.
            CVDRBackupRequestActionResponse response = new CVDRBackupRequestActionResponse();

            SqlCommand cmd = new SqlCommand("CVDRBackup_Submit_Request");
            cmd.CommandType = CommandType.StoredProcedure;

            SqlParameter userParam = new SqlParameter("@userId", SqlDbType.Int);
            if (userId > 0)
                userParam.Value = userId;
            else
                userParam.Value = System.DBNull.Value;

            userParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(userParam);

            SqlParameter commcellIdParam = new SqlParameter("@commcellId", SqlDbType.VarChar, 20);
            // request is dereferenced here, so it must be non-null when this method is called.
            if (!String.IsNullOrWhiteSpace(request.commcellId))
                commcellIdParam.Value = request.commcellId;
            else
                commcellIdParam.Value = System.DBNull.Value;
            commcellIdParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(commcellIdParam);

            SqlParameter setIdParam = new SqlParameter("@setId", SqlDbType.Int);
            if (request.setId > 0)
                setIdParam.Value = request.setId;
            else
                setIdParam.Value = System.DBNull.Value;
            setIdParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(setIdParam);

            // requestFlags of zero or less is sent as DBNull.
            SqlParameter requestFlagParam = new SqlParameter("@requestFlags", SqlDbType.Int);
            if (requestFlags > 0)
                requestFlagParam.Value = requestFlags;
            else
                requestFlagParam.Value = System.DBNull.Value;
            requestFlagParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(requestFlagParam);

            // A size of -1 maps to NVARCHAR(MAX), so the parameter does not truncate long
            // comments.
            SqlParameter commentsParam = new SqlParameter("@comments", SqlDbType.NVarChar, -1);
            if (!String.IsNullOrWhiteSpace(request?.comments))
                commentsParam.Value = request.comments;
            else
                commentsParam.Value = System.DBNull.Value;

            commentsParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(commentsParam);

            // @rowId carries the id of the created request and is read only after returnCode is 0.
            SqlParameter requestIdParam = new SqlParameter("@rowId", SqlDbType.Int);
            requestIdParam.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(requestIdParam);

            SqlParameter paramReturncode = new SqlParameter("@returnCode", SqlDbType.Int);
            paramReturncode.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(paramReturncode);

            SqlParameter paramErrorMsg = new SqlParameter("@errorMsg", SqlDbType.VarChar, 255);
            paramErrorMsg.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(paramErrorMsg);

            try
            {
                DataTable dt = ExecuteSelect(cmd);
                // A non-zero return code stops here with the procedure's message. requestId and
                // the row details are filled only on code 0.
                response.returnCode = Convert.ToInt32(((DbParameter)cmd.Parameters["@returnCode"]).Value);

                if (response.returnCode != 0)
                {
                    response.errorMsg = Convert.ToString(((DbParameter)cmd.Parameters["@errorMsg"]).Value);
                    return response;
                }

                response.requestId = Convert.ToInt32(((DbParameter)cmd.Parameters["@rowId"]).Value);

                if (dt != null)
                {
                    foreach (DataRow dr in dt.AsEnumerable())
                    {
                        // The details come from the returned rows, and with several rows the last
                        // one overwrites. commcellId is turned back into hex text as in the
                        // listing, for example 255 becomes "FF".
                        response.requestor = new User { name = dr.Field<string>("requestorName"), email = dr.Field<string>("requestorEmail"), isCVEmployee = dr.Field<bool>("isRequestorCVEmployee") };
                        response.CVApproverAlias = dr.Field<string>("CVApproverAlias");
                        response.webconsoleUrl = dr.Field<string>("webconsoleUrl");
                        response.companyId = dr.Field<int>("companyId");
                        var temp = dr.Field<int>("commcellId");
                        response.commcellId = temp.ToString("X");
                        response.setId = dr.Field<int>("setId");
                        response.setName = dr.Field<string>("setName");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(CreateAccessRequest));
                response.returnCode = 7;
                response.errorMsg = "Internal server error.";
            }

            return response;
        }
        /// <summary>
        /// Gets user requests.
        /// </summary>
        /// <returns>  CVDRBackupRequests</returns>
        /// <param name="userId">Logged in User</param >
        /// <param name="companyId">CompanyId</param>
        /// <param name="commcellId">CommCell GUID</param>
        /// <param name="setId">Set Id</param>
        /// <param name="status">Request Status</param>
        /// <param name="pageNo">Requires only when real page from which the SPs should execute.</param>
        /// <param name="pageSize">Requires only when the page size should required in the paged result.</param>
        public CVDRBackupRequests GetAccessRequests(int userId, bool isCloudAdmin, int companyId = 0, string commcellId = "", int setId = 0, int status = 0, int pageNo = 0, int pageSize = 0)
        {
            // Lists the access requests visible to userId, with optional filters and paging.
            // success is set to true before rows are mapped. If an exception occurs while mapping,
            // success becomes false, but requests already added stay in the list.
            CVDRBackupRequests response = new CVDRBackupRequests();

            SqlCommand cmd = new SqlCommand("CVDRBackup_Get_Requests");
            cmd.CommandType = CommandType.StoredProcedure;


            SqlParameter userParam = new SqlParameter("@userId", SqlDbType.Int);
            if (userId > 0)
                userParam.Value = userId;
            else
                userParam.Value = System.DBNull.Value;

            userParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(userParam);


            SqlParameter companyIdParam = new SqlParameter("@companyId", SqlDbType.Int);
            if (companyId > 0)
                companyIdParam.Value = companyId;
            else
                companyIdParam.Value = System.DBNull.Value;
            companyIdParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(companyIdParam);

            SqlParameter commcellIdParam = new SqlParameter("@commcellId", SqlDbType.VarChar, 20);
            if (!String.IsNullOrWhiteSpace(commcellId))
                commcellIdParam.Value = commcellId;
            else
                commcellIdParam.Value = System.DBNull.Value;
            commcellIdParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(commcellIdParam);

            SqlParameter setIdParam = new SqlParameter("@setId", SqlDbType.Int);
            if (setId > 0)
                setIdParam.Value = setId;
            else
                setIdParam.Value = System.DBNull.Value;
            setIdParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(setIdParam);

            // status of zero or less sends no status filter.
            SqlParameter statusParam = new SqlParameter("@status", SqlDbType.Int);
            if (status > 0)
                statusParam.Value = status;
            else
                statusParam.Value = System.DBNull.Value;
            statusParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(statusParam);

            SqlParameter pageNoParam = new SqlParameter("@pageNo", SqlDbType.Int);
            if (pageNo > 0)
                pageNoParam.Value = pageNo;
            else
                pageNoParam.Value = System.DBNull.Value;
            pageNoParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(pageNoParam);

            SqlParameter pageSizeParam = new SqlParameter("@pageSize", SqlDbType.Int);
            if (pageSize > 0)
                pageSizeParam.Value = pageSize;
            else
                pageSizeParam.Value = System.DBNull.Value;
            pageSizeParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(pageSizeParam);

            SqlParameter isCloudAdminParam = new SqlParameter("@isCloudAdmin", SqlDbType.Bit);
            isCloudAdminParam.Value = isCloudAdmin;
            isCloudAdminParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(isCloudAdminParam);

            // @approver is an output flag that Convert.ToBoolean turns into a bool, with any
            // non-zero integer becoming true.
            SqlParameter paramApprover = new SqlParameter("@approver", SqlDbType.Int);
            paramApprover.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(paramApprover);

            try
            {

                DataTable dt = ExecuteSelect(cmd);
                response.approver = Convert.ToBoolean(((DbParameter)cmd.Parameters["@approver"]).Value);

                response.success = true;

                if (dt != null)
                {
                    foreach (DataRow dr in dt.AsEnumerable())
                    {
                        AccessRequest req = new AccessRequest();
                        req.requestId = dr.Field<int>("requestId");
                        req.requestFlags = dr.Field<int>("requestFlags");
                        req.requestor = new User { name = dr.Field<string>("requestorName"), email = dr.Field<string>("requestorEmail") };
                        req.requestorComments = dr.Field<string>("requestorComments");
                        // Each nullable time (requestedTime, approvalTime, validUpto,
                        // firstAccessTime) maps NULL to a null string. Otherwise it uses the
                        // sortable "s" pattern yyyy-MM-ddTHH:mm:ss with a literal Z appended and
                        // no time-zone conversion.
                        var requestedTime = dr.Field<DateTime?>("requestedTime");

                        if (requestedTime.HasValue)
                            req.requestedTime = requestedTime.Value.ToString("s") + "Z";
                        else
                            req.requestedTime = null;

                        req.approvalStatus = dr.Field<CVDRBackupApprovalStatus>("approvalStatus");
                        // A NULL approvalFlags is reported as -1 rather than 0.
                        req.approvalFlags = dr.Field<int?>("approvalFlags") ?? -1;
                        // approver is always a User object, even without approver columns.
                        // Field<string> returns null for NULL, so name and email are null in that
                        // case.
                        req.approver = new User { name = dr.Field<string>("approverName"), email = dr.Field<string>("approverEmail") };
                        req.approverComments = dr.Field<string>("approverComments");

                        var approvalTime = dr.Field<DateTime?>("approvalTime");
                        if (approvalTime.HasValue)
                            req.approvalTime = approvalTime.Value.ToString("s") + "Z";
                        else
                            req.approvalTime = null;

                        var validUpto = dr.Field<DateTime?>("validUpto");
                        if (validUpto.HasValue)
                            req.validUpto = validUpto.Value.ToString("s") + "Z";
                        else
                            req.validUpto = null;

                        var firstAccessTime = dr.Field<DateTime?>("firstAccessTime");
                        if (firstAccessTime.HasValue)
                            req.firstAccessTime = firstAccessTime.Value.ToString("s") + "Z";
                        else
                            req.firstAccessTime = null;

                        req.companyName = dr.Field<string>("companyName");
                        req.companyId = dr.Field<int>("companyId");
                        var temp = dr.Field<int>("commcellId");
                        req.commcellId = temp.ToString("X");
                        req.setName = dr.Field<string>("setName");

                        // totalRows is read from the first row only, and later rows' values are
                        // ignored.
                        if (response.pages == null)
                        {
                            response.pages = new PageInfo();
                            response.pages.totalEntries = dr.Field<int>("totalRows");
                        }

                        response.requests.Add(req);
                    }

                }

                // On the success path, pages is created with totalEntries 0 when no rows came
                // back, so pages is not null there.
                if (response.pages == null)
                {
                    response.pages = new PageInfo();
                    response.pages.totalEntries = 0;
                }

            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(GetAccessRequests));
                response.success = false;
            }


            return response;
        }
        /// <summary>
        /// Approve/Deny Backup user request
        /// </summary>
        /// <returns>  CVDRBackupRequestActionResponse</returns>
        /// <param name="userId">Logged in User</param >
        /// <param name="isCloudAdmin">Is logged in User a Company admin/GALLANIX Admin</param>
        /// <param name="request">Approval request with request Id, approval type, validity and comments</param>
        public CVDRBackupRequestActionResponse ApproveDenyCVDRBackupAccessRequest(int userId, bool isCloudAdmin, CVDRBackupApproval request)
        {
            // Records an approval or denial of request.requestId by userId. On success it fills
            // the requestor, approver and set details from the row the procedure returns.
            CVDRBackupRequestActionResponse response = new CVDRBackupRequestActionResponse();
            SqlCommand cmd = new SqlCommand("CVDRBackup_Approve_Deny_Request");
            cmd.CommandType = CommandType.StoredProcedure;

            SqlParameter userParam = new SqlParameter("@userId", SqlDbType.Int);
            if (userId > 0)
                userParam.Value = userId;
            else
                userParam.Value = System.DBNull.Value;

            userParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(userParam);

            SqlParameter requestIdParam = new SqlParameter("@requestId", SqlDbType.VarChar, 20);
            if (request.requestId > 0)
                requestIdParam.Value = request.requestId;
            else
                requestIdParam.Value = System.DBNull.Value;
            requestIdParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(requestIdParam);


            SqlParameter approvalTypeParam = new SqlParameter("@approvalType", SqlDbType.Int);
            // approvalType is sent as its integer enum value, and Direction is left at its
            // default, Input.
            approvalTypeParam.Value = (int)request.approvalType;
            cmd.Parameters.Add(approvalTypeParam);

            // A validity without a value goes as DBNull, and a present DateTime is sent as given
            // with no conversion.
            SqlParameter validUptoParam = new SqlParameter("@validUpto", SqlDbType.DateTime);
            if (request.validity.HasValue)
                validUptoParam.Value = request.validity.Value;
            else
                validUptoParam.Value = System.DBNull.Value;

            validUptoParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(validUptoParam);


            SqlParameter commentsParam = new SqlParameter("@comments", SqlDbType.NVarChar, -1);
            if (!String.IsNullOrWhiteSpace(request?.comments))
                commentsParam.Value = request.comments;
            else
                commentsParam.Value = System.DBNull.Value;

            commentsParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(commentsParam);

            SqlParameter isCloudAdminParam = new SqlParameter("@isCloudAdmin", SqlDbType.Bit);
            isCloudAdminParam.Value = isCloudAdmin;
            isCloudAdminParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(isCloudAdminParam);

            SqlParameter paramReturncode = new SqlParameter("@returnCode", SqlDbType.Int);
            paramReturncode.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(paramReturncode);

            SqlParameter paramErrorMsg = new SqlParameter("@errorMsg", SqlDbType.VarChar, 255);
            paramErrorMsg.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(paramErrorMsg);


            try
            {

                DataTable dt = ExecuteSelect(cmd);
                response.returnCode = Convert.ToInt32(((DbParameter)cmd.Parameters["@returnCode"]).Value);
                // A non-zero return code stops here with the procedure's message, so requestId,
                // validity and row details stay unset.
                if (response.returnCode != 0)
                {
                    response.errorMsg = Convert.ToString(((DbParameter)cmd.Parameters["@errorMsg"]).Value);
                    return response;
                }

                // requestId and validity are copied from the input request, not read back from the
                // database.
                response.requestId = request.requestId;
                response.validity = request.validity;

                if (dt != null)
                {
                    foreach (DataRow dr in dt.AsEnumerable())
                    {
                        response.requestor = new User { name = dr.Field<string>("requestorName"), email = dr.Field<string>("requestorEmail"), isCVEmployee = dr.Field<bool>("isRequestorCVEmployee") };
                        // Both users are built from the row. Field<bool> needs
                        // isRequestorCVEmployee and isApproverCVEmployee to be non-NULL.
                        response.approver = new User { name = dr.Field<string>("approverName"), email = dr.Field<string>("approverEmail"), isCVEmployee = dr.Field<bool>("isApproverCVEmployee") };
                        response.CVApproverAlias = dr.Field<string>("CVApproverAlias");
                        response.webconsoleUrl = dr.Field<string>("webconsoleUrl");
                        response.companyId = dr.Field<int>("companyId");
                        var temp = dr.Field<int>("commcellId");
                        response.commcellId = temp.ToString("X");
                        response.setId = dr.Field<int>("setId");
                        response.setName = dr.Field<string>("setName");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(ApproveDenyCVDRBackupAccessRequest));
                response.returnCode = 7;
                response.errorMsg = "Internal server error.";
            }

            return response;
        }
        /// <summary>
        /// Retrieve cloud backup license info for a given Commcell.
        /// </summary>
        /// <returns>Commcell License info containing company Name,. hex and integer Commcell Ids.</returns>
        /// <param name="commcellGUID">Commcell GUID</param>
        public CVDRBackupLicenseInfo VerifyCommCellLicense(string commcellGUID)
        {
            // Resolves a commcell GUID to its company, hex and integer commcell ids, retention
            // count and storage account with a decrypted key. InsertUploadJobEntry and
            // UpdateUploadJobEntry read commcellId and azureAccount from this result.
            CVDRBackupLicenseInfo licenseResponse = new CVDRBackupLicenseInfo();

            SqlCommand cmd = new SqlCommand("CVDRBackup_Verify_License");
            cmd.CommandType = CommandType.StoredProcedure;

            // The GUID is sent exactly as given. Unlike the filters in the other methods, it gets
            // no null-or-blank mapping to DBNull.
            SqlParameter commcellGUIDParam = new SqlParameter("@CommcellGUID", SqlDbType.NVarChar, -1);
            commcellGUIDParam.Value = commcellGUID;
            commcellGUIDParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(commcellGUIDParam);

            SqlParameter paramReturncode = new SqlParameter("@returnCode", SqlDbType.Int);
            paramReturncode.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(paramReturncode);

            SqlParameter paramErrorMsg = new SqlParameter("@errorMsg", SqlDbType.NVarChar, 255);
            paramErrorMsg.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(paramErrorMsg);
            try
            {
                DataTable dt = ExecuteSelect(cmd);
                licenseResponse.returnCode = Convert.ToInt32(((DbParameter)cmd.Parameters["@returnCode"]).Value);
                if (licenseResponse.returnCode != 0)
                {
                    licenseResponse.errorMsg = Convert.ToString(((DbParameter)cmd.Parameters["@errorMsg"]).Value);
                    return licenseResponse;
                }

                if (dt != null)
                {
                    foreach (DataRow dr in dt.AsEnumerable())
                    {
                        licenseResponse.companyName = dr.Field<string>("companyName");
                        licenseResponse.commcellIdHex = dr.Field<string>("commcellIdHex");
                        licenseResponse.commcellId = dr.Field<int>("commcellIdInt");
                        licenseResponse.copiesToRetain = dr.Field<int>("copiesToRetain");
                        // secretKey holds the decrypted key, or null when decryption fails.
                        // azureAccount is assigned only inside this loop, so it is set only when a
                        // row comes back.
                        licenseResponse.azureAccount = new CVDRBackupAzureAccountInfo { accountName = dr.Field<string>("azureAccount"), secretKey = GetDecryptedString(dr.Field<string>("azureSecretKey")) };
                        // licenseFound needs a positive integer id and a non-blank hex id, so
                        // commcellIdInt 0 gives false whatever the hex value. With no rows,
                        // licenseFound is never assigned here.
                        if (licenseResponse.commcellId <= 0 || String.IsNullOrWhiteSpace(licenseResponse.commcellIdHex))
                            licenseResponse.licenseFound = false;
                        else
                            licenseResponse.licenseFound = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(VerifyCommCellLicense));
                licenseResponse.returnCode = 7;
                licenseResponse.errorMsg = "Internal server error.";
            }

            return licenseResponse;
        }
        /// <summary>
        /// Inserts a new upload Job entry in DB and updates the control summary with the job Id.
        /// </summary>
        /// <returns>Upload status code and error message</returns>
        /// <param name="licInfo">License info received for Commcell</param>
        /// <param name="request">Upload job information from client</param>
        public CVDRBackupBase InsertUploadJobEntry(CVDRBackupLicenseInfo licInfo, CVDRBackupSetupRequest request)
        {
            // Records the start of an upload job by calling CVDRBackup_Create_Update_Job_Info with
            // @insertOperation true. UpdateUploadJobEntry calls the same procedure with false.
            // licInfo.azureAccount is read before the try block, so a null account throws to the
            // caller instead of returning code 7.
            CVDRBackupBase response = new CVDRBackupBase();
            SqlCommand cmd = new SqlCommand("CVDRBackup_Create_Update_Job_Info");
            cmd.CommandType = CommandType.StoredProcedure;

            SqlParameter reqCommcellJobIdParam = new SqlParameter("@commcellId", SqlDbType.Int);
            reqCommcellJobIdParam.Value = licInfo.commcellId;
            reqCommcellJobIdParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(reqCommcellJobIdParam);

            SqlParameter folderParam = new SqlParameter("@parentFolderName", SqlDbType.NVarChar, 512);
            // request.SetID is sent as @parentFolderName. GetCVCloudDRBackupInfo reads a column
            // named parentFolderName as each set's name.
            folderParam.Value = request.SetID;
            folderParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(folderParam);

            SqlParameter containerParam = new SqlParameter("@azureContainerName", SqlDbType.NVarChar, 100);
            // The storage account name from the license is sent as @azureContainerName.
            containerParam.Value = licInfo.azureAccount.accountName;
            containerParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(containerParam);

            SqlParameter jobIdParam = new SqlParameter("@commcellJobId", SqlDbType.Int);
            jobIdParam.Value = request.JobId;
            jobIdParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(jobIdParam);

            SqlParameter fullJobIdParam = new SqlParameter("@fullJobId", SqlDbType.Int);
            fullJobIdParam.Value = request.FullJobId;
            fullJobIdParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(fullJobIdParam);

            SqlParameter backupLevelParam = new SqlParameter("@backupLevel", SqlDbType.Int);
            backupLevelParam.Value = request.BackupLevel;
            backupLevelParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(backupLevelParam);

            // true selects the insert path of the shared procedure.
            SqlParameter actionTypeParam = new SqlParameter("@insertOperation", SqlDbType.Bit);
            actionTypeParam.Value = true;
            actionTypeParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(actionTypeParam);

            SqlParameter paramReturncode = new SqlParameter("@returnCode", SqlDbType.Int);
            paramReturncode.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(paramReturncode);

            SqlParameter paramErrorMsg = new SqlParameter("@errorMsg", SqlDbType.NVarChar, 255);
            paramErrorMsg.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(paramErrorMsg);
            try
            {
                DataTable dt = ExecuteSelect(cmd);
                // Unlike the other methods, errorMsg is read even when returnCode is 0, and the
                // result table is not used.
                response.returnCode = Convert.ToInt32(((DbParameter)cmd.Parameters["@returnCode"]).Value);
                response.errorMsg = Convert.ToString(((DbParameter)cmd.Parameters["@errorMsg"]).Value);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(InsertUploadJobEntry));
                response.returnCode = 7;
                response.errorMsg = "Internal server error.";
            }
            return response;
        }
        /// <summary>
        /// Updates an upload job entry in DB.
        /// </summary>
        /// <returns>Upload status code and error message</returns>
        /// <param name="licInfo">License info received for Commcell</param>
        /// <param name="request">Upload job Finalize information from client</param>
        public CVDRBackupBase UpdateUploadJobEntry(CVDRBackupLicenseInfo licInfo, CVDRBackupFinaizeRequest request, string fullFileInfo)
        {
            // Finalizes the job identified by licInfo.commcellId and request.JobId and stores
            // fullFileInfo. GetCVCloudDRBackupInfo parses a column of that name as XML whose File
            // elements carry name, url, size and uploadTime attributes.
            CVDRBackupBase response = new CVDRBackupBase();
            SqlCommand cmd = new SqlCommand("CVDRBackup_Create_Update_Job_Info");
            cmd.CommandType = CommandType.StoredProcedure;

            SqlParameter reqCommcellIdParam = new SqlParameter("@commcellId", SqlDbType.Int);
            reqCommcellIdParam.Value = licInfo.commcellId;
            reqCommcellIdParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(reqCommcellIdParam);

            SqlParameter jobIdParam = new SqlParameter("@commcellJobId", SqlDbType.Int);
            jobIdParam.Value = request.JobId;
            jobIdParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(jobIdParam);

            // NVARCHAR(MAX) lets a long file list pass in one parameter.
            SqlParameter fullFileInfoParam = new SqlParameter("@fullFileInfo", SqlDbType.NVarChar, -1);
            fullFileInfoParam.Value = fullFileInfo;
            fullFileInfoParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(fullFileInfoParam);

            SqlParameter actionTypeParam = new SqlParameter("@insertOperation", SqlDbType.Bit);
            // false selects the update path. This call sends none of the folder, container, full
            // job id or backup level parameters that the insert sends.
            actionTypeParam.Value = false;
            actionTypeParam.Direction = ParameterDirection.Input;
            cmd.Parameters.Add(actionTypeParam);

            SqlParameter paramReturncode = new SqlParameter("@returnCode", SqlDbType.Int);
            paramReturncode.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(paramReturncode);

            SqlParameter paramErrorMsg = new SqlParameter("@errorMsg", SqlDbType.NVarChar, 255);
            paramErrorMsg.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(paramErrorMsg);
            try
            {
                DataTable dt = ExecuteSelect(cmd);
                response.returnCode = Convert.ToInt32(((DbParameter)cmd.Parameters["@returnCode"]).Value);
                response.errorMsg = Convert.ToString(((DbParameter)cmd.Parameters["@errorMsg"]).Value);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(UpdateUploadJobEntry));
                response.returnCode = 7;
                response.errorMsg = "Internal server error.";
            }
            return response;
        }

        
        /// <summary>
        /// Builds a query-string SAS token that grants read access to one blob for expiry minutes
        /// from now, signed with the account key. The canonical resource is "/blob/" plus the
        /// account and blob path, so account "acct" with URI "/cont/a.bin" gives
        /// "/blob/acct/cont/a.bin".
        /// </summary>
        protected string GetAzureSASTokenForDownload(string key, string accountName, string URI, int expiry)
        {
            string ROOT_BLOB_PATH = "/blob/" + accountName + URI;
            // The same api version must be used for both signing and storage operation
            string API_VERSION = "2018-11-09";

            // key must be base64 text. Trim removes surrounding whitespace first, and a non-base64
            // key throws FormatException to the caller.
            byte[] decodedKey = Convert.FromBase64String(key.Trim());
            String startTimestamp, endTimestamp, signedResource, signedPermissions, signedProtocol;
            // Start and end both come from UtcNow, so the token is valid at once. expiry 30 puts
            // the end 30 minutes after the start, while 0 ends it at its start and a negative
            // value gives an already expired token.
            startTimestamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            endTimestamp = DateTime.UtcNow.AddMinutes(expiry).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

            // The variable signedResource holds "r" and is emitted as sp, the read permission.
            // signedResourceType holds "b" and is emitted as sr, a single blob. The signed string
            // and the query string must use the same values, or the signature does not match.
            signedProtocol = "https";
            signedResource = "r";
            String signedResourceType = "b";
            // The fields are joined one per line in the order the storage service's string-to-sign
            // uses for this API version. The empty lines are unused optional fields such as
            // identifier and IP range, and changing their count or order breaks every signature.
            String signedElements = signedResource + "\n"
                                                + startTimestamp + "\n"
                                                + endTimestamp + "\n"
                                                + ROOT_BLOB_PATH + "\n"
                                                + "" + "\n"
                                                + "" + "\n"
                                                + signedProtocol + "\n"
                                                + API_VERSION + "\n"
                                                + signedResourceType + "\n"
                                                + "" + "\n"
                                                + "" + "\n"
                                                + "" + "\n"
                                                + "" + "\n"
                                                + "" + "\n";

            // The signature is an HMAC-SHA256 of the UTF-8 string-to-sign, keyed with the decoded
            // account key, then base64-encoded.
            HMACSHA256 hmacSha256 = new HMACSHA256(decodedKey);
            var signature = Convert.ToBase64String(hmacSha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(signedElements)));
            // Special characters of the base64 encoded signature must be url encoded.
            signature = System.Web.HttpUtility.UrlEncode(signature);
            // The query string repeats the version, resource type, permission, times and protocol
            // that were signed, followed by the URL-encoded signature. It has no leading '?'.
            return String.Format("sv={0}&sr={1}&sp={2}&st={3}&se={4}&spr={5}&sig={6}",
                    API_VERSION, signedResourceType, signedResource, startTimestamp,
                    endTimestamp, signedProtocol, signature);
        }

        /// <summary>
        /// Decrypts a stored secret through QSDKApiCppSharp.QDecryptPasswordAnsi into a
        /// 1024-character buffer. It logs and returns null for empty input or a non-zero status.
        /// GetCVCloudDRBackupDownloadURL skips signing on null, and VerifyCommCellLicense stores
        /// null as the secret key.
        /// </summary>
        private string GetDecryptedString(string encryptedString)
        {
            if (String.IsNullOrEmpty(encryptedString))
            {
                Logger.Write(Severity.Error, "Input is empty, cannot decrypt string", nameof(GetDecryptedString));
                return null;
            }

            StringBuilder decryptedPassword = new StringBuilder(1024);
            // The buffer's capacity is passed by reference as the available output length.
            int io_lPwdLen = decryptedPassword.Capacity;

            int retVal = -1;

            retVal = (int)QSDKApiCppSharp.QDecryptPasswordAnsi(encryptedString, decryptedPassword, ref io_lPwdLen);

            // Any non-zero status counts as failure and is logged with its number, and the buffer
            // contents are discarded.
            if (retVal != 0)
            {
                Logger.Write(Severity.Error, $"Error while decrypting string: {retVal}", nameof(GetDecryptedString));
                return null;
            }

            return decryptedPassword.ToString();
        }
    }
}
