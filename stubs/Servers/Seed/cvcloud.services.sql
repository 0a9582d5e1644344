-- Part of the SQL Server stand-in: seed of the cvcloud store, the "services" part (rows 13000-13999):
-- currencies of the billing reports (J52) and the health of the servers of metrics commcells (J53).
-- See commserv.sql for the format.

CREATE TABLE IF NOT EXISTS CM_Currency (
    id            INT PRIMARY KEY,
    currencyCode  NVARCHAR(8) COLLATE NOCASE NOT NULL,
    currencyName  NVARCHAR(64),
    symbol        NVARCHAR(8)
);

INSERT INTO CM_Currency (id, currencyCode, currencyName, symbol) VALUES
    (13001, 'EUR', 'Euro', '€'),
    (13002, 'GBP', 'Pound sterling', '£'),
    (13003, 'INR', 'Indian rupee', '₹');

-- One row per server of a commcell with its type and health (0 good, 1 warning, 2 critical).
CREATE TABLE IF NOT EXISTS cf_CommServServerHealth (
    CommCellID      INT NOT NULL,
    serverName      NVARCHAR(255) COLLATE NOCASE NOT NULL,
    serverType      INT NOT NULL,
    serverTypeName  NVARCHAR(64),
    healthStatus    INT NOT NULL DEFAULT 0
);

INSERT INTO cf_CommcellIdNameMap (CommCellID, DisplayName, CommServGUID, CommServTimeZone, CommServVersion) VALUES
    (13001, 'metrics13', '7E0F2C3D-0000-4000-8000-000000013101', '(UTC) Coordinated Universal Time', '11.36'),
    (13002, 'metrics13b', '7E0F2C3D-0000-4000-8000-000000013102', '(UTC) Coordinated Universal Time', '11.36');

INSERT INTO cf_CommServServerHealth (CommCellID, serverName, serverType, serverTypeName, healthStatus) VALUES
    (13001, 'cs13', 1, 'CommServe', 0),
    (13001, 'ma13a', 2, 'MediaAgent', 0),
    (13001, 'ma13b', 2, 'MediaAgent', 2),
    (13001, 'ma13c', 2, 'MediaAgent', 1),
    (13002, 'ma13d', 2, 'MediaAgent', 0);
GO

-- Contract management reports by option; option 11 lists the currencies, option 19 gives the
-- symbol of the currency whose code comes in @i_ClientGroups.
CREATE PROCEDURE CM_RptContractManagement
    @i_Option       INT,
    @i_RptId        INT = 0,
    @i_ClientGroups NVARCHAR(MAX) = NULL
AS
    SELECT currencyCode, currencyName, symbol
    FROM CM_Currency
    WHERE @i_Option = 11 OR (@i_Option = 19 AND currencyCode = @i_ClientGroups)
    ORDER BY id;
GO

-- Servers of a commcell by health status (0 good, 1 warning, 2 critical): how many have each.
CREATE PROCEDURE RptGetServerHealth
    @i_CommServUniqueId INT,
    @i_userId           INT,
    @i_GroupId          INT = 0,
    @i_IsLocal          INT = 0,
    @i_aggregate        INT = 1
AS
    SELECT CASE healthStatus WHEN 0 THEN 'Good' WHEN 1 THEN 'Warning' ELSE 'Critical' END AS Status, COUNT(*) AS Count
    FROM cf_CommServServerHealth
    WHERE CommCellID = @i_CommServUniqueId
    GROUP BY healthStatus
    ORDER BY healthStatus;
GO
