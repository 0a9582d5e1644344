-- Part of the SQL Server stand-in's seed (commserv): holidays and job ids for the ORM context
-- and the task manager's data context.
CREATE TABLE SchedHoliday (
    Id          INT PRIMARY KEY,
    StartYear   INT NOT NULL, StartMonth INT NOT NULL, StartDay INT NOT NULL,
    StartHour   INT NOT NULL DEFAULT 0, StartMinute INT NOT NULL DEFAULT 0, StartSecond INT NOT NULL DEFAULT 0,
    EndYear     INT NOT NULL, EndMonth INT NOT NULL, EndDay INT NOT NULL,
    EndHour     INT NOT NULL DEFAULT 23, EndMinute INT NOT NULL DEFAULT 59, EndSecond INT NOT NULL DEFAULT 59,
    Modified    INT NOT NULL DEFAULT 0,
    Description NVARCHAR(255),
    ClientId    INT NOT NULL DEFAULT 0,
    GroupId     INT NOT NULL DEFAULT 0,
    VtPolicyId  INT NOT NULL DEFAULT 0
);

INSERT INTO SchedHoliday (Id, StartYear, StartMonth, StartDay, EndYear, EndMonth, EndDay, Description, ClientId) VALUES
    (14001, 2026, 12, 25, 2026, 12, 25, 'Christmas', 2),
    (14002, 2027, 1, 1, 2027, 1, 1, 'New Year', 2);

CREATE TABLE TM_JobIdSequence (
    lastJobId   INT NOT NULL
);

INSERT INTO TM_JobIdSequence (lastJobId) VALUES (14100);
GO

CREATE PROCEDURE TM_GetNextJobId
AS
UPDATE TM_JobIdSequence SET lastJobId = lastJobId + 1;
SELECT lastJobId AS newJobId FROM TM_JobIdSequence;
GO
