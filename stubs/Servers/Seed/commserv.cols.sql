-- Part of the SQL Server stand-in's seed (commserv): rows for the columns the seed's tables gained
-- (client OS and CommServe host name, licence, provider service types, Edge Clients group, user
-- passwords and properties), the licence tables and the package map (row ids 18000-18999).

-- A client with an operating system (simPackageMap below) and the user of a company's tenant.
INSERT INTO APP_Client (id, name, displayName, net_hostname, GUID, status, simOperatingSystemId) VALUES
    (18001, 'client18001', 'Client 18001', 'client18001.example.test', '5A1B2C3D-0000-4000-8000-000000018001', 0, 18001);

-- serviceType 5: a managed service provider; 18002 is a tenant the provider 18001 owns.
INSERT INTO UMDSProviders (id, hostName, domainName, serviceType, ownerCompany, guid) VALUES
    (18001, 'msp18001.example.test', 'msp18001', 5, 0, 'D5E0B8F4-0000-4000-8000-000000018001'),
    (18002, 'tenant18002.example.test', 'tenant18002', 2, 18001, 'D5E0B8F4-0000-4000-8000-000000018002');

INSERT INTO UMUsers (id, login, name, email, userGuid, enabled, flags, umDSproviderId) VALUES
    (18001, 'tenant18002\mroe', 'Mary Roe', 'mroe@tenant18002.example.test', 'A1E0B8F4-0000-4000-8000-000000018001', 1, 0, 18002);

-- Licence: the brand of the newest LicCSL row (OEMId 119), evaluation installs (one expired) and
-- the inherited licence type (7: a licence server).
CREATE TABLE simMiniBrand (
    MiniBrandId INT PRIMARY KEY,
    name        NVARCHAR(32) NOT NULL
);

INSERT INTO simMiniBrand (MiniBrandId, name) VALUES
    (119, 'ExampleOEM');

CREATE TABLE LicUsage (
    OpType          NVARCHAR(32) NOT NULL,
    Eval            INT NOT NULL DEFAULT 0,
    ExpiryDateUTC   DATETIME
);

INSERT INTO LicUsage (OpType, Eval, ExpiryDateUTC) VALUES
    ('Install', 1, '2037-01-01 00:00:00'),
    ('Install', 1, '2020-01-01 00:00:00'),
    ('Install', 0, NULL);

CREATE TABLE LicUsageBasedConfig (
    attrName    NVARCHAR(255) COLLATE NOCASE NOT NULL,
    attrVal     INT
);

INSERT INTO LicUsageBasedConfig (attrName, attrVal) VALUES
    ('InheritedLictype', 7);

INSERT INTO simPackageMap (simPackageId, simOSid, apptype) VALUES
    (702, 18001, 29),
    (702, 0, 33);
GO

-- The app type of a package on an operating system: the row of that OS, else the one for any OS.
-- The caller's two trailing arguments (0, 0) do not change the answer here.
CREATE PROCEDURE simGetAppTypeLicTypeByPackageId
    @packageId  INT,
    @simOSId    INT,
    @arg3       INT = 0,
    @arg4       INT = 0
AS
    SELECT apptype AS appType FROM simPackageMap
    WHERE simPackageId = @packageId AND simOSid IN (@simOSId, 0)
    ORDER BY simOSid DESC LIMIT 1;
GO
