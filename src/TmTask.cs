/*
 * Represents a task with its identity, type, owner and run user, and many state bytes. It has four
 * child collections: subtasks, entity associations, filters and workflow associations.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public class TmTask
    {

        /// <summary>
        /// Every collection starts as an empty set, so a new task can gather children before
        /// saving. None of the four child types override equality, so the sets match members by
        /// reference.
        /// </summary>
        public TmTask()
        {
            TmSubTask = new HashSet<TmSubTask>();
            TmAssocEntities = new HashSet<TmAssocEntity>();
            this.TmAssocFilter = new HashSet<TmAssocFilter>();
            this.TmAssocWorkFlowEntity = new HashSet<TmAssocWorkFlowEntity>();
        }
    
        public int TaskId { get; set; }

        public string TaskName { get; set; }

        public int TaskType { get; set; }

        public int Flags { get; set; }

        public int Status { get; set; }

        public int Created { get; set; }

        public int Modified { get; set; }

        public int AlertId { get; set; }

        public int OwnerId { get; set; }

        public int RunUserId { get; set; }

        public int InitiatedFrom { get; set; }

        public string SequenceNumber { get; set; }

        public int LocaleId { get; set; }

        public string Description { get; set; }

        public byte Deleted { get; set; }

        public byte Disabled { get; set; }

        public byte Uninstalled { get; set; }

        public byte Invalid { get; set; }

        public byte DefaultTask { get; set; }

        public byte SavedReport { get; set; }

        public byte Serial { get; set; }

        public byte PolicyType { get; set; }

        public int OrigCcid { get; set; }

        public string Guid { get; set; }

        public byte IsEzoperation { get; set; }

        public byte IsAgentlessSrm { get; set; }

        public byte Hidden { get; set; }

        /// <summary>
        /// TmSubTask and TmAssocEntities are not virtual. A derived proxy can override only
        /// TmAssocFilter and TmAssocWorkFlowEntity.
        /// </summary>
        public ICollection<TmSubTask> TmSubTask { get; set; }

        public virtual ICollection<TmAssocFilter> TmAssocFilter { get; set; }

        public  ICollection<TmAssocEntity> TmAssocEntities { get; set; }

        public virtual ICollection<TmAssocWorkFlowEntity> TmAssocWorkFlowEntity { get; set; }
    }
}
