/*
 * Runs one update check and, if an update is found, asks the user and opens the download; it also
 * defines the dialog used for that question. RunAsync does the check on the thread pool and
 * resumes on the caller's synchronization context when there is one. confirmDownload and
 * openDownload therefore run on the thread that called RunAsync. Every failure, including
 * cancellation, is swallowed.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalbeTo.Updates
{
    internal static class UpdateNotification
    {
        public static async Task RunAsync(Func<CancellationToken, Task<AvailableUpdate>> check, Func<AvailableUpdate, bool> confirmDownload, Action<Uri> openDownload, CancellationToken cancellationToken)
        {
            try
            {
                AvailableUpdate update = await Task.Run(() => check(cancellationToken), cancellationToken);
                // The dialog belongs to the main form's thread. Discard any network result that finishes after Form.Close has
                // been requested rather than racing a modal dialog against native shutdown.
                if (update != null && !cancellationToken.IsCancellationRequested && confirmDownload(update) && !cancellationToken.IsCancellationRequested)
                {
                    openDownload(update.DownloadUri);
                }
            }
            catch (Exception)
            {
                // Update notification is best-effort and must never delay or interrupt the game.
            }
        }
    }

    /// <summary>
    /// A modal prompt whose OK result means download; the form sizes itself to its text and
    /// buttons.
    /// </summary>
    internal sealed class UpdateDialog : Form
    {
        public UpdateDialog(string version)
        {
            Text = ChannelIdentity.GameName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Font;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Font = SystemFonts.MessageBoxFont;
            Padding = new Padding(24);

            // A maximum width of 460 with height 0 makes the label wrap long lines at that width
            // while growing in height.
            Label message = new Label
            {
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(460, 0),
                Margin = new Padding(0, 0, 0, 24),
                Text = "새 버전(" + version + ")이 출시되었습니다." + Environment.NewLine +
                       "업데이트를 다운로드하시겠습니까?" + Environment.NewLine + Environment.NewLine +
                       "다운로드 페이지가 기본 브라우저에서 열립니다." + Environment.NewLine +
                       "나중에 하기를 선택하면 현재 버전으로 계속 플레이할 수 있습니다."
            };
            Button yes = new Button { Text = "다운로드", AutoSize = true, MinimumSize = new System.Drawing.Size(112, 34), DialogResult = DialogResult.OK, Margin = new Padding(0, 0, 12, 0) };
            Button no = new Button { Text = "나중에 하기", AutoSize = true, MinimumSize = new System.Drawing.Size(112, 34), DialogResult = DialogResult.Cancel, Margin = Padding.Empty, TabIndex = 0 };
            // Anchoring right inside the single-column table keeps the buttons at the right edge.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Right,
                Margin = Padding.Empty
            };
            buttons.Controls.Add(yes);
            buttons.Controls.Add(no);
            TableLayoutPanel layout = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty
            };
            layout.Controls.Add(message, 0, 0);
            layout.Controls.Add(buttons, 0, 1);
            Controls.Add(layout);
            // The no button is both accept and cancel button and has initial focus, so Enter, Esc
            // and closing the dialog all decline; only choosing the download button returns OK.
            AcceptButton = no;
            CancelButton = no;
            ActiveControl = no;
        }
    }
}
