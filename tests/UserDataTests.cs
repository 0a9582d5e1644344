namespace GALLANIX.WebServer.Services.Tests
{
    /// <summary>
    /// Data jobs J21, J32, J34, J36-J39, J42, J43 and J46-J49 over the rows of
    /// stubs/Servers/Seed/commserv.users.sql (ids 12000-12999; shared folders: commserv.share.sql).
    /// </summary>
    public class UserDataTests
    {
        [Fact]
        public void J21_Discussion_tells_whether_a_client_has_MongoDB_installed()
        {
            using var host = Harness.BuildHost();
            var discussion = host.Resolve<IDiscussionDbContext>();

            Assert.True(discussion.IsMongoDbInstalled(12003));
            Assert.False(discussion.IsMongoDbInstalled(12004));
        }

        [Fact]
        public void J32_Laptop_clients_lock_an_unlocked_laptop_and_refuse_to_lock_a_locked_one()
        {
            using var host = Harness.BuildHost();
            var laptops = host.Resolve<ILaptopClientDbContext>();

            var locked = laptops.LockClient(userId: 1, clientId: 12001, value: 1, localeId: 0);
            var again = laptops.LockClient(userId: 1, clientId: 12002, value: 1, localeId: 0);

            Assert.Equal(0, locked.errorCode);
            Assert.Equal("Client Lock/Unlock Successful", locked.errorString);
            Assert.Equal(587204850, again.errorCode);
            Assert.Equal("Client j32-laptop-b is already locked", again.errorString);
        }

        [Fact]
        public void J34_Multi_CommCell_reads_the_web_end_points_and_GUID_of_a_service_CommCell()
        {
            using var host = Harness.BuildHost();
            var mcc = host.Resolve<ICVMCCDbContext>();
            string guid = string.Empty;

            bool found = mcc.GetWebEndpointsForMultiCommcell(ref guid, 12001, out string endPoints);

            Assert.True(found);
            Assert.Equal("c0ffee00-0000-4000-8000-000000012001", guid);
            Assert.Equal("https://service-a.example.test/webconsole", endPoints);
        }

        [Fact]
        public void J36_MongoDB_settings_build_the_connection_string_with_the_decrypted_credentials()
        {
            using var host = Harness.BuildHost();
            var mongo = host.Resolve<ICVMongoDBContext>();

            string url = mongo.GetMongoDBConnectionString(12003);

            Assert.Equal("mongodb://cvadmin:s3cret@mongo.example.test:27217", url);
            Assert.Equal("mongodb://mongo2.example.test:27217", mongo.GetMongoDBConnectionString(12008));
        }

        [Fact]
        public void J36_MongoDB_connection_status_keeps_one_current_row_per_client()
        {
            using var host = Harness.BuildHost();
            var mongo = host.Resolve<ICVMongoDBContext>();

            Assert.True(mongo.SetMongoDBConnectionStatus(12003, 1));
            Assert.True(mongo.SetMongoDBConnectionStatus(12003, 2));

            Assert.Equal(1, Harness.Sql("commserv", "UPDATE App_ClientProp SET modified = 0 WHERE componentNameId = 12003 AND attrName = 'MongoDB Connection Status'"));
            Assert.Equal(1, Harness.Sql("commserv", "UPDATE App_ClientProp SET modified = 0 WHERE componentNameId = 12003 AND attrName = 'MongoDB Connection Status' AND attrVal = '2'"));
        }

        [Fact]
        public void J37_Office_365_counts_the_distinct_backup_sets_of_a_client()
        {
            using var host = Harness.BuildHost();
            var office365 = host.Resolve<IOffice365DbContext>();

            bool ok = office365.GetOffice365BackupsetCount(12005, out string count);

            Assert.True(ok);
            Assert.Equal("2", count);
        }

        [Fact]
        public void J38_Plans_find_a_storage_copy_of_the_policy_by_name()
        {
            using var host = Harness.BuildHost();
            var plans = host.Resolve<ICVEdgePlanDbContext>();

            int copyId = plans.GetStorageCopyIdByName(0, 12010, "Secondary");

            Assert.Equal(12012, copyId);
        }

        [Fact]
        public void J38_Plans_find_the_plan_of_a_storage_policy()
        {
            using var host = Harness.BuildHost();
            var plans = host.Resolve<ICVEdgePlanDbContext>();

            Assert.Equal(14601, plans.AppGetPlanForStoragePolicy(14621));
        }

        [Fact]
        public void J38_Plans_associate_the_users_of_a_plan_with_its_edge_drive_once()
        {
            using var host = Harness.BuildHost();
            var plans = host.Resolve<ICVEdgePlanDbContext>();

            plans.UpdatePlanEdgeDriveAssociationForPlansUsers(14602);
            plans.UpdatePlanEdgeDriveAssociationForPlansUsers(14602);

            Assert.Equal(1, Harness.Sql("commserv", "UPDATE App_EdgeDriveAssociation SET assocType = 0 WHERE clientId = 14690"));
            Assert.Equal(1, Harness.Sql("commserv", "UPDATE App_EdgeDriveAssociation SET assocType = 0 WHERE clientId = 14690 AND entityType = 13 AND entityId = 12011"));
        }

        [Fact]
        public void J38_Plans_set_and_clear_the_plan_association_flag_of_a_user()
        {
            using var host = Harness.BuildHost();
            var plans = host.Resolve<ICVEdgePlanDbContext>();
            const string flagged = "UPDATE UMUsers SET flags = flags WHERE id = 2 AND (flags & 536870912) <> 0";

            Assert.True(plans.SetPlanAssociationFlag(14601, ApiMsg.PlanEntities.USER, 2, true));
            Assert.Equal(1, Harness.Sql("commserv", flagged));
            Assert.True(plans.SetPlanAssociationFlag(14601, ApiMsg.PlanEntities.USER, 2, false));
            Assert.Equal(0, Harness.Sql("commserv", flagged));
        }

        [Fact]
        public void J38_Plans_give_the_task_of_a_subtask_and_the_associations_of_the_task()
        {
            using var host = Harness.BuildHost();
            var plans = host.Resolve<ICVEdgePlanDbContext>();

            var associations = plans.GetTaskAssociations(0, 14201);

            Assert.Equal(14201u, plans.GetScheduleIdForSubtask(0, 14211));
            Assert.Equal(new[] { (14601, 0u, 0ul), (0, 14231u, 5000000001ul) }, associations.OrderBy(a => a.workflowId).Select(a => (a.subclientId, a.workflowId, a.policyId)));
        }

        [Fact]
        public void J39_Regions_sort_destination_clients_by_the_distance_of_their_regions()
        {
            using var host = Harness.BuildHost();
            var regions = host.Resolve<ICVRegionDbContext>();

            var sorted = regions.GetSortedListBasedOnClosestGeoLocation(12007, (int)CvEntitiesMsg.EntityType.CLIENT_TYPE, new List<int> { 12008, 12009, 12010 });

            Assert.Equal(new[] { 12010, 12009, 12008 }, sorted.clients.Select(c => c.client.clientId));
        }

        [Fact]
        public void J42_Permissions_list_the_entities_of_a_type_the_user_holds_a_permission_on()
        {
            using var host = Harness.BuildHost();
            var auth = host.Resolve<ICVAuthDbContext>();

            var groups = auth.GetEntitiesListWithPermission(12021, 31, CvEntitiesMsg.EntityType.ClientGroup);

            Assert.Equal(new[] { 12031, 12032 }, groups.Select(g => g.entityId));
            Assert.Equal(new[] { 12031, 12032 }, groups.Select(g => g.clientGroupId));
        }

        [Fact]
        public void J43_Shares_list_the_users_who_asked_for_an_invite_to_a_share()
        {
            using var host = Harness.BuildHost();
            var shares = host.Resolve<IShareDBContext>();

            var requestors = shares.GetShareInviteList(12050).OrderBy(r => r.id).ToList();

            Assert.Equal(new[] { 12011, 12012 }, requestors.Select(r => r.id));
            Assert.Equal(new[] { "Alice Liddell", "j43.bob" }, requestors.Select(r => r.fullName));
            Assert.Equal(new[] { "alice@example.test", "bob@example.test" }, requestors.Select(r => r.email));
            Assert.Equal(new[] { 1767225600, 1767312000 }, requestors.Select(r => r.requested.time));
        }

        [Fact]
        public void J43_Shares_find_the_share_of_a_path_only_for_a_user_it_is_still_given_to()
        {
            using var host = Harness.BuildHost();
            var shares = host.Resolve<IShareDBContext>();
            int givenShareId = 0, givenStatus = -1, revokedShareId = 0, revokedStatus = -1;

            shares.GetShareFolderInfoForUserAndPath(17003, "/sync/projects", ref givenShareId, ref givenStatus);
            shares.GetShareFolderInfoForUserAndPath(17004, "/sync/projects", ref revokedShareId, ref revokedStatus);

            Assert.Equal((17001, 0), (givenShareId, givenStatus));
            Assert.Equal((0, -1), (revokedShareId, revokedStatus));
        }

        [Fact]
        public void J46_Task_manager_utilities_find_the_id_of_a_workflow_not_deleted_by_name()
        {
            using var host = Harness.BuildHost();
            var utilities = host.Resolve<ICVTaskMgrUtilDBContext>();

            int workflowId = utilities.GetWorkflowIdForName("J46 Approve Laptop");

            Assert.Equal(12041, workflowId);
        }

        [Fact]
        public void J46_Task_manager_utilities_answer_0_for_an_alarm_without_a_default_rule()
        {
            using var host = Harness.BuildHost();
            var utilities = host.Resolve<ICVTaskMgrUtilDBContext>();

            Assert.Equal(0, utilities.UpdateAlertRuleDetailsForMetricsAlerts("15012", 0));
        }

        [Fact]
        public void J46_Task_manager_utilities_give_the_folder_and_owner_of_a_share()
        {
            using var host = Harness.BuildHost();
            var utilities = host.Resolve<ICVTaskMgrUtilDBContext>();

            var share = utilities.AppSharingGetSharedFolderInfo(16001);

            Assert.Equal(("Team Docs", @"\\fs16001\docs\team", 16001, "j46-fileserver", 33, 16001), (share.shareName, share.sharePath, share.clientId, share.clientName, share.apptypeId, share.subclientId));
            Assert.Equal((16001, "j46.owner", "A1E0B8F4-0000-4000-8000-000000016001"), (share.userId, share.userName, share.userGUID));
            Assert.Equal((1, 1, 16001, true, 16001), (share.status, share.ciEnabled, share.cloudId, share.directory, share.sharedBy));
            Assert.Equal("1", (string)share.xmlConfig.Attribute("readOnly"));
        }

        [Fact]
        public void J47_Third_party_apps_read_the_properties_of_a_SAML_app_by_its_key()
        {
            using var host = Harness.BuildHost();
            var apps = host.Resolve<ICVThirdPartyAppsDbContext>();

            string props = apps.GetPropsOfTheSamlApp("J47-AZURE-KEY");

            Assert.Equal("<props><nameValues name=\"IdpEntityId\" value=\"https://idp.example.test/azure\"/></props>", props);
        }

        [Fact]
        public void J48_Task_manager_tasks_find_the_task_of_a_subtask()
        {
            using var host = Harness.BuildHost();
            var tasks = host.Resolve<ICVTMTaskDbContext>();

            uint taskId = tasks.GetTaskIdForSubtask(12062);

            Assert.Equal(12065u, taskId);
        }

        [Fact]
        public void J49_Users_find_an_active_user_by_login_whatever_its_case()
        {
            using var host = Harness.BuildHost();
            var users = host.Resolve<ICVUsersDbContext>();

            bool present = users.IsUserPresentAlreadyWithLogin("J49.JDoe", out int userId, out string email, out bool enabled);

            Assert.True(present);
            Assert.Equal(12071, userId);
            Assert.Equal("jane.doe@example.test", email);
            Assert.True(enabled);
        }
    }
}
