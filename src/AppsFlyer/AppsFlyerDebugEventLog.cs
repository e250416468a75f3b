/*
 * Records each AppsFlyer event with its local time, delivery label and JSON-serialized parameters,
 * and mirrors new records into a debug window while one exists. Add may run on any thread. It
 * appends under a lock, takes the current form reference, then marshals the new row to the form's
 * thread with BeginInvoke. SetEnabled runs on the UI thread. It creates the form on the first
 * enable, or after the form was disposed, and fills it with every record kept so far.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace JalbeTo.AppsFlyer
{
    /// <summary>
    /// Keeps every logged AppsFlyer event and shows them in the test event log window while it is enabled.
    /// </summary>
    internal sealed class AppsFlyerDebugEventLog
    {
        private readonly object _gate = new object();
        private readonly List<AppsFlyerDebugEventRecord> _records = new List<AppsFlyerDebugEventRecord>();
        private AppsFlyerDebugEventLogForm _form;

        public void Add(string eventName, AppsFlyerDeliveryStatus delivery, Dictionary<string, object> eventParameters)
        {
            var record = new AppsFlyerDebugEventRecord(
                DateTime.Now,
                eventName,
                delivery == AppsFlyerDeliveryStatus.Sent ? "sent" : "queued",
                new JavaScriptSerializer().Serialize(eventParameters));
            AppsFlyerDebugEventLogForm form;
            lock (_gate)
            {
                _records.Add(record);
                form = _form;
            }
            // The form is null until the window is first enabled, and a disposed form is skipped,
            // so logging keeps working after the window closes.
            if (form != null && !form.IsDisposed)
            {
                form.BeginInvoke(new Action(() => form.AddRecord(record)));
            }
        }

        /// <summary>Shows or hides the window; call on the UI thread.</summary>
        public void SetEnabled(bool enabled)
        {
            if (!enabled)
            {
                _form?.Hide();
                return;
            }

            if (_form == null || _form.IsDisposed)
            {
                var form = new AppsFlyerDebugEventLogForm();
                form.Show();
                lock (_gate)
                {
                    // The snapshot and the _form assignment share Add's lock. A record added at
                    // the same moment therefore lands either in this snapshot or through
                    // AddRecord: never in neither, never in both.
                    form.SetRecords(_records);
                    _form = form;
                }
            }
            _form.Show();
            _form.Activate();
        }
    }
}
