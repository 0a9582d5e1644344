/*
 * Each test builds its own host from `Harness`, resolves one data-context interface, calls one
 * method against the seeded rows and compares the result with fixed values. Most tests only read,
 * but some also write: creating a custom entity, changing a virtual server host and storing a
 * pending web-edit file. The `using` declaration disposes each host when its test method ends, so
 * no test reuses another's host. Results are checked in three ways: directly, after encoding to
 * XML and reading attributes with `XElement`, or by probing tables through `Harness.Sql`.
 */
using System.Data.SqlClient;
using System.Xml.Linq;

namespace GALLANIX.WebServer.Services.Tests
{
    /// <summary>
    /// Data contexts of alerts, smart folders, browse, clients, cloud connector, REST API settings,
    /// companies, e-mail templates, firewall, agent entities, SQL agent and index tags, over the
    /// rows of stubs/Servers/Seed/commserv.clients.sql (pending web edit files: commserv.share.sql).
    /// </summary>
    public class ClientDataTests
    {
        [Fact]
        public void J13_Alerts_read_which_hidden_clients_the_user_chose_to_show()
        {
            using var host = Harness.BuildHost();
            var alerts = host.Resolve<ICVAlertDbContext>();
            // The call fills this dictionary. The assertion keeps only the entries whose value is
            // true and compares their keys in the order the dictionary yields them.
            var settings = new Dictionary<string, bool>();

            // For user 10001 the test expects true and exactly the two flags `showAddInClients`
            // and `showMiniSRMClients`.
            bool any = alerts.CheckUserPreferenceForHiddenClients(10001, settings);

            Assert.True(any);
            Assert.Equal(new[] { "showAddInClients", "showMiniSRMClients" }, settings.Where(s => s.Value).Select(s => s.Key));
        }

        [Fact]
        public void J14_Smart_folders_of_an_entity()
        {
            using var host = Harness.BuildHost();
            var folders = host.Resolve<IAppFolderConfigDbContext>();

            // The expected ids are compared as an ordered sequence, so the method must return
            // 10011 before 10012.
            var ids = folders.AppSFGetSmartFolderForEntity(10001, 3, 10001);

            Assert.Equal(new[] { 10011, 10012 }, ids);
        }

        [Fact]
        public void J16_Browse_lists_the_extensions_of_a_file_type_family()
        {
            using var host = Harness.BuildHost();
            var browse = host.Resolve<IBrowseDBContext>();

            // The family name is passed as plain text, and the result is expected with wildcard
            // prefixes, in the order `*.xlsx` then `*.ods`.
            var extensions = browse.GetFileExtensionList("Spreadsheet");

            Assert.Equal(new[] { "*.xlsx", "*.ods" }, extensions);
        }

        [Fact]
        public void J17_Clients_list_the_packages_installed_on_a_client_and_the_clients_of_an_id_list()
        {
            using var host = Harness.BuildHost();
            var clients = host.Resolve<ICVClientDbContext>();

            var packages = clients.GetInstalledPackageList(10001);
            // The id list is unsorted and includes 10999, but only 10001 and 10002 are expected
            // back, so an id with no client row yields nothing. The entities are sorted by
            // `clientId` before comparison, so the order the method returns is not checked.
            var entities = clients.GetClientEntitiesForIds(new List<int> { 10002, 10999, 10001 });

            // The packages are sorted before comparison, so only the set {702, 1101} matters and
            // not the returned order.
            Assert.Equal(new[] { 702, 1101 }, packages.OrderBy(p => p));
            Assert.Equal(new[] { (10001, "fileserver10001", "fs10001.example.test"), (10002, "sqlhost10002", "sql10002.example.test") },
                entities.OrderBy(e => e.clientId).Select(e => (e.clientId, e.clientName, e.hostName)));
        }

        [Fact]
        public void J17_Clients_find_the_subclient_of_a_VM_whose_name_begins_another_VM_s()
        {
            using var host = Harness.BuildHost();
            var clients = host.Resolve<ICVClientDbContext>();

            // "web1" is a prefix of "web10", yet the two lookups must give different subclients,
            // 19012 and 19011. A match on the name prefix alone would fail this.
            Assert.Equal((19012, 19011), (clients.GetOnboardedSubclientForVM("web1"), clients.GetOnboardedSubclientForVM("web10")));
        }

        [Fact]
        public void J18_Cloud_connector_reads_the_registration_information_of_a_commcell()
        {
            using var host = Harness.BuildHost();
            var connector = host.Resolve<ICVCloudConnectorDbContext>();

            // The registration data comes back through five out parameters, and the boolean tells
            // whether the commcell was found.
            bool found = connector.GetCommCellInfoForRegistration(10001, out string guid, out string name,
                out int installTime, out int brandId, out int miniBrandId);

            Assert.True(found);
            Assert.Equal(("7E0F2C3D-0000-4000-8000-000000010001", "cell10001"), (guid, name));
            Assert.Equal((1577836800, 119, 1), (installTime, brandId, miniBrandId));
        }

        [Fact]
        public void J19_REST_API_settings_read_current_global_parameters_by_name()
        {
            using var host = Harness.BuildHost();
            var settings = host.Resolve<ICommServeRESTApiDBContext>();

            // "RestApiNotSet" has no expected entry, so a name with no current value is left out
            // rather than returned empty. The expected order, default before max, differs from the
            // requested order.
            var values = settings.GetGlobalParams(new List<string> { "RestApiMaxPageSize", "RestApiDefaultPageSize", "RestApiNotSet" });

            Assert.Equal(new[] { ("RestApiDefaultPageSize", "50"), ("RestApiMaxPageSize", "1000") }, values);
        }

        [Fact]
        public void J19_REST_API_settings_create_a_custom_entity_once()
        {
            using var host = Harness.BuildHost();
            var settings = host.Resolve<ICommServeRESTApiDBContext>();

            var created = settings.CreateCustomEntity(new ApiMsg.CustomEntity { entityType = 10050, entityName = "j19-asset" });
            // A second request with the same type and name must not create a duplicate. It is
            // expected to return error code 1 and the "exists already" message.
            var again = settings.CreateCustomEntity(new ApiMsg.CustomEntity { entityType = 10050, entityName = "j19-asset" });

            // The null-conditional access means a missing entity surfaces as a tuple mismatch
            // rather than a NullReferenceException.
            Assert.Equal((0, 10050, "j19-asset"), (created.error.errorCode, created.entity?.entityType, created.entity?.entityName));
            Assert.Equal((1, "Custom entity [j19-asset] exists already."), (again.error.errorCode, again.error.errorMessage));
        }

        [Fact]
        public void J20_Companies_find_the_company_of_a_host_name()
        {
            using var host = Harness.BuildHost();
            var companies = host.Resolve<ICVCompanyDbContext>();

            // The host name is passed in upper case.
            Assert.Equal(10002, companies.GetCompanyId("TENANT10002.example.test"));
        }

        [Fact]
        public void J24_E_mail_templates_of_a_type_owned_by_a_company()
        {
            using var host = Harness.BuildHost();
            var templates = host.Resolve<IEmailTemplateDbContext>();

            // The template list comes back as an XML string. Its `emailTemplates` child elements
            // are read for their `name` attribute, in document order.
            string xml = templates.GetEmailTemplates(10001, 0, null, 1, 10001, default, null);

            var names = XElement.Parse(xml).Elements("emailTemplates").Select(t => (string)t.Attribute("name"));
            Assert.Equal(new[] { "Welcome tenant user", "Password reset" }, names);
        }

        [Fact]
        public void J26_Firewall_enabled_entities_list_the_clients_with_firewall_configuration()
        {
            using var host = Harness.BuildHost();
            var firewall = host.Resolve<IFirewallDbContext>();

            var response = firewall.GetFirewallEnabledEntitiesResp(10001);

            // `Assert.IsType` checks the runtime type and returns the response cast to it, which
            // is then encoded to XML so its `clients` elements can be read.
            var clients = XElement.Parse(XMLEncoder.encode(Assert.IsType<AppMsg.FirewallEnabledEntitiesResp>(response))).Elements("clients");
            Assert.Equal(new[] { (10001, "fileserver10001"), (10002, "sqlhost10002") },
                clients.Select(c => ((int)c.Attribute("clientId"), (string)c.Attribute("clientName"))));
        }

        [Fact]
        public void J27_Agent_entities_list_the_members_of_a_client_group()
        {
            using var host = Harness.BuildHost();
            var entities = host.Resolve<ICVIDAEntityDbContext>();

            // The members are sorted by `clientId` so the comparison does not depend on the order
            // the query returns.
            var members = entities.GetClientGroupMembers(10001).OrderBy(m => m.clientId).ToList();

            Assert.Equal(new[] { ("fileserver10001", "fs10001.example.test"), ("sqlhost10002", "sql10002.example.test") },
                members.Select(m => (m.clientName, m.hostName)));
        }

        [Fact]
        public void J27_Agent_entities_change_the_host_of_a_VMware_instance_only()
        {
            using var host = Harness.BuildHost();
            var entities = host.Resolve<ICVIDAEntityDbContext>();

            // Instance 19001 is expected to accept the new host, while 19002 is expected to be
            // refused with error code 1.
            string vmware = entities.UpdateVMWareHostValue(19001, "vcenter02.example.test", 1, 0);
            string hyperV = entities.UpdateVMWareHostValue(19002, "hyperv02.example.test", 1, 0);

            Assert.Equal("<CVGui_GenericResp errorMessage=\"\" errorCode=\"0\" />", vmware);
            // Each probe is an UPDATE whose WHERE clause holds the expected values, and the test
            // asserts the count that `Harness.Sql` returns. For 19001, one instance property must
            // now hold the new host.
            Assert.Equal(1, Harness.Sql("commserv", "UPDATE APP_InstanceProp SET modified = 0 WHERE componentNameId = 19001 AND attrName = 'Virtual Server Host' AND attrVal = 'vcenter02.example.test'"));
            // Two group-property rows of 19001 must hold values beginning with the new host's
            // session URL, so the host change also reaches these values.
            Assert.Equal(2, Harness.Sql("commserv", "UPDATE UMGroupsProp SET modified = 0 WHERE componentNameId = 19001 AND attrVal LIKE 'https://vcenter02.example.test/api/session%'"));
            Assert.Equal("<CVGui_GenericResp errorMessage=\"Host name can be changed for VMWare / vCloud virtual server only\" errorCode=\"1\" />", hyperV);
            // The refused Hyper-V instance must still hold its old host, hyperv01, so a failed
            // request leaves the property unchanged.
            Assert.Equal(1, Harness.Sql("commserv", "UPDATE APP_InstanceProp SET modified = 0 WHERE componentNameId = 19002 AND attrName = 'Virtual Server Host' AND attrVal = 'hyperv01.example.test'"));
        }

        [Fact]
        public void J27_Agent_entities_let_only_a_user_with_rights_manage_a_subclient()
        {
            using var host = Harness.BuildHost();
            var entities = host.Resolve<ICVIDAEntityDbContext>();

            // Both calls share the first argument 16001 and differ only in the second: 16001 gives
            // 1 and 16002 gives 0.
            Assert.Equal(1, entities.CanUserManageSubclient(16001, 16001));
            Assert.Equal(0, entities.CanUserManageSubclient(16001, 16002));
        }

        [Fact]
        public void J27_Agent_entities_list_the_laptop_client_that_the_request_names()
        {
            using var host = Harness.BuildHost();
            var entities = host.Resolve<ICVIDAEntityDbContext>();

            // The request names the client only by id 3. `Assert.Contains` checks for a substring
            // of the encoded XML, so other list entries do not fail the test.
            var list = entities.GetFLAClientList(new AppMsg.LapTopClientListReq { client = new CvEntitiesMsg.ClientEntity { clientId = 3 } });

            Assert.Contains("<clientList clientId=\"3\" clientName=\"webserver\" />", XMLEncoder.encode(list));
        }

        [Fact]
        public void J27_Agent_entities_give_the_first_default_subclient_of_an_instance_with_two_backup_sets()
        {
            using var host = Harness.BuildHost();
            var entities = host.Resolve<ICVIDAEntityDbContext>();

            // For id 14605 with the flag false, the expected subclient is 14605 with application
            // id 33.
            var subclient = entities.GetDefaultSubclientEntityForDistributedClient(14605, 14605, false);

            Assert.Equal((14605, 33), (subclient.subclientId, subclient.applicationId));
        }

        [Fact]
        public void J27_Agent_entities_keep_the_pending_web_edit_file_of_a_user()
        {
            using var host = Harness.BuildHost();
            var entities = host.Resolve<ICVIDAEntityDbContext>();
            // `XMLDecoder.ReadXml` fills the supplied object from the XML, which sets the owning
            // user 16002 inside `processinginstructioninfo`.
            var file = (ApiMsg.EdgeWebEditFileInfo)XMLDecoder.ReadXml("<Api_EdgeWebEditFileInfo filePath=\"/Docs/plan.docx\">"
                + "<processinginstructioninfo><user userId=\"16002\"/></processinginstructioninfo></Api_EdgeWebEditFileInfo>", new ApiMsg.EdgeWebEditFileInfo());

            var set = entities.AppWebEditPendingFileSet(file);
            // The file is read back by the user id carried in the stored file, and the tuple is
            // deconstructed into the file, code and message.
            var (got, errorCode, errString) = entities.AppWebEditPendingFileGet(16002);

            Assert.Equal((0, ""), set);
            Assert.Equal((0, ""), (errorCode, errString));
            // Comparing the encoded XML of both objects checks every serialized field of the round
            // trip.
            Assert.Equal(XMLEncoder.encode(file), XMLEncoder.encode(got));
        }

        [Fact]
        public void J28_SQL_agent_finds_the_id_of_a_database_name()
        {
            using var host = Harness.BuildHost();
            var sql = host.Resolve<ICViDASqlDBContext>();

            Assert.Equal(10001, sql.GetSQLDatabaseNameId("payroll"));
        }

        [Fact]
        public void J29_Index_tags_list_the_tags_of_the_calling_user()
        {
            using var host = Harness.BuildHost();
            var tags = host.Resolve<IndexingDbContext>();

            // The second argument is an empty string, and the two tags are expected in that order
            // for user 10001.
            var response = tags.AppGetIndexTagList(10001, "");

            var listed = XElement.Parse(XMLEncoder.encode(response)).Elements("tags");
            Assert.Equal(new[] { ("1D3A7C20-0000-4000-8000-000000010001", "Legal hold"), ("1D3A7C20-0000-4000-8000-000000010002", "Finance") },
                listed.Select(t => ((string)t.Attribute("tagId"), (string)t.Attribute("name"))));
        }

        [Fact]
        public void Error_a_procedure_raising_an_error_reaches_the_caller_as_SqlException()
        {
            using var host = Harness.BuildHost();
            var tags = host.Resolve<IndexingDbContext>();

            // `Assert.Throws` returns the exception so its number and message can be checked. SQL
            // Server uses 50000 for errors raised with a message text instead of a message number.
            var error = Assert.Throws<SqlException>(() => tags.AppDeleteIndexTag(10001, "1D3A7C20-0000-4000-8000-000000010999"));

            Assert.Equal(50000, error.Number);
            Assert.Equal("Index tag [1D3A7C20-0000-4000-8000-000000010999] does not exist.", error.Message);
        }
    }
}
