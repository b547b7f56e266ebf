/*
 * Checks that loading the add-in registers its five commands, each with an icon, and starts a
 * session marker, and that unloading removes the marker and the commands. The assembly attribute
 * turns off parallel runs, since tests share one UI thread, one server port and one marker folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SolidWorks.Interop.swpublished;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelteRa.Tests
{
    public class AddInTests
    {
        [Fact]
        public void LoadingTheAddInRegistersItsCommandsAndUnloadingEndsTheSession() => TestHost.OnUiThread(() =>
        {
            var host = new TestHost();
            ISwAddin addIn = new LinkageSyncSwAddIn();

            Assert.True(addIn.ConnectToSW(host.App, 1));

            Assert.Equal(new[] { "Link Bike", "Sync All", "Sync Changes", "Bike Overview", "Draw Linkage Points" },
                host.App.Commands.Select(command => command.Title));
            Assert.All(host.App.Commands, command => Assert.NotEmpty(command.Icon));
            // The marker is written in the background, so the test polls for it instead of
            // checking right after connect.
            string marker = WaitForMarker();
            Assert.NotNull(marker);

            addIn.DisconnectFromSW();

            Assert.False(File.Exists(marker));
            Assert.Empty(host.App.Commands);
        });

        // the session marker this process writes in the background once the session starts
        internal static string WaitForMarker()
        {
            // Only markers carrying this process's id match, so other processes' markers in the
            // same folder are ignored. The loop polls 100 times at 50 ms, about five seconds,
            // before giving up with null.
            string pattern = "session-" + Process.GetCurrentProcess().Id + "-*.json";
            for (int wait = 0; wait < 100; wait++)
            {
                string marker = Directory.Exists(Diagnostics.SynFolder)
                    ? Directory.GetFiles(Diagnostics.SynFolder, pattern).FirstOrDefault() : null;
                if (marker != null) return marker;
                Thread.Sleep(50);
            }
            return null;
        }
    }
}
