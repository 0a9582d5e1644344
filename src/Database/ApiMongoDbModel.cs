/*
 * Defines the shape of one stored API log document. The collector thread fills every field except
 * _id from a queued request, and BsonId maps _id to the document key.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
namespace GALLANIX.WebServer.Services.Database
{
    class ApiMongoDbModel
    {
        [BsonId]
        public ObjectId _id { get; set; }
        public DateTime timeStamp { get; set; }
        public string path { get; set; }
        /// <summary>
        /// Holds the path up to its second slash, for example "/Job" for "/Job/123".
        /// </summary>
        public string pathsubsystem { get; set; }
        public string query { get; set; }
        public string httpMethod { get; set; }
        public string userHostAddress { get; set; }
        public string userAgent { get; set; }
        public string content { get; set; }
        public bool authorized { get; set; }
        public string userName { get; set; }
        public string clientName { get; set; }
        public int clientId { get; set; }
        public int processingTime { get; set; }
        public string companyName { get; set; }
        public int consoleType { get; set; }
    }
}
