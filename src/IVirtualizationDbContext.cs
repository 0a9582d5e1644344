using AppMsg;
using BlockReplicationMsg;
using CvEntitiesMsg;
using IdaMsg;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Interface to define db calls for Virtualization REST API
    /// </summary>
    public interface IVirtualizationDbContext
    {
        /// <summary>
        /// Method to get list of policies
        /// </summary>
        /// <param name="request">Get Vm policy Request</param>
        /// <param name="userId">User Id</param>
        /// <returns></returns>
        GetVMPolicyResp GetVMPolicyList(GetVMPolicyReq request, int userId);

        /// <summary>
        /// DB call to fetch subclientId using guid
        /// </summary>
        /// <param name="vmGuid"></param>
        /// <returns></returns>
        IdName GetVMSubclient(string vmGuid);

        GetVirtualMachinesResp GetVirtualMachineList(GetVirtualMachinesReq request, int userId, int localeId);

        GetBlockReplicationBootInfoResp GetContinuousReplicationMonitorBootInfo(GetBlockReplicationBootInfoReq request);

        AppMsg.GenericResp UpdateContinuousReplicationMonitorBootInfo(SetBlockReplicationBootInfoReq request);
        
        public GetVMInfoResp GetVMInfo(GetVMInfoReq request);

        /// <summary>
        /// Two overloads exist: one looks up by client id and name, the other by instance id.
        /// </summary>
        List<VSInstanceProperty> GetVSInstanceProperties(int clientId, string clientName);

        List<VSInstanceProperty> GetVSInstanceProperties(int instanceId);
        GetVSMemberServersResponse AppGetVSMemberServers(EntityType entityType, int entityId, int jobId, bool expandClientGroup, int userId, int localeId);
        /// <summary>
        /// Takes and returns ApiMsg types, not the same-named types from the imported namespaces.
        /// </summary>
        ApiMsg.ArrayReplicationEntitiesResp GetArrayReplicationEntities(ApiMsg.GetArrayReplicationEntities request);
        GenericEntity GetSubClientDetailsForBrowse(int subclientId);
        GetVSAVirtualClientsResponse GetVSPseudoClientsForPermission(GetVSAVirtualClientsReq request);

        (CVGuiMsg.GenericResp, bool) SetElteraImpersonationCredentials(string login, string password);

        AppMsg.GenericResp DeleteReplicationGroup(int replicationGroupId, int userId, int localeId);
    }
}
