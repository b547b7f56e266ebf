/*
 * Tests the Draw Linkage Points command, whose property page the test drives through App.ShowPage
 * by picking choices and closing the page. After Sync All, the draw must leave a sketch on the
 * picked plane with one point per synced point, tied to the syn variables. Picking something that
 * is not a plane is refused. A part without synced points, or a closed document, ends in a
 * message, and the missing-points case is also sent as a diagnostics report.
 */
using System.Linq;
using SolidWorks.StandIn;
using Xarial.XCad.Base.Enums;
using Xarial.XCad.SolidWorks.Features;
using Xarial.XCad.UI.PropertyPage.Enums;
using Xarial.XCad.UI.PropertyPage.Structures;
using Xunit;

namespace WelteRa.Tests
{
    public class DrawTests : System.IDisposable
    {
        private readonly TestHost host = new TestHost();

        public DrawTests()
        {
            // the add-in is loaded by each test, on the thread that pumps its messages
            host.StartServer();
        }

        public void Dispose() => host.Dispose();

        /// <summary>
        /// Clicks the command without pumping for a new message box, unlike host.Click.
        /// </summary>
        private void Draw() => host.App.Commands.First(command => command.Title == "Draw Linkage Points").Click();

        [Fact]
        public void ADrawAfterASyncPutsEverySyncedPointOnThePickedPlaneTiedToItsVariables() => TestHost.OnUiThread(() =>
        {
            host.Load();
            host.Click("Link Bike", host.Passcode);
            // Answers No to the yes/no box Sync All shows; the other test files leave the default
            // Yes.
            host.Answer = MessageBoxResult_e.No;
            host.Click("Sync All");
            string preselected = null;
            host.App.ShowPage = page =>
            {
                // Records the selection the page opens with, which the test expects to be Right
                // Plane.
                preselected = ((ISwFeature)page.Selection).Feature.Name;
                // Pick returns null when the choice is accepted and a reason text when it is
                // refused.
                Assert.Null(page.Pick(page.Choices().First(choice => choice.Name == "Top Plane")));
                page.Close(PageCloseReasons_e.Okay);
            };

            Draw();

            Assert.Equal("Right Plane", preselected);
            StandInSketch sketch = host.Part.Sketches.Single();
            Assert.Equal("Top Plane", sketch.Plane.Name);
            Bike bike = TestHost.LoadBike();
            Assert.Equal(16, sketch.Points.Count);
            for (int i = 0; i < 16; i++)
            {
                // Sketch coordinates are in metres and the bike's points in millimetres, hence the
                // factor 1000, compared to three decimal places.
                Assert.Equal(bike.points[i, 0], sketch.Points[i].X * 1000, 3);
                Assert.Equal(bike.points[i, 1], sketch.Points[i].Y * 1000, 3);
            }
            // No sketch is left open for editing after the draw.
            Assert.Null(host.Part.ActiveSketch);

            // tied: a new value of the variable moves its point
            int p3x = host.Part.Equations.FindIndex(equation => equation.TextIn(host.Part.ActiveConfig).StartsWith("\"syn_p3_x\""));
            host.Part.set_Equation(p3x, "\"syn_p3_x\" = -250");
            host.Part.EditRebuild3();
            // After the rebuild, point 3 sits at x = -250 mm while its y is unchanged, which shows
            // the point follows its variables.
            Assert.Equal(-250, sketch.Points[3].X * 1000, 3);
            Assert.Equal(bike.points[3, 1], sketch.Points[3].Y * 1000, 3);
        });

        [Fact]
        public void ThePageRefusesWhatIsNotAPlaneAndStaysOpenWhenNothingIsPicked() => TestHost.OnUiThread(() =>
        {
            host.Load();
            PageClosingArg refused = null;
            string reason = null;
            host.App.ShowPage = page =>
            {
                // Origin is not a plane or a flat face, so Pick returns the reason; Pick(null)
                // then leaves nothing picked.
                reason = page.Pick(page.Choices().First(choice => choice.Name == "Origin"));
                page.Pick(null);
                // With nothing picked, OK is refused: the returned argument sets Cancel to keep
                // the page open and carries an error title. The Cancel close that follows then
                // ends the page.
                refused = page.Close(PageCloseReasons_e.Okay);
                page.Close(PageCloseReasons_e.Cancel);
            };

            Draw();

            Assert.Equal("Only a plane or a flat face can hold a sketch.", reason);
            Assert.True(refused.Cancel);
            Assert.Equal("No sketch plane", refused.ErrorTitle);
            Assert.Empty(host.Part.Sketches);
            // A refused pick shows no message box.
            Assert.Empty(host.Messages);
        });

        [Fact]
        public void ADrawOnAPartWithNoSyncedPointsFailsWithItsTextAndReportsIt() => TestHost.OnUiThread(() =>
        {
            host.Load();
            host.App.ShowPage = page => page.Close(PageCloseReasons_e.Okay);

            Draw();

            // Without Sync All the part has no syn_pN variables, so the draw shows this text and
            // reports it as the stack.
            Assert.Equal("The part has no synced linkage points.\n\nRun Sync All first, so the part holds the syn_pN_x and syn_pN_y variables.", host.LastMessage);
            Assert.Empty(host.Part.Sketches);
            TestHost.PumpUntil(() => host.Server.DiagnosticsReports.Count > 0);
            Assert.Contains("\"stack\":\"Draw failed while reading the synced points: The part has no synced linkage points.\"", host.Server.DiagnosticsReports.Single());

            // With no active part, the draw ends in the closed-document message instead.
            host.App.ActivePart = null;
            Draw();
            Assert.StartsWith("The document was closed before the sketch plane could be chosen.", host.LastMessage);
        });
    }
}
