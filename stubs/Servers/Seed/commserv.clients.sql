-- Part of the SQL Server stand-in's seed (commserv store): rows and procedures for the tests of
-- alerts, smart folders, browse, clients, cloud connector, REST API settings, companies, e-mail
-- templates, firewall, agent entities, SQL agent and index tags (ids 10000-10999).

-- Clients, a client group and the user the tests act as.
INSERT INTO APP_Client (id, name, displayName, net_hostname, GUID, status, specialClientFlags) VALUES
    (10001, 'fileserver10001', 'File Server 10001', 'fs10001.example.test', '5A1B2C3D-0000-4000-8000-000000010001', 0, 0),
    (10002, 'sqlhost10002', 'SQL Host 10002', 'sql10002.example.test', '5A1B2C3D-0000-4000-8000-000000010002', 0, 0);

INSERT INTO UMUsers (id, login, name, email, userGuid, enabled, flags, umDSproviderId) VALUES
    (10001, 'tenant10001\jroe', 'Jane Roe', 'jroe@tenant10001.example.test', 'A1E0B8F4-0000-4000-8000-000000010001', 1, 0, 10001);

CREATE TABLE IF NOT EXISTS APP_ClientGroupAssoc (
    clientGroupId   INT NOT NULL,
    clientId        INT NOT NULL
);

INSERT INTO APP_ClientGroupAssoc (clientGroupId, clientId) VALUES
    (10001, 10001),
    (10001, 10002);

-- Installed packages of a client.
CREATE TABLE IF NOT EXISTS simInstalledPackages (
    ClientId        INT NOT NULL,
    simPackageID    INT NOT NULL
);

INSERT INTO simInstalledPackages (ClientId, simPackageID) VALUES
    (10001, 702),
    (10001, 1101),
    (10002, 702);

-- Alerts: a user's preferences on which hidden clients to show.
CREATE TABLE IF NOT EXISTS UMUserPrefs (
    userId  INT NOT NULL,
    value   XML
);

INSERT INTO UMUserPrefs (userId, value) VALUES
    (10001, '<userprefs_UserPreferences showAddInClients="1" showEDCDiscoveredClients="0" showMiniSRMClients="2"/>');

-- Smart folders: entities associated with folders.
CREATE TABLE App_SmartFolderAssoc (
    folderId        INT NOT NULL,
    componentType   INT NOT NULL,
    componentId     INT NOT NULL
);

INSERT INTO App_SmartFolderAssoc (folderId, componentType, componentId) VALUES
    (10011, 3, 10001),
    (10012, 3, 10001),
    (10013, 3, 10002);

-- Browse: file extensions of a file type family.
CREATE TABLE App_FileTypeAndExtensions (
    id          INT PRIMARY KEY,
    typeName    NVARCHAR(255) NOT NULL,
    extension   NVARCHAR(32) NOT NULL
);

INSERT INTO App_FileTypeAndExtensions (id, typeName, extension) VALUES
    (10001, 'Spreadsheet', '*.xlsx'),
    (10002, 'Spreadsheet', '*.ods'),
    (10003, 'Presentation', '*.pptx');

-- Cloud connector: a commcell, its licence brand and the install time kept in the global
-- parameters (created is the parameter's creation time, a Unix time).
ALTER TABLE GXGlobalParam ADD COLUMN created INT NOT NULL DEFAULT 0;

INSERT INTO APP_CommCell (id, clientId, csGUID, aliasName, number) VALUES
    (10001, 10001, '7E0F2C3D-0000-4000-8000-000000010001', 'cell10001', 10001);

CREATE TABLE IF NOT EXISTS LicCSL (
    id          INT PRIMARY KEY,
    CommCellId  INT NOT NULL,
    OEMId       INT NOT NULL,
    MachineId   INT NOT NULL DEFAULT 0,
    EncLicKey   NVARCHAR(4000)
);

-- MachineId is the licensed IPv4 address packed into an INT (192.0.2.10 on the newest row).
INSERT INTO LicCSL (id, CommCellId, OEMId, MachineId, EncLicKey) VALUES
    (10001, 10001, 1, 0, NULL),
    (10002, 10001, 119, -1073741302, 'ENC-LIC-10002');

INSERT INTO GXGlobalParam (name, value, created) VALUES
    ('CommServeInstallDate', '2020-01-01', 1577836800);

-- REST API settings.
INSERT INTO GXGlobalParam (name, value, modified) VALUES
    ('RestApiDefaultPageSize', '50', 0),
    ('RestApiMaxPageSize', '500', 1700000000),
    ('RestApiMaxPageSize', '1000', 0);

-- Companies.
CREATE TABLE IF NOT EXISTS UMDSProviders (
    id          INT PRIMARY KEY,
    hostName    NVARCHAR(255) COLLATE NOCASE,
    domainName  NVARCHAR(255) COLLATE NOCASE,
    serviceType INT NOT NULL DEFAULT 0,
    ownerCompany INT NOT NULL DEFAULT 0,
    guid        UNIQUEIDENTIFIER
);

INSERT INTO UMDSProviders (id, hostName, domainName) VALUES
    (10001, 'tenant10001.example.test', 'tenant10001'),
    (10002, 'tenant10002.example.test', 'tenant10002');

-- E-mail templates.
CREATE TABLE App_EmailTemplate (
    id              INT PRIMARY KEY,
    name            NVARCHAR(255) NOT NULL,
    templateType    INT NOT NULL,
    ownerCompanyId  INT NOT NULL DEFAULT 0,
    localeId        INT NOT NULL DEFAULT 0,
    subject         NVARCHAR(1024)
);

INSERT INTO App_EmailTemplate (id, name, templateType, ownerCompanyId, localeId, subject) VALUES
    (10001, 'Welcome tenant user', 1, 10001, 0, 'Welcome'),
    (10002, 'Password reset', 1, 10001, 0, 'Reset your password'),
    (10003, 'Job failed', 2, 10001, 0, 'A job failed'),
    (10004, 'Welcome', 1, 10002, 0, 'Welcome');

-- Firewall: clients with firewall configuration.
CREATE TABLE App_FirewallEnabledClient (
    clientId    INT NOT NULL
);

INSERT INTO App_FirewallEnabledClient (clientId) VALUES
    (10001),
    (10002);

-- SQL agent: names of SQL Server objects (type 1 = database).
CREATE TABLE SqlNames (
    id      INT PRIMARY KEY,
    name    NVARCHAR(255) COLLATE NOCASE NOT NULL,
    type    INT NOT NULL
);

INSERT INTO SqlNames (id, name, type) VALUES
    (10001, 'Payroll', 1),
    (10002, 'Payroll', 2),
    (10003, 'Inventory', 1);

-- Index tags.
CREATE TABLE App_IndexTag (
    id          INT PRIMARY KEY,
    tagGuid     UNIQUEIDENTIFIER NOT NULL,
    name        NVARCHAR(255) NOT NULL,
    ownerId     INT NOT NULL
);

INSERT INTO App_IndexTag (id, tagGuid, name, ownerId) VALUES
    (10001, '1D3A7C20-0000-4000-8000-000000010001', 'Legal hold', 10001),
    (10002, '1D3A7C20-0000-4000-8000-000000010002', 'Finance', 10001);
GO

-- Smart folders an entity is associated with.
CREATE PROCEDURE AppSFGetSmartFolderForEntity
    @i_uid          INT,
    @i_entityType   INT,
    @i_entityId     INT
AS
    SELECT folderId FROM App_SmartFolderAssoc
    WHERE componentType = @i_entityType AND componentId = @i_entityId
    ORDER BY folderId;
GO

-- Current values (modified = 0) of the global parameters named in a comma separated list.
CREATE PROCEDURE AppGetGlobalParams
    @i_paramNames VARCHAR(MAX)
AS
    SELECT name, value FROM GXGlobalParam
    WHERE modified = 0 AND instr(',' || @i_paramNames || ',', ',' || name || ',') > 0
    ORDER BY name;
GO

-- E-mail templates, filtered by id list, type, owner company and locale, as XML.
CREATE PROCEDURE AppGetEmailTemplates
    @i_userId               INT,
    @i_localeId             INT,
    @i_idList               NVARCHAR(MAX),
    @i_templateType         INT,
    @i_ownerCompanyId       INT,
    @i_listPropertyLevel    INT,
    @i_filterLocaleId       INT,
    @o_xmlText              XML OUTPUT
AS
    SET @o_xmlText = (SELECT '<App_GetEmailTemplatesResp>'
                             || IFNULL(group_concat('<emailTemplates id="' || id || '" name="' || name
                                                    || '" templateType="' || templateType || '" subject="' || subject || '"/>', ''), '')
                             || '</App_GetEmailTemplatesResp>'
                      FROM (SELECT * FROM App_EmailTemplate
                            WHERE (@i_idList IS NULL OR instr(',' || @i_idList || ',', ',' || id || ',') > 0)
                              AND (@i_templateType IS NULL OR templateType = @i_templateType)
                              AND (@i_ownerCompanyId IS NULL OR ownerCompanyId = @i_ownerCompanyId)
                              AND (@i_filterLocaleId IS NULL OR localeId = @i_filterLocaleId)
                            ORDER BY id));
    RETURN 0;
GO

-- Firewall enabled clients, one XML row, for the calling user.
CREATE PROCEDURE AppGetFirewallEnabledEntities
    @i_userId   INT,
    @o_xmlText  NVARCHAR(MAX) OUTPUT
AS
    SELECT '<App_FirewallEnabledEntitiesResp><processinginstructioninfo><user userId="' || U.id
           || '" userName="' || U.login || '" userGUID="' || U.userGuid || '"/></processinginstructioninfo>'
           || IFNULL((SELECT group_concat('<clients clientId="' || C.id || '" clientName="' || C.name || '"/>', '')
                      FROM App_FirewallEnabledClient F JOIN APP_Client C ON C.id = F.clientId), '')
           || '</App_FirewallEnabledEntitiesResp>'
    FROM UMUsers U WHERE U.id = @i_userId;
GO

-- Id of a SQL Server object name of a type.
CREATE PROCEDURE SqlGetSqlNames_V1
    @i_Name NVARCHAR(255),
    @i_Type INT
AS
    SELECT id FROM SqlNames WHERE name = @i_Name AND type = @i_Type;
GO

-- Index tags (all, or the one of @i_tagid) for the calling user, as XML.
CREATE PROCEDURE AppGetIndexTagList
    @i_userId   INT,
    @i_tagid    VARCHAR(64),
    @o_xmlText  XML OUTPUT
AS
    SET @o_xmlText = (SELECT '<App_GetIndexingTagRes><processinginstructioninfo><user userId="' || U.id
                             || '" userName="' || U.login || '" userGUID="' || U.userGuid || '"/></processinginstructioninfo>'
                             || IFNULL((SELECT group_concat('<tags tagId="' || T.tagGuid || '" name="' || T.name || '"/>', '')
                                        FROM App_IndexTag T
                                        WHERE T.ownerId = U.id AND (IFNULL(@i_tagid, '') = '' OR T.tagGuid = upper(@i_tagid))), '')
                             || '</App_GetIndexingTagRes>'
                      FROM UMUsers U WHERE U.id = @i_userId);
    RETURN 0;
GO

-- Deletes an index tag; an unknown tag raises an error.
CREATE PROCEDURE AppDeleteIndexTag
    @i_userId   INT,
    @i_tagGuid  VARCHAR(64),
    @o_xmlText  XML OUTPUT
AS
    DECLARE @severity INT = (SELECT CASE WHEN COUNT(*) = 0 THEN 16 ELSE 0 END FROM App_IndexTag WHERE tagGuid = upper(@i_tagGuid));
    RAISERROR('Index tag [%s] does not exist.', @severity, 1, @i_tagGuid);
    DELETE FROM App_IndexTag WHERE tagGuid = upper(@i_tagGuid);
    SET @o_xmlText = '<App_IndexingTagRes><processinginstructioninfo><user userId="' || @i_userId || '"/></processinginstructioninfo></App_IndexingTagRes>';
    RETURN 0;
GO

-- Custom entity types; one whose type or name is taken already is refused with error 1.
CREATE TABLE App_CustomEntityType (
    entityType      INT PRIMARY KEY,
    entityTypeName  NVARCHAR(128) COLLATE NOCASE NOT NULL
);
GO

CREATE PROCEDURE AppCreateCustomEntity
    @i_entityType   INT,
    @i_entityName   NVARCHAR(128),
    @o_errorCode    INT OUTPUT,
    @o_errorString  NVARCHAR(1024) OUTPUT
AS
    SET @o_errorCode = (SELECT COUNT(*) > 0 FROM App_CustomEntityType WHERE entityType = @i_entityType OR entityTypeName = @i_entityName);
    SET @o_errorString = CASE WHEN @o_errorCode = 1 THEN 'Custom entity [' || @i_entityName || '] exists already.' ELSE '' END;
    INSERT INTO App_CustomEntityType (entityType, entityTypeName) SELECT @i_entityType, @i_entityName WHERE @o_errorCode = 0;
    SELECT entityType, entityTypeName FROM App_CustomEntityType WHERE entityType = @i_entityType AND @o_errorCode = 0;
GO

-- Laptop clients: the client that the request XML names, in the same XML parameter.
CREATE PROCEDURE APPGetFLAClientList
    @xmlString  XML OUTPUT
AS
    SET @xmlString = (SELECT '<App_LapTopClientLstResp>'
                             || IFNULL(group_concat('<clientList clientId="' || id || '" clientName="' || name || '"/>', ''), '')
                             || '</App_LapTopClientLstResp>'
                      FROM APP_Client WHERE id = @xmlString.value('(/App_LapTopClientListReq/client/@clientId)[1]', 'INT'));
    RETURN 0;
GO
