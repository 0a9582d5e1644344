// Stand-in for the maker's native locale and SAML wrappers (EvExternalCppSharp). Locale ids are
// the culture's LCID. SAML sign-in is an outside service the stand-in does not have: every SAML
// token is refused.
using System.Globalization;

namespace EvExternalCppSharp
{
    public class EvLocaleCppSharp
    {
        /// <summary>
        /// 0 with the id of a known locale name such as "en-US"; 1 with id 0 otherwise.
        /// </summary>
        public int getLocaleId(string localeName, out uint localeId)
        {
            try
            {
                localeId = (uint)CultureInfo.GetCultureInfo(localeName, true).LCID;
                return 0;
            }
            catch (CultureNotFoundException)
            {
                localeId = 0;
                return 1;
            }
        }
    }

    public class SAMLTokenManagedCppSharp
    {
        public bool ValidateSamlToken(string token, out int userId, out string userName, out string errorString, out int expiryStamp, out string sharedSessionId, bool isCvAccountReq)
        {
            userId = 0;
            userName = null;
            expiryStamp = 0;
            sharedSessionId = null;
            errorString = "SAML sign-in is not available";
            return false;
        }
    }
}
