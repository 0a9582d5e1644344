-- Part of the SQL Server stand-in: seed of the CvLicGen store (one in-memory SQLite database).
-- Batches are separated by lines holding only GO; see commserv.sql for the format.
-- No licence rows: every licence check answers "not licensed" until a test adds its own data.

CREATE TABLE LicenseSku (
    commCellId  INT NOT NULL,
    skuName     NVARCHAR(255) COLLATE NOCASE NOT NULL,
    quantity    INT NOT NULL DEFAULT 0,
    expiry      DATETIME
);
GO
