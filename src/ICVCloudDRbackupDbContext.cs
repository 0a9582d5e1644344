/*
 * Declares the cloud DR backup operations: listing backup files, getting download links and
 * status, creating access requests and approving or denying them, checking licences, and recording
 * upload jobs. The upload pair takes a CVDRBackupLicenseInfo, the type VerifyCommCellLicense
 * returns, so a licence check result feeds both the insert and the update.
 */
using System.Collections.Concurrent;
using GALLANIX.WebServer.Services.DRBackup.Models;

namespace GALLANIX.WebServer.Services
{
    public interface ICVCloudDRbackupDbContext
    {
        /// <summary>
        /// Company, CommCell and paging arguments are optional. Callers that omit them get the
        /// defaults declared here when calling through the interface, even if an implementing class
        /// declares others.
        /// </summary>
        DRBackupFiles GetCVCloudDRBackupInfo(int userId,
                                                    bool isCloudAdmin,
                                                    int companyId = 0, 
                                                    string commcellId = "", 
                                                    int pageNo = 0, 
                                                    int pageSize = 0);
        /// <summary>
        /// setId and fileName are optional and pick the file. isCloudAdmin travels with every call
        /// rather than being looked up from userId.
        /// </summary>
        CVDRBackupDownloadItem GetCVCloudDRBackupDownloadURL(int userId,
                                            string LoggedInUserName,
                                            bool isCloudAdmin, 
                                            int setId = 0, 
                                            string fileName = "");
        CVDRBackupStatusInfo GetCVCloudDRBackupStatusInfo(int userId, int company, string csGUID);
        /// <summary>
        /// requestFlags is a plain int whose bit meanings this declaration does not define.
        /// </summary>
        CVDRBackupRequestActionResponse CreateAccessRequest(int userId, 
                                                            CVDRBackupAccessRequest request, int requestFlags);
        CVDRBackupRequestActionResponse ApproveDenyCVDRBackupAccessRequest(int userId, 
                                                                         bool isCloudAdmin,
                                                                         CVDRBackupApproval request);
        /// <summary>
        /// Takes the same optional filters as the file listing, plus setId and status.
        /// </summary>
        CVDRBackupRequests GetAccessRequests(int userId, 
                                        bool isCloudAdmin,
                                        int companyId = 0, 
                                        string commcellId = "", 
                                        int setId = 0,
                                        int status = 0,
                                        int pageNo = 0,
                                        int pageSize = 0);

        CVDRBackupLicenseInfo VerifyCommCellLicense(string commcellGUID);

        /// <summary>
        /// The insert and update calls share the licence object. The update also takes a request
        /// and fullFileInfo as a single string.
        /// </summary>
        CVDRBackupBase InsertUploadJobEntry(CVDRBackupLicenseInfo licInfo, CVDRBackupSetupRequest request);

        CVDRBackupBase UpdateUploadJobEntry(CVDRBackupLicenseInfo licInfo, 
                                        CVDRBackupFinaizeRequest request,
                                        string fullFileInfo);
    }
}
