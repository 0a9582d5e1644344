/*
 * Approval states valued 1 to 3; JSON carries them by name via StringEnumConverter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace GALLANIX.WebServer.Services.DRBackup.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CVDRBackupApprovalStatus
    {
        Submitted = 1,
        Approved,
        Rejected
    }
}
