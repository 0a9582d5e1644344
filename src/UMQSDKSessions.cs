/*
 * Holds one session record for a user. It keeps credential, token, host and location strings, plus
 * timing ints for created, last accessed, timeout and token expiry. It also has a reference count
 * and the app notification subscriptions tied to the session.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public class Umqsdksessions
    {
 
    public Umqsdksessions()
        {
            // The subscription set starts empty, so a new session has no subscriptions until some
            // are added and needs no null check.
            this.AppNotificationSubscription = new HashSet<AppNotificationSubscription>();
        }


        public int Id { get; set; }

        public int UserId { get; set; }

        public Guid? Guid { get; set; }

        public int EvmgrsSessionId { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public int Created { get; set; }

        public int LastAccessedTime { get; set; }

        public int ReferenceCount { get; set; }

        public string EncryptedToken { get; set; }

        public string SessionFileLocation { get; set; }

        public string HostName { get; set; }

        public int ConsoleType { get; set; }

        public int Timeout { get; set; }

        public int ImpUserId { get; set; }

        public int TokenExpires { get; set; }

        public string Location { get; set; }

        public virtual Umusers User { get; set; }

        public virtual ICollection<AppNotificationSubscription> AppNotificationSubscription { get; set; }
    }
}
