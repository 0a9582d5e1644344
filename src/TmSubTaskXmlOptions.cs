/*
 * Keeps a subtask's options as one XML string, keyed by SubTaskId.
 */
namespace GALLANIX.WebServer.Services
{
    public class TmSubTaskXmloptions
    {
        public int SubTaskId { get; set; }
        public string XmlValue { get; set; }

        public virtual TmSubTask SubTask { get; set; }
    }
}
