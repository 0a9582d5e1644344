/*
 * Stores one named, typed attribute value as a string. ComponentName navigates to an
 * MdmInstalledApp.
 */
namespace GALLANIX.WebServer.Services
{
    public class MdmInstalledAppProp
    {
        public int Id { get; set; }
        public int ComponentNameId { get; set; }
        public string AttrName { get; set; }
        public int AttrType { get; set; }
        public string AttrVal { get; set; }
        public int Created { get; set; }
        public int Modified { get; set; }
        public int CcpId { get; set; }

        public virtual MdmInstalledApp ComponentName { get; set; }
    }
}
