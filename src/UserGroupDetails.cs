/*
 * Holds one user or group entry with its login, display name, email, provider, share user type and
 * permission, and defines equality and hashing by email address.
 */
namespace GALLANIX.WebServer.Services
{
    public class UserGroupDetails
    {
        public int id { get; set; }
        public string loginName { get; set; }
        public string displayName { get; set; }
        public string email { get; set; }
        public string providerName { get; set; }
        public AppMsg.ShareUserType userType { get; set; }
        public AppMsg.SharePermission permission { get; set; }
        public bool Equals(UserGroupDetails item)
        {
            //Only User type Email will be compared
            if (item == null)
            {
                return false;
            }
            else
            {
                // True only when this instance's userType is USR_EMAIL, the other's email is not
                // blank, and both emails match by case-sensitive ordinal comparison; the other
                // instance's userType is not checked.
                return (this.userType == AppMsg.ShareUserType.USR_EMAIL) &&
                        (!string.IsNullOrWhiteSpace(item.email)) &&
                        (this.email.Equals(item.email));
            }
        }
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // Any object that is not a UserGroupDetails compares unequal; otherwise the typed
            // overload decides.
            UserGroupDetails objAsPart = obj as UserGroupDetails;
            if (objAsPart == null)
            {
                return false;
            }
            else
            {
                return Equals(objAsPart);
            }
        }

        public override int GetHashCode()
        {
            // A null email is replaced with an empty string on the object itself, so hashing
            // changes its state. Only email is hashed, so instances that Equals treats as equal
            // share a hash.
            if (email == null)
                email = string.Empty;
            return (email).GetHashCode();
        }
    }
}
