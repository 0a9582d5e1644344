-- Part of the SQL Server stand-in's seed (commserv): rows and procedures of shared folders (J46),
-- plan validation of subclients (J27, J38), pending web edit files (J27) and Epic server validation
-- of clients (J17) (ids 16000-16999).

-- J17 clients with their operating system: 16001 has a file system package, 16002 is deleted
-- (status 0x4) though it has one, 16003 (the media agent of plan 16001) has another package only.
INSERT INTO simOperatingSystem (id, Type) VALUES
    (16001, 'Windows'),
    (16002, 'Unix');

INSERT INTO APP_Client (id, name, displayName, net_hostname, GUID, status, simOperatingSystemId) VALUES
    (16001, 'j46-fileserver', 'File Server 16001', 'fs16001.example.test', '5A1B2C3D-0000-4000-8000-000000016001', 0, 16001),
    (16002, 'j17-retired', 'Retired 16002', 'retired16002.example.test', '5A1B2C3D-0000-4000-8000-000000016002', 4, 16002),
    (16003, 'j17-mediaagent', 'Media Agent 16003', 'ma16003.example.test', '5A1B2C3D-0000-4000-8000-000000016003', 0, 16002);

INSERT INTO simInstalledPackages (ClientId, simPackageID) VALUES
    (16001, 702),
    (16002, 1101),
    (16003, 51);

INSERT INTO UMUsers (id, login, name, email, userGuid, enabled, flags) VALUES
    (16001, 'j46.owner', 'Share Owner', 'owner16001@example.test', 'A1E0B8F4-0000-4000-8000-000000016001', 1, 0),
    (16002, 'j27.editor', 'Web Editor', 'editor16002@example.test', 'A1E0B8F4-0000-4000-8000-000000016002', 1, 0);

INSERT INTO APP_Application (id, clientId, appTypeId, instance, backupSet, appNumber, subclientName, GUID) VALUES
    (16001, 16001, 33, 16001, 16001, 1, 'shared documents', '0A9B1C2D-0000-4000-8000-000000016001');

-- J46 shared folders: the folder of a subclient a user shares (client and agent come from the
-- subclient).
CREATE TABLE App_SharedFolder (
    id          INT PRIMARY KEY,
    shareName   NVARCHAR(255),
    sharePath   NVARCHAR(1024),
    subclientId INT NOT NULL,
    userId      INT NOT NULL,
    status      INT NOT NULL DEFAULT 0,
    ciEnabled   INT NOT NULL DEFAULT 0,
    cloudId     INT NOT NULL DEFAULT 0,
    directory   INT NOT NULL DEFAULT 0,
    sharedBy    INT NOT NULL DEFAULT 0,
    xmlConfig   XML
);

INSERT INTO App_SharedFolder (id, shareName, sharePath, subclientId, userId, status, ciEnabled, cloudId, directory, sharedBy, xmlConfig) VALUES
    (16001, 'Team Docs', '\\fs16001\docs\team', 16001, 16001, 1, 1, 16001, 1, 16001, '<ShareBrowseInfo readOnly="1"/>');

-- J27 plans and the plan applied on a subclient.
INSERT INTO App_Plan (id, name, subtype, ownerId, mediaAgentId, dcPlanId) VALUES
    (16001, 'j27-server-plan', 16, 16001, 16003, 16002),
    (16002, 'j27-dc-plan', 17, 16001, 0, 0);

CREATE TABLE App_PlanSubclientAssoc (
    subclientId INT PRIMARY KEY,
    planId      INT NOT NULL
);

INSERT INTO App_PlanSubclientAssoc (subclientId, planId) VALUES
    (16001, 16001);

-- J27 the pending web edit file of each user, as the XML that set it.
CREATE TABLE App_WebEditPendingFile (
    userId      INT PRIMARY KEY,
    fileInfo    XML NOT NULL
);
GO

-- A shared folder by id: the share, its subclient's client and agent, and its user.
CREATE PROCEDURE AppSharingGetSharedFolderInfo
    @i_shareId      INT,
    @io_sharePath   NVARCHAR(1024) OUTPUT,
    @o_shareName    NVARCHAR(255) OUTPUT,
    @o_clientId     INT OUTPUT,
    @o_clientName   NVARCHAR(255) OUTPUT,
    @o_appTypeId    INT OUTPUT,
    @o_subclientId  INT OUTPUT,
    @o_userId       INT OUTPUT,
    @o_userName     NVARCHAR(255) OUTPUT,
    @o_userGuid     NVARCHAR(64) OUTPUT,
    @o_status       INT OUTPUT,
    @o_ciEnabled    INT OUTPUT,
    @o_cloudId      INT OUTPUT,
    @o_directory    INT OUTPUT,
    @o_sharedBy     INT OUTPUT,
    @o_xmlConfig    XML OUTPUT
AS
    SELECT @io_sharePath = s.sharePath, @o_shareName = s.shareName, @o_clientId = a.clientId, @o_clientName = c.name,
           @o_appTypeId = a.appTypeId, @o_subclientId = s.subclientId, @o_userId = s.userId, @o_userName = u.login,
           @o_userGuid = u.userGuid, @o_status = s.status, @o_ciEnabled = s.ciEnabled, @o_cloudId = s.cloudId,
           @o_directory = s.directory, @o_sharedBy = s.sharedBy, @o_xmlConfig = s.xmlConfig
    FROM App_SharedFolder s
    JOIN APP_Application a ON a.id = s.subclientId
    JOIN APP_Client c ON c.id = a.clientId
    JOIN UMUsers u ON u.id = s.userId
    WHERE s.id = @i_shareId;
    RETURN 0;
GO

-- The plan given (or else the one applied on the subclient) when it is of the requested subtype:
-- its name, owner, media agent, whether the media agent has packages installed and its data
-- centre plan (0 with @i_skipDCPlanCheck = 1); error 1 when there is no such plan.
CREATE PROCEDURE AppValidatePlanTypeForSubclient
    @i_userId           INT,
    @i_localeId         INT,
    @i_subClientId      INT = 0,
    @i_planId           INT = 0,
    @i_planSubType      INT,
    @i_skipDCPlanCheck  INT = 0,
    @o_planId           INT OUTPUT,
    @o_planName         NVARCHAR(1024) OUTPUT,
    @o_planOwnerId      INT OUTPUT,
    @o_mediaAgentId     INT OUTPUT,
    @o_isMAHavePackages INT OUTPUT,
    @o_dcPlanId         INT OUTPUT,
    @o_errCode          INT OUTPUT,
    @o_errString        NVARCHAR(1024) OUTPUT
AS
    SET @o_planId = IFNULL(NULLIF(@i_planId, 0), (SELECT planId FROM App_PlanSubclientAssoc WHERE subclientId = @i_subClientId));
    SELECT @o_planId = IFNULL(p.id, 0), @o_planName = IFNULL(p.name, ''), @o_planOwnerId = IFNULL(p.ownerId, 0),
           @o_mediaAgentId = IFNULL(p.mediaAgentId, 0),
           @o_isMAHavePackages = EXISTS (SELECT 1 FROM simInstalledPackages WHERE ClientId = p.mediaAgentId),
           @o_dcPlanId = CASE WHEN @i_skipDCPlanCheck = 1 THEN 0 ELSE IFNULL(p.dcPlanId, 0) END,
           @o_errCode = CASE WHEN p.id IS NULL THEN 1 ELSE 0 END,
           @o_errString = CASE WHEN p.id IS NULL THEN 'No plan of the requested type for the subclient.' ELSE '' END
    FROM (SELECT 1) one
    LEFT JOIN App_Plan p ON p.id = @o_planId AND p.subtype = @i_planSubType;
    RETURN 0;
GO

-- Keeps a user's pending web edit file: the request XML, keyed on its
-- processinginstructioninfo/user/@userId; error 1 when the request names no user.
CREATE PROCEDURE AppWebEditPendingFileSet
    @i_xmlText      XML,
    @o_errCode      INT OUTPUT,
    @o_errString    NVARCHAR(MAX) OUTPUT
AS
    INSERT OR REPLACE INTO App_WebEditPendingFile (userId, fileInfo)
        SELECT CAST(xml_value(@i_xmlText, '/*/processinginstructioninfo/user/@userId') AS INT), @i_xmlText
        WHERE xml_value(@i_xmlText, '/*/processinginstructioninfo/user/@userId') IS NOT NULL;
    SET @o_errCode = CASE WHEN xml_value(@i_xmlText, '/*/processinginstructioninfo/user/@userId') IS NULL THEN 1 ELSE 0 END;
    SET @o_errString = CASE WHEN @o_errCode = 1 THEN 'The request names no user.' ELSE '' END;
    RETURN @o_errCode;
GO

-- A user's pending web edit file as it was set (NULL when there is none).
CREATE PROCEDURE AppWebEditPendingFileGet
    @i_userId       INT,
    @xmlString      XML OUTPUT,
    @o_errCode      INT OUTPUT,
    @o_errString    NVARCHAR(MAX) OUTPUT
AS
    SET @xmlString = (SELECT fileInfo FROM App_WebEditPendingFile WHERE userId = @i_userId);
    SET @o_errCode = 0;
    SET @o_errString = '';
    RETURN 0;
GO

-- J27 whether a user may manage a subclient: 1 with an association on the subclient, else 0.
INSERT INTO UMSecurityAssociations (userId, entityType, entityId, permissionId) VALUES
    (16001, 7, 16001, 31);
GO

CREATE PROCEDURE sec_canManageSubclient
    @i_userId       INT,
    @i_subclientId  INT,
    @o_canManage    INT OUTPUT
AS
    SET @o_canManage = (SELECT COUNT(*) > 0 FROM UMSecurityAssociations WHERE userId = @i_userId AND entityType = 7 AND entityId = @i_subclientId);
GO
