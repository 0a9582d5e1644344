-- Part of the SQL Server stand-in: seed of the CvLicGen store (one in-memory SQLite database).
-- Batches are separated by lines holding only GO; see commserv.sql for the format.
-- No licence check is seeded to pass: each answers "not licensed" until a test adds its own data.
-- LicenseSku holds the SKU quantities of commcells that the SKU report lists (rows in the services part).

CREATE TABLE LicenseSku (
    commCellId  INT NOT NULL,
    skuName     NVARCHAR(255) COLLATE NOCASE NOT NULL,
    quantity    INT NOT NULL DEFAULT 0,
    expiry      DATETIME
);
GO
