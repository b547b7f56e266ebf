using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Xarial.XCad.Base.Enums;
using Xarial.XCad.SolidWorks;

namespace WelteRa
{
    /// Message boxes and modal forms owned by the SolidWorks window, counted while they are on screen.
    public class Dialog
    {
        private readonly ISwApplication app;
        private int openBoxes;

        public Dialog(ISwApplication app)
        {
            this.app = app;
        }

        /// A message box or host form is on screen.
        public bool IsOpen => Volatile.Read(ref openBoxes) > 0;

        public MessageBoxResult_e Error(string message) => Show(message, MessageBoxIcon_e.Error, MessageBoxButtons_e.Ok);

        public MessageBoxResult_e Info(string message) => Show(message, MessageBoxIcon_e.Info, MessageBoxButtons_e.Ok);

        public MessageBoxResult_e Warning(string message) => Show(message, MessageBoxIcon_e.Warning, MessageBoxButtons_e.Ok);

        public bool Confirm(string message)
        {
            try
            {
                // Any answer other than Yes counts as a refusal.
                return Show(message, MessageBoxIcon_e.Question, MessageBoxButtons_e.YesNo) == MessageBoxResult_e.Yes;
            }
            catch (Exception ex)
            {
                SyncLog.Write("Could not show the confirm dialog", ex);
                // A failure to show the box counts as No, so the confirmed action never runs.
                return false;
            }
        }

        /// Creates the form, shows it modally owned by the SolidWorks window, and reads the result
        /// before the form is disposed. The synchronization context is restored afterwards.
        public TResult ShowModal<TForm, TResult>(Func<TForm> createForm, Func<TForm, TResult> readResult)
            where TForm : Form
        {
            // Counted before the form is created, so IsOpen is already true during construction,
            // layout and the modal loop.
            Interlocked.Increment(ref openBoxes);
            try
            {
                return KeepingSynchronizationContext(delegate
                {
                    using (var form = createForm())
                    {
                        UseSystemText(form);
                        // Blocks until the form closes. The owner keeps it above the SolidWorks
                        // window and disables that window meanwhile.
                        form.ShowDialog(new OwnerWindow(app.WindowHandle));
                        // Read inside the using block, because the controls are disposed once it
                        // ends.
                        return readResult(form);
                    }
                });
            }
            finally { Interlocked.Decrement(ref openBoxes); }
        }

        private static void UseSystemText(Form form)
        {
            form.Font = SystemFonts.MessageBoxFont;
            UseGdiText(form);
        }

        /// GDI text rendering on every link label, label and button, recursing through the controls.
        private static void UseGdiText(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                if (control is LinkLabel links) links.UseCompatibleTextRendering = false;
                else if (control is Label label) label.UseCompatibleTextRendering = false;
                else if (control is ButtonBase button) button.UseCompatibleTextRendering = false;
                // Recurses into every control, not only labels and buttons, so nested panels and
                // group boxes are reached too.
                UseGdiText(control);
            }
        }

        /// Runs the function and restores the synchronization context that was current before it.
        internal static T KeepingSynchronizationContext<T>(Func<T> run)
        {
            // Captured before the call so that a context installed while the modal loop ran does
            // not outlive the dialog.
            var previous = SynchronizationContext.Current;
            try { return run(); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        /// Shows a message box through the application, counted as open while it is on screen.
        private MessageBoxResult_e Show(string message, MessageBoxIcon_e icon, MessageBoxButtons_e buttons)
        {
            // Incremented before the call and decremented in finally, so the count returns to its
            // earlier value even when the box throws.
            Interlocked.Increment(ref openBoxes);
            try { return app.ShowMessageBox(message, icon, buttons); }
            finally { Interlocked.Decrement(ref openBoxes); }
        }

        public void TryError(string message)
        {
            try { Error(message); }
            catch (Exception ex) { SyncLog.Write("Could not show the error dialog", ex); }
        }

        public void TryError(string lead, Exception ex)
        {
            // The lead is joined to the message as it stands, with no separator added, so the
            // caller supplies any trailing space or colon.
            try { Error(lead + ex.Message); }
            catch (Exception e) { SyncLog.Write("Could not show the error dialog", e); }
        }

        /// Wraps a window handle as the owner of a modal form.
        private sealed class OwnerWindow : IWin32Window
        {
            public OwnerWindow(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; }
        }
    }
}
