-- Part of the SQL Server stand-in: seed of the DM2 store (one in-memory SQLite database).
-- Batches are separated by lines holding only GO; see commserv.sql for the format.
-- Favourites: DM2DbContext passes them as the table-valued parameter @FavoriteList of type
-- DMFavoritesType, which a procedure body reads as the temporary table FavoriteList.

CREATE TYPE DMFavoritesType AS TABLE (
    userId                INT,
    clientId              INT,
    subclientId           INT,
    filePath              NVARCHAR(MAX),
    fileDisplayName       NVARCHAR(MAX),
    fileModificationTime  INT,
    isFolder              INT,
    isLiveBrowse          INT,
    flag                  INT,
    created               INT,
    modified              INT
);
GO

CREATE TABLE DMFavorites (
    userId                INT NOT NULL,
    clientId              INT NOT NULL,
    subclientId           INT NOT NULL,
    filePath              NVARCHAR(MAX) NOT NULL,
    fileDisplayName       NVARCHAR(MAX),
    fileModificationTime  INT NOT NULL DEFAULT 0,
    isFolder              INT NOT NULL DEFAULT 0,
    isLiveBrowse          INT NOT NULL DEFAULT 0,
    flag                  INT NOT NULL DEFAULT 0,
    created               INT NOT NULL DEFAULT 0,
    modified              INT NOT NULL DEFAULT 0,
    PRIMARY KEY (userId, clientId, filePath)
);
GO

CREATE PROCEDURE sp_dm2_AddFavorites @FavoriteList DMFavoritesType READONLY
AS
    INSERT OR REPLACE INTO DMFavorites
        (userId, clientId, subclientId, filePath, fileDisplayName, fileModificationTime,
         isFolder, isLiveBrowse, flag, created, modified)
    SELECT userId, clientId, subclientId, filePath, fileDisplayName, IFNULL(fileModificationTime, 0),
           IFNULL(isFolder, 0), IFNULL(isLiveBrowse, 0), IFNULL(flag, 0),
           IFNULL(created, CAST(strftime('%s', 'now') AS INT)), IFNULL(modified, 0)
    FROM FavoriteList;
GO

CREATE PROCEDURE sp_dm2_RemoveFavorites @FavoriteList DMFavoritesType READONLY
AS
    DELETE FROM DMFavorites
    WHERE EXISTS (SELECT 1 FROM FavoriteList F
                  WHERE F.userId = DMFavorites.userId AND F.clientId = DMFavorites.clientId
                    AND F.filePath = DMFavorites.filePath);
GO

CREATE PROCEDURE sp_dm2_GetFavorites @userId INT, @clientId INT
AS
    SELECT userId, clientId, subclientId, filePath, fileDisplayName, fileModificationTime,
           isFolder, isLiveBrowse, flag, created, modified
    FROM DMFavorites
    WHERE userId = @userId AND (clientId = @clientId OR @clientId = 0)
    ORDER BY filePath;
GO
