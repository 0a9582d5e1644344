-- Part of the SQL Server stand-in: seed of the commserv store (one in-memory SQLite database).
-- Batches are separated by lines holding only GO. Tables and rows are SQLite SQL (declare columns with
-- the T-SQL type the client expects: INT, BIGINT, BIT, FLOAT, DATETIME, NVARCHAR, XML, UNIQUEIDENTIFIER;
-- add COLLATE NOCASE where SQL Server's case-insensitive comparison matters). Procedures are
-- CREATE PROCEDURE name @p type [= default] [OUTPUT], … AS <SQLite statements, SET @out = …, RETURN n>;
-- functions are CREATE FUNCTION name (@p type, …) RETURNS type AS RETURN (<SQLite expression>), or
-- RETURNS TABLE AS RETURN (<SQLite SELECT>) for one used as a table after FROM or JOIN.
-- GUIDs are compared as text: write them upper-case, as the stand-in binds uniqueidentifier parameters.

CREATE TABLE APP_Client (
    id                  INT PRIMARY KEY,
    name                NVARCHAR(255) COLLATE NOCASE NOT NULL,
    displayName         NVARCHAR(255),
    net_hostname        NVARCHAR(255) COLLATE NOCASE,
    GUID                UNIQUEIDENTIFIER,
    status              INT NOT NULL DEFAULT 0,
    specialClientFlags  INT NOT NULL DEFAULT 0,
    jobResultDir        NVARCHAR(1024),
    cvdPort             INT NOT NULL DEFAULT 8400,
    evmgrcPort          INT NOT NULL DEFAULT 8403,
    simOperatingSystemId INT NOT NULL DEFAULT 0,
    csHostName          NVARCHAR(255) COLLATE NOCASE,
    releaseId           INT NOT NULL DEFAULT 0
);

INSERT INTO APP_Client (id, name, displayName, net_hostname, GUID, status, csHostName, releaseId) VALUES
    (2, 'commserve', 'CommServe', 'commserve.example.test', '5A1B2C3D-0000-4000-8000-000000000002', 4096, 'cs.example.test', 16),
    (3, 'webserver', 'Web Server', 'webserver.example.test', '5A1B2C3D-0000-4000-8000-000000000003', 4096, NULL, 0);

CREATE TABLE APP_CommCell (
    id          INT PRIMARY KEY,
    clientId    INT NOT NULL,
    csGUID      UNIQUEIDENTIFIER,
    aliasName   NVARCHAR(255) COLLATE NOCASE,
    number      INT NOT NULL DEFAULT 0,
    ccOpMode    INT NOT NULL DEFAULT 0
);

INSERT INTO APP_CommCell (id, clientId, csGUID, aliasName, number, ccOpMode) VALUES
    (2, 2, '7E0F2C3D-0000-4000-8000-000000000001', 'commserve', 1, 1);

CREATE TABLE UMUsers (
    id              INT PRIMARY KEY,
    login           NVARCHAR(255) COLLATE NOCASE NOT NULL,
    name            NVARCHAR(255),
    email           NVARCHAR(255) COLLATE NOCASE,
    userGuid        NVARCHAR(64) COLLATE NOCASE,
    enabled         INT NOT NULL DEFAULT 1,
    flags           INT NOT NULL DEFAULT 0,
    umDSproviderId  INT NOT NULL DEFAULT 0,
    credSetTime     DATETIME,
    password        NVARCHAR(255),
    origUserGuid    NVARCHAR(64) COLLATE NOCASE
);

INSERT INTO UMUsers (id, login, name, email, userGuid, enabled, flags, credSetTime) VALUES
    (1, 'admin', 'Administrator', 'admin@example.test', 'A1E0B8F4-0000-4000-8000-000000000001', 1, 67, '2024-01-01 00:00:00'),
    (2, 'operator', 'Operator', 'operator@example.test', 'A1E0B8F4-0000-4000-8000-000000000002', 1, 0, NULL);

CREATE TABLE GXGlobalParam (
    name        NVARCHAR(255) COLLATE NOCASE NOT NULL,
    value       NVARCHAR(4000),
    modified    INT NOT NULL DEFAULT 0
);

INSERT INTO GXGlobalParam (name, value) VALUES
    ('AdvanceReportSearchClient', '');

-- Subclients (also backup sets and instances by their ids); the rows are in the parts.
CREATE TABLE APP_Application (
    id               INT PRIMARY KEY,
    clientId         INT NOT NULL,
    appTypeId        INT NOT NULL,
    instance         INT NOT NULL DEFAULT 0,
    backupSet        INT NOT NULL DEFAULT 0,
    appNumber        INT NOT NULL DEFAULT 0,
    dataArchGrpId    SMALLINT NOT NULL DEFAULT 0,
    logArchGrpId     SMALLINT NOT NULL DEFAULT 0,
    refTime          INT NOT NULL DEFAULT 0,
    modified         INT NOT NULL DEFAULT 0,
    subclientName    NVARCHAR(255) COLLATE NOCASE,
    subclientStatus  INT NOT NULL DEFAULT 0,
    ccpId            INT NOT NULL DEFAULT 0,
    ccpTime          INT NOT NULL DEFAULT 0,
    GUID             UNIQUEIDENTIFIER,
    origCCId         INT NOT NULL DEFAULT 0
);
GO

-- The name of a client, as a result set and as an output parameter.
CREATE PROCEDURE AppGetClientName
    @clientId   INT,
    @clientName NVARCHAR(255) = NULL OUTPUT
AS
    SELECT id AS clientId, name AS clientName FROM APP_Client WHERE id = @clientId;
    SET @clientName = (SELECT name FROM APP_Client WHERE id = @clientId);
    RETURN CASE WHEN @clientName IS NULL THEN 1 ELSE 0 END;
GO

-- A global parameter read from an XML request: <GetGlobalParamReq name="…"/>.
CREATE PROCEDURE AppGetGlobalParam
    @i_xml   XML,
    @o_value NVARCHAR(MAX) OUTPUT
AS
    SET @o_value = (SELECT value FROM GXGlobalParam
                    WHERE name = xml_value(@i_xml, '/GetGlobalParamReq/@name') AND modified = 0);
    RETURN 0;
GO

-- Seconds since 1970 of a datetime.
CREATE FUNCTION GetUnixTime (@date DATETIME) RETURNS INT
AS RETURN (CAST(strftime('%s', @date) AS INT))
GO

-- One _ID row per id of a comma separated list.
CREATE FUNCTION SplitIDString (@ids NVARCHAR(MAX)) RETURNS TABLE
AS RETURN (WITH RECURSIVE split (id, rest) AS (SELECT '', @ids || ','
                                               UNION ALL
                                               SELECT trim(substr(rest, 1, instr(rest, ',') - 1)), substr(rest, instr(rest, ',') + 1)
                                               FROM split WHERE rest <> '')
           SELECT CAST(id AS INT) AS _ID FROM split WHERE id <> '')
GO

-- Tables that several seed parts fill.
CREATE TABLE APP_IDAName (
    id         INT PRIMARY KEY,
    clientId   INT NOT NULL,
    appTypeId  INT NOT NULL,
    status     INT NOT NULL DEFAULT 0
);

CREATE TABLE APP_CommCellProp (
    CommCellId      INT NOT NULL,
    commcellType    INT NOT NULL DEFAULT 0,
    WebEndpoints    NVARCHAR(4000)
);

CREATE TABLE UMSecurityAssociations (
    userId          INT NOT NULL,
    entityType      INT NOT NULL,
    entityId        INT NOT NULL,
    permissionId    INT NOT NULL
);

CREATE TABLE simOperatingSystem (
    id            INT PRIMARY KEY,
    Type          NVARCHAR(64) COLLATE NOCASE,
    SubType       NVARCHAR(64) COLLATE NOCASE,
    Version       NVARCHAR(64) COLLATE NOCASE,
    PlatformType  NVARCHAR(64) COLLATE NOCASE
);

CREATE TABLE APP_BackupSetName (
    id        INT PRIMARY KEY,
    name      NVARCHAR(255) COLLATE NOCASE NOT NULL,
    instance  INT NOT NULL DEFAULT 0,
    status    INT NOT NULL DEFAULT 0
);

CREATE TABLE APP_BackupSetProp (
    componentNameId  INT NOT NULL,
    attrName         NVARCHAR(255) COLLATE NOCASE NOT NULL,
    attrVal          NVARCHAR(4000),
    modified         INT NOT NULL DEFAULT 0
);

-- Plans (flag 0x04: deleted; parentId 0: a base plan, else the plan it derives from).
CREATE TABLE APP_Plan (
    id            INT PRIMARY KEY,
    name          NVARCHAR(255) COLLATE NOCASE NOT NULL,
    type          INT NOT NULL DEFAULT 0,
    subtype       INT NOT NULL DEFAULT 0,
    flag          INT NOT NULL DEFAULT 0,
    parentId      INT NOT NULL DEFAULT 0,
    ownerId       INT NOT NULL DEFAULT 0,
    mediaAgentId  INT NOT NULL DEFAULT 0,
    dcPlanId      INT NOT NULL DEFAULT 0
);

-- The app type a package installs on an operating system (simOSid 0: on any other).
CREATE TABLE simPackageMap (
    simPackageId  INT NOT NULL,
    simOSid       INT NOT NULL,
    apptype       INT NOT NULL
);
