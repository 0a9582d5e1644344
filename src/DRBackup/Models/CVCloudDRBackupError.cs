using System.ComponentModel;

namespace GALLANIX.WebServer.Services.DRBackup.Models
{
    /// <summary>
    /// Codes skip 1 and 5, so a value cast from an int is not guaranteed to name a member.
    /// </summary>
    public enum CVCloudDRBackupError
    {
        /// <summary>
        /// Invalid request
        /// </summary>
        [Description("Invalid request")]
        InvalidRequest = 2,
        /// <summary>
        /// Duplicate entity
        /// </summary>
        [Description("Duplicate entity")]

        DuplicateEntity = 3,

        /// <summary>
        /// Entity not found
        /// </summary>
        [Description("Entity not found")]
        NotFound = 4,

        /// <summary>
        /// The requesting session is trying to perform unauthorized operation
        /// </summary>
        [Description("Unauthorized operation")]
        UnauthorizedOperation = 6,

        /// <summary>
        /// Internal Server Error
        /// </summary>
        [Description("Internal Server Error")]
        ServerError = 7
    }
}
