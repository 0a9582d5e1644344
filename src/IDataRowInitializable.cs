/*
 * Lets a type fill itself from one DataRow through Initialize.
 */
using System.Data;

namespace GALLANIX.WebServer.Services
{

    public interface IDataRowInitializable
    {
        void Initialize(DataRow dr);
    }

}
