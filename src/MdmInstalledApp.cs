/*
 * Holds one installed-app record tied to a device and an active user. Its attribute rows are kept
 * in a collection that starts empty.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public class MdmInstalledApp
    {

        public MdmInstalledApp()
        {
            // Because the set starts empty, props can be added to a new instance without a null
            // check. MdmInstalledAppProp does not override equality, so members are matched by
            // reference.
            this.MdmInstalledAppProp = new HashSet<MdmInstalledAppProp>();
        }


        public int Id { get; set; }

        public string AppUuid { get; set; }

        public int AppType { get; set; }

        public int DeviceId { get; set; }

        public int ActiveUserId { get; set; }

        public int Flags { get; set; }

        public int Created { get; set; }

        public int Modified { get; set; }

        public virtual Umusers ActiveUser { get; set; }

        public virtual ICollection<MdmInstalledAppProp> MdmInstalledAppProp { get; set; }
    }
}
