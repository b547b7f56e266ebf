/*
 * Checks failure reporting to the server's diagnostics endpoint. The first test fakes a session
 * left behind by an exited process: a marker file named with that process's id, plus log lines
 * tagged with the session. Loading the add-in must then send one crash report, remove the marker,
 * and send nothing more on the next load. The second test makes the host's message box throw
 * during Bike Overview and checks both the text shown and the report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WelteRa.Tests
{
    public class DiagnosticsTests : IDisposable
    {
        private readonly TestHost host = new TestHost();

        public void Dispose() => host.Dispose();

        [Fact]
        public void ASessionLeftByADeadProcessIsReportedOnceAsACrashWithItsLogScrubbed() => TestHost.OnUiThread(() =>
        {
            host.StartServer();
            int deadProcess;
            // Starts a short-lived process and waits for it to exit, so its id belongs to a
            // process that has already ended.
            using (Process gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }))
            {
                gone.WaitForExit();
                deadProcess = gone.Id;
            }
            string session = Guid.NewGuid().ToString("N");
            // The tag is the first 8 characters of the session id in brackets, the prefix every
            // log line of the session carries.
            string tag = "[" + session.Substring(0, 8) + "] ";
            Directory.CreateDirectory(Diagnostics.SynFolder);
            string marker = Path.Combine(Diagnostics.SynFolder, "session-" + deadProcess + "-" + session + ".json");
            // startedAt is five minutes back and the log times four minutes back, placing the
            // session and its lines in the past.
            File.WriteAllText(marker, new JObject { ["sessionId"] = session, ["startedAt"] = DateTime.UtcNow.AddMinutes(-5), ["processId"] = deadProcess, ["addinVersion"] = "1.0.0" }.ToString());
            string time = DateTime.Now.AddMinutes(-4).ToString("yyyy-MM-dd HH:mm:ss.fff ");
            // Writes five lines. The report below keeps only three, dropping the line with sketch
            // point coordinates and the line with a file path.
            File.AppendAllText(SyncLog.FilePath, time + tag + "session " + session + " start\n"
                + time + tag + "linked record bk-2041\n"
                + time + tag + "p3(-210, 160.5) is sketch point 4-4\n"
                + time + tag + "Opened C:\\Users\\rider\\bike.sldprt\n"
                + time + tag + "Command SyncAll\n");

            host.Load();
            TestHost.PumpUntil(() => host.Server.DiagnosticsReports.Count > 0);
            // Dispose unloads the add-in and stops the server, and the reports the server recorded
            // stay readable afterwards.
            host.Dispose();

            JObject report = JObject.Parse(host.Server.DiagnosticsReports.Single());
            Assert.Equal("crash", (string)report["kind"]);
            Assert.Equal("SOLIDWORKS stopped without unloading the syn add-in. Last add-in step: Command SyncAll", (string)report["message"]);
            Assert.Equal("bk-2041", (string)report["recordId"]);
            Assert.Equal(new[] { "session " + session + " start", "linked record bk-2041", "Command SyncAll" },
                report["logLines"].Select(line => ((string)line).Substring(time.Length + tag.Length)));
            Assert.False(File.Exists(marker));

            // the next start finds nothing left to report
            host.Load();
            // Waits at most 100 rounds of 20 ms for a second report, then expects there is still
            // just one.
            TestHost.PumpUntil(() => host.Server.DiagnosticsReports.Count > 1, 100);
            Assert.Single(host.Server.DiagnosticsReports);
        });

        [Fact]
        public void ACommandThatThrowsIsReportedAndShown() => TestHost.OnUiThread(() =>
        {
            host.StartServer();
            host.Load();
            host.App.MessageBox = (message, icon, buttons) =>
            {
                // Only the overview box, whose text starts with the bike's name, throws; the box
                // answering the passcode is recorded as usual.
                if (message.StartsWith("Ardent Trailhawk")) throw new InvalidOperationException("the host could not show the box");
                host.Messages.Add(message);
                return Xarial.XCad.Base.Enums.MessageBoxResult_e.Ok;
            };
            host.Click("Link Bike", host.Passcode);

            // The user sees the exception's message, while the report carries the type-qualified
            // exception text.
            Assert.Equal("Bike Overview failed: the host could not show the box", host.Click("Bike Overview"));
            TestHost.PumpUntil(() => host.Server.DiagnosticsReports.Count > 0);
            Assert.Contains(host.Server.DiagnosticsReports, body => (string)JObject.Parse(body)["message"]
                == "Bike Overview failed: System.InvalidOperationException: the host could not show the box");
        });
    }
}
