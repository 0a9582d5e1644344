-- Part of the SQL Server stand-in's seed (commserv): rows and procedures of the data jobs J21, J32,
-- J34, J36-J39, J42, J43 and J46-J49 (ids 12000-12999).

-- J32 laptop clients (sec_LockClient keeps the lock in bit 0x400 of specialClientFlags; 12002 is
-- locked already) and clients of the other jobs.
INSERT INTO APP_Client (id, name, displayName, net_hostname, GUID, status, specialClientFlags) VALUES
    (12001, 'j32-laptop-a', 'Laptop A', 'laptop-a.example.test', 'C1E0B8F4-0000-4000-8000-000000012001', 0, 0),
    (12002, 'j32-laptop-b', 'Laptop B', 'laptop-b.example.test', 'C1E0B8F4-0000-4000-8000-000000012002', 0, 1024),
    (12003, 'j21-mongo', 'MongoDB host', 'mongo.example.test', 'C1E0B8F4-0000-4000-8000-000000012003', 0, 0),
    (12004, 'j21-plain', 'Plain client', 'plain.example.test', 'C1E0B8F4-0000-4000-8000-000000012004', 0, 0);

-- J21 discussion: packages installed on clients (table of commserv.clients.sql).
INSERT INTO simInstalledPackages (ClientId, simPackageID) VALUES
    (12003, 1),
    (12003, 1113),
    (12004, 1);

-- J34 multi-CommCell: a service CommCell and its web end points.
INSERT INTO APP_CommCell (id, clientId, csGUID, aliasName, number) VALUES
    (12001, 12001, 'C0FFEE00-0000-4000-8000-000000012001', 'j34-service', 0),
    (12002, 12002, 'C0FFEE00-0000-4000-8000-000000012002', 'j34-other', 0);

INSERT INTO APP_CommCellProp (CommCellId, commcellType, WebEndpoints) VALUES
    (12001, 2, 'https://service-a.example.test/webconsole'),
    (12002, 2, 'https://service-b.example.test/webconsole');

-- J36 MongoDB settings: connection of a client's MongoDB; authcred is the stand-in's encrypted
-- form (Base64) of "07cvadmin" + "s3cret".
CREATE TABLE IF NOT EXISTS APP_MongoDBConnection (
    clientId    INT NOT NULL,
    hostName    NVARCHAR(255) NOT NULL,
    port        INT NOT NULL,
    authcred    NVARCHAR(1024)
);

INSERT INTO APP_MongoDBConnection (clientId, hostName, port, authcred) VALUES
    (12003, 'mongo.example.test', 27217, 'MDdjdmFkbWluczNjcmV0'),
    (12008, 'mongo2.example.test', 27217, NULL);

-- J37 Office 365: applications of a client across two backup sets (table of
-- commserv.orm.sql).
INSERT INTO APP_Application (id, clientId, appTypeId, instance, backupSet, subclientName) VALUES
    (12001, 12005, 134, 12001, 12001, 'mailboxes'),
    (12002, 12005, 134, 12001, 12001, 'archive'),
    (12003, 12005, 134, 12001, 12002, 'onedrive'),
    (12004, 12006, 134, 12002, 12003, 'other client');

-- J38 plans: copies of storage policies.
CREATE TABLE IF NOT EXISTS archGroupCopy (
    id          INT PRIMARY KEY,
    archGroupId INT NOT NULL,
    name        NVARCHAR(255) COLLATE NOCASE NOT NULL
);

INSERT INTO archGroupCopy (id, archGroupId, name) VALUES
    (12011, 12010, 'Primary'),
    (12012, 12010, 'Secondary'),
    (12013, 12020, 'Secondary');

-- J39 regions: regions with their coordinates and the entities (type 3: client) in them.
CREATE TABLE IF NOT EXISTS App_Region (
    id          INT PRIMARY KEY,
    name        NVARCHAR(255) NOT NULL,
    latitude    FLOAT NOT NULL,
    longitude   FLOAT NOT NULL
);

CREATE TABLE IF NOT EXISTS App_EntityRegionAssoc (
    entityType  INT NOT NULL,
    entityId    INT NOT NULL,
    regionId    INT NOT NULL
);

INSERT INTO App_Region (id, name, latitude, longitude) VALUES
    (12001, 'Berlin', 52.52, 13.40),
    (12002, 'Paris', 48.86, 2.35),
    (12003, 'Warsaw', 52.23, 21.01),
    (12004, 'Sydney', -33.87, 151.21);

INSERT INTO App_EntityRegionAssoc (entityType, entityId, regionId) VALUES
    (3, 12007, 12001),
    (3, 12008, 12004),
    (3, 12009, 12002),
    (3, 12010, 12003);

-- J42 permissions: permissions of users on non-agent entities (entity type 9: client group).
INSERT INTO UMSecurityAssociations (userId, entityType, entityId, permissionId) VALUES
    (12021, 9, 12031, 31),
    (12021, 9, 12032, 31),
    (12021, 9, 12033, 4),
    (12021, 11, 12034, 31),
    (12022, 9, 12035, 31);

-- J43 shares and J49 users: users, and the users who asked for an invite to share 12050.
INSERT INTO UMUsers (id, login, name, email, userGuid, enabled, flags) VALUES
    (12011, 'j43.alice', 'Alice Liddell', 'alice@example.test', 'A1E0B8F4-0000-4000-8000-000000012011', 1, 0),
    (12012, 'j43.bob', NULL, 'bob@example.test', 'A1E0B8F4-0000-4000-8000-000000012012', 1, 0),
    (12013, 'j43.carol', 'Carol', 'carol@example.test', 'A1E0B8F4-0000-4000-8000-000000012013', 1, 0),
    (12071, 'j49.jdoe', 'Jane Doe', 'jane.doe@example.test', 'A1E0B8F4-0000-4000-8000-000000012071', 1, 0),
    (12072, 'j49.old', 'Old Account', 'old@example.test', 'A1E0B8F4-0000-4000-8000-000000012072', 0, 0);

CREATE TABLE IF NOT EXISTS UMUsersProp (
    componentNameId INT NOT NULL,
    attrName        NVARCHAR(255) COLLATE NOCASE NOT NULL,
    attrType        INT NOT NULL DEFAULT 0,
    attrVal         NVARCHAR(4000),
    created         INT NOT NULL DEFAULT 0,
    modified        INT NOT NULL DEFAULT 0
);

INSERT INTO UMUsersProp (componentNameId, attrName, attrType, attrVal, created) VALUES
    (12011, 'Share Id', 1, '12050', 1767225600),
    (12012, 'Share Id', 1, '12050', 1767312000),
    (12013, 'Share Id', 1, '12051', 1767398400),
    (18001, 'Object ID', 1, 'object-18001', 1767225600),
    (18001, 'UploadUsageQuota', 7, '100', 1767225600);

-- J38 the edge drive of plan 14602 (client 14690) and the plans of two users.
INSERT INTO UMUsersProp (componentNameId, attrName, attrType, attrVal) VALUES
    (12011, 'Associated plan', 7, '14602'),
    (12012, 'Associated plan', 7, '14601');

INSERT INTO APP_PlanProp (componentNameId, attrName, attrVal) VALUES
    (14602, 'Assgined Edge Drive', '14690');

CREATE TABLE App_EdgeDriveAssociation (
    clientId    INT NOT NULL,
    entityType  INT NOT NULL,
    entityId    INT NOT NULL,
    assocType   INT NOT NULL DEFAULT 0
);

-- J46 task manager utilities: workflow definitions (flag bit 1: deleted).
CREATE TABLE IF NOT EXISTS WF_Definition (
    WorkflowId  INT PRIMARY KEY,
    name        NVARCHAR(255) COLLATE NOCASE NOT NULL,
    flags       INT NOT NULL DEFAULT 0
);

INSERT INTO WF_Definition (WorkflowId, name, flags) VALUES
    (12040, 'J46 Approve Laptop', 1),
    (12041, 'J46 Approve Laptop', 0),
    (12042, 'J46 Other Workflow', 0);

-- J47 third-party apps: SAML apps by key.
CREATE TABLE IF NOT EXISTS App_ThirdPartyApp (
    id          INT PRIMARY KEY,
    appName     NVARCHAR(255) NOT NULL,
    appKey      NVARCHAR(255) NOT NULL,
    appType     INT NOT NULL DEFAULT 0,
    flags       INT NOT NULL DEFAULT 0,
    props       NVARCHAR(4000)
);

INSERT INTO App_ThirdPartyApp (id, appName, appKey, appType, flags, props) VALUES
    (12051, 'j47 Okta', 'J47-OKTA-KEY', 2, 2, '<props><nameValues name="IdpEntityId" value="https://idp.example.test/okta"/></props>'),
    (12052, 'j47 Azure', 'J47-AZURE-KEY', 2, 0, '<props><nameValues name="IdpEntityId" value="https://idp.example.test/azure"/></props>');

-- J48 task manager tasks: subtasks of tasks (table of commserv.orm.sql).
INSERT INTO TM_SubTask (subTaskId, taskId, subTaskName, operationType) VALUES
    (12061, 12060, 'j48 full backup', 2),
    (12062, 12065, 'j48 incremental', 2);
GO

-- J21: the client of the MongoDB package (1113) when it is the given client, else 0.
CREATE PROCEDURE AppGetMongoDbClientId
    @clientId   INT
AS
    SELECT IFNULL(MAX(ClientId), 0) AS r_MongoClientId FROM simInstalledPackages
    WHERE ClientId = @clientId AND simPackageID = 1113;
GO

-- J32: locks (@i_value 1) or unlocks (0) a client; 587204850 when it is in that state already.
CREATE PROCEDURE sec_LockClient
    @i_userId   INT,
    @i_entityId INT,
    @i_value    INT,
    @i_type     INT,
    @i_localeId INT
AS
    UPDATE APP_Client
    SET specialClientFlags = CASE WHEN @i_value = 1 THEN specialClientFlags | 1024 ELSE specialClientFlags & ~1024 END
    WHERE id = @i_entityId AND ((specialClientFlags & 1024) <> 0) <> (@i_value = 1);
    SELECT CASE WHEN changes() > 0 THEN 0 ELSE 587204850 END AS o_errorCode,
           CASE WHEN changes() > 0 THEN ''
                ELSE 'Client ' || IFNULL((SELECT name FROM APP_Client WHERE id = @i_entityId), @i_entityId)
                     || ' is already ' || CASE WHEN @i_value = 1 THEN 'locked' ELSE 'unlocked' END END AS o_errorString;
GO

-- J36: where the MongoDB of a client listens and its encrypted credentials ('' when it has none).
CREATE PROCEDURE APPGetMongoConnectionString
    @clientId   INT
AS
    SELECT 0 AS r_errorCode, '' AS r_errorMessage, hostName AS r_host, port AS r_port, IFNULL(authcred, '') AS r_authcred
    FROM APP_MongoDBConnection WHERE clientId = @clientId;
GO

-- J39: the clients of <Api_ClientList> ordered by the distance of their region from the region
-- of the source entity.
CREATE PROCEDURE RegionRuleEvaluator
    @i_entityId     INT,
    @i_entityType   INT,
    @o_xml          XML OUTPUT
AS
    SET @o_xml = (SELECT '<Api_ClientList>' || IFNULL(group_concat('<clients><client clientId="' || clientId || '"/></clients>', ''), '') || '</Api_ClientList>'
                  FROM (WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < xml_count(@o_xml, '/Api_ClientList/clients'))
                        SELECT d.clientId AS clientId
                        FROM (SELECT CAST(xml_value(@o_xml, '/Api_ClientList/clients[' || i || ']/client/@clientId') AS INTEGER) AS clientId FROM n) d
                        JOIN App_EntityRegionAssoc a ON a.entityType = 3 AND a.entityId = d.clientId
                        JOIN App_Region r ON r.id = a.regionId
                        JOIN App_EntityRegionAssoc sa ON sa.entityType = @i_entityType AND sa.entityId = @i_entityId
                        JOIN App_Region s ON s.id = sa.regionId
                        ORDER BY (r.latitude - s.latitude) * (r.latitude - s.latitude) + (r.longitude - s.longitude) * (r.longitude - s.longitude)));
    RETURN 0;
GO

-- J42: ids of the entities of a type on which the user has the permission.
CREATE PROCEDURE sec_getNonIdaObjectsForThisUserWrapper
    @userId         INT,
    @entityTypeReq  INT,
    @permissionId   INT
AS
    SELECT DISTINCT entityId FROM UMSecurityAssociations
    WHERE userId = @userId AND entityType = @entityTypeReq AND permissionId = @permissionId
    ORDER BY entityId;
GO
