/*
 * Immutable holder for one log row: the constructor stores the timestamp, event name, delivery
 * text and parameter text as given, without checks, and the properties only read them back.
 */
using System;

namespace JalbeTo.AppsFlyer
{
    /// <summary>
    /// One entry shown in the AppsFlyer test event log.
    /// </summary>
    internal sealed class AppsFlyerDebugEventRecord
    {
        public AppsFlyerDebugEventRecord(DateTime timestamp, string eventName, string delivery, string parameters)
        {
            Timestamp = timestamp;
            EventName = eventName;
            Delivery = delivery;
            Parameters = parameters;
        }

        public DateTime Timestamp { get; }

        public string EventName { get; }

        public string Delivery { get; }

        public string Parameters { get; }
    }
}
