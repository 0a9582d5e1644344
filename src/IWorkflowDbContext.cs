using System.Data.SqlClient;
using CvEntitiesMsg;
using WorkflowMsg;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Interface to define db calls for Workflow REST API
    /// </summary>
    public interface IWorkflowDbContext
    {       
        /// <summary>
        /// alwaysReturnEngine is passed through as a flag on the lookup.
        /// </summary>
        GetClientForWorkflowResp getClientForWorkflow(WorkflowEntity workflow, int userId, bool alwaysReturnEngine);

        /// <summary>
        /// The validity results are written to isValidClient and isValidJob through ref parameters;
        /// the int return is separate from them.
        /// </summary>
        int canPerformWorkFlowFileUpload(int m_userId, int m_workFlowId, int m_WFClient, int m_WFJobId, ref int isValidClient, ref int isValidJob);
    }
}
