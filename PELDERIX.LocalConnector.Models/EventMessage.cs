/*
 * One timestamped event log entry, as listed by the EventLog operation.
 */
using System;

namespace PELDERIX.LocalConnector.Models
{
    public class EventMessage
    {
        public DateTime EventDT { get; set; }
        public string Message { get; set; }
    }
}
