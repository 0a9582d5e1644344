-- Part of the SQL Server stand-in: seed of the cvcloud store, the "forxml" part (rows 14600-14999):
-- a metrics commcell and the survey result function its details are read from through FOR XML PATH.
-- See commserv.sql for the format.

INSERT INTO cf_CommcellIdNameMap (CommCellID, DisplayName, CommServGUID, CommServTimeZone, CommServVersion) VALUES
    (14601, 'R&D <lab>', '7E0F2C3D-0000-4000-8000-000000014601', '(UTC+01:00) Amsterdam, Berlin', '11.40');
GO

-- The survey results of the commcell @i_commUniId: its name, GUID, time zone and version.
CREATE FUNCTION cf_SurveyResultFuncV1 (@i_option INT, @i_commUniId INT, @i_isLocal INT, @i_fromTime DATETIME,
                                       @i_toTime DATETIME, @i_userId INT, @i_groupId INT) RETURNS TABLE
AS RETURN (SELECT CommCellID, DisplayName, CommServGUID, CommServTimeZone, CommServVersion
           FROM cf_CommcellIdNameMap WHERE CommCellID = @i_commUniId)
GO
