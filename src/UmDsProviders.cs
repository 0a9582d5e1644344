/*
 * Describes a directory service provider: domain, host, DNS root and port, and login and password
 * strings. It uses int fields for enabled, service type and secure LDAP, and holds owner, company
 * and resource ids.
 */
using System;

namespace GALLANIX.WebServer.Services
{
    public class Umdsproviders
    {
        public int Id { get; set; }

        public string DomainName { get; set; }

        public string HostName { get; set; }

        public string Description { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public string TrustedHostUser { get; set; }

        public string TrustedHostPw { get; set; }

        public int Flags { get; set; }

        public int Enabled { get; set; }

        public int ServiceType { get; set; }

        public int Modified { get; set; }

        public string DnsRoot { get; set; }

        public int DnsRootStatus { get; set; }

        public int UseSecureLdap { get; set; }

        public int OrigCcid { get; set; }

        /// <summary>
        /// Guid is nullable, so a provider may have none, while every int field defaults to 0.
        /// </summary>
        public Guid? Guid { get; set; }

        public int Port { get; set; }

        public int ResourceId { get; set; }

        public int CheckTime { get; set; }

        public int OwnerId { get; set; }

        public int OwnerCompany { get; set; }
    }
}
