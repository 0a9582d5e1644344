-- Part of the SQL Server stand-in: seed of the commserv store, the "services" part (rows 13000-13999):
-- sessions and logoff for the authentication cache (J05), a global parameter and users for the
-- back-end messages and user lookup (J06, J07), registered router commcells for the reports (J41) and
-- the DR backup licence check (J54). See commserv.sql for the format.

INSERT INTO UMUsers (id, login, name, email, userGuid, enabled, flags) VALUES
    (13001, 'j05.session', 'Session Owner', 'j05.session@example.test', 'A1E0B8F4-0000-4000-8000-000000013001', 1, 0),
    (13002, 'j06.backend', 'Backend User', 'j06.backend@example.test', 'A1E0B8F4-0000-4000-8000-000000013002', 1, 0),
    (13003, 'j07.lookup', 'Lookup User', 'j07.lookup@example.test', 'A1E0B8F4-0000-4000-8000-000000013003', 1, 0),
    (13004, '13003', 'Numeric Login', 'numeric.login@example.test', 'A1E0B8F4-0000-4000-8000-000000013004', 1, 0);

-- The current value (modified = 0) of a global parameter.
INSERT INTO GXGlobalParam (name, value, modified) VALUES
    ('nBackendReplyTimeoutMinutes', '45', 0);

-- API sessions: tokenExpires is the time (seconds since 1970) the session ended, 0 while it lasts.
CREATE TABLE IF NOT EXISTS UMQSDKSessions (
    id                   INT PRIMARY KEY,
    userId               INT NOT NULL,
    GUID                 UNIQUEIDENTIFIER COLLATE NOCASE NOT NULL,
    evmgrsSessionId      INT NOT NULL DEFAULT 0,
    userName             NVARCHAR(255),
    password             NVARCHAR(255),
    created              INT NOT NULL DEFAULT 0,
    lastAccessedTime     INT NOT NULL DEFAULT 0,
    referenceCount       INT NOT NULL DEFAULT 0,
    encryptedToken       NVARCHAR(MAX),
    sessionFileLocation  NVARCHAR(1024),
    hostName             NVARCHAR(255),
    consoleType          INT NOT NULL DEFAULT 0,
    loginType            INT NOT NULL DEFAULT 0,
    timeout              INT NOT NULL DEFAULT 0,
    impUserId            INT NOT NULL DEFAULT 0,
    tokenExpires         INT NOT NULL DEFAULT 0,
    location             NVARCHAR(255)
);

INSERT INTO UMQSDKSessions (id, userId, GUID, userName, created, lastAccessedTime, hostName, timeout, location) VALUES
    (13001, 13001, '0D5E1A13-0000-4000-8000-000000013001', 'j05.session', 1700000000, 1700000000, 'laptop13.example.test', 1800, 'Pune');

-- Commcells registered with this CommServe: CommcellType is a bit mask (2 router, 8 IdP).
CREATE TABLE IF NOT EXISTS APP_CommCellInfo (
    commcellId  INT NOT NULL,
    CCHostName  NVARCHAR(255) COLLATE NOCASE
);

INSERT INTO APP_CommCell (id, clientId, csGUID, aliasName, number) VALUES
    (13001, 2, '7E0F2C3D-0000-4000-8000-000000013001', 'router13', 13001),
    (13002, 2, '7E0F2C3D-0000-4000-8000-000000013002', 'storage13', 13002),
    (13003, 2, '7E0F2C3D-0000-4000-8000-000000013003', 'drsite13', 13003);

INSERT INTO APP_CommCellProp (CommCellId, commcellType) VALUES
    (13001, 10),
    (13002, 4),
    (13003, 0);

INSERT INTO APP_CommCellInfo (commcellId, CCHostName) VALUES
    (13001, 'router13.example.test'),
    (13002, 'storage13.example.test'),
    (13003, 'drsite13.example.test');

-- DR backup licences of commcells: none is seeded, so every commcell is unlicensed.
CREATE TABLE IF NOT EXISTS CVDRBackupLicense (
    commcellId      INT NOT NULL,
    companyName     NVARCHAR(255),
    copiesToRetain  INT NOT NULL DEFAULT 0,
    azureAccount    NVARCHAR(255),
    azureSecretKey  NVARCHAR(1024)
);
GO

-- The session of a GUID while it has not ended, with its user; touches the last access time.
CREATE PROCEDURE QSDK_GetSessionInfo
    @guid                   NVARCHAR(64),
    @updateLastAccessedTime INT = 1,
    @location               NVARCHAR(255) = ''
AS
    UPDATE UMQSDKSessions
    SET lastAccessedTime = CAST(strftime('%s', 'now') AS INT),
        location = CASE WHEN IFNULL(@location, '') = '' THEN location ELSE @location END
    WHERE GUID = @guid AND tokenExpires = 0 AND @updateLastAccessedTime = 1;
    SELECT 0 AS errorCode, S.userId, U.login AS userName, U.userGuid, S.hostName AS clientHostName,
           S.lastAccessedTime AS lastAccessTime, S.timeout AS Timeout, S.location
    FROM UMQSDKSessions S JOIN UMUsers U ON U.id = S.userId
    WHERE S.GUID = @guid AND S.tokenExpires = 0;
GO

-- Ends sessions of a user from an <Api_LogoffUsersRequest userId="…"> with <sessionIds> (all of the
-- user's sessions when none is named) less the <keepSessionIds>.
CREATE PROCEDURE AppLogoffUserSessions
    @sessions XML
AS
    UPDATE UMQSDKSessions
    SET tokenExpires = CAST(strftime('%s', 'now') AS INT)
    WHERE tokenExpires = 0
      AND userId = CAST(xml_value(@sessions, '/Api_LogoffUsersRequest/@userId') AS INT)
      AND (xml_count(@sessions, '/Api_LogoffUsersRequest/sessionIds') = 0
           OR xml_count(@sessions, '/Api_LogoffUsersRequest/sessionIds[. = ''' || GUID || ''']') > 0)
      AND xml_count(@sessions, '/Api_LogoffUsersRequest/keepSessionIds[. = ''' || GUID || ''']') = 0;
GO

-- 1 when a user may hold one session only (global parameter SingleSessionPerUser), else 0.
CREATE PROCEDURE AppGetSingleSessionPerSessionSettingValue
    @userId NVARCHAR(32)
AS
    SELECT IFNULL((SELECT CAST(value AS INT) FROM GXGlobalParam
                   WHERE name = 'SingleSessionPerUser' AND modified = 0), 0) AS singleSessionPerUser;
GO

-- The DR backup licence of the commcell with a GUID; a return code and message when there is none.
CREATE PROCEDURE CVDRBackup_Verify_License
    @CommcellGUID NVARCHAR(MAX),
    @returnCode   INT OUTPUT,
    @errorMsg     NVARCHAR(255) OUTPUT
AS
    SELECT L.companyName, printf('%X', C.id) AS commcellIdHex, C.id AS commcellIdInt, L.copiesToRetain,
           L.azureAccount, L.azureSecretKey
    FROM APP_CommCell C JOIN CVDRBackupLicense L ON L.commcellId = C.id
    WHERE C.csGUID = @CommcellGUID;
    SET @returnCode = CASE WHEN EXISTS (SELECT 1 FROM APP_CommCell C JOIN CVDRBackupLicense L ON L.commcellId = C.id
                                        WHERE C.csGUID = @CommcellGUID) THEN 0 ELSE 2 END;
    SET @errorMsg = CASE WHEN @returnCode = 0 THEN ''
                         ELSE 'No DR backup license for CommCell [' || @CommcellGUID || '].' END;
GO
