/*
 * Fixed names and numbers used across the web server: custom-property types and flags, reserved
 * user and permission ids, registry sections and keys, and names and default values for cloud and
 * node metadata. Each is a static get-only property returning a literal, so every read yields the
 * same value. None can be used where a compile-time constant is required, such as a case label or
 * an attribute argument.
 */
namespace GALLANIX.WebServer.Handlers
{
    public class WebServerConstants
    {
        public static string CUSTOM_PROP_TYPE_SYSTEM { get { return "system"; } }
        public static string CUSTOM_PROP_TYPE_RECORDS_MGR { get { return "record"; } }
        /// <summary>
        /// The two flags are distinct bits. They can be combined with | (0x10 | 0x20 = 0x30) and
        /// tested separately with &amp;.
        /// </summary>
        public static int CUSTOMPROP_FLAG_GLOBAL { get { return 0x10; } }
        public static int CUSTOMPROP_FLAG_RECORDS_MGR { get { return 0x20; } }

        public static string PROP_USER_CENTRIC_CLIENT { get { return "User Centric Client"; } }

        public static string LAPTOP_PHYSICAL_CLIENT { get { return "Physical Client Id"; } }

        /// <summary>
        /// Pairs with SHARE_PUBLIC_USER_NAME as the id and name of the same public-sharing user.
        /// </summary>
        public static int SHARE_PUBLIC_USER_ID { get { return -20; } }
        public static string SHARE_PUBLIC_USER_NAME { get { return "_+_PublicSharingUser_"; } }

        /// <summary>
        /// Permission ids are unsigned, so comparing them with signed ints needs a cast.
        /// </summary>
        public static uint DLP_PERMISSION_ID { get { return 148; } }
        public static uint LAPTOP_PERMISSION_ID { get { return 145; } }
        public static uint ARCHIVING_PERMISSION_ID { get { return 215; } }
        public static uint EDGEDRIVE_PERMISSION_ID { get { return 146; } }

        /// <summary>
        /// Registry sections and keys. REG_KEY_HOST_NAME has the same text as
        /// StatusProviderImpl.COMMSERVE_HOSTNAME.
        /// </summary>
        public static int DEFAULT_COMMCELL_ID { get { return 2; } }
        public static string INSTANCE_NAME { get { return "Instance001"; } }
        public static string REG_SECTION_CS { get { return "CommServe"; } }
        public static string REG_SECTION_BASE { get { return "Base"; } }
        public static string REG_KEY_CLIENT_NAME { get { return "sCSCLIENTNAME"; } }
        public static string REG_KEY_HOST_NAME { get { return "sCSHOSTNAME"; } }
        public static string REG_KEY_GALAXY_HOME { get { return "dGALAXYHOME"; } }
        public static string EdgeDriveAnalyticsConfigParam { get { return "EdgeDriveAnalytics"; } }
        public static string GlobalBrandParam { get { return "MiniBrandId"; } }
        public static string freshInstallSettingName { get { return "Set Default Plan Automatically"; } }
        public static string roleName { get { return "EDGE Drive"; } }
        public static string cloudName { get { return "EdgeDrive"; } }
        public static string cloudDisplayName { get { return "EdgeDrive"; } }
        public static string cloudMetaInfoName { get { return "INDEXLOCATION"; } }
        public static string nodeMetaInfoPortName { get { return "PORTNO"; } }
        /// <summary>
        /// These values are stored as strings, so callers that need numbers must parse them;
        /// int.Parse("4096") gives 4096.
        /// </summary>
        public static string nodeMetaInfoPortValue { get { return "20000"; } }
        public static string nodeMetaInfoJVMMemName { get { return "JVMMAXMEMORY"; } }
        public static string nodeMetaInfoJVMMemValue { get { return "4096"; } }
        public static string PROP_CLIENT_CVHOME { get { return "Patch Local Location"; } }

        public static string CV_PROP_ENABLE_EMAIL_WEB_APP { get { return "Enable Email Web App";} }
        public static string CV_PROP_EXCHANGE_ADMIN_USERNAME { get { return "Exchange Administrator User name";} }
        /// <summary>
        /// Holds the name of a property, not a password value.
        /// </summary>
        public static string CV_PROP_EXCHANGE_ADMIN_USERPASS { get { return "Exchange Administrator User password";} }
        public static string CV_PROP_EXCHANGE_ADMIN_SMTP_ADDRESS { get { return "Exchange Administrator Smtp Address";} }
        public static string CV_PROP_OFFICE365_PSEUDO_CLIENT { get { return "Office 365 Pseudo Client";} }
        public static string CV_PROP_EXCHANGE_BACKUPSET_TYPE { get { return "Exchange OnePass BackupSet Type";} }
        public static string CV_PROP_EXCHANGE_ENVIRONMENT_TYPE { get { return "Exchange Environment Type";} }

    }
}
