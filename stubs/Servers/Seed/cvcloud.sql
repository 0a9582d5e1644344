-- Part of the SQL Server stand-in: seed of the cvcloud store (one in-memory SQLite database).
-- Batches are separated by lines holding only GO; see commserv.sql for the format.

CREATE TABLE cf_CommcellIdNameMap (
    CommCellID        INT PRIMARY KEY,
    DisplayName       NVARCHAR(255) COLLATE NOCASE,
    CommServGUID      NVARCHAR(64) COLLATE NOCASE,
    CommServTimeZone  NVARCHAR(255),
    CommServVersion   NVARCHAR(64)
);

INSERT INTO cf_CommcellIdNameMap VALUES
    (1, 'commserve', '7E0F2C3D-0000-4000-8000-000000000001', '(UTC) Coordinated Universal Time', '11.36');
GO
