using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.swpublished;
using SolidWorks.StandIn;
using SolidWorks.StandIn.Server;
using Xarial.XCad.Base.Enums;
using Xarial.XCad.SolidWorks;

namespace WelteRa.Tests
{
    // The stand-in host with an open part, whose message boxes are recorded and answered by the test.
    internal sealed class TestHost : IDisposable
    {
        public const int Port = 5391;

        static TestHost()
        {
            // read once by the add-in, so set before anything touches it
            Environment.SetEnvironmentVariable("SYN_API_URL", "http://127.0.0.1:" + Port);
            Environment.SetEnvironmentVariable("SYN_UPDATE_MANIFEST_URL", "http://127.0.0.1:" + Port + "/cad-plugins/update-info.json");
        }

        public readonly StandInApp App = new StandInApp();
        public readonly List<string> Messages = new List<string>();
        public MessageBoxResult_e Answer = MessageBoxResult_e.Yes;

        public TestHost()
        {
            App.MessageBox = (message, icon, buttons) =>
            {
                lock (Messages) Messages.Add(message);
                return buttons == MessageBoxButtons_e.YesNo ? Answer : MessageBoxResult_e.Ok;
            };
            App.NewPart();
        }

        public StandInPart Part => App.ActivePart;
        public string LastMessage { get { lock (Messages) return Messages.Count == 0 ? null : Messages[Messages.Count - 1]; } }

        // the application the add-in's services are handed on connect
        public ISwApplication Connect()
        {
            var bare = new BareAddIn();
            bare.ConnectToSW(App, 0);
            return bare.Application;
        }

        public EquationService Equations()
        {
            ISwApplication app = Connect();
            return new EquationService(app, new Dialog(app));
        }

        // Mono's WinForms posts the work of every synchronization context to the thread that made the first one,
        // so whatever loads the add-in runs on that one thread, as in the host
        private static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();
        private static readonly Lazy<Thread> uiThread = new Lazy<Thread>(() =>
        {
            var thread = new Thread(() => { foreach (Action work in uiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        });

        public static void OnUiThread(Action test)
        {
            ExceptionDispatchInfo failure = null;
            using (var done = new ManualResetEventSlim())
            {
                uiWork.Add(() =>
                {
                    try { test(); }
                    catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
                    finally { done.Set(); }
                });
                _ = uiThread.Value;
                done.Wait();
            }
            failure?.Throw();
        }

        public static string DataFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bikes.json");

        public static Bike LoadBike() => JObject.Parse(File.ReadAllText(DataFile))["bikes"][0]["bike"].ToObject<Bike>();

        // the bike server on its own copy of the data file, with a manifest file when one is given
        public BikeServer Server;
        public string ServerData;
        private ISwAddin addIn;

        public BikeServer StartServer(string manifestPath = null, double tokenSeconds = 3600)
        {
            StopServer();
            ServerData = Path.GetTempFileName();
            File.Copy(DataFile, ServerData, true);
            Server = new BikeServer(Port, ServerData, manifestPath, TimeSpan.FromSeconds(tokenSeconds));
            Server.Start();
            return Server;
        }

        public string Passcode => Server.Passcodes["bk-2041"];

        // the add-in loaded as the host loads it
        public void Load()
        {
            addIn = new LinkageSyncSwAddIn();
            addIn.ConnectToSW(App, 1);
        }

        // clicks a command and pumps the host's messages until a new message box has been answered
        public string Click(string title, string passcode = null)
        {
            int seen = Messages.Count;
            using (WhenOpen<PasscodeForm>(form =>
            {
                Descendants(form).OfType<TextBox>().First().Text = passcode;
                form.DialogResult = DialogResult.OK;
            }))
            {
                App.Commands.First(command => command.Title == title).Click();
                PumpUntil(() => Messages.Count > seen);
            }
            return LastMessage;
        }

        // answers a modal form from inside its own message loop, once it is open
        public static IDisposable WhenOpen<TForm>(Action<TForm> answer) where TForm : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<TForm>().FirstOrDefault(open => open.Visible);
                if (form == null) return;
                timer.Stop();
                answer(form);
            };
            timer.Start();
            return timer;
        }

        public static void PumpUntil(Func<bool> done, int rounds = 500)
        {
            for (int wait = 0; wait < rounds && !done(); wait++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static IEnumerable<Control> Descendants(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

        public void Dispose()
        {
            addIn?.DisconnectFromSW();
            addIn = null;
            StopServer();
        }

        private void StopServer()
        {
            Server?.Stop();
            if (ServerData != null) File.Delete(ServerData);
        }

        private sealed class BareAddIn : SwAddInEx { }
    }
}
