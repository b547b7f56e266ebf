/*
 * Clicks each add-in command through the test host and checks the message box text it ends with.
 * The tests cover linking by passcode, Sync All building one configuration per size, Sync Changes
 * writing only changed values, and the overview. They also cover refusals before linking, with no
 * part open, after the link expires, and on a part lacking the variables. The constructor starts a
 * fresh server, each test loads the add-in on the UI thread, and Dispose unloads it and stops the
 * server.
 */
using System.IO;
using Xunit;

namespace WelteRa.Tests
{
    public class CommandTests : System.IDisposable
    {
        private readonly TestHost host = new TestHost();

        public CommandTests()
        {
            // the add-in is loaded by each test, on the thread that pumps its messages
            host.StartServer();
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void LinkBikeShowsTheBikesNameOrRefusesTheCode() => TestHost.OnUiThread(() =>
        {
            host.Load();
            // Click types the given text into the passcode form; both a wrong code and an empty
            // one get the refusal.
            Assert.StartsWith("The passcode was not accepted.", host.Click("Link Bike", "12345678"));
            Assert.StartsWith("The passcode was not accepted.", host.Click("Link Bike", ""));
            Assert.Equal("This part is linked to Ardent Trailhawk 29 2026.", host.Click("Link Bike", host.Passcode));
        });

        [Fact]
        public void SyncAllWritesTheBikeIntoOneConfigurationPerSizeAndSyncChangesWritesWhatChanged() => TestHost.OnUiThread(() =>
        {
            host.Load();
            host.Click("Link Bike", host.Passcode);

            Assert.Equal("All bike variables successfully set", host.Click("Sync All"));
            // Three configurations for S, M and L. The 53 equations are 16 points times x and y,
            // which is 32, plus 21 geometry variables.
            Assert.Equal(3, host.Part.Configurations.Count);
            Assert.Equal(53, host.Part.Equations.Count);

            // Raises the M stem length from 430 to 435 in the server's data, so Sync Changes has
            // exactly one value to write.
            File.WriteAllText(host.ServerData, File.ReadAllText(host.ServerData).Replace("\"stl\": [400, 430, 460]", "\"stl\": [400, 435, 460]"));
            Assert.Equal("Synced 1 changed values.", host.Click("Sync Changes"));
            // The new value belongs to size M, so the M configuration is shown before syn_stl is
            // read.
            host.Part.ShowConfiguration2("M");
            Assert.Equal(435, host.Part.Variables()["syn_stl"]);
            // The previous Sync Changes moved the baseline, so repeating it finds nothing.
            Assert.Equal("Nothing changed since the last sync.", host.Click("Sync Changes"));
        });

        [Fact]
        public void BikeOverviewShowsTheLinkedBikeWithoutMovingTheBaseline() => TestHost.OnUiThread(() =>
        {
            host.Load();
            host.Click("Link Bike", host.Passcode);
            host.Click("Sync All");
            // The head angle changes for all three sizes. Sync Changes after the overview still
            // reports it as one changed value, which shows the overview left the baseline where it
            // was.
            File.WriteAllText(host.ServerData, File.ReadAllText(host.ServerData).Replace("\"hta\": [64.5, 64.5, 64.5]", "\"hta\": [64, 64, 64]"));

            string overview = host.Click("Bike Overview");

            Assert.StartsWith("Ardent Trailhawk 29 2026\nVersion: 3", overview);
            Assert.Contains("\nRecord: bk-2041\nLink expires: ", overview);
            Assert.Equal("Synced 1 changed values.", host.Click("Sync Changes"));
        });

        [Fact]
        public void SyncingBeforeLinkingOrWithNoPartOpenEndsInAMessage() => TestHost.OnUiThread(() =>
        {
            host.Load();
            Assert.StartsWith("No bike is linked yet.", host.Click("Sync All"));
            Assert.StartsWith("No bike is linked yet.", host.Click("Sync Changes"));
            host.Click("Link Bike", host.Passcode);
            // Clearing the active part after linking lets Sync All reach the no-part check.
            host.App.ActivePart = null;
            Assert.StartsWith("No part is open.", host.Click("Sync All"));
        });

        [Fact]
        public void AnExpiredLinkIsRefusedBeforeAnyQuery() => TestHost.OnUiThread(() =>
        {
            // Restarts the server so tokens last one second; the 1200 ms sleep below outlasts
            // that.
            host.StartServer(tokenSeconds: 1);
            host.Load();
            host.Click("Link Bike", host.Passcode);
            System.Threading.Thread.Sleep(1200);

            Assert.StartsWith("The link to the bike has expired.", host.Click("Sync All"));
            Assert.StartsWith("The link to the bike has expired.", host.Click("Bike Overview"));
        });

        [Fact]
        public void SyncChangesOnAPartWithoutTheVariablesSaysTheyAreMissing() => TestHost.OnUiThread(() =>
        {
            host.Load();
            host.Click("Link Bike", host.Passcode);

            // The part is linked but was never synced, so it holds none of the syn variables and
            // Sync Changes refuses.
            Assert.Equal("Variables are missing. Please sync all data before attempting an update.", host.Click("Sync Changes"));
        });
    }
}
