-- Part of the SQL Server stand-in: seed of the DM2 store, the "services" part (rows 13000-13999): a
-- favourite of a user (J55) and the upload cache (J56). See commserv.sql for the format.

INSERT INTO DMFavorites (userId, clientId, subclientId, filePath, fileDisplayName, fileModificationTime, isFolder, isLiveBrowse, created) VALUES
    (13001, 13001, 13011, '/home/j55/reports', 'reports', 1700000100, 1, 0, 1700000100);

-- Uploads by request: the low four flag bits are 0 while an upload is unfinished.
CREATE TABLE IF NOT EXISTS SYNCUPLOADINFO (
    requestId    NVARCHAR(64) COLLATE NOCASE PRIMARY KEY,
    entityType   INT NOT NULL,
    entityId     INT NOT NULL,
    userId       INT NOT NULL,
    destPath     NVARCHAR(1024),
    localPath    NVARCHAR(1024),
    fileSize     BIGINT NOT NULL DEFAULT 0,
    chunkOffset  BIGINT NOT NULL DEFAULT 0,
    flag         INT NOT NULL DEFAULT 0,
    created      INT NOT NULL DEFAULT 0,
    modified     INT NOT NULL DEFAULT 0
);

INSERT INTO SYNCUPLOADINFO (requestId, entityType, entityId, userId, destPath, localPath, fileSize, chunkOffset, flag, created) VALUES
    ('REQ-13001', 3, 13001, 13001, '/sync/j56/plan.docx', '/cache/REQ-13001', 10485760, 4194304, 0, 1700000200),
    ('REQ-13002', 3, 13001, 13001, '/sync/j56/plan.docx', '/cache/REQ-13002', 10485760, 10485760, 1, 1700000100),
    ('REQ-13003', 3, 13001, 13001, '/sync/j56/notes.txt', '/cache/REQ-13003', 2048, 1024, 0, 1700000300);
GO
