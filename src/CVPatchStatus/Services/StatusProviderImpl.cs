/*
 * Builds the patch-status report for this machine and, when needed, adds entries from a peer host.
 * GetInstallStatus first calls GetPackagesList, which records which of three packages are
 * installed. It then reads the update-job values and installer data through IRegistryProvider and
 * loads four SVG files from the install source into static fields. GetConsolidatedInformation
 * wraps that local result with the images, uses the package flags to pick a peer host, fetches
 * that host's JSON report over HTTP and appends its entries. Initialize must run before an
 * instance is created, because regInstanceBase is computed from the static instanceName at
 * construction.
 */
using CVPatchStatus.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace CVPatchStatus.Services
{
    public class StatusProviderImpl : IStatusProvider
    {
        IRegistryProvider registryProvider;
        /// <summary>
        /// Registry roots that the key paths below are built from by appending a key name, so each
        /// root ends in a backslash.
        /// </summary>
        public const string regBase = @"SOFTWARE\PelveVel Systems\Galaxy\";
        public const string regInstallerBase = @"SOFTWARE\PelveVel Systems\Galaxy\Installer\";

        public static string instanceName;

        /// <summary>
        /// Computed once per instance, at construction, from the static instanceName. After
        /// Initialize("Instance001") it is regBase followed by "Instance001\". If Initialize has
        /// not run, the null name concatenates as empty and the path ends in two backslashes.
        /// </summary>
        public string regInstanceBase = regBase + instanceName + @"\";

        /// <summary>
        /// Port of the primary peer endpoint /api/PatchInformation. The web-server fallback in
        /// GetConsolidatedInformation uses port 81 instead.
        /// </summary>
        public const int portNumber = 8085;

        public const string DATA = "Data";
        public const string SERVICEPACK_UPGRADE = "bServicePackUpgrade";

        public const string COMMSERVE = "CommServe";
        public const string COMMSERVE_HOSTNAME = "sCSHOSTNAME";

        public const string WEBSERVER = "WebServer";
        public const string WEBSERVER_HOSTNAME = "sWebServerHost";

        public const string MACHINES="Machines";

        public const string UPDATE_MONITORING_EXIT_STATUS = "sExitStatus";
        public const string UPDATE_MONITORING_EXITCODE = "1";
        public const string UPDATE_MONITORING_REG = "UpdateJobInfo";

        public const string UPDATE_MONITORING_PHASE = "sInstallUpdatePhase";
        public const string UPDATE_MONITORING_STATUS = "sInstallUpdateStatus";
        public const string UPDATE_MONITORING_TITLE = "sInstallUpdateTitle";
        public const string UPDATE_MONITORING_INSTALL_WINDOW_TITLE = "sLocalizedWindowTitle";
        /// <summary>
        /// Package subkeys under the instance key. Each holds sInstallState, which must compare
        /// equal to "Installed" for the package to count.
        /// </summary>
        public const string CV_PACKAGE_WEBSERVER = @"InstalledPackages\252";
        public const string CV_PACKAGE_COMMSERVE = @"InstalledPackages\20";
        public const string CV_PACKAGE_ADMINCONSOLE = @"InstalledPackages\726";
        public const string CV_ANALYTICS_PKG_KEYNAME = "sInstallState";
        public const string CV_ANALYTICS_PKG_KEYVAL = "Installed";

        /// <summary>
        /// Comma-joined package names from the last GetPackagesList call, copied into each
        /// UpdateInformation.
        /// </summary>
        public string packagesInstalled;
        public string regBaseUpdateKey;

        public const string UPDATE_MONITORING_COMPLETION_PERCENTAGE = "sInstallUpdatePercentCompletion";
        public const string INSTALL_SOURCEDIR = "szSourceDir";

        public const string OEM_FOLDER = "OEM";
        public const string OEM_INSTALL_IMAGES_FOLDER = "install_images";
        public const string OEM_COMMON_FOLDER = "Common";
        public const string OEMID = "nOEMId";
       
        public const string OEM_ADMIN_LOGO_SVG = "OEMAdminLogo.svg";
        public const string OEM_NONADMIN_LOGO_SVG = "OEMNonAdminLogo.svg";
        public const string OEM_ADMIN_MAINTENANCE_SVG = "AdminMaintenance.svg";
        public const string OEM_NONADMIN_MAINTENANCE_SVG = "Non-AdminMaintenance.svg";
        public const string IMAGES_FOLDER = "Images";

        public static string[] CVPatchOEMImageList = new string[] { OEM_ADMIN_LOGO_SVG, OEM_NONADMIN_LOGO_SVG, OEM_ADMIN_MAINTENANCE_SVG, OEM_NONADMIN_MAINTENANCE_SVG };

        /// <summary>
        /// These flags are only ever set to true, by GetPackagesList, and are never reset, so a
        /// reused instance keeps any package it once saw as installed. GetConsolidatedInformation
        /// reads them after GetInstallStatus has filled them.
        /// </summary>
        private bool isAdminConsoleInstalled;
        private bool isWebServerInstalled;
        private bool isCommserveInstalled;
        private List<string> installedPackages;
        public int nOEMId;
        /// <summary>
        /// Static, so all instances share them. Each is replaced only when its file exists and is
        /// never cleared, so a later call that finds the file missing keeps the earlier text.
        /// </summary>
        public static string AdminMaintenance;
        public static string NonAdminMaintenance;
        public static string OEMAdminLogo;
        public static string OEMNonAdminLogo;

        public StatusProviderImpl(IRegistryProvider registryProvider) {
            this.registryProvider = registryProvider;
        }

        public static void Initialize(string instance) {
            instanceName = instance;
        }

        /// <summary>
        /// Makes a blocking GET, reads the whole body and deserializes it. Only a WebException
        /// (connection failure, timeout or non-success status) gives false, after its status is
        /// written to the console. Other exceptions, such as malformed JSON, propagate. A body of
        /// JSON null gives true with info null, which is why callers also test for null.
        /// </summary>
        public bool MakeHHTPRequestAsync(string url, out Status.ConsolidatedInformation info)
        {
            info = null;
            WebRequest request = HttpWebRequest.Create(url);

            try
            {
                using (var response = request.GetResponse())
                {
                    var responseValue = string.Empty;

                    // we will read data via the response stream
                    using (var streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        responseValue = streamReader.ReadToEnd();
                    }

                    info = JsonConvert.DeserializeObject<Status.ConsolidatedInformation>(responseValue);
                    return true;
                }
            }
            catch (WebException ex)
            {
                // Disposes the error response, if there is one, before returning false.
                using (ex.Response)
                {
                    Console.WriteLine("Error code: {0}", ex.Status);
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks the three packages in a fixed order. Example: all three installed gives
        /// packagesInstalled "AdminConsole,WebServer,Commserve", while only the web server gives
        /// "WebServer". A missing key, an empty value or any other state leaves that package out.
        /// </summary>
        public List<string> GetPackagesList() {
            string pkgInstallStatus;
            var installedPackages = new List<string>();

            if (registryProvider.GetRegValue(regInstanceBase, CV_PACKAGE_ADMINCONSOLE, CV_ANALYTICS_PKG_KEYNAME, out pkgInstallStatus) &&
              !string.IsNullOrEmpty(pkgInstallStatus) && (pkgInstallStatus.CompareTo(CV_ANALYTICS_PKG_KEYVAL) == 0))
            {
                isAdminConsoleInstalled = true;
                installedPackages.Add("AdminConsole");
            }
            pkgInstallStatus = null;
            if (registryProvider.GetRegValue(regInstanceBase, CV_PACKAGE_WEBSERVER, CV_ANALYTICS_PKG_KEYNAME, out pkgInstallStatus) &&
              !string.IsNullOrEmpty(pkgInstallStatus) && (pkgInstallStatus.CompareTo(CV_ANALYTICS_PKG_KEYVAL) == 0))
            {
                isWebServerInstalled = true;
                installedPackages.Add(WEBSERVER);
            }
            pkgInstallStatus = null;
            if (registryProvider.GetRegValue(regInstanceBase, CV_PACKAGE_COMMSERVE, CV_ANALYTICS_PKG_KEYNAME, out pkgInstallStatus) &&
                !string.IsNullOrEmpty(pkgInstallStatus) && (pkgInstallStatus.CompareTo(CV_ANALYTICS_PKG_KEYVAL) == 0))
            {
                isCommserveInstalled = true;
                installedPackages.Add("Commserve");
            }

            packagesInstalled = String.Join(',', installedPackages);
            return installedPackages;
        }

        public string GetClientName() {
            string value;
            // The client name is the first subkey under Machines, not a value. It is null when
            // Machines has no subkey.
            if (!registryProvider.GetSubkey(regInstanceBase, MACHINES, out value)) {
                return null;
            }
            return value;
        }
        
        public string GetCommserveHostname() {
            string value;
            if (!registryProvider.GetRegValue(regInstanceBase, COMMSERVE, COMMSERVE_HOSTNAME, out value)) {
                return null;
            }
            return value;
        }

        public string GetWebServerHostName() {
            string value;
            if (!registryProvider.GetRegValue(regInstanceBase, WEBSERVER, WEBSERVER_HOSTNAME, out value)) {
                return null;
            }
            return value;
        }

       

        public Status.UpdateInformation GetInstallStatus()
        {
            // Runs first so that the package flags are set even when a later registry read makes
            // this method return null.
            if ((installedPackages = GetPackagesList()) == null)
            {
                return null;
            }

            string serviceUpgrade;
            // Every registry read below is required. The first missing value ends the method with
            // null, and then no images are loaded.
            if (!registryProvider.GetRegValue(regInstallerBase, DATA, SERVICEPACK_UPGRADE, out serviceUpgrade))
            {
                return null;
            }

            // "1" places the update-job keys directly under the product root shared by all
            // instances. Any other value points at this instance's key.
            if (serviceUpgrade.Equals("1"))
            {
                regBaseUpdateKey = regBase;
            }
            else
            {
                regBaseUpdateKey = regInstanceBase;
            }

           
            string installPhase;
            if (!registryProvider.GetRegValue(regBaseUpdateKey, UPDATE_MONITORING_REG, UPDATE_MONITORING_PHASE, out installPhase))
            {
                return null;
            }

            string installStatus;
            if (!registryProvider.GetRegValue(regBaseUpdateKey, UPDATE_MONITORING_REG, UPDATE_MONITORING_STATUS, out installStatus))
            {
                return null;
            }


            string installPercentage;
            if (!registryProvider.GetRegValue(regBaseUpdateKey, UPDATE_MONITORING_REG, UPDATE_MONITORING_COMPLETION_PERCENTAGE, out installPercentage))
            {
                return null;
            }

            string title;
            if (!registryProvider.GetRegValue(regBaseUpdateKey, UPDATE_MONITORING_REG, UPDATE_MONITORING_TITLE, out title))
            {
                return null;
            }

            string installWindowTitle;
            if (!registryProvider.GetRegValue(regBaseUpdateKey, UPDATE_MONITORING_REG, UPDATE_MONITORING_INSTALL_WINDOW_TITLE, out installWindowTitle))
            {
                return null;
            }

            

            string installSourceDir;
            if (!registryProvider.GetRegValue(regInstallerBase, DATA, INSTALL_SOURCEDIR, out installSourceDir))
            {
                return null;
            }

            string OEMId;
            if (!registryProvider.GetRegValue(regInstallerBase, DATA, OEMID, out OEMId))
            {
                return null;
            }

            // Example: source directory <source> and OEM id <id> give
            // <source>\Common\OEM\<id>\install_images, which holds the four SVG files below.
            string OEMInstallImagesPath = Path.Combine(installSourceDir, OEM_COMMON_FOLDER, OEM_FOLDER, OEMId, OEM_INSTALL_IMAGES_FOLDER);

            string AdminMaintenancePath = Path.Combine(OEMInstallImagesPath, OEM_ADMIN_MAINTENANCE_SVG);
            string NonAdminMaintenancePath = Path.Combine(OEMInstallImagesPath, OEM_NONADMIN_MAINTENANCE_SVG);
            string OEMAdminLogoPath = Path.Combine(OEMInstallImagesPath, OEM_ADMIN_LOGO_SVG);
            string OEMNonAdminLogoPath = Path.Combine(OEMInstallImagesPath, OEM_NONADMIN_LOGO_SVG);

            Status.UpdateInformation statusInfo = new Status.UpdateInformation();

            statusInfo.installedPackages = packagesInstalled;
            // May be null when Machines has no subkey; a null name does not stop the report.
            statusInfo.clientName = GetClientName();
            statusInfo.installStatus = installStatus;
            statusInfo.installPhase = installPhase;
            statusInfo.installPercentage = installPercentage;
            statusInfo.title = title;
            statusInfo.windowTitle = installWindowTitle;

            // Each image is read as raw SVG text. A missing file leaves whatever an earlier call
            // loaded.
            if (File.Exists(AdminMaintenancePath))
            {
                AdminMaintenance = File.ReadAllText(AdminMaintenancePath);
            }

            if(File.Exists(NonAdminMaintenancePath))
            {
                NonAdminMaintenance = File.ReadAllText(NonAdminMaintenancePath);
            }

            if(File.Exists(OEMAdminLogoPath))
            {
                OEMAdminLogo = File.ReadAllText(OEMAdminLogoPath);
            }

            if(File.Exists(OEMNonAdminLogoPath))
            {
                OEMNonAdminLogo = File.ReadAllText(OEMNonAdminLogoPath);
            }

            return statusInfo;
        }

        /// <summary>
        /// The result always starts with an empty Info list and an empty Images. The local status,
        /// if any, is added first, so it comes before remote entries.
        /// </summary>
        public Status.ConsolidatedInformation GetConsolidatedInformation()
        {
            Status.ConsolidatedInformation consolidatedStatusInfo = new Status.ConsolidatedInformation();
            consolidatedStatusInfo.Info = new List<Status.UpdateInformation>();
            consolidatedStatusInfo.images = new Status.Images();

            Status.UpdateInformation installStatusInformation;

            if ((installStatusInformation = GetInstallStatus()) != null)
            {
                consolidatedStatusInfo.Info.Add(installStatusInformation);
                // The images come from the static fields, so they may hold text loaded by an
                // earlier call.
                if(AdminMaintenance != null)
                {
                    consolidatedStatusInfo.images.AdminMaintenance = AdminMaintenance;
                }
                if (NonAdminMaintenance != null)
                {
                    consolidatedStatusInfo.images.NonAdminMaintenance = NonAdminMaintenance;
                }
                if (OEMAdminLogo != null)
                {
                    consolidatedStatusInfo.images.OEMAdminLogo = OEMAdminLogo;
                }
                if (OEMNonAdminLogo != null)
                {
                    consolidatedStatusInfo.images.OEMNonAdminLogo = OEMNonAdminLogo;
                }
            }

            Status.ConsolidatedInformation remoteInstallStatusInformation;
            string serverURL;

            // The peer is chosen by the package flags. Admin console without web server asks the
            // web server host. Admin console with web server but no CommServe, or web server alone
            // without CommServe, asks the CommServe host. Otherwise no request is made. Example:
            // admin console and CommServe installed without web server leads to the web server
            // host.
            if (isAdminConsoleInstalled) {

                if (!isWebServerInstalled) {
                    var hostName = GetWebServerHostName();
                    serverURL =  string.Format("http://{0}:{1}/api/PatchInformation", hostName, portNumber);
                    if (!MakeHHTPRequestAsync(serverURL, out remoteInstallStatusInformation))
                    {
                        // When the port 8085 endpoint fails, this tries the same host's port-81
                        // search-service path. If both fail, the whole method returns null and the
                        // local entry is dropped too. In the two CommServe branches a failed
                        // request is simply ignored.
                        serverURL = "http://" + hostName + ":81/searchsvc/cvwebservice.svc/api/patchinformation";
                        if (!MakeHHTPRequestAsync(serverURL, out remoteInstallStatusInformation))
                        {
                            return null;
                        }
                    }
                    if (remoteInstallStatusInformation != null)
                    {
                        consolidatedStatusInfo.Info.AddRange(remoteInstallStatusInformation.Info);
                        // Remote images replace the local set only when none of the four local
                        // images was found. A partial local set is kept as it is, even if the peer
                        // has more images.
                        if(consolidatedStatusInfo.images.OEMNonAdminLogo == null &&
                            consolidatedStatusInfo.images.AdminMaintenance == null &&
                            consolidatedStatusInfo.images.NonAdminMaintenance == null &&
                            consolidatedStatusInfo.images.OEMAdminLogo == null)
                        {
                            consolidatedStatusInfo.images = remoteInstallStatusInformation.images;
                        }
                    }
                }
                else  if (!isCommserveInstalled) {
                    var hostName = GetCommserveHostname();
                    serverURL = string.Format("http://{0}:{1}/api/PatchInformation", hostName, portNumber);
                    if(MakeHHTPRequestAsync(serverURL, out remoteInstallStatusInformation) && remoteInstallStatusInformation != null)
                    {
                        consolidatedStatusInfo.Info.AddRange(remoteInstallStatusInformation.Info);
                        if (consolidatedStatusInfo.images.OEMNonAdminLogo == null &&
                            consolidatedStatusInfo.images.AdminMaintenance == null &&
                            consolidatedStatusInfo.images.NonAdminMaintenance == null &&
                            consolidatedStatusInfo.images.OEMAdminLogo == null)
                        {
                            consolidatedStatusInfo.images = remoteInstallStatusInformation.images;
                        }
                    }
                }

            } else if (isWebServerInstalled && !isCommserveInstalled) {
                var hostName = GetCommserveHostname();
                serverURL = string.Format("http://{0}:{1}/api/PatchInformation", hostName, portNumber);

                if(MakeHHTPRequestAsync(serverURL, out remoteInstallStatusInformation) && remoteInstallStatusInformation != null)
                {
                    consolidatedStatusInfo.Info.AddRange(remoteInstallStatusInformation.Info);
                    if (consolidatedStatusInfo.images.OEMNonAdminLogo == null &&
                            consolidatedStatusInfo.images.AdminMaintenance == null &&
                            consolidatedStatusInfo.images.NonAdminMaintenance == null &&
                            consolidatedStatusInfo.images.OEMAdminLogo == null)
                    {
                        consolidatedStatusInfo.images = remoteInstallStatusInformation.images;
                    }
                }  
            }


            return consolidatedStatusInfo;
        }
    }
}
