/*
 * Contract returning install status and consolidated information, using nested Status model types.
 */
using static CVPatchStatus.Models.Status;

namespace CVPatchStatus.Services
{
    public interface IStatusProvider
    {
        UpdateInformation GetInstallStatus();
        ConsolidatedInformation GetConsolidatedInformation();
    }
}
