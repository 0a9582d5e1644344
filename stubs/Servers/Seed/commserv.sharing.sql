-- Part of the SQL Server stand-in's seed (commserv store): rows, procedures and functions of the
-- batches with IF … ELSE, table variables, #temp tables and IIF: shares of synced folders and who
-- they are given to, share invites, public roles, the file system package status of clients and
-- derived plans (ids 17000-17999).

-- Sharing: users (one disabled, and the public sharing user that stands for anyone with the link),
-- a company's group with one member.
INSERT INTO UMUsers (id, login, name, email, userGuid, enabled, flags) VALUES
    (17001, 'share.owner', 'Share Owner', 'share.owner@example.test', 'A1E0B8F4-0000-4000-8000-000000017001', 1, 0),
    (17002, 'share.bob', 'Bob Sharer', 'share.bob@example.test', 'A1E0B8F4-0000-4000-8000-000000017002', 1, 0),
    (17003, 'share.carol', 'Carol Sharer', 'share.carol@example.test', 'A1E0B8F4-0000-4000-8000-000000017003', 1, 0),
    (17004, 'share.dave', 'Dave Sharer', 'share.dave@example.test', 'A1E0B8F4-0000-4000-8000-000000017004', 0, 0),
    (17005, '_+_PublicSharingUser_', 'Public Sharing User', NULL, 'A1E0B8F4-0000-4000-8000-000000017005', 1, 0);

INSERT INTO UMDSProviders (id, hostName, domainName) VALUES
    (17001, 'sharecorp.example.test', 'sharecorp');

CREATE TABLE UMGroups (
    id              INT PRIMARY KEY,
    name            NVARCHAR(255) COLLATE NOCASE NOT NULL,
    email           NVARCHAR(255) COLLATE NOCASE,
    umdsProviderId  INT NOT NULL DEFAULT 0,
    groupFlags      INT NOT NULL DEFAULT 0
);

-- groupFlags 0x10000 marks the company's tenant admin group.
INSERT INTO UMGroups (id, name, email, umdsProviderId, groupFlags) VALUES
    (17011, 'Engineering', 'eng@sharecorp.example.test', 17001, 0),
    (17012, 'Tenant Admin', 'admin@sharecorp.example.test', 17001, 65536);

CREATE TABLE UMUserGroup (
    userId   INT NOT NULL,
    groupId  INT NOT NULL
);

INSERT INTO UMUserGroup (userId, groupId) VALUES
    (17003, 17011);

-- Synced folders of an edge client and the shares (web folders) they are; flag 0x8 makes a share
-- publicly viewable, 0x80 open for public upload, 0x10 makes it its owner's edge drive. A config
-- of syncType 1 holds the drive's subclient; syncType 3 with flag 0x20 blacklists its client.
CREATE TABLE App_SyncCloudConfig (
    id               INT PRIMARY KEY,
    clientId         INT NOT NULL,
    syncWebFolderId  INT NOT NULL,
    syncPath         NVARCHAR(1024) COLLATE NOCASE NOT NULL,
    subclientId      INT NOT NULL DEFAULT 0,
    syncType         INT NOT NULL DEFAULT 0,
    flag             INT NOT NULL DEFAULT 0
);

INSERT INTO App_SyncCloudConfig (id, clientId, syncWebFolderId, syncPath, subclientId, syncType, flag) VALUES
    (17001, 17001, 17001, '/sync/projects', 0, 0, 0),
    (17002, 17001, 17002, '/sync/reports', 0, 0, 0),
    (17003, 17001, 17003, '/sync/private', 0, 0, 0),
    (17004, 17001, 17004, '/edge/bob', 17021, 1, 0),
    (17005, 17005, 17004, '/edge/bob-laptop', 0, 3, 32);

CREATE TABLE App_SyncCloudFolder (
    syncWebFolderId  INT PRIMARY KEY,
    flag             INT NOT NULL DEFAULT 0,
    ownerId          INT NOT NULL DEFAULT 0
);

INSERT INTO App_SyncCloudFolder (syncWebFolderId, flag, ownerId) VALUES
    (17001, 8, 17001),
    (17002, 0, 17001),
    (17003, 128, 17001),
    (17004, 16, 17002);

-- The same folders under the plural name that the share lookup of a user and path reads.
CREATE VIEW App_SyncCloudFolders AS SELECT * FROM App_SyncCloudFolder;

-- Who a share is given to: sharedTo holds a user or group id (userType 1 user, 3 CommCell group,
-- 4 external group) or an e-mail (userType 2); permission 1 view, 2 view and upload.
CREATE TABLE App_SharingUserInfo (
    id          INT PRIMARY KEY,
    shareId     INT NOT NULL,
    sharedTo    NVARCHAR(255) COLLATE NOCASE NOT NULL,
    userType    INT NOT NULL,
    permission  INT NOT NULL DEFAULT 1,
    isOwner     INT NOT NULL DEFAULT 0,
    deleted     INT NOT NULL DEFAULT 0
);

INSERT INTO App_SharingUserInfo (id, shareId, sharedTo, userType, permission, isOwner, deleted) VALUES
    (17001, 17001, '17001', 1, 2, 1, 0),
    (17002, 17001, 'share.bob@example.test', 2, 1, 0, 0),
    (17003, 17001, '17003', 1, 2, 0, 0),
    (17004, 17001, '17004', 1, 1, 0, 1),
    (17005, 17002, '17011', 3, 1, 0, 0),
    (17006, 17002, 'eng@sharecorp.example.test', 2, 2, 0, 0),
    (17007, 17002, '17004', 1, 1, 0, 0),
    (17008, 17003, '17002', 1, 1, 0, 0);

-- Roles; public ones (isPrivate 0) are open to every user without flag 0x20000.
CREATE TABLE UMRoles (
    id         INT PRIMARY KEY,
    name       NVARCHAR(255) COLLATE NOCASE NOT NULL,
    isPrivate  INT NOT NULL DEFAULT 0
);

INSERT INTO UMRoles (id, name, isPrivate) VALUES
    (17001, 'Share Viewer', 0),
    (17002, 'Share Auditor', 0),
    (17003, 'Private Role', 1);

-- A private role the user 17002 holds a permission on (entity type 12: role).
INSERT INTO UMSecurityAssociations (userId, entityType, entityId, permissionId) VALUES
    (17002, 12, 17003, 1);

-- File system package status: operating systems of clients and packages (702 Windows, 1101 Unix
-- file system; 'new'/'any' versions fit every version of that type), installed packages, agents
-- (status bit 2: deleted), default subclients (subclientStatus and backup set status bit 8) and
-- backup sets with archiving on.
INSERT INTO simOperatingSystem (id, Type, SubType, Version, PlatformType) VALUES
    (17001, 'Windows', 'Server', '2019', 'x64'),
    (17002, 'Windows', 'Server', 'new', 'Any'),
    (17003, 'Unix', 'Linux', '8', 'x64'),
    (17004, 'Unix', 'Linux', 'any', 'x64');

INSERT INTO simPackageMap (simPackageId, apptype, simOSid) VALUES
    (702, 33, 17002),
    (1101, 29, 17004);

INSERT INTO APP_Client (id, name, displayName, net_hostname, GUID, status, simOperatingSystemId) VALUES
    (17001, 'fs-windows', 'FS Windows', 'fs-windows.example.test', 'C1E0B8F4-0000-4000-8000-000000017001', 0, 17001),
    (17002, 'fs-linux', 'FS Linux', 'fs-linux.example.test', 'C1E0B8F4-0000-4000-8000-000000017002', 0, 17003),
    (17003, 'fs-bare', 'FS Bare', 'fs-bare.example.test', 'C1E0B8F4-0000-4000-8000-000000017003', 0, 17001);

INSERT INTO simInstalledPackages (ClientId, simPackageID) VALUES
    (17001, 702),
    (17002, 1101);

INSERT INTO APP_IDAName (id, clientId, appTypeId, status) VALUES
    (17001, 17001, 33, 0),
    (17002, 17002, 29, 2);

INSERT INTO APP_BackupSetName (id, name, status) VALUES
    (17001, 'defaultBackupSet', 8),
    (17002, 'defaultBackupSet', 8);

INSERT INTO APP_BackupsetProp (componentNameId, attrName, attrVal, modified) VALUES
    (17001, 'Is archiving enabled', '1', 0);

INSERT INTO APP_Application (id, clientId, appTypeId, instance, backupSet, appNumber, subclientName, subclientStatus, GUID) VALUES
    (17001, 17001, 33, 17001, 17001, 1, 'default', 8, '0A9B1C2D-0000-4000-8000-000000017001'),
    (17002, 17002, 29, 17002, 17002, 1, 'default', 8, '0A9B1C2D-0000-4000-8000-000000017002');

-- Plans and the plans derived from them (parentId 0: a base plan).
INSERT INTO App_Plan (id, name, parentId) VALUES
    (17001, 'Server plan', 0),
    (17002, 'Server plan gold', 17001),
    (17003, 'Server plan gold EU', 17002),
    (17004, 'Laptop plan', 0);
GO

-- The items of a list split at a delimiter, as Data rows.
CREATE FUNCTION split (@list NVARCHAR(MAX), @delimiter NVARCHAR(10)) RETURNS TABLE
AS RETURN (WITH RECURSIVE split_items (Data, rest) AS (SELECT NULL, @list || @delimiter
                                                       UNION ALL
                                                       SELECT substr(rest, 1, instr(rest, @delimiter) - 1), substr(rest, instr(rest, @delimiter) + length(@delimiter))
                                                       FROM split_items WHERE rest <> '')
           SELECT Data FROM split_items WHERE Data IS NOT NULL)
GO

-- The plans derived from a plan: its direct children (@i_inheritanceType 0) or all its descendants
-- (1), each with its parent.
CREATE PROCEDURE AppPlanGetDerivedPlansV2
    @i_planId           INT,
    @i_inheritanceType  INT = 0,
    @i_userId           INT = 0,
    @i_localeId         INT = 0
AS
    WITH RECURSIVE derived (id) AS (SELECT id FROM App_Plan WHERE parentId = @i_planId
                                    UNION ALL
                                    SELECT P.id FROM App_Plan P JOIN derived D ON P.parentId = D.id WHERE @i_inheritanceType = 1)
    SELECT P.id AS planId, P.name AS planName, Parent.id AS parentPlanId, Parent.name AS parentPlanName
    FROM derived D
    JOIN App_Plan P ON P.id = D.id
    JOIN App_Plan Parent ON Parent.id = P.parentId
    ORDER BY P.id;
GO
