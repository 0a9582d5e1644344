/*
 * Declares browse-related database calls: filling client info into a GenericEntity through ref,
 * building a BrowseRequest from an XML element, listing file extensions, and checking restore
 * authorization with out error details.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using CvEntitiesMsg;
using AppMsg;
using databrowseMsg;
using System.Xml.Linq;


namespace GALLANIX.WebServer.Services
{
    public interface IBrowseDBContext
    {
        bool FillClientInfoFromBackupset(ref CvEntitiesMsg.GenericEntity association);
        BrowseRequest CreateBrowseRequest(int userId, XElement reqXML);

        List<string> GetFileExtensionList(string strExtensionFamily);
        int IsRestoreAuthorized(int entityId, int entityType, int userId, int localeId, out int errorCode, out string errorMesage);
    }

}
