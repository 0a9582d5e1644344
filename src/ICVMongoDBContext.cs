/*
 * Declares MongoDB access: a connection string for a client with socket and connect timeouts, the
 * MongoDB client list for a user, and recording a connection status.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;


namespace GALLANIX.WebServer.Services
{
    public interface ICVMongoDBContext
    {
        string GetMongoDBConnectionString(int _clientId = 0, int socketTimeoutSecs = 2, int connectionTimeoutSecs = 5);
        List<CvEntitiesMsg.ClientEntity> GetMongoDBClientList(int userId);
        Boolean SetMongoDBConnectionStatus(Int32 clientId, Int32 connStatus);
    }
}
