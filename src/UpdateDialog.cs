/*
 * Shows a fixed-border form offering a newer installer and records the user's pick in Choice,
 * which can be read once the form has closed. Install runs the supplied download delegate on a
 * thread-pool task and resumes on the UI thread through a scheduler captured from the current
 * synchronization context. On success it starts msiexec on the returned path and closes. On
 * failure it swaps the Install button for Open in browser. Browser and copy actions fall back to
 * each other and write their outcome to a note label, then select the link text so it can be
 * copied by hand. Every handler passes its exceptions to the onFailure callback instead of letting
 * them escape.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelteRa
{
    /// <summary>What the user chose to do about a new version.</summary>
    enum UpdateChoice_e
    {
        /// <summary>
        /// The enum's default value, so Choice stays Later when the form is closed by Later,
        /// Cancel, Escape or the title bar, since none of these set it.
        /// </summary>
        Later,
        Install,
        Browser,
        Skip
    }

    /// <summary>
    /// The dialog shown when the add-in finds a newer version. It offers an in-app install, falling back to the browser.
    /// </summary>
    sealed class UpdateDialog : Form
    {
        const string SolidworksOpenWarning = "For the smoothest update, save your work and close SOLIDWORKS " +
            "before you click Install in the installer. If SOLIDWORKS stays open, the installer may ask you to close " +
            "it, or Windows may finish the update the next time you restart your computer.";

        const string DownloadingNote = "Downloading…";
        const string InstallFailedNote = "Could not download the update. Copy the link, or open it in your browser.";
        const string BrowserFailedNote = "Could not open your browser. The link was copied, so paste it into your browser.";
        const string BrowserAndCopyFailedNote = "Could not open your browser or copy the link. Copy the link from the box above and paste it into your browser.";
        const string CopiedNote = "Link copied.";
        const string CopyFailedNote = "Could not copy the link, since another app is using the clipboard. Copy it from the box above instead.";

        /// <summary>
        /// Shown in the link box and also used by the browser and clipboard fallbacks.
        /// </summary>
        readonly string url;
        /// <summary>
        /// Runs off the UI thread and returns the installer's path; its exceptions arrive in
        /// OnDownloadFinished through the faulted task.
        /// </summary>
        readonly Func<Task<string>> download;
        readonly Action<string, Exception> onFailure;

        readonly TextBox linkBox;
        readonly Label noteLabel;
        readonly Button installButton;
        readonly Button browserButton;
        readonly Button copyButton;
        readonly Button skipButton;
        readonly Button laterButton;

        /// <param name="version">The version on offer.</param>
        /// <param name="currentVersion">The running version.</param>
        /// <param name="url">The installer's download link.</param>
        /// <param name="download">Downloads and checks the installer, returning its path.</param>
        /// <param name="onFailure">Logs a failure in one phrase.</param>
        public UpdateDialog(string version, string currentVersion, string url,
            Func<Task<string>> download, Action<string, Exception> onFailure)
        {
            this.url = url;
            this.download = download;
            this.onFailure = onFailure;

            // Batches layout while controls are added; the PerformLayout at the end then runs one
            // pass so the AutoSize form takes its size from its contents.
            SuspendLayout();

            Text = "Kestrel Linkage update";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;

            // Declares the layout as designed at 96 DPI with Dpi scaling, so the fixed sizes scale
            // on denser screens: at 144 DPI the 440 widths become 660.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            Padding = new Padding(12);

            // A single column, so each control added below takes its own row in the order it is
            // added.
            TableLayoutPanel content = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Location = new Point(12, 12)
            };

            Label message = CreateText("Kestrel Linkage " + version + " is available. You have " + currentVersion + ".");
            Label warning = CreateText(SolidworksOpenWarning);

            // Read-only keeps the link selectable for copying; the Window back colour stops it
            // from drawing in the grey used for read-only boxes.
            linkBox = new TextBox
            {
                Text = url,
                ReadOnly = true,
                Width = 440,
                Margin = new Padding(0, 0, 0, 6),
                BackColor = SystemColors.Window
            };

            // Empty until an action reports something through ShowNote or the download starts.
            noteLabel = CreateText(string.Empty);

            installButton = CreateButton("Install update", OnInstallClick);
            browserButton = CreateButton("Open in browser", OnBrowserClick);
            // Hidden until ShowInstallFailed shows it in place of the Install button.
            browserButton.Visible = false;
            copyButton = CreateButton("Copy link", OnCopyClick);
            skipButton = CreateButton("Skip this version", OnSkipClick);
            laterButton = CreateButton("Later", OnLaterClick);

            // With right-to-left flow the first control added sits rightmost, so the row reads
            // Copy, Skip, Later, then Install, which Browser replaces after a failed install
            // because hidden controls take no space.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0),
                WrapContents = false
            };
            buttons.Controls.Add(installButton);
            buttons.Controls.Add(browserButton);
            buttons.Controls.Add(laterButton);
            buttons.Controls.Add(skipButton);
            buttons.Controls.Add(copyButton);

            content.Controls.Add(message);
            content.Controls.Add(warning);
            content.Controls.Add(linkBox);
            content.Controls.Add(noteLabel);
            content.Controls.Add(buttons);

            Controls.Add(content);

            // Enter clicks Install, and Escape clicks Later, which closes without setting Choice.
            AcceptButton = installButton;
            CancelButton = laterButton;

            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>What the user chose. Later when they closed the dialog any other way.</summary>
        public UpdateChoice_e Choice { get; private set; }

        /// <summary>
        /// The 440 cap matches the link box width, and a zero maximum height leaves height
        /// unlimited, so long text wraps onto more lines instead of widening the form.
        /// </summary>
        static Label CreateText(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(440, 0),
                Margin = new Padding(0, 0, 0, 10)
            };
        }

        /// <summary>
        /// The 88 minimum keeps short labels such as Later from producing narrow buttons; longer
        /// text still grows the button through AutoSize.
        /// </summary>
        static Button CreateButton(string text, EventHandler onClick)
        {
            Button button = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(88, 0),
                Padding = new Padding(6, 0, 6, 0)
            };
            button.Click += onClick;
            return button;
        }

        void OnInstallClick(object sender, EventArgs e)
        {
            try
            {
                // Captured on the UI thread before Task.Run, so the continuation can touch
                // controls on the thread that owns them.
                TaskScheduler scheduler = TaskScheduler.FromCurrentSynchronizationContext();

                // Install and Skip are disabled so a second download cannot start. Later stays
                // enabled under the Cancel label, but closing does not stop the task, which is why
                // OnDownloadFinished checks IsDisposed.
                installButton.Enabled = false;
                skipButton.Enabled = false;
                laterButton.Text = "Cancel";
                noteLabel.Text = DownloadingNote;

                // With no continuation options this runs whether the download succeeded or
                // faulted, so OnDownloadFinished handles both outcomes.
                Task.Run(download).ContinueWith(OnDownloadFinished, scheduler);
            }
            catch (Exception ex)
            {
                onFailure("The update install could not start", ex);
            }
        }

        void OnDownloadFinished(Task<string> finished)
        {
            try
            {
                // Throws if the task faulted.
                string path = finished.GetAwaiter().GetResult();

                // If the form was disposed while downloading, nothing is started and the
                // downloaded file is left where it is.
                if (IsDisposed)
                {
                    return;
                }

                // Uses the full path in the system directory with shell execution off, so msiexec
                // is started directly. The path is quoted so that one with spaces, such as a
                // profile folder, stays one argument.
                ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                    "/i \"" + path + "\"") { UseShellExecute = false };

                // Disposing releases only the process handle; the dialog does not wait for the
                // installer to finish.
                Process.Start(start).Dispose();

                // Set before Close so the choice is in place by the time closing completes.
                Choice = UpdateChoice_e.Install;
                Close();
            }
            catch (Exception ex)
            {
                // Reached when the download, its hash or signature check, or starting msiexec
                // throws.
                onFailure("The update could not be installed", ex);

                if (!IsDisposed)
                {
                    ShowInstallFailed();
                }
            }
        }

        /// <summary>
        /// Turns the dialog into the browser fallback: Enter now opens the browser, Skip works
        /// again and Cancel reads Later again.
        /// </summary>
        void ShowInstallFailed()
        {
            installButton.Visible = false;
            browserButton.Visible = true;
            skipButton.Enabled = true;
            laterButton.Text = "Later";
            AcceptButton = browserButton;

            ShowNote(InstallFailedNote);
        }

        void OnBrowserClick(object sender, EventArgs e)
        {
            try
            {
                // On success the choice is recorded and the form closes; otherwise the link is
                // copied so it can be pasted by hand.
                if (TryOpenInBrowser())
                {
                    Choice = UpdateChoice_e.Browser;
                    Close();
                    return;
                }

                // For example, when the browser fails but the clipboard works, the note says the
                // link was already copied.
                ShowNote(TryCopyLink() ? BrowserFailedNote : BrowserAndCopyFailedNote);
            }
            catch (Exception ex)
            {
                onFailure("The update dialog failed", ex);
            }
        }

        void OnCopyClick(object sender, EventArgs e)
        {
            try
            {
                ShowNote(TryCopyLink() ? CopiedNote : CopyFailedNote);
            }
            catch (Exception ex)
            {
                onFailure("The update dialog failed", ex);
            }
        }

        void OnSkipClick(object sender, EventArgs e)
        {
            try
            {
                Choice = UpdateChoice_e.Skip;
                Close();
            }
            catch (Exception ex)
            {
                onFailure("The update dialog failed", ex);
            }
        }

        void OnLaterClick(object sender, EventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                onFailure("The update dialog failed", ex);
            }
        }

        /// <summary>
        /// Shell execution opens the link with its default handler; Process.Start can return null
        /// when no new process is started, hence the null check. Failures are only logged, since
        /// the caller reports them through the note.
        /// </summary>
        bool TryOpenInBrowser()
        {
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(url) { UseShellExecute = true };
                Process.Start(start)?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                SyncLog.Write("Could not open the update link in the browser", ex);
                return false;
            }
        }

        /// <summary>
        /// Clipboard.SetText throws when another process holds the clipboard; that is logged and
        /// reported as false.
        /// </summary>
        bool TryCopyLink()
        {
            try
            {
                Clipboard.SetText(url);
                return true;
            }
            catch (Exception ex)
            {
                SyncLog.Write("Could not copy the update link", ex);
                return false;
            }
        }

        /// <summary>
        /// Focusing and selecting the whole link lets Ctrl+C copy it straight away after any note.
        /// </summary>
        void ShowNote(string note)
        {
            noteLabel.Text = note;
            linkBox.Focus();
            linkBox.SelectAll();
        }
    }
}
