/*
 * Maps one summarized API log document in MongoDB: [BsonId] binds _id as the document key, and the
 * remaining properties, including the int count, map by their own names.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace GALLANIX.WebServer.Services.ApiLogCache
{
    class ApiLogSummarizeModel
    {
        [BsonId]
        public ObjectId _id { get; set; }
        public DateTime createdTime { get; set; }
        public DateTime timeStamp { get; set; }
        public string userName { get; set; }
        public string path { get; set; }
        public string httpMethod { get; set; }
        public string clientName { get; set; }
        public string companyName { get; set; }
        public int count { get; set; }
    }
}
