/*
 * Stores an int count, a double average and a DateTime bucket per document, with BsonId mapping
 * _id to the key.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
namespace GALLANIX.WebServer.Services.Database
{
    public class gphr
    {
        [BsonId]
        public ObjectId _id { get; set; }

        public int apicount { get; set; }

        public double avgproctime { get; set; }

        public DateTime bucket { get; set; }
    }
}
