-- Part of the SQL Server stand-in's seed (commserv): rows of the queries read through FOR XML PATH
-- (ids 14600-14999): entity types, a client's subclients with their backup sets (one of them
-- archiving), plans with their schedule policies, and the storage policy copy details function.

-- Entity types with the ids of their name messages.
CREATE TABLE App_Entity (
    EntityType               INT PRIMARY KEY,
    EntityNameInXml          NVARCHAR(255) COLLATE NOCASE NOT NULL,
    EntityTypeNameMessageId  INT NOT NULL DEFAULT 0,
    entityIdInXML            NVARCHAR(255) COLLATE NOCASE
);

INSERT INTO App_Entity (EntityType, EntityNameInXml, EntityTypeNameMessageId, entityIdInXML) VALUES
    (3, 'client', 14603, 'clientId'),
    (6, 'backupset', 14606, 'backupsetId'),
    (7, 'subclient', 14607, 'subclientId');

-- A file system client (app type 33) with a default and an archiving backup set; status bit 8 marks
-- the default subclient or backup set.
INSERT INTO APP_Client (id, name, displayName, net_hostname, GUID, status) VALUES
    (14601, 'forxml-fs', 'FS & Archive', 'forxml-fs.example.test', '5A1B2C3D-0000-4000-8000-000000014601', 0);

INSERT INTO APP_BackupSetName (id, name, instance, status) VALUES
    (14601, 'defaultBackupSet', 14601, 8),
    (14602, 'archiveSet', 14601, 0);

INSERT INTO APP_BackupSetProp (componentNameId, attrName, attrVal) VALUES
    (14602, 'Is Archiving Enabled', '1');

INSERT INTO APP_Application (id, clientId, appTypeId, instance, backupSet, subclientName, subclientStatus) VALUES
    (14601, 14601, 33, 14601, 14601, 'default', 8),
    (14602, 14601, 33, 14601, 14602, 'default', 8),
    (14603, 14601, 33, 14601, 14601, 'documents', 0);

-- A distributed client whose instance has two backup sets, each with its default subclient.
INSERT INTO APP_Client (id, name, displayName, net_hostname, GUID, status) VALUES
    (14605, 'forxml-dist', 'Distributed', 'forxml-dist.example.test', '5A1B2C3D-0000-4000-8000-000000014605', 0);

INSERT INTO APP_BackupSetName (id, name, instance, status) VALUES
    (14605, 'defaultBackupSet', 14605, 8),
    (14606, 'secondSet', 14605, 0);

INSERT INTO APP_Application (id, clientId, appTypeId, instance, backupSet, subclientName, subclientStatus) VALUES
    (14605, 14605, 33, 14605, 14605, 'default', 8),
    (14606, 14605, 33, 14605, 14606, 'default', 8);

-- Plans (flag 0x04: deleted) with their schedule policies (tasks) and storage policies.
INSERT INTO APP_Plan (id, name, flag) VALUES
    (14601, 'Server plan', 0),
    (14602, 'Retired plan', 4);

CREATE TABLE APP_PlanProp (
    componentNameId  INT NOT NULL,
    attrName         NVARCHAR(255) COLLATE NOCASE NOT NULL,
    attrVal          NVARCHAR(4000),
    modified         INT NOT NULL DEFAULT 0
);

INSERT INTO APP_PlanProp (componentNameId, attrName, attrVal) VALUES
    (14601, 'Schedule policy', '14611'),
    (14601, 'Log schedule policy', '14612'),
    (14602, 'Schedule policy', '14613'),
    (14601, 'Storage policy', '14621'),
    (14602, 'Log storage policy', 'none');
GO

-- The copies of a storage policy (archGroupCopy of commserv.users.sql), one copy element each.
CREATE FUNCTION GetStoragePolicyCopyDetails (@storagePolicyId INT, @flags INT) RETURNS XML
AS RETURN ((SELECT id AS '@copyId', name AS '@copyName'
            FROM archGroupCopy WHERE archGroupId = @storagePolicyId ORDER BY id
            FOR XML PATH('copy'), TYPE))
GO
