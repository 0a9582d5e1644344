/*
 * Links a task to a workflow for one client. It carries a title and an option string along with
 * flags, an exclude byte, and created and modified values.
 */
using System;

namespace GALLANIX.WebServer.Services
{
    public class TmAssocWorkFlowEntity
    {
        public int AssocId { get; set; }
        public int AssocType { get; set; }
        public int TaskId { get; set; }
        public int Flags { get; set; }
        public int Created { get; set; }
        public int Modified { get; set; }
        public byte Exclude { get; set; }
        public int WorkflowId { get; set; }
        public int ClientId { get; set; }
        public string EntityTitle { get; set; }
        public string WorkflowOption { get; set; }


        public virtual TmTask Task { get; set; }
    }
}
