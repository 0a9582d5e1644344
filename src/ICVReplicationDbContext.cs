/*
 * Declares database operations for replication groups and continuous replication pairs. They cover
 * statistics, eligible clients, group listing and details, group table updates, failover XML,
 * credentials, properties and cleanup. Several methods take raw XML strings as input, and the
 * failover builders report errors through ref errorCode and errorString alongside their returned
 * object.
 */
using AppMsg;
using System;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public interface ICVReplicationDbContext
    {
        BlockReplicationMsg.BlockReplicationInfo GetReplicationStatistics(String xmlReq);
        EVGuiMsg.BLREligibleClientsResp BLRGetEligibleClients(String xmlReq);
        int getBackupset(int clientId);
        /// <summary>
        /// repGroupId is ref, so any id the implementation assigns reaches the caller alongside the
        /// response.
        /// </summary>
        GenericEntityResponse updateReplicationGroupTables(ref int repGroupId, int taskId, String inputXML, String replicationGroupName, int planId, int operationId);
        /// <summary>
        /// Returns the association ids and also fills type and replicationGroupName through ref
        /// parameters.
        /// </summary>
        List<int> getReplicationGroupAssocId(int repGroupId, ref TMMsgMsg.ReplicationType type, ref string replicationGroupName);
        TMMsgMsg.ReplicationGroupListResp getReplicationGroupList(int userId, int localeId);
        TMMsgMsg.TaskOperationReq getAssociatedTasksForReplicationGroup(String inpXMLStr);
        BlockReplicationMsg.GetBlockReplicationInfoResp getContinuousReplicationPairs(String inpXMLStr, int localeId, int userId);
        /// <summary>
        /// The pairs to delete are passed as one XML string together with the group id.
        /// </summary>
        GenericResp deleteContinuousReplicationPairs(String blrPairsXML, int repGroupId, int i_userId, int i_localeId);
        GenericResp cleanupIncompleteReplicationGroups();
        ApiMsg.GenericResp checkIfReplicationGroupExists(String repGroupName, int userId, int localeId);
        int getBlrSubclientId(int blrpairId);
        ApiMsg.GetReplicationGroupResp getReplicationGroupDetails(Int32 repGroupId, int userId, int localeId);
        Boolean replicationGroupSecurityCheck(Int32 userId);
        int flipUserIdForPlanAssocEntities(int currUserId, int newUserId, int planId);
        int getReplicationGroupPlan(Int32 repGroupId);
        TMMsgMsg.TaskInfo getBlrPairTaskInfo(Int32 repGroupId);
        int getReplicationGroupType(Int32 repGroupId);
        int getReplicationGroupDestinationVendor(Int32 repGroupId);
        GenericResp setReplicationGroupProp(Int32 repGroupId, String attrName, int attrType, String attrVal, int isXml);
        /// <summary>
        /// operationType and rpTimeOfDay are plain ints; errors come back through the ref pair, not
        /// the return value.
        /// </summary>
        TMMsgMsg.BlockLevelOperation getXmlForContRepGroupFailover(Int32 repGroupId, int operationType, int rpTimeOfDay, ref int errorCode, ref String errorString);
        TMMsgMsg.DRReplicationInfo getXmlForPeriodRepGroupFailover(Int32 repGroupId, ref int errorCode, ref String errorString);
        GenericResp setCredentialForReplicationGroup(Int32 repGroupId, Int32 operationId, String userName, String password, Int32 credentialId, int userId);
        TMMsgMsg.TaskInfo GetTaskInfoXMLForContinuousReplGrpBLRPair(Int32 pairId);
        GenericResp UpdateReplicationRecoveryOptions(String inputXML, int userId, int localeId);
    }
}
