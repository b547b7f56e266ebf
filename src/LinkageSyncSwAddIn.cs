/*
 * Connects a SOLIDWORKS add-in that registers five Linkage Sync commands and sends every click
 * through Guarded, so an exception is logged, reported and shown instead of reaching the host.
 * Commands that call the server hand their query to Background, which runs it on a pool thread and
 * posts the handler for its result through SwThread. OnHostThread writes a log line and drops any
 * work whose Post returns false. OnConnect must run before any command, because it creates the
 * dialog, api, equations, sketches, swThread and page fields that all commands share. It also
 * starts an update check, whose offer is later shown through the same posting path.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using Xarial.XCad.Base.Attributes;
using Xarial.XCad.SolidWorks;
using Xarial.XCad.UI.Commands;

namespace WelteRa
{
    /// The add-in SOLIDWORKS loads: it starts the session, wires each command to the services and checks for updates.
    [ComVisible(true), Guid("0b6d8e3a-5c2f-4d7e-9a41-7f3c2e8b1d64")]
    public class LinkageSyncSwAddIn : SwAddInEx
    {
        /// <summary>
        /// Handed to every update call and to the update dialog beside the offered version, and
        /// written to the log on connect.
        /// </summary>
        public const string Version = "1.0.0";

        /// <summary>
        /// Shown by Sync All, Sync Changes and Bike Overview whenever their query returns null.
        /// </summary>
        const string Offline = "The bike could not be fetched. Check your connection, or link the bike again with a new one-time passcode.";
        /// <summary>
        /// Asked only when there is more than one size or configuration, so a single-size sync
        /// never shows this question.
        /// </summary>
        const string SizesQuestion = "Write each bike size into a configuration of its own?";

        /// <summary>
        /// OnCommandClick switches on these members. A new member also needs a case there, or
        /// clicking it writes only the log line.
        /// </summary>
        [Title("Linkage Sync")]
        public enum Commands_e
        {
            [Title("Link Bike"), Icon(typeof(Icons), nameof(Icons.Setup))]
            LinkBike,
            [Title("Sync All"), Icon(typeof(Icons), nameof(Icons.Download))]
            SyncAll,
            [Title("Sync Changes"), Icon(typeof(Icons), nameof(Icons.Repeat))]
            SyncChanges,
            [Title("Bike Overview"), Icon(typeof(Icons), nameof(Icons.Overview))]
            BikeOverview,
            [Title("Draw Linkage Points"), Icon(typeof(Icons), nameof(Icons.Points))]
            DrawLinkagePoints
        }

        private Dialog dialog;
        private ApiService api;
        private EquationService equations;
        private SketchService sketches;
        private SwThread swThread;
        private DrawPointsPage drawPointsPage;

        /// <summary>
        /// The services are created before the command group is added, so a click never finds a
        /// null field. The update check goes to Task.Run, so connecting does not wait on it.
        /// </summary>
        public override void OnConnect()
        {
            Diagnostics.StartSession();
            UpdateService.DeleteOldDownloads(Version);
            dialog = new Dialog(Application);
            api = new ApiService();
            equations = new EquationService(Application, dialog);
            sketches = new SketchService();
            swThread = new SwThread();
            // Exceptions from the page's own handler go through ReportFailure under the same title
            // that Guarded would use.
            drawPointsPage = new DrawPointsPage(this, ex => ReportFailure("Draw Linkage Points", ex));
            CommandManager.AddCommandGroup<Commands_e>().CommandClick += OnCommandClick;
            SyncLog.Write("Add-in " + Version + " connected on " + SyncLog.DescribeThread());
            Task.Run(CheckForUpdate);
        }

        /// <summary>
        /// Null checks cover an OnConnect that failed part way. Once swThread is stopped, any
        /// result that arrives later is dropped by OnHostThread.
        /// </summary>
        public override void OnDisconnect()
        {
            drawPointsPage?.Detach();
            swThread?.Stop();
            SyncLog.Write("Add-in unloaded");
            Diagnostics.EndSession();
        }

        /// <summary>
        /// Logged outside Guarded, so the click is recorded even when the command throws.
        /// </summary>
        private void OnCommandClick(Commands_e command)
        {
            SyncLog.Write("Command " + command);
            Guarded(command.ToString(), delegate
            {
                switch (command)
                {
                    case Commands_e.LinkBike: LinkBike(); break;
                    case Commands_e.SyncAll: SyncAll(); break;
                    case Commands_e.SyncChanges: SyncChanges(); break;
                    case Commands_e.BikeOverview: BikeOverview(); break;
                    case Commands_e.DrawLinkagePoints: DrawLinkagePoints(); break;
                }
            });
        }

        /// <summary>
        /// The second lambda reads Passcode while the form still exists. Null means the user
        /// cancelled, and in that case no request is sent.
        /// </summary>
        private void LinkBike()
        {
            string otp = dialog.ShowModal(() => new PasscodeForm(),
                form => form.DialogResult == DialogResult.OK ? form.Passcode : null);
            if (otp == null) return;
            // The passcode is trimmed before sending, so spaces copied along with it do no harm. A
            // null bike name is treated as a rejected passcode.
            Background("Link Bike", () => api.GetAccessToken(otp.Trim()), bikeName =>
            {
                if (bikeName == null) dialog.Error("The passcode was not accepted. Create a new one-time passcode for the bike and try again.");
                else dialog.Info("This part is linked to " + bikeName + ".");
            });
        }

        /// <summary>
        /// The early checks avoid a server call when there is no link or no part. The part is read
        /// again when the result arrives, because the active part at that moment is the one that
        /// gets written.
        /// </summary>
        private void SyncAll()
        {
            if (!IsLinked() || ActiveModel() == null) return;
            Background("Sync All", () => api.QueryBike(), bike =>
            {
                if (bike == null) { dialog.Error(Offline); return; }
                // The question depends on the bike: one size skips it and writes a single set of
                // values.
                bool syncSizes = bike.geometry.GetNumberSizes() > 1 && dialog.Confirm(SizesQuestion);
                equations.SetGeometry(bike, syncSizes, ActiveModel());
            });
        }

        /// <summary>
        /// Unlike Sync All, this asks about sizes only when the open part has more than one
        /// configuration. For example, configurations S, M and L give 3, which is more than 1, so
        /// the question is asked.
        /// </summary>
        private void SyncChanges()
        {
            if (!IsLinked() || ActiveModel() == null) return;
            Background("Sync Changes", () => api.QueryChanges(), changes =>
            {
                if (changes == null) { dialog.Error(Offline); return; }
                ModelDoc2 model = ActiveModel();
                bool syncSizes = model != null && ((string[])model.GetConfigurationNames()).Length > 1 && dialog.Confirm(SizesQuestion);
                // The summary appears only when SetAtomic succeeded and everything was written.
                // The count adds the entries of both arrays, so 2 points and 1 geometry entry show
                // "Synced 3 changed values."
                if (equations.SetAtomic(changes, syncSizes, model) && equations.WroteEverything)
                {
                    int changed = changes.points.Length + changes.geometry.Length;
                    dialog.Info(changed == 0 ? "Nothing changed since the last sync." : $"Synced {changed} changed values.");
                }
            });
        }

        /// <summary>
        /// No part is needed here, only a valid link. A bike with no geometry names shows an empty
        /// sizes list instead of throwing.
        /// </summary>
        private void BikeOverview()
        {
            if (!IsLinked()) return;
            Background("Bike Overview", () => api.QueryBike(keepBaseline: true), bike =>
            {
                if (bike == null) { dialog.Error(Offline); return; }
                dialog.Info($"{bike.brand} {bike.modelName} {bike.modelYear}\nVersion: {bike.version}\nAuthor: {bike.author}, {bike.company}"
                    + $"\nSizes: {string.Join(", ", bike.geometry?.name ?? new string[0])}\nRecord: {api.RecordId}\nLink expires: {api.GetTokenExpiry()}");
            });
        }

        private void DrawLinkagePoints()
        {
            // ShowPropPage returns text when the page cannot be shown. Otherwise the callback runs
            // with the user's target, and a null target does nothing.
            string problem = drawPointsPage.ShowPropPage(target =>
            {
                if (target == null) return;
                // Taken before drawing and passed to the report together with the error text.
                long mark = SyncLog.Mark();
                string error = sketches.DrawPoints(ActiveModel(), target);
                if (error != null)
                {
                    dialog.Error(error);
                    Diagnostics.ReportDrawError(api, error, mark);
                }
            });
            if (problem != null) dialog.Error(problem);
        }

        /// <summary>
        /// A missing link is checked before expiry, so a user who has never linked sees the link
        /// message rather than the expiry one.
        /// </summary>
        private bool IsLinked()
        {
            if (api.IsMissingAuth())
            {
                dialog.Error("No bike is linked yet. Use Link Bike with the bike's one-time passcode first.");
                return false;
            }
            if (api.IsTokenExpired())
            {
                dialog.Error("The link to the bike has expired. Use Link Bike with a new one-time passcode.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Shows the error itself as a side effect. Callers only need to return when they get null.
        /// </summary>
        private ModelDoc2 ActiveModel()
        {
            ModelDoc2 model = (ModelDoc2)Application.Documents.Active?.Model;
            if (model == null) dialog.Error("No part is open. Open the part to sync the bike into.");
            return model;
        }

        //the query runs off the host's thread; what it returns is handled back on it
        private void Background<T>(string title, Func<Task<T>> query, Action<T> then)
        {
            // GetAwaiter().GetResult() rethrows the query's own exception on the host thread,
            // inside Guarded. A failed query is therefore reported like a failed command, with its
            // original exception rather than an AggregateException.
            Task.Run(query).ContinueWith(done => OnHostThread(title, () => then(done.GetAwaiter().GetResult())));
        }

        /// <summary>
        /// The posted action runs outside OnCommandClick's try, so it is wrapped in Guarded again.
        /// </summary>
        private void OnHostThread(string title, Action action)
        {
            if (!swThread.Post(() => Guarded(title, action)))
            {
                SyncLog.Write(title + " was dropped, since the add-in is unloading");
            }
        }

        private void Guarded(string title, Action action)
        {
            try { action(); }
            catch (Exception ex) { ReportFailure(title, ex); }
        }

        /// <summary>
        /// The failure is logged first, then sent with Diagnostics.ReportException, and only then
        /// shown to the user.
        /// </summary>
        private void ReportFailure(string title, Exception ex)
        {
            SyncLog.Write(title + " failed", ex);
            Diagnostics.ReportException(api, ex, title + " failed");
            dialog.TryError(title + " failed: ", ex);
        }

        /// <summary>
        /// ConfigureAwait(false) lets the check continue on a pool thread, which is why the offer
        /// goes through OnHostThread. An offer that was dismissed earlier is not shown.
        /// </summary>
        private async Task CheckForUpdate()
        {
            UpdateOffer offer = await UpdateService.CheckForUpdate(Version).ConfigureAwait(false);
            if (offer != null && !offer.Dismissed)
            {
                OnHostThread("The update check", () => OfferUpdate(offer));
            }
        }

        //a box or form already on screen goes first, so the offer waits until it is closed
        private void OfferUpdate(UpdateOffer offer)
        {
            // Retries about once a second through a fresh post. For example, a box closed after
            // 2.5 s lets the offer appear on the third check.
            if (dialog.IsOpen)
            {
                Task.Delay(1000).ContinueWith(_ => OnHostThread("The update check", () => OfferUpdate(offer)));
                return;
            }
            UpdateChoice_e choice = dialog.ShowModal(
                () => new UpdateDialog(offer.Version, Version, offer.Url, () => UpdateService.DownloadInstaller(offer), SyncLog.Write),
                form => form.Choice);
            SyncLog.Write("Update " + offer.Version + " offered, the user chose " + choice);
            // Only Skip records a dismissal, so any other choice leaves the version to be offered
            // again on a later check.
            if (choice == UpdateChoice_e.Skip)
            {
                UpdateService.Dismiss(offer.Version);
            }
        }
    }
}
