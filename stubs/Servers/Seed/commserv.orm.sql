-- Part of the SQL Server stand-in's seed (commserv): the tables of the ORM context's entities
-- (columns named after the entities' properties; subclients, tasks, subtasks, schedule patterns,
-- their run times and subtask options), holidays, and job ids for the task manager's data context.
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

-- Subclients (table of commserv.sql).
INSERT INTO APP_Application (id, clientId, appTypeId, instance, backupSet, appNumber, dataArchGrpId, logArchGrpId, subclientName, GUID) VALUES
    (14101, 2, 33, 14101, 14101, 1, 14, 15, 'default', '0A9B1C2D-0000-4000-8000-000000014101'),
    (14102, 2, 33, 14101, 14101, 2, 14, 15, 'job results', '0A9B1C2D-0000-4000-8000-000000014102');

-- Tasks and their subtasks (more subtasks in commserv.users.sql).
CREATE TABLE TM_Task (
    TaskId          INT PRIMARY KEY,
    TaskName        NVARCHAR(255),
    TaskType        INT NOT NULL DEFAULT 0,
    Flags           INT NOT NULL DEFAULT 0,
    Status          INT NOT NULL DEFAULT 0,
    Created         INT NOT NULL DEFAULT 0,
    Modified        INT NOT NULL DEFAULT 0,
    AlertId         INT NOT NULL DEFAULT 0,
    OwnerId         INT NOT NULL DEFAULT 0,
    RunUserId       INT NOT NULL DEFAULT 0,
    InitiatedFrom   INT NOT NULL DEFAULT 0,
    SequenceNumber  NVARCHAR(64),
    LocaleId        INT NOT NULL DEFAULT 0,
    Description     NVARCHAR(1024),
    Deleted         TINYINT NOT NULL DEFAULT 0,
    Disabled        TINYINT NOT NULL DEFAULT 0,
    Uninstalled     TINYINT NOT NULL DEFAULT 0,
    Invalid         TINYINT NOT NULL DEFAULT 0,
    DefaultTask     TINYINT NOT NULL DEFAULT 0,
    SavedReport     TINYINT NOT NULL DEFAULT 0,
    Serial          TINYINT NOT NULL DEFAULT 0,
    PolicyType      TINYINT NOT NULL DEFAULT 0,
    OrigCcid        INT NOT NULL DEFAULT 0,
    Guid            NVARCHAR(64),
    IsEzoperation   TINYINT NOT NULL DEFAULT 0,
    IsAgentlessSrm  TINYINT NOT NULL DEFAULT 0,
    Hidden          TINYINT NOT NULL DEFAULT 0
);

INSERT INTO TM_Task (TaskId, TaskName, TaskType, OwnerId, RunUserId, Deleted, Guid) VALUES
    (14201, 'Nightly backup', 2, 1, 1, 0, '7A5C0E10-0000-4000-8000-000000014201'),
    (14202, 'Old nightly backup', 2, 1, 1, 1, '7A5C0E10-0000-4000-8000-000000014202');

CREATE TABLE TM_SubTask (
    SubTaskId         INT PRIMARY KEY,
    SubTaskName       NVARCHAR(255),
    TaskId            INT NOT NULL,
    SubTaskType       INT NOT NULL DEFAULT 0,
    OperationType     INT NOT NULL DEFAULT 0,
    Flags             INT NOT NULL DEFAULT 0,
    SubTaskOrder      INT NOT NULL DEFAULT 0,
    Deleted           TINYINT NOT NULL DEFAULT 0,
    Uninstalled       TINYINT NOT NULL DEFAULT 0,
    DefaultTask       TINYINT NOT NULL DEFAULT 0,
    SubOperationType  NVARCHAR(64)
);

INSERT INTO TM_SubTask (SubTaskId, SubTaskName, TaskId, SubTaskType, OperationType) VALUES
    (14211, 'nightly incremental', 14201, 2, 2),
    (14212, 'old nightly incremental', 14202, 2, 2);

-- What a task is associated with: one row per entity, the columns it doesn't name left 0.
CREATE TABLE TM_AssocEntity (
    taskId                 INT NOT NULL,
    apptypeId              INT NOT NULL DEFAULT 0,
    clientId               INT NOT NULL DEFAULT 0,
    clientGroupId          INT NOT NULL DEFAULT 0,
    instanceId             INT NOT NULL DEFAULT 0,
    backupsetId            INT NOT NULL DEFAULT 0,
    subclientId            INT NOT NULL DEFAULT 0,
    policyId               INT NOT NULL DEFAULT 0,
    copyId                 INT NOT NULL DEFAULT 0,
    MediaAgentId           INT NOT NULL DEFAULT 0,
    libraryId              INT NOT NULL DEFAULT 0,
    sidbStoreId            INT NOT NULL DEFAULT 0,
    srmReportSet           INT NOT NULL DEFAULT 0,
    srmReportType          INT NOT NULL DEFAULT 0,
    workflowId             INT NOT NULL DEFAULT 0,
    logMonitoringPolicyId  BIGINT NOT NULL DEFAULT 0,
    exclude                INT NOT NULL DEFAULT 0
);

INSERT INTO TM_AssocEntity (taskId, apptypeId, clientId, instanceId, backupsetId, subclientId, workflowId, logMonitoringPolicyId) VALUES
    (14201, 33, 14601, 14601, 14601, 14601, 0, 0),
    (14201, 0, 0, 0, 0, 0, 14231, 5000000001),
    (14202, 33, 14601, 14601, 14601, 14603, 0, 0);

-- Schedule patterns, the subtasks they schedule and their run times.
CREATE TABLE TM_Pattern (
    PatternId             INT PRIMARY KEY,
    Name                  NVARCHAR(255),
    OwnerId               INT NOT NULL DEFAULT 0,
    Status                INT NOT NULL DEFAULT 0,
    Flags                 INT NOT NULL DEFAULT 0,
    FreqType              INT NOT NULL DEFAULT 0,
    FreqInterval          INT NOT NULL DEFAULT 0,
    FreqRelativeInterval  INT NOT NULL DEFAULT 0,
    FreqRecurrenceFactor  INT NOT NULL DEFAULT 0,
    FreqSubdayInterval    INT NOT NULL DEFAULT 0,
    SkipOccurence         INT NOT NULL DEFAULT 0,
    SkipDayNumber         INT NOT NULL DEFAULT 0,
    ActiveStartDate       DATETIME,
    ActiveStartTime       INT NOT NULL DEFAULT 0,
    ActiveEndDate         DATETIME,
    ActiveEndTime         INT NOT NULL DEFAULT 0,
    ActiveEndOccurence    INT NOT NULL DEFAULT 0,
    Created               INT NOT NULL DEFAULT 0,
    Modified              INT NOT NULL DEFAULT 0,
    TzId                  INT NOT NULL DEFAULT 0,
    CalendarId            INT NOT NULL DEFAULT 0,
    Description           NVARCHAR(1024),
    LocalStartDate        INT NOT NULL DEFAULT 0,
    LocalEndDate          INT NOT NULL DEFAULT 0,
    Disabled              TINYINT NOT NULL DEFAULT 0,
    Deleted               TINYINT NOT NULL DEFAULT 0,
    Scheduling            TINYINT NOT NULL DEFAULT 0,
    FreqRestartInterval   INT NOT NULL DEFAULT 0
);

INSERT INTO TM_Pattern (PatternId, Name, OwnerId, FreqType, FreqInterval, ActiveStartDate, ActiveStartTime, Scheduling) VALUES
    (14221, 'Daily at 21:00', 1, 4, 1, '2026-01-01 00:00:00', 75600, 1);

CREATE TABLE TM_PatternAssoc (
    PatternAssocId  INT PRIMARY KEY,
    PatternId       INT NOT NULL,
    SubTaskId       INT NOT NULL,
    Flags           INT NOT NULL DEFAULT 0,
    Disabled        TINYINT NOT NULL DEFAULT 0,
    Deleted         TINYINT NOT NULL DEFAULT 0,
    Scheduling      TINYINT NOT NULL DEFAULT 0
);

INSERT INTO TM_PatternAssoc (PatternAssocId, PatternId, SubTaskId, Deleted) VALUES
    (14231, 14221, 14212, 1),
    (14232, 14221, 14211, 0);

CREATE TABLE TM_RunTime (
    RunTimeId    INT PRIMARY KEY,
    PatternId    INT NOT NULL,
    Occurence    INT NOT NULL DEFAULT 0,
    Flags        INT NOT NULL DEFAULT 0,
    NextRunTime  DATETIME,
    Processed    TINYINT NOT NULL DEFAULT 0,
    Firing       TINYINT NOT NULL DEFAULT 0,
    NextTime     INT
);

INSERT INTO TM_RunTime (RunTimeId, PatternId, Occurence, NextRunTime, NextTime) VALUES
    (14241, 14221, 1, '2026-01-01 21:00:00', 1767301200),
    (18001, 18000, 1, '2037-01-01 21:00:00', 2114456400),
    (18002, 18000, 2, '2037-01-02 21:00:00', 2114542800);

CREATE TABLE TM_RunTimeAssoc (
    RunTimeAssocId  INT PRIMARY KEY,
    RunTimeId       INT NOT NULL,
    TimeZoneNames   NVARCHAR(255),
    NextRunTime     DATETIME,
    Flags           INT NOT NULL DEFAULT 0,
    Processed       TINYINT NOT NULL DEFAULT 0,
    Firing          TINYINT NOT NULL DEFAULT 0,
    JobStartTime    INT NOT NULL DEFAULT 0
);

INSERT INTO TM_RunTimeAssoc (RunTimeAssocId, RunTimeId, TimeZoneNames, NextRunTime, Processed) VALUES
    (14251, 14241, '(UTC) Coordinated Universal Time', '2026-01-01 21:00:00', 0),
    (18011, 18001, '(UTC) Coordinated Universal Time', '2037-01-01 21:00:00', 1),
    (18012, 18002, '(UTC) Coordinated Universal Time', '2037-01-02 21:00:00', 0);

-- Options a subtask may set (by XPath) and the values subtasks set.
CREATE TABLE TM_StaticTaskOption (
    OptionId  BIGINT PRIMARY KEY,
    Xpath     NVARCHAR(1024) NOT NULL,
    DefVal    NVARCHAR(255),
    BitVal    INT NOT NULL DEFAULT 0,
    FlagType  INT NOT NULL DEFAULT 0,
    Type      INT NOT NULL DEFAULT 0,
    IsList    INT NOT NULL DEFAULT 0
);

INSERT INTO TM_StaticTaskOption (OptionId, Xpath, DefVal) VALUES
    (14261, 'backupOpts/backupLevel', 'FULL'),
    (14262, 'backupOpts/runIncrementalBackup', '0');

CREATE TABLE TM_SubTaskOptions (
    Id         INT PRIMARY KEY,
    SubTaskId  INT NOT NULL,
    OptionId   BIGINT NOT NULL,
    Type       INT NOT NULL DEFAULT 0,
    Value      NVARCHAR(1024)
);

INSERT INTO TM_SubTaskOptions (Id, SubTaskId, OptionId, Value) VALUES
    (14271, 14211, 14261, 'INCREMENTAL'),
    (14272, 14211, 14262, '1'),
    (14273, 14212, 14261, 'FULL');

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

-- Job options of a job request; a job without an id gets the next one after the highest.
CREATE TABLE TM_JobOptions (
    jobId           BIGINT PRIMARY KEY,
    jobRequestId    INT NOT NULL,
    taskId          INT NOT NULL,
    subTaskId       INT NOT NULL,
    userId          INT NOT NULL,
    association     XML
);

INSERT INTO TM_JobOptions (jobId, jobRequestId, taskId, subTaskId, userId) VALUES (14150, 14140, 14201, 14211, 1);
GO

CREATE PROCEDURE TM_InsertJobOptions
    @i_jobRequestId INT,
    @i_taskId       INT,
    @i_subTaskId    INT,
    @i_userId       INT,
    @i_association  XML,
    @o_jobId        BIGINT OUTPUT,
    @errorCode      INT OUTPUT,
    @errorString    NVARCHAR(2000) OUTPUT
AS
    IF ISNULL(@o_jobId, 0) <= 0
        SET @o_jobId = (SELECT MAX(jobId) + 1 FROM TM_JobOptions);
    INSERT INTO TM_JobOptions (jobId, jobRequestId, taskId, subTaskId, userId, association)
        VALUES (@o_jobId, @i_jobRequestId, @i_taskId, @i_subTaskId, @i_userId, @i_association);
    SET @errorCode = 0;
    SET @errorString = '';
GO
