-- Part of the SQL Server stand-in's seed: commserv rows of the batches that run IF … ELSE and
-- BEGIN … END blocks (virtual server instances, media agents of index jobs, alert rules).
-- Row ids 19000-19999.

INSERT INTO APP_Client (id, name, displayName, net_hostname, GUID, status) VALUES
    (19001, 'vcenter-ps', 'vCenter pseudo client', 'vcenter-ps.example.test', '5A1B2C3D-0000-4000-8000-000000019001', 0),
    (19002, 'hyperv-ps', 'Hyper-V pseudo client', 'hyperv-ps.example.test', '5A1B2C3D-0000-4000-8000-000000019002', 0),
    (19003, 'ma19003', 'Media Agent 19003', 'ma19003.example.test', '5A1B2C3D-0000-4000-8000-000000019003', 0),
    (19004, 'aws-ps', 'Amazon pseudo client', 'aws-ps.example.test', '5A1B2C3D-0000-4000-8000-000000019004', 0),
    (19006, 'vcloud-ps', 'vCloud pseudo client', 'vcloud-ps.example.test', '5A1B2C3D-0000-4000-8000-000000019006', 0);

-- Virtual server instances (appTypeId 106) and a file system subclient with index jobs.
INSERT INTO APP_Application (id, clientId, appTypeId, instance, backupSet, appNumber, subclientName, GUID) VALUES
    (19001, 19001, 106, 19001, 19001, 1, 'default', '0A9B1C2D-0000-4000-8000-000000019001'),
    (19002, 19002, 106, 19002, 19002, 1, 'default', '0A9B1C2D-0000-4000-8000-000000019002'),
    (19003, 19003, 33, 19003, 19003, 1, 'default', '0A9B1C2D-0000-4000-8000-000000019003'),
    (19004, 19004, 106, 19004, 19004, 1, 'default', '0A9B1C2D-0000-4000-8000-000000019004'),
    (19005, 19004, 106, 19005, 19005, 1, 'default', '0A9B1C2D-0000-4000-8000-000000019005'),
    (19006, 19006, 106, 19006, 19006, 1, 'default', '0A9B1C2D-0000-4000-8000-000000019006'),
    (19011, 19001, 106, 19001, 19001, 2, 'web10', '0A9B1C2D-0000-4000-8000-000000019011'),
    (19012, 19001, 106, 19001, 19001, 3, 'web1', '0A9B1C2D-0000-4000-8000-000000019012');

CREATE TABLE APP_InstanceName (
    id       INT PRIMARY KEY,
    name     NVARCHAR(255) COLLATE NOCASE NOT NULL
);

INSERT INTO APP_InstanceName (id, name) VALUES
    (19001, 'vCenter'), (19002, 'Hyper-V'), (19004, 'Amazon'), (19005, 'Amazon admin'), (19006, 'vCloud');

CREATE TABLE APP_InstanceProp (
    componentNameId  INT NOT NULL,
    attrName         NVARCHAR(255) COLLATE NOCASE NOT NULL,
    attrType         INT NOT NULL DEFAULT 0,
    attrVal          NVARCHAR(4000),
    created          INT NOT NULL DEFAULT 0,
    modified         INT NOT NULL DEFAULT 0
);

INSERT INTO APP_InstanceProp (componentNameId, attrName, attrVal) VALUES
    (19001, 'Virtual Server Instance Type', '101'),
    (19001, 'Virtual Server Host', 'vcenter01.example.test'),
    (19001, 'Virtual Server vCloud Default Group ID', '19001'),
    (19001, 'Vs Member Servers', '<App_MemberServers><memberServers><client clientId="19003" clientName="ma19003" /></memberServers></App_MemberServers>'),
    (19002, 'Virtual Server Instance Type', '2'),
    (19002, 'Virtual Server Host', 'hyperv01.example.test'),
    (19006, 'Virtual Server Instance Type', '103'),
    (19006, 'Virtual Server Host', 'vcloud01.example.test'),
    (19004, 'Amazon Enable Admin Account', '1'),
    (19004, 'Amazon Admin Instance Id', '19005'),
    (19004, 'Vs Member Servers', '<App_MemberServers><memberServers><client clientId="19003" clientName="ma19003" /></memberServers></App_MemberServers>'),
    (19005, 'Vs Member Servers', '<App_MemberServers><memberServers><client clientId="2" clientName="commserve" /></memberServers></App_MemberServers>');

CREATE TABLE UMGroupsProp (
    componentNameId  INT NOT NULL,
    attrName         NVARCHAR(255) COLLATE NOCASE NOT NULL,
    attrType         INT NOT NULL DEFAULT 0,
    attrVal          NVARCHAR(4000),
    created          INT NOT NULL DEFAULT 0,
    modified         INT NOT NULL DEFAULT 0
);

INSERT INTO UMGroupsProp (componentNameId, attrName, attrVal) VALUES
    (19001, 'External Authentication URL', 'https://vcenter01.example.test/api/sessions'),
    (19001, 'External Token Validation URL', 'https://vcenter01.example.test/api/session');

INSERT INTO JMBkpStats (jobId, appId, appType, status, opType, servStartDate, servEndDate) VALUES
    (19001, 19003, 33, 1, 4, 1700000000, 1700000600),
    (19002, 19003, 33, 3, 4, 1700086400, 1700087000);

CREATE TABLE JMJobOptions (
    jobId           INT NOT NULL,
    attributeName   NVARCHAR(255) COLLATE NOCASE NOT NULL,
    attributeValue  NVARCHAR(4000)
);

INSERT INTO JMJobOptions (jobId, attributeName, attributeValue) VALUES
    (19001, 'snap index cache media agent', 'commserve'),
    (19002, 'movement to tape index cache media agent', 'ma19003.example.test');

-- Alert rules, their selected criteria and the criteria an alert type offers.
CREATE TABLE NTNotificationRule (
    ID             INT PRIMARY KEY,
    name           NVARCHAR(255),
    alertTypeId    INT NOT NULL DEFAULT 0,
    revision       INT NOT NULL DEFAULT 1,
    status         INT NOT NULL DEFAULT 0,
    XmlEntityList  XML
);

INSERT INTO NTNotificationRule (ID, name, alertTypeId, revision, status) VALUES
    (19001, 'Immediate job alert', 3, 1, 1);

CREATE TABLE NTAvailCriteria (
    criteriaId   INT NOT NULL,
    alertTypeId  INT NOT NULL
);

INSERT INTO NTAvailCriteria (criteriaId, alertTypeId) VALUES
    (3, 3), (4, 3), (14, 3), (46, 3), (57, 5);

CREATE TABLE NTSelCriteria (
    availCriteriaid     INT NOT NULL,
    esclationLevel      INT NOT NULL DEFAULT 0,
    ruleId              INT NOT NULL,
    reportingOptions    INT NOT NULL DEFAULT 0,
    delayTimeSeconds    INT NOT NULL DEFAULT 0,
    persistTimeSeconds  INT NOT NULL DEFAULT 0
);

INSERT INTO NTSelCriteria (availCriteriaid, esclationLevel, ruleId, reportingOptions, delayTimeSeconds, persistTimeSeconds) VALUES
    (3, 1, 19001, 2, 0, 0);

CREATE TABLE NTNotificationProp (
    componentNameId  INT NOT NULL,
    attrName         NVARCHAR(255) COLLATE NOCASE NOT NULL,
    attrType         INT NOT NULL DEFAULT 0,
    attrVal          NVARCHAR(4000),
    created          INT NOT NULL DEFAULT 0,
    modified         INT NOT NULL DEFAULT 0
);
