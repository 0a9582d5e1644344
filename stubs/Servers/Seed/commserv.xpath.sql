-- Part of the SQL Server stand-in's seed (commserv store): rows read through the xml type's methods
-- (value, exist, nodes) by the task manager's data context: log monitoring searches, metrics alert
-- queries and their notification mappings, and a client group to expand (ids 15000-15999).

-- Log monitoring searches; searchInfo marks a search implicit (one only a schedule uses).
CREATE TABLE LMUserSearch (
    searchId    INT PRIMARY KEY,
    searchInfo  NVARCHAR(4000)
);

INSERT INTO LMUserSearch (searchId, searchInfo) VALUES
    (15001, '<LogMonitoring_SearchURLInfo isImplicitSearch="1" searchName="schedule only"/>'),
    (15002, '<LogMonitoring_SearchURLInfo isImplicitSearch="1" searchName="on a dashboard"/>'),
    (15003, '<LogMonitoring_SearchURLInfo isImplicitSearch="0" searchName="explicit"/>'),
    (15004, '<LogMonitoring_SearchURLInfo searchName="no flag"/>');

CREATE TABLE LMDashSearchAssoc (
    dashboardId INT NOT NULL,
    searchId    INT NOT NULL
);

INSERT INTO LMDashSearchAssoc (dashboardId, searchId) VALUES
    (15000, 15002);

CREATE TABLE APP_LMAlertInfo (
    alertId     INT PRIMARY KEY,
    SearchId    INT NOT NULL
);

CREATE TABLE App_SharedEntityInfo (
    id                  INT PRIMARY KEY,
    OriginalEntityId    INT NOT NULL
);

-- Metrics and Health report alerts: custom alarms, the alert queries (default rules carry
-- queryType 2 and their name in xmlInfo) and the notification mappings of the alarms.
CREATE TABLE CustomAlarmProps (
    alarmId     INT PRIMARY KEY,
    reportName  NVARCHAR(255) COLLATE NOCASE NOT NULL
);

INSERT INTO CustomAlarmProps (alarmId, reportName) VALUES
    (15010, 'Metrics Report'),
    (15011, 'Health Report');

CREATE TABLE NTQueryList (
    queryId     INT PRIMARY KEY,
    xmlInfo     NVARCHAR(4000)
);

INSERT INTO NTQueryList (queryId, xmlInfo) VALUES
    (15020, '<App_AdditionalQueryDetails><externalQueryEntity queryType="2" externalQueryName="Default Custom rule for Metrics report"/></App_AdditionalQueryDetails>'),
    (15021, '<App_AdditionalQueryDetails><externalQueryEntity queryType="2" externalQueryName="Default Custom rule for Health report"/></App_AdditionalQueryDetails>'),
    (15022, '<App_AdditionalQueryDetails><externalQueryEntity queryType="1" externalQueryName="Default Custom rule for Metrics report"/></App_AdditionalQueryDetails>');

CREATE TABLE NTNotificationQueryMapping (
    id          INT PRIMARY KEY,
    queryId     INT NOT NULL DEFAULT 0,
    taskId      INT NOT NULL DEFAULT 0,
    isScheduled INT NOT NULL DEFAULT 0,
    nextRunTime DATETIME,
    xmlInfo     NVARCHAR(4000)
);

INSERT INTO NTNotificationQueryMapping (id, queryId, taskId, isScheduled, nextRunTime, xmlInfo) VALUES
    (15030, 15022, 15100, 0, '2020-01-01 00:00:00', '<CVGui_QueryAdditionalInfo><externalQueryInfo externalQueryId="15010" queryType="1"/></CVGui_QueryAdditionalInfo>'),
    (15031, 15022, 15101, 0, '2020-01-01 00:00:00', '<CVGui_QueryAdditionalInfo><externalQueryInfo externalQueryId="15010" queryType="2"/></CVGui_QueryAdditionalInfo>'),
    (15032, 15022, 15102, 0, '2020-01-01 00:00:00', '<CVGui_QueryAdditionalInfo><externalQueryInfo externalQueryId="15010"/></CVGui_QueryAdditionalInfo>'),
    (15033, 15022, 15103, 0, '2020-01-01 00:00:00', '<CVGui_QueryAdditionalInfo><externalQueryInfo externalQueryId="15011" queryType="2"/></CVGui_QueryAdditionalInfo>');

-- A client group whose members an associations XML naming the group expands to
-- (APP_ClientGroupAssoc of commserv.clients.sql).
INSERT INTO APP_Client (id, name, displayName, net_hostname, GUID, status) VALUES
    (15001, 'member15001', 'Member 15001', 'member15001.example.test', '5A1B2C3D-0000-4000-8000-000000015001', 0),
    (15002, 'member15002', 'Member 15002', 'member15002.example.test', '5A1B2C3D-0000-4000-8000-000000015002', 0);

INSERT INTO APP_ClientGroup (id, name) VALUES
    (15000, 'expanded-group');

INSERT INTO APP_ClientGroupAssoc (clientGroupId, clientId) VALUES
    (15000, 15001),
    (15000, 15002);
