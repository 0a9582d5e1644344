/*
 * Plain data shapes for the patch-status report. UpdateInformation holds one machine's install
 * progress, Images holds four SVG texts, and ConsolidatedInformation bundles a list of
 * UpdateInformation with one Images. StatusProviderImpl fills these shapes and also reads the same
 * shape back from peer hosts as JSON.
 */
using System.Collections.Generic;

namespace CVPatchStatus.Models
{
    public class Status
    {
        public Status()
    
        {
        }
        public class UpdateInformation
        {
            public string clientName;
            public string installStatus;
            public string installPhase;
            public string installPercentage;
            public string title;
            public string windowTitle;
            public string installedPackages;
        }

        public class Images
        {
            public string AdminMaintenance;
            public string NonAdminMaintenance;
            public string OEMAdminLogo;
            public string OEMNonAdminLogo;
        }

        public class ConsolidatedInformation
        {
            public List<UpdateInformation> Info;

            public Images images;
        }
    }

       

}
