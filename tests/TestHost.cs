using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using SolidWorks.StandIn;
using Xarial.XCad.Base.Enums;
using Xarial.XCad.SolidWorks;

namespace WelteRa.Tests
{
    // The stand-in host with an open part, whose message boxes are recorded and answered by the test.
    internal sealed class TestHost
    {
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

        public static Bike LoadBike() =>
            JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bikes.json")))["bikes"][0]["bike"].ToObject<Bike>();

        private sealed class BareAddIn : SwAddInEx { }
    }
}
