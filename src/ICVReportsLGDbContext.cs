/*
 * Declares two commcell report queries, SKU quantities and site information, each from a typed
 * request.
 */
namespace GALLANIX.WebServer.Services
{
    public interface ICVReportsLGDbContext
    {
        WebReportMsg.GetCommCellSKUsResp GetSKUQuantityInfo(WebReportMsg.GetCommCellSKUsReq req);
        WebReportMsg.GetCommCellSiteResp GetCommCellSiteInfo(WebReportMsg.GetCommCellSiteReq req);
    }
}
