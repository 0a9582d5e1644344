-- Part of the SQL Server stand-in's seed (commserv): the users and company of the REST API log
-- and the organisation-name function and commcell procedure its collector calls.
INSERT INTO UMDSProviders (id, hostName, domainName) VALUES
    (14500, 'tenant14500.example.test', 'tenant14500');

INSERT INTO UMUsers (id, login, name, email, userGuid, umDSproviderId) VALUES
    (14501, 'tenant14500\alice', 'Alice', 'alice@tenant14500.example.test', 'B0000000-0000-4000-8000-000000014501', 14500),
    (14502, 'bob', 'Bob', 'bob@example.test', 'B0000000-0000-4000-8000-000000014502', 0);

INSERT INTO APP_Client (id, name, displayName, net_hostname) VALUES
    (14500, 'mongo14500', 'Log server', 'mongo14500.example.test');
GO

CREATE FUNCTION AppGetOrganizationNameForUser (@userId BIGINT) RETURNS NVARCHAR(255)
AS RETURN (ISNULL((SELECT p.domainName FROM UMUsers u JOIN UMDSProviders p ON p.id = u.umDSproviderId WHERE u.id = @userId), ''))
GO

-- The local commcell: the one named after its own client, the CommServe.
CREATE PROCEDURE AppGetCSVersionInfo
AS
    SELECT '<Api_CommCellProperties><commcell commCellId="' || cc.id || '" commCellName="' || c.name || '"/></Api_CommCellProperties>'
    FROM APP_CommCell cc JOIN APP_Client c ON c.id = cc.clientId AND c.name = cc.aliasName;
GO
