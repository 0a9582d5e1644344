-- Part of the SQL Server stand-in's seed: commserv rows and procedures of the storage-side data jobs
-- (archiver, distributed systems, analytics engines, Exchange, snapshots, jobs, log monitoring, media
-- management, replication, storage provisioning, virtualization, workflow). Row ids 11000-11999.

INSERT INTO UMUsers (id, login, name, email, userGuid, enabled, flags) VALUES
    (11000, 'storage.admin', 'Storage Admin', 'storage.admin@example.test', 'A1E0B8F4-0000-4000-8000-000000011000', 1, 0);

INSERT INTO APP_Client (id, name, displayName, net_hostname, GUID, status) VALUES
    (11000, 'index01', 'Index 01', 'index01.example.test', '5A1B2C3D-0000-4000-8000-000000011000', 0),
    (11001, 'index02', 'Index 02', 'index02.example.test', '5A1B2C3D-0000-4000-8000-000000011001', 0),
    (11002, 'exch01', 'Exchange 01', 'exch01.example.test', '5A1B2C3D-0000-4000-8000-000000011002', 0),
    (11003, 'vm-web01', 'vm-web01', 'vm-web01.example.test', '5A1B2C3D-0000-4000-8000-000000011003', 0);

-- Subclients (table of commserv.orm.sql).
INSERT INTO APP_Application (id, clientId, appTypeId, instance, backupSet, subclientName) VALUES
    (11000, 11002, 137, 11000, 11000, 'default'),
    (11001, 11003, 106, 11001, 11001, 'vm-group-a'),
    (11002, 11003, 106, 11001, 11001, 'vm-group-b');

-- Agents (iDataAgents) of a client and their properties.
INSERT INTO APP_IDAName (id, clientId, appTypeId) VALUES
    (11000, 11002, 137);

CREATE TABLE IF NOT EXISTS APP_IDAProp (
    componentNameId  INT NOT NULL,
    attrName         NVARCHAR(255) COLLATE NOCASE NOT NULL,
    attrVal          NVARCHAR(4000),
    modified         INT NOT NULL DEFAULT 0
);

INSERT INTO APP_IDAProp (componentNameId, attrName, attrVal, modified) VALUES
    (11000, 'Exchange Server Name', 'exch-old.example.test', 1),
    (11000, 'Exchange Server Name', 'exch01.example.test', 0),
    (11000, 'Exchange Version', '2019', 0);

-- Client properties.
CREATE TABLE IF NOT EXISTS APP_ClientProp (
    componentNameId  INT NOT NULL,
    attrName         NVARCHAR(255) COLLATE NOCASE NOT NULL,
    attrType         INT NOT NULL DEFAULT 0,
    attrVal          NVARCHAR(4000),
    created          INT NOT NULL DEFAULT 0,
    modified         INT NOT NULL DEFAULT 0,
    ccpId            INT NOT NULL DEFAULT 0
);

INSERT INTO APP_ClientProp (componentNameId, attrName, attrVal) VALUES
    (11003, 'Virtual Machine Instance UUID', '50A1B2C3-0000-4000-8000-000000011003');

-- Backup jobs and the virtual machines they protected.
CREATE TABLE IF NOT EXISTS JMBkpStats (
    jobId        INT PRIMARY KEY,
    appId        INT NOT NULL,
    appType      INT NOT NULL,
    status       INT NOT NULL,
    opType       INT NOT NULL DEFAULT 0,
    servStartDate INT NOT NULL DEFAULT 0,
    servEndDate  INT NOT NULL DEFAULT 0
);

INSERT INTO JMBkpStats (jobId, appId, appType, status, opType, servEndDate) VALUES
    (11000, 11001, 106, 1, 4, 1700000000),
    (11001, 11002, 106, 3, 4, 1700086400),
    (11002, 11001, 106, 2, 4, 1700172800);

CREATE TABLE APP_VMProp (
    jobId       INT NOT NULL,
    VMclientId  INT NOT NULL,
    attrName    NVARCHAR(255) COLLATE NOCASE NOT NULL,
    attrVal     NVARCHAR(4000)
);

INSERT INTO APP_VMProp (jobId, VMclientId, attrName, attrVal) VALUES
    (11000, 11003, 'vmStatus', '0'),
    (11001, 11003, 'vmStatus', '3'),
    (11002, 11003, 'vmStatus', '0');

-- Jobs run for a subclient on a client.
CREATE TABLE JMBkpJobInfo (
    jobId           INT PRIMARY KEY,
    applicationId   INT NOT NULL,
    targetClientId  INT NOT NULL
);

INSERT INTO JMBkpJobInfo (jobId, applicationId, targetClientId) VALUES
    (11010, 11000, 11002),
    (11011, 11000, 11002),
    (11012, 11000, 11003);

-- Analytics jobs and the clients they ran on.
CREATE TABLE DM2AnalyticsJob (
    jobId     INT PRIMARY KEY,
    clientId  INT NOT NULL
);

INSERT INTO DM2AnalyticsJob (jobId, clientId) VALUES
    (11020, 11001),
    (11021, 11000),
    (11022, 11001);

-- A distributed system client group and its clients (APP_ClientGroupAssoc of commserv.clients.sql).
CREATE TABLE APP_ClientGroup (
    id    INT PRIMARY KEY,
    name  NVARCHAR(255) COLLATE NOCASE NOT NULL,
    flag  INT NOT NULL DEFAULT 0
);

-- Flag bit 0x2000000 marks the Edge Clients group.
INSERT INTO APP_ClientGroup (id, name, flag) VALUES
    (11000, 'index-servers', 0),
    (18001, 'Edge Clients', 33554432);

INSERT INTO APP_ClientGroupAssoc (clientGroupId, clientId) VALUES
    (11000, 11000),
    (11000, 11001);

-- Analytics (index) engines.
CREATE TABLE DM2AnalyticsEngine (
    cloudId     INT PRIMARY KEY,
    clientId    INT NOT NULL,
    serverName  NVARCHAR(255) NOT NULL,
    engineName  NVARCHAR(255) NOT NULL,
    engineType  NVARCHAR(64) COLLATE NOCASE NOT NULL,
    cloudType   INT NOT NULL,
    basePort    INT NOT NULL,
    version     NVARCHAR(64) NOT NULL
);

INSERT INTO DM2AnalyticsEngine (cloudId, clientId, serverName, engineName, engineType, cloudType, basePort, version) VALUES
    (11000, 11000, 'index01', 'IndexServer-A', 'IndexServer', 5, 20000, '11.32'),
    (11001, 11001, 'index02', 'IndexServer-B', 'IndexServer', 5, 20010, '11.32'),
    (11002, 11001, 'index02', 'ContentAnalyzer-B', 'ContentAnalyzer', 6, 22000, '11.32');

-- Monitoring policies and their properties.
CREATE TABLE APP_MonitoringPolicy (
    monitorPolicyId    INT PRIMARY KEY,
    MonitorPolicyName  NVARCHAR(255) NOT NULL,
    status             INT NOT NULL
);

INSERT INTO APP_MonitoringPolicy (monitorPolicyId, MonitorPolicyName, status) VALUES
    (11000, 'Windows events', 2),
    (11001, 'Unix syslog', 1),
    (11002, 'Retired policy', 0),
    (11003, 'No syslog', 2);

CREATE TABLE APP_MonitoringPolicyProp (
    monitorPolicyId  INT NOT NULL,
    attrName         NVARCHAR(255) COLLATE NOCASE NOT NULL,
    attrVal          NVARCHAR(4000)
);

INSERT INTO APP_MonitoringPolicyProp (monitorPolicyId, attrName, attrVal) VALUES
    (11000, 'Send to Syslog', 'syslog-windows'),
    (11001, 'Send to Syslog', 'syslog-unix'),
    (11002, 'Send to Syslog', 'syslog-retired'),
    (11003, 'Index Server', 'index01');

-- Library controllers (media agents) of a library.
CREATE TABLE MMLibraryController (
    LibraryId                INT NOT NULL,
    ClientId                 INT NOT NULL,
    LibraryControllerActive  INT NOT NULL DEFAULT 1
);

INSERT INTO MMLibraryController (LibraryId, ClientId, LibraryControllerActive) VALUES
    (11000, 11000, 0),
    (11000, 11001, 1),
    (11001, 11000, 1);

-- Replication groups and what they replicate (a task, or block-level pairs).
CREATE TABLE App_ReplicationGroup (
    id    INT PRIMARY KEY,
    name  NVARCHAR(255) NOT NULL,
    type  INT NOT NULL DEFAULT 0
);

INSERT INTO App_ReplicationGroup (id, name, type) VALUES
    (11000, 'rg-continuous', 2),
    (11001, 'rg-periodic', 1);

CREATE TABLE App_ReplicationGroupAssociation (
    componentNameId  INT NOT NULL,
    taskId           INT,
    blrpairId        INT
);

INSERT INTO App_ReplicationGroupAssociation (componentNameId, taskId, blrpairId) VALUES
    (11000, NULL, 11000),
    (11000, NULL, 11001),
    (11001, 11000, NULL);

-- Cloud regions and the source-to-destination region map of a copy and application.
CREATE TABLE App_CloudRegion (
    id    INT PRIMARY KEY,
    name  NVARCHAR(255) NOT NULL,
    code  NVARCHAR(64) NOT NULL
);

INSERT INTO App_CloudRegion (id, name, code) VALUES
    (11000, 'US East (N. Virginia)', 'us-east-1'),
    (11001, 'US West (Oregon)', 'us-west-2'),
    (11002, 'EU (Frankfurt)', 'eu-central-1'),
    (11003, 'EU (Ireland)', 'eu-west-1');

CREATE TABLE archCopyAppRegionMap (
    copyId       INT NOT NULL,
    appId        INT NOT NULL,
    srcRegionId  INT NOT NULL,
    destRegionId INT NOT NULL
);

INSERT INTO archCopyAppRegionMap (copyId, appId, srcRegionId, destRegionId) VALUES
    (11000, 11000, 11000, 11001),
    (11000, 11000, 11002, 11003),
    (11001, 11000, 11000, 11003);

-- Storage provisioning allocation policies.
CREATE TABLE MMSProvAllocationPolicy (
    policyId   INTEGER PRIMARY KEY,
    createdBy  INT NOT NULL DEFAULT 0
);

INSERT INTO MMSProvAllocationPolicy (policyId, createdBy) VALUES
    (11000, 1),
    (11001, 1);

-- Workflows deployed on clients and the jobs they run.
CREATE TABLE WF_Deployment (
    workflowId  INT NOT NULL,
    clientId    INT NOT NULL
);

INSERT INTO WF_Deployment (workflowId, clientId) VALUES
    (11000, 11000),
    (11001, 11001);

CREATE TABLE WF_Job (
    jobId       INT PRIMARY KEY,
    workflowId  INT NOT NULL,
    clientId    INT NOT NULL
);

INSERT INTO WF_Job (jobId, workflowId, clientId) VALUES
    (11000, 11000, 11000),
    (11001, 11001, 11001);
GO

-- Clients with analytics jobs, each once, for a user: the response names the user it was made for
-- (no row for an unknown user).
CREATE PROCEDURE SIMGetclientswithAnalyticsJobs
    @i_UserId INT
AS
    SELECT '<App_GetArchivingClientsResponse><processinginstructioninfo><user userId="' || id ||
           '" userName="' || login || '"/></processinginstructioninfo>' ||
           IFNULL((SELECT group_concat('<clients clientId="' || C.id || '" clientName="' || C.name || '"/>', '')
                   FROM (SELECT DISTINCT c.id, c.name FROM DM2AnalyticsJob j JOIN APP_Client c ON c.id = j.clientId ORDER BY c.id) C), '') ||
           '</App_GetArchivingClientsResponse>'
    FROM UMUsers WHERE id = @i_UserId;
GO

-- A distributed system client group (its name and clients) as seen by a user.
CREATE PROCEDURE AppGetDistributedSystemClientGroupInfo
    @i_userId        INT,
    @i_clientGroupId INT,
    @o_xml           XML OUTPUT
AS
    SET @o_xml = (SELECT '<App_GetDistributedSystemClientGroupInfoResp><processinginstructioninfo><user userId="' || U.id ||
                         '" userName="' || U.login || '" userGUID="' || U.userGuid || '"/></processinginstructioninfo>' ||
                         IFNULL((SELECT '<clientGroup clientGroupId="' || G.id || '" clientGroupName="' || G.name || '">' ||
                                        IFNULL((SELECT group_concat('<clients clientId="' || C.id || '" clientName="' || C.name || '"/>', '')
                                                FROM (SELECT c.id, c.name FROM APP_ClientGroupAssoc a JOIN APP_Client c ON c.id = a.clientId
                                                      WHERE a.clientGroupId = @i_clientGroupId ORDER BY c.id) C), '') ||
                                        '</clientGroup>'
                                 FROM APP_ClientGroup G WHERE G.id = @i_clientGroupId), '') ||
                         '</App_GetDistributedSystemClientGroupInfoResp>'
                  FROM UMUsers U WHERE U.id = @i_userId);
    RETURN 0;
GO

-- Analytics engines, all or of one type.
CREATE PROCEDURE DM2GetAllAnalyticsEngine
    @i_Type         NVARCHAR(64) = '',
    @i_userId       INT = 0,
    @i_permissionId INT = 0
AS
    SELECT e.serverName, e.clientId, c.name AS clientName, e.cloudId, c.net_hostname AS hostName,
           e.basePort, e.version, e.engineName, e.cloudType
    FROM DM2AnalyticsEngine e JOIN APP_Client c ON c.id = e.clientId
    WHERE IFNULL(@i_Type, '') = '' OR e.engineType = @i_Type
    ORDER BY e.cloudId;
    RETURN 0;
GO

-- Source-to-destination region pairs of a copy and application; a source region of 0 means all.
CREATE PROCEDURE archGetCopyAppRegionMap
    @i_copyId      INT,
    @i_appId       INT,
    @i_srcRegionId INT = 0
AS
    SELECT s.id AS srcRegionId, s.name AS srcRegionName, s.code AS srcRegionCode,
           d.id AS destRegionId, d.name AS destRegionName, d.code AS destRegionCode
    FROM archCopyAppRegionMap m
    JOIN App_CloudRegion s ON s.id = m.srcRegionId
    JOIN App_CloudRegion d ON d.id = m.destRegionId
    WHERE m.copyId = @i_copyId AND m.appId = @i_appId
      AND (@i_srcRegionId = 0 OR m.srcRegionId = @i_srcRegionId)
    ORDER BY m.srcRegionId;
GO

-- Creates an allocation policy owned by the requesting user; answers with its id.
CREATE PROCEDURE MM_SProvCreateAllocationPolicy
    @xmlip XML,
    @xmlop XML OUTPUT
AS
    INSERT INTO MMSProvAllocationPolicy (createdBy)
        VALUES (IFNULL(xml_value(@xmlip, '/*/processinginstructioninfo/user/@userId'), 0));
    SET @xmlop = '<StorageProvisioning_MMSProvAllocationPolicy policyId="' || SCOPE_IDENTITY() || '"/>';
    RETURN 0;
GO

-- Whether a user may upload a file for a workflow: the user must be enabled, the client must run
-- the workflow and the job must be one of the workflow's on that client. One row: result, client
-- valid, job valid.
CREATE PROCEDURE sec_canUploadFileForWorkFlow
    @userId     INT,
    @workflowId INT,
    @clientId   INT,
    @jobId      INT
AS
    SELECT CASE WHEN c.valid = 1 AND j.valid = 1
                 AND EXISTS (SELECT 1 FROM UMUsers WHERE id = @userId AND enabled = 1) THEN 1 ELSE 0 END AS canUpload,
           c.valid AS isValidClient, j.valid AS isValidJob
    FROM (SELECT EXISTS (SELECT 1 FROM WF_Deployment WHERE workflowId = @workflowId AND clientId = @clientId) AS valid) c,
         (SELECT EXISTS (SELECT 1 FROM WF_Job WHERE jobId = @jobId AND workflowId = @workflowId AND clientId = @clientId) AS valid) j;
GO
