/*
 * Shows AppsFlyer test event records in a four-column details list, one row per record. SetRecords
 * replaces every row and AddRecord appends one, and both then scroll the newest row into view. A
 * user close only hides the window, so the same instance keeps its rows until it is shown again.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalbeTo.AppsFlyer
{
    internal sealed class AppsFlyerDebugEventLogForm : Form
    {
        private readonly ListView _eventList;

        public AppsFlyerDebugEventLogForm()
        {
            Text = "AppsFlyer 测试事件记录";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(900, 440);
            MinimumSize = new Size(680, 320);
            ShowInTaskbar = true;
            Font = new Font(
                "Microsoft YaHei UI",
                9F,
                FontStyle.Regular,
                GraphicsUnit.Point);
            // FullRowSelect with HideSelection false keeps a selected row highlighted across all
            // columns even after the list loses focus.
            _eventList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                HideSelection = false
            };
            _eventList.Columns.Add("时间", 90);
            _eventList.Columns.Add("事件名称", 190);
            _eventList.Columns.Add("状态", 80);
            _eventList.Columns.Add("参数", 500);
            Controls.Add(_eventList);
            FormClosing += OnFormClosing;
        }

        /// <summary>
        /// Repainting is suspended between BeginUpdate and EndUpdate, so a long replacement draws
        /// once. An empty sequence leaves the list empty.
        /// </summary>
        public void SetRecords(System.Collections.Generic.IEnumerable<AppsFlyerDebugEventRecord> records)
        {
            _eventList.BeginUpdate();
            _eventList.Items.Clear();
            foreach (var record in records)
            {
                _eventList.Items.Add(CreateItem(record));
            }

            _eventList.EndUpdate();
            EnsureLastRecordVisible();
        }

        public void AddRecord(AppsFlyerDebugEventRecord record)
        {
            _eventList.Items.Add(CreateItem(record));
            EnsureLastRecordVisible();
        }

        private static ListViewItem CreateItem(AppsFlyerDebugEventRecord record)
        {
            // The subitems follow the column order. The time shows only 24-hour time with
            // milliseconds, such as 14:03:07.045, without the date.
            return new ListViewItem(new[]
            {
                record.Timestamp.ToString("HH:mm:ss.fff"),
                record.EventName,
                record.Delivery,
                record.Parameters
            });
        }

        private void EnsureLastRecordVisible()
        {
            if (_eventList.Items.Count > 0)
            {
                _eventList.Items[_eventList.Items.Count - 1].EnsureVisible();
            }
        }

        /// <summary>
        /// Cancelling a UserClosing close and hiding keeps the form reusable. Closes for other
        /// reasons, such as application exit, go ahead normally.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs args)
        {
            if (args.CloseReason == CloseReason.UserClosing)
            {
                args.Cancel = true;
                Hide();
            }
        }
    }
}
