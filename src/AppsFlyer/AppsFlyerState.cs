using System.Collections.Generic;

namespace JalbeTo.AppsFlyer
{
    /// <summary>
    /// Persistent AppsFlyer lifecycle state shared across launches.
    /// </summary>
    internal sealed class AppsFlyerState
    {
        /// <summary>Gets or sets whether a fresh-install event has been accepted.</summary>
        public bool FirstOpenAccepted { get; set; }

        /// <summary>
        /// Empty until the store assigns a GUID. A value that does not parse as a GUID makes the
        /// store reset the whole state.
        /// </summary>
        public string DeviceId { get; set; } = string.Empty;

        public string CustomerUserId { get; set; }

        /// <summary>
        /// Deserialization can leave this null. LoadOrCreate replaces a null list with an empty
        /// one.
        /// </summary>
        public List<AppsFlyerQueuedEvent> PendingEvents { get; set; } = new List<AppsFlyerQueuedEvent>();
    }

    /// <summary>Event preserved locally until AppsFlyer accepts it.</summary>
    internal sealed class AppsFlyerQueuedEvent
    {
        public string RequestId { get; set; } = string.Empty;

        public string EventName { get; set; } = string.Empty;

        public Dictionary<string, object> EventParameters { get; set; } =
            new Dictionary<string, object>();

        public string CustomerUserId { get; set; }

        /// <summary>
        /// Unlike EventParameters, this has no default and may stay null.
        /// </summary>
        public Dictionary<string, object> CustomEventParameters { get; set; }
    }
}
