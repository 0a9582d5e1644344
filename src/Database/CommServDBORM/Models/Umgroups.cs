/*
 * Plain data class for a user group record, with one settable property per column. Guid is
 * nullable so a missing value maps to null.
 */
using System;

namespace GALLANIX.WebServer.Services.Database.CommServDBORM.Models
{
    public class Umgroups
    {
       
        public int Id {get; set;}
        public int GroupFlags {get; set;}
        public int AllCapabilities {get; set;}
        public int AllAssociations {get; set;}
        public int SelfAssociation {get; set;}
        public string Name {get; set;}
        public string Description {get; set;}
        public int OrigCcid {get; set;}
        public Guid? Guid {get; set;}
        public int UmdsProviderId {get; set;}
        public string Email {get; set;}
        public int LastCredSetTime { get; set; }
    }
}
