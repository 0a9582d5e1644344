/*
 * Records a create-task request whose payload is an XML string. It stores the requesting user and
 * locale, keeps the GUID and sequence number as text, and has a processed byte.
 */
using System;

namespace GALLANIX.WebServer.Services
{
    public class TmCreateTaskRequest
    {
        public int Id { get; set; }
        public string XmlValue { get; set; }
        public int UserId { get; set; }
        public string Guid { get; set; }
        public int LocaleId { get; set; }
        public string SequenceNumber { get; set; }
        public byte Processed { get; set; }
        public int Created { get; set; }
    }
}
