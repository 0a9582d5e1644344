using System.Xml.Linq;

namespace GALLANIX.WebServer.Services.Tests
{
    /// <summary>
    /// The storage-side data jobs, against the rows and procedures of commserv.storage.sql
    /// (ids 11000-11999).
    /// </summary>
    public class StorageDataTests
    {
        [Fact]
        public void J15_Archiver_lists_the_clients_with_analytics_jobs_for_the_user_asking()
        {
            using var host = Harness.BuildHost();
            var archiver = host.Resolve<ICVArchiverDbContext>();

            // The response carries the name of the user asking, looked up from id 11000.
            var response = archiver.GetServerList(11000);

            Assert.Equal("storage.admin", response.processinginstructioninfo.user.userName);
            Assert.Equal(new[] { (11000, "index01"), (11001, "index02") },
                XElement.Parse(XMLEncoder.encode(response)).Elements("clients").Select(c => ((int)c.Attribute("clientId"), (string)c.Attribute("clientName"))));
        }

        [Fact]
        public void J15_Archiver_answers_an_unknown_user_with_an_empty_response()
        {
            using var host = Harness.BuildHost();
            var archiver = host.Resolve<ICVArchiverDbContext>();

            var response = archiver.GetServerList(11999);

            // An unknown user gets an empty root element, with no user details and no clients.
            Assert.Equal("<App_GetArchivingClientsResponse />", XMLEncoder.encode(response));
        }

        [Fact]
        public void J22_Distributed_systems_return_a_client_group_with_its_clients_for_the_user()
        {
            using var host = Harness.BuildHost();
            var distributed = host.Resolve<IDistributedSystemDbContext>();

            var response = distributed.AppGetDistributedSystemClientGroupInfo(11000, 11000);

            var group = XElement.Parse(XMLEncoder.encode(response)).Element("clientGroup");
            Assert.Equal("storage.admin", response.processinginstructioninfo.user.userName);
            Assert.Equal("index-servers", (string)group.Attribute("clientGroupName"));
            Assert.Equal(new[] { "index01", "index02" }, group.Elements("clients").Select(c => (string)c.Attribute("clientName")));
        }

        [Fact]
        public void J23_Analytics_engines_of_one_type_come_with_their_clients()
        {
            using var host = Harness.BuildHost();
            var dm2 = host.Resolve<IDM2DbContext>();

            // Engines come back in name order, so index 1 is IndexServer-B.
            var engines = dm2.GetAllAnalyticsEngines("IndexServer");

            Assert.Equal(new[] { "IndexServer-A", "IndexServer-B" }, engines.Select(e => e.EngineName));
            Assert.Equal((11001, "index02", "index02.example.test", 20010, 5),
                (engines[1].ClientId, engines[1].ClientName, engines[1].HostName, engines[1].BasePort, engines[1].CloudType));
        }

        [Fact]
        public void J25_Exchange_reads_the_current_agent_property_of_a_subclient()
        {
            using var host = Harness.BuildHost();
            var exchange = host.Resolve<IExchangeDbContext>();

            string returned = exchange.GetExchangeAgentProperty(11000, "Exchange Server Name", out string value);

            Assert.Equal("exch01.example.test", value);
            // The value comes back both as the result and through the out parameter.
            Assert.Equal(value, returned);
        }

        [Fact]
        public void J30_Snapshots_and_arrays_list_the_region_map_of_a_copy()
        {
            using var host = Harness.BuildHost();
            var snap = host.Resolve<IIntelliSnapDbContext>();

            var response = snap.ListRegionMapping(new AppMsg.ListRegionMappingReq { copyId = 11000, appId = 11000 });

            // Status 0 goes with a filled map, and pairs keep their seeded order.
            Assert.Equal(0, response.status);
            Assert.Equal(new[] { ("us-east-1", "us-west-2"), ("eu-central-1", "eu-west-1") },
                response.regionMap.Select(r => (r.srcRegionCode, r.destRegionCode)));
            Assert.Equal((11002, "EU (Frankfurt)", 11003, "EU (Ireland)"),
                (response.regionMap[1].srcRegionId, response.regionMap[1].srcRegionName, response.regionMap[1].destRegionId, response.regionMap[1].destRegionName));
        }

        [Fact]
        public void J31_Jobs_of_a_subclient_on_a_client()
        {
            using var host = Harness.BuildHost();
            var jobs = host.Resolve<IJobManagerDbContext>();

            var jobIds = jobs.GetJobID(11000, 11002);

            // The order of the ids is not fixed, so they are sorted before comparing.
            Assert.Equal(new[] { 11010, 11011 }, jobIds.OrderBy(id => id));
        }

        [Fact]
        public void J33_Log_monitoring_reports_the_syslog_state_of_live_policies()
        {
            using var host = Harness.BuildHost();
            var monitoring = host.Resolve<ILogMonitoringDbContext>();

            var (policies, error) = monitoring.GetSyslogStatus();

            // Success gives an empty string, not null. Policies are sorted by name since their
            // order is not fixed.
            Assert.Equal(string.Empty, error);
            Assert.Equal(new[] { ("syslog-unix", false), ("syslog-windows", true) },
                policies.Select(p => (p.name, p.enabled)).OrderBy(p => p.name));
        }

        [Fact]
        public void J35_Media_management_finds_the_active_media_agent_of_a_library()
        {
            using var host = Harness.BuildHost();
            var media = host.Resolve<ICVMediaManagementDbContext>();

            Assert.Equal(11001, media.GetMediaAgentForLibrary(11000));
        }

        [Fact]
        public void J40_Replication_lists_the_block_level_pairs_of_a_group()
        {
            using var host = Harness.BuildHost();
            var replication = host.Resolve<ICVReplicationDbContext>();
            var type = TMMsgMsg.ReplicationType.PERIODIC_REPLICATION;
            // Type and name go in by ref. The PERIODIC_REPLICATION and null set here must be
            // replaced by what the group holds.
            string name = null;

            var pairs = replication.getReplicationGroupAssocId(11000, ref type, ref name);

            Assert.Equal(new[] { 11000, 11001 }, pairs.OrderBy(id => id));
            Assert.Equal(TMMsgMsg.ReplicationType.BLOCK_LEVEL, type);
            Assert.Equal("rg-continuous", name);
        }

        [Fact]
        public void J44_Storage_provisioning_creates_an_allocation_policy_and_returns_its_id()
        {
            using var host = Harness.BuildHost();
            var provisioning = host.Resolve<IStorageProvRESTApiDBContext>();
            var request = new StorageProvisioningMsg.MMSProvAllocationPolicy
            {
                processinginstructioninfo = new CvEntitiesMsg.ProcessingInstructionInfo { user = new CvEntitiesMsg.UserEntity { userId = 11000 } }
            };

            var created = provisioning.GetSProvCreatePolicyResp(request);

            Assert.Equal(11002, created.policyId);
        }

        [Fact]
        public void J50_Virtualization_finds_the_subclient_of_the_latest_good_backup_of_a_VM()
        {
            using var host = Harness.BuildHost();
            var virtualization = host.Resolve<IVirtualizationDbContext>();

            var subclient = virtualization.GetVMSubclient("50A1B2C3-0000-4000-8000-000000011003");

            // The id is unsigned.
            Assert.Equal(11002u, subclient.id);
            Assert.Equal("vm-group-b", subclient.name);
        }

        [Fact]
        public void J51_Workflow_allows_a_file_upload_for_a_job_of_the_workflow_on_its_client()
        {
            using var host = Harness.BuildHost();
            var workflow = host.Resolve<IWorkflowDbContext>();
            // Starting at -1 shows that both flags are written by the call, with 1 meaning valid.
            int validClient = -1, validJob = -1;

            int allowed = workflow.canPerformWorkFlowFileUpload(11000, 11001, 11001, 11001, ref validClient, ref validJob);

            Assert.Equal((1, 1, 1), (allowed, validClient, validJob));
        }
    }
}
