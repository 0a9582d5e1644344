
/*
 * Declares a subtask-to-task id lookup, returned as uint, and a user's task list query.
 */
namespace GALLANIX.WebServer.Services
{
    public interface ICVTMTaskDbContext
    {
        uint GetTaskIdForSubtask(int subTaskId);
        TMMsgMsg.GetTaskListResp GetTaskList(int userId, int localeId, TMMsgMsg.GetTaskListReq taskListReq);
    }
}
