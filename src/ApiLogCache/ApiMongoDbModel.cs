/*
 * Defines two MongoDB document classes, each keyed by a [BsonId] ObjectId: ApiMongoDbModel carries
 * one API call's request, caller, client and timing fields, and gphr carries a count and an
 * average time for one bucket time.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;

namespace GALLANIX.WebServer.Services.ApiLogCache
{
  class ApiMongoDbModel
    {
        [BsonId] public ObjectId _id { get; set; }
        public DateTime timeStamp { get; set; }
        public string path { get; set; }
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

    /// <summary>
    /// avgproctime is a double, so it can hold fractions that the int processingTime field above
    /// cannot.
    /// </summary>
    public class gphr
    {
        [BsonId] public ObjectId _id { get; set; }
        public int apicount { get; set; }
        public double avgproctime { get; set; }
        public DateTime bucket { get; set; }        
    }  
}
