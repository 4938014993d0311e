/*
 * Tests of the window's connection cycle, each on its own program started through App: the startup
 * state, a connection that creates the eight VDGS parts, two quick clicks opening one client, the
 * failure message when there is no simulator, F12 toggling the debug line, recovery after the
 * simulator goes away, and Quit ending the program. Deleting the scenario file stands for the
 * simulator quitting, and rewriting it lets a later Connect succeed.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TeltaDex.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// The file exists, so a connection can be opened, but its only line is a comment and no
        /// aircraft is reported.
        /// </summary>
        private const string NO_AIRCRAFT_YET = "# the simulator reports no aircraft yet\n";

        [Fact]
        public void Start_OpensTheWindowDisconnected_WithLogoAndNoDebugLine()
        {
            using (App app = App.Start(null))
            {
                Assert.Equal("Connect", app.ButtonText);
                Assert.Equal("VDGS: Disconnected", app.Status);
                Assert.False(app.Ui(() => app.Find("lblDist").Visible));
                // Single also checks that exactly one PictureBox sits inside the panels.
                Assert.NotNull(app.Ui(() => app.Form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<PictureBox>()).Single().Image));
            }
        }

        [Fact]
        public void Connect_ReadsQuit_CreatesTheEightParts_AndWaitsForAnAirport()
        {
            using (App app = App.StartConnected(NO_AIRCRAFT_YET))
            {
                app.Until(() => App.PART_TITLES.All(t => app.Objects(t).Count == 1), "the eight VDGS parts");
                Assert.Equal("Waiting for airport… (start a flight)", app.Status);
            }
        }

        [Fact]
        public void Connect_PressedTwiceBeforeTheOpenReply_KeepsOneSession()
        {
            using (App app = App.Start(NO_AIRCRAFT_YET))
            {
                // Read first so that the check counts only clients opened by this test.
                int before = app.Ui(() => SimConnect.SnapshotOpenClients());
                // Both clicks run in one call on the UI thread, so the second one happens before
                // any reply to the first can be handled there.
                app.Ui(() =>
                {
                    ((Button)app.Find("btnConnect")).PerformClick();
                    ((Button)app.Find("btnConnect")).PerformClick();
                });
                app.Until(() => app.ButtonText == "Quit", "the connection");
                Assert.Equal(before + 1, app.Ui(() => SimConnect.SnapshotOpenClients()));
            }
        }

        [Fact]
        public void Connect_WithNoSimulator_ShowsTheFailure_AndStaysDisconnected()
        {
            using (App app = App.Start(null))
            {
                // The click is posted without waiting because the failure opens a modal box, which
                // is then found by polling its text.
                app.ClickConnect();
                string text = null;
                App.Wait(() => (text = app.MessageBoxText()) != null, 15, () => "the message box");
                Assert.StartsWith("Connect fallita: ", text);

                app.CloseMessageBox();
                app.Until(() => app.MessageBoxText() == null, "the message box to close");
                Assert.Equal("VDGS: Disconnected", app.Status);
                Assert.Equal("Connect", app.ButtonText);
            }
        }

        [Fact]
        public void F12_ShowsTheDebugLine_AndASecondF12HidesIt()
        {
            using (App app = App.Start(null))
            {
                app.PressKey(Keys.F12);
                Assert.True(app.Ui(() => app.Find("lblDist").Visible));
                app.PressKey(Keys.F12);
                Assert.False(app.Ui(() => app.Find("lblDist").Visible));
            }
        }

        [Fact]
        public void SimulatorQuit_RemovesVehiclesAndParts_GoesDisconnected_AndConnectsAgain()
        {
            string scenario = App.UserAtStand(App.Stand("P208"), 40);
            JToken basc = App.Door("BASC");
            using (App app = App.StartConnected(scenario))
            {
                // An unset variable gives NaN, which equals neither 1 nor 0, so the waits below
                // only pass on a written value.
                Func<double> bascLvar = () => app.UserLvars().TryGetValue("L:DALRIRIO_DOOR_BASC", out double v) ? v : double.NaN;
                // With the aircraft 40 m short of P208, the program places all parts and three
                // service vehicles.
                app.Until(() => App.PART_TITLES.All(t => app.Objects(t).Count == 1) && app.Vehicles().Count == 3, "parts and vehicles");

                // The door family's variable is written once on this connection, and left at 0.
                app.WriteScenario(App.UserSouthOf(basc, (double)basc["openRadiusM"] - 5));
                app.Until(() => bascLvar() == 1.0, "the BASC door open");
                app.WriteScenario(App.UserSouthOf(basc, (double)basc["closeRadiusM"] + 10));
                app.Until(() => bascLvar() == 0.0, "the BASC door closed");

                // With the file gone the simulator counts as quit, and the window must return to
                // its disconnected state and remove what it created.
                File.Delete(app.ScenarioPath);
                app.Until(() => app.ButtonText == "Connect", "the disconnected window");
                Assert.Equal("VDGS: Disconnected", app.Status);
                Assert.EndsWith("— Disconnected", app.Title);
                Assert.Empty(App.PART_TITLES.SelectMany(app.Objects));
                Assert.Empty(app.Vehicles());

                // Restored before clicking, so the second Connect finds a simulator.
                app.WriteScenario(scenario);
                app.ClickConnect();
                app.Until(() => app.ButtonText == "Quit", "the second connection");

                // The door job works on the new connection too.
                app.WriteScenario(App.UserSouthOf(basc, (double)basc["openRadiusM"] - 5));
                app.Until(() => bascLvar() == 1.0, "the BASC door open on the second connection");
            }
        }

        [Fact]
        public void QuitButton_ClosesTheProgram()
        {
            using (App app = App.StartConnected(NO_AIRCRAFT_YET))
            {
                // On a connected window the same button reads Quit; Dispose then meets an already
                // closed form, which its catches allow.
                app.ClickConnect();
                App.Wait(() => !app.Running, 15, () => "the program to end");
            }
        }
    }
}
