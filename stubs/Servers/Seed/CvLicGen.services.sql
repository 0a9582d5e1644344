-- Part of the SQL Server stand-in: seed of the CvLicGen store, the "services" part (rows 13000-13999):
-- users and the SKU quantities of commcells for the licence generator reports (J57). See commserv.sql
-- for the format.

CREATE TABLE IF NOT EXISTS LGUser (
    userId    INT PRIMARY KEY,
    userName  NVARCHAR(255) COLLATE NOCASE NOT NULL,
    userGuid  NVARCHAR(64) COLLATE NOCASE
);

INSERT INTO LGUser (userId, userName, userGuid) VALUES
    (13001, 'lg.reporter', 'B2E0B8F4-0000-4000-8000-000000013001'),
    (13002, 'lg.viewer', 'B2E0B8F4-0000-4000-8000-000000013002');

INSERT INTO LicenseSku (commCellId, skuName, quantity) VALUES
    (13001, 'Server', 12),
    (13001, 'Virtual Machine', 250),
    (13002, 'Server', 4);
GO

-- The SKU quantity report for the user of the request's processing instructions: the reply carries
-- the user as the licence generator knows it, the locale asked for and the SKU rows of the commcells
-- the request names (<commCells commCellId="…"/>).
CREATE PROCEDURE GetSKUQuantityInfo
    @i_xml XML
AS
    SELECT '<WebReport_GetCommCellSKUsResp><processinginstructioninfo><user userId="' || userId
           || '" userName="' || userName || '" userGUID="' || userGuid || '"/><locale localeId="'
           || IFNULL(xml_value(@i_xml, '/WebReport_GetCommCellSKUsReq/processinginstructioninfo/locale/@localeId'), 0)
           || '"/></processinginstructioninfo>'
           || IFNULL((SELECT group_concat('<skus commCellId="' || commCellId || '" skuName="' || skuName || '" quantity="' || quantity || '"/>', '')
                      FROM (SELECT * FROM LicenseSku
                            WHERE xml_count(@i_xml, '/WebReport_GetCommCellSKUsReq/commCells[@commCellId = ' || commCellId || ']') > 0
                            ORDER BY commCellId, skuName)), '')
           || '</WebReport_GetCommCellSKUsResp>'
    FROM LGUser
    WHERE userId = xml_value(@i_xml, '/WebReport_GetCommCellSKUsReq/processinginstructioninfo/user/@userId');
GO
