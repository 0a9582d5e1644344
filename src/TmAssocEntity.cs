/*
 * Associates a task with one entity through a wide row of ids. These include client, group, app
 * type, instance, backup set, subclient, policy, copy, media agent, library and workflow. Flags
 * and an exclude byte are kept as well.
 */
using System;

namespace GALLANIX.WebServer.Services
{
    public class TmAssocEntity
    {
        public int AssocId { get; set; }

        public int AssocType { get; set; }

        public int TaskId { get; set; }

        public int Flags { get; set; }

        public int Created { get; set; }

        public int ClientGroupId { get; set; }

        public int ClientId { get; set; }

        public int ApptypeId { get; set; }

        public int InstanceId { get; set; }

        public int BackupsetId { get; set; }

        public int SubclientId { get; set; }

        public int PolicyId { get; set; }

        public int CopyId { get; set; }

        public int SrmReportSet { get; set; }

        public int SrmReportType { get; set; }

        /// <summary>
        /// Exclude is a byte rather than a bool, so any value from 0 to 255 can be stored.
        /// </summary>
        public byte Exclude { get; set; }

        public int TrackingPolicyId { get; set; }

        public int MediaAgentId { get; set; }

        public int AgentlessPolicyId { get; set; }

        public int WorkflowId { get; set; }

        public int SidbStoreId { get; set; }

        public int LibraryId { get; set; }

        public int LogMonitoringPolicyId { get; set; }

        public int entityId { get; set; }

        /// <summary>
        /// Task is not virtual, unlike the navigations in the filter and workflow classes, so a
        /// derived proxy cannot override it.
        /// </summary>
        public TmTask Task { get; set; }
    }
}
