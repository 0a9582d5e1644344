/*
 * Represents a user account with login, contact, password, salt and GUID strings, and integer
 * dates, policy and flags. It has five collections of related rows: cloud sync folders, plans,
 * sessions, installed apps and schedule patterns.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public class Umusers
    {
       
    /// <summary>
    /// All five collections start as empty sets. Code can add to or enumerate them on a new user
    /// without null checks.
    /// </summary>
    public Umusers()
        {
            this.AppSyncCloudFolder = new HashSet<AppSyncCloudFolder>();
            this.AppPlan = new HashSet<AppPlan>();
            this.Umqsdksessions = new HashSet<Umqsdksessions>();
            this.MdmInstalledApp = new HashSet<MdmInstalledApp>();
            this.TmPattern = new HashSet<TmPattern>();
        }


        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public string Email { get; set; }

        public int DatePasswordSet { get; set; }

        public int DateExpires { get; set; }

        public int Policy { get; set; }

        public int Enabled { get; set; }

        public int Flags { get; set; }

        public int Modified { get; set; }

        public int PVer { get; set; }

        public string Pager { get; set; }

        public int LastLogInTime { get; set; }

        public int CredSetTime { get; set; }

        public int UmDsproviderId { get; set; }

        public string UserGuid { get; set; }

        public string OrigUserGuid { get; set; }

        public int OrigCcid { get; set; }

        public string Salt { get; set; }

        /// <summary>
        /// Every collection is virtual, so a derived proxy can override any of them.
        /// </summary>
        public virtual ICollection<AppSyncCloudFolder> AppSyncCloudFolder { get; set; }

        public virtual ICollection<AppPlan> AppPlan { get; set; }

        public virtual ICollection<Umqsdksessions> Umqsdksessions { get; set; }

        public virtual ICollection<MdmInstalledApp> MdmInstalledApp { get; set; }

        public virtual ICollection<TmPattern> TmPattern { get; set; }
    }
}
