/*
 * Plain data classes with one settable property per column and no behavior. They hold an
 * application record, a client-to-group link, and a group association row with four type and id
 * pairs plus a flag.
 */
using System;

namespace GALLANIX.WebServer.Services.Database.CommServDBORM.Models
{
    /// <summary>
    ///     Represents a new subclient-associated entity
    /// </summary>
    public class AppApplication
    {
        public int Id { get; set; }
        public int ClientId { get; set; }
        public int AppTypeId { get; set; }
        public int Instance { get; set; }
        public int BackupSet { get; set; }
        public int AppNumber { get; set; }
        public short DataArchGrpId { get; set; }
        public short LogArchGrpId { get; set; }
        public int RefTime { get; set; }
        public int Modified { get; set; }
        public string SubclientName { get; set; }
        public int SubclientStatus { get; set; }
        public int CcpId { get; set; }
        public int CcpTime { get; set; }
        /// <summary>
        /// Nullable, so a record without a GUID maps to null instead of Guid.Empty.
        /// </summary>
        public Guid? Guid { get; set; }
        public int OrigCcid { get; set; }
    }

    /// <summary>
    /// Links one client to one client group. No property here is marked as a key, so each row is
    /// just the pair.
    /// </summary>
    public class AppClientGroupAssoc
    {
        public int ClientGroupId { get; set; }
        public int ClientId { get; set; }
    }

    /// <summary>
    /// The numbered Type and Id properties are separate columns; this class neither pairs nor
    /// checks them.
    /// </summary>
    public class UmgroupAssociation
    {
        public int GroupId { get; set; }
        public int Type1 { get; set; }
        public int Id1 { get; set; }
        public int Type2 { get; set; }
        public int Id2 { get; set; }
        public int Type3 { get; set; }
        public int Id3 { get; set; }
        public int Type4 { get; set; }
        public int Id4 { get; set; }
        public int Flag { get; set; }
    }

}
