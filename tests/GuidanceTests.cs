/*
 * Tests of docking guidance at LIME stand P208 and VDGS instance 1. The aircraft is placed
 * relative to the stop point, and each test checks both the status line and which parts stand
 * within 1 m of the instance. The tests cover messages along and across the stand line, the stand
 * lock's switch and release distances, the 5 km arming range, and an airport loaded from an
 * installed package. Parts not in use are expected at latitude and longitude 0 when guidance is
 * disarmed, and more than 100 m from the instance while armed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TeltaDex.Tests
{
    public class GuidanceTests
    {
        private const string GO = "dalririo_VDGS_04_GO";
        private const string SLOW = "dalririo_VDGS_04_SLOW";
        private const string STOP = "dalririo_VDGS_04_STOP";
        private const string CENTER = "dalririo_VDGS_04_CENTER";
        private const string L1 = "dalririo_VDGS_04_L1";
        private const string R1 = "dalririo_VDGS_04_R1";
        private const string L3 = "dalririo_VDGS_04_L3";
        private const string R3 = "dalririo_VDGS_04_R3";

        private static readonly JToken P208 = App.Stand("P208");
        private static readonly JToken P210 = App.Stand("P210");
        /// <summary>
        /// First throws if the airport file has no instance with id 1.
        /// </summary>
        private static readonly JToken Vdgs1 = App.Lime["vdgsInstances"].First(v => (int)v["id"] == 1);

        /// <summary>
        /// The part titles standing on a VDGS instance.
        /// </summary>
        private static string[] PartsOn(App app, JToken instance)
        {
            // A title counts as shown when any object of it is within 1 m of the instance. Sorting
            // lets the result be compared as a set.
            return App.PART_TITLES.Where(t => app.Objects(t).Any(o => App.DistanceM(o, instance) < 1.0)).OrderBy(t => t).ToArray();
        }

        /// <summary>
        /// With no titles given, the wait passes only when no part stands on the instance, as for
        /// WAIT and TOO FAR.
        /// </summary>
        private static void Expect(App app, string status, JToken instance, params string[] shown)
        {
            app.Until(() => app.Status.StartsWith("VDGS: " + status), status);
            app.Until(() => PartsOn(app, instance).SequenceEqual(shown.OrderBy(t => t)), "parts " + string.Join(",", shown) + " on the instance");
        }

        /// <summary>
        /// Unlike UserAtStand there is no nose offset: the result is the aircraft's reported
        /// position itself, measured along the stand's heading.
        /// </summary>
        private static double[] FromStop(JToken stand, double fwdM, double rightM)
        {
            return App.Offset((double)stand["stopLat"], (double)stand["stopLon"], fwdM, rightM, (double)stand["hdgTrue"]);
        }

        [Fact]
        public void FarFromLime_ShowsTheNearestAirport_AndPlacesNoPart()
        {
            double[] far = FromStop(P208, 0, 0);
            // 20 km due north of the stop point, which the status reports as LIME 20.0km.
            far = App.Offset(far[0], far[1], 20000, 0, 0);
            using (App app = App.StartConnected(App.User(far[0], far[1])))
            {
                app.Until(() => app.Status.StartsWith("Nearest VDGS DB: LIME 20.0km"), "the nearest airport");
                app.Until(() => App.PART_TITLES.All(t => app.Objects(t).Count == 1), "the parts");
                // Every part must be parked at latitude and longitude 0.
                Assert.All(App.PART_TITLES.SelectMany(app.Objects), o => Assert.True(o.Lat == 0.0 && o.Lon == 0.0, o.Title));
            }
        }

        [Fact]
        public void OnTheCentreLineTenMetresShort_ShowsSlowCenter_OnVdgsOne()
        {
            using (App app = App.StartConnected(App.UserAtStand(P208, 10)))
            {
                Expect(app, "SLOW | CENTER | STAND P208", Vdgs1, SLOW, CENTER);
                Assert.Contains("Stand P208 [LOCK]", app.Title);
                // Parts not in use on an armed stand must be parked more than 100 m from instance
                // 1.
                Assert.All(App.PART_TITLES.Except(new[] { SLOW, CENTER }).SelectMany(app.Objects),
                    o => Assert.True(App.DistanceM(o, Vdgs1) > 100.0, o.Title));
            }
        }

        [Fact]
        public void GuidanceRules_AlongAndAcrossTheStandLine()
        {
            using (App app = App.StartConnected(App.UserAtStand(P208, 30)))
            {
                Expect(app, "GO | CENTER | STAND P208", Vdgs1, GO, CENTER);

                // 0.3 m short gives STOP, and 2 m past gives BACK, still shown with the STOP part.
                app.WriteScenario(App.UserAtStand(P208, 0.3));
                Expect(app, "STOP | CENTER | STAND P208", Vdgs1, STOP, CENTER);

                app.WriteScenario(App.UserAtStand(P208, -2));
                Expect(app, "BACK | CENTER | STAND P208", Vdgs1, STOP, CENTER);

                // Across the line the message tells the side to steer to; the L and R parts are
                // named the other way round.
                app.WriteScenario(App.UserAtStand(P208, 10, 1.0));
                Expect(app, "SLOW | L1 | STAND P208", Vdgs1, SLOW, R1);
                app.WriteScenario(App.UserAtStand(P208, 10, -1.0));
                Expect(app, "SLOW | R1 | STAND P208", Vdgs1, SLOW, L1);
                app.WriteScenario(App.UserAtStand(P208, 10, 2.5));
                Expect(app, "SLOW | L3 | STAND P208", Vdgs1, SLOW, R3);
                app.WriteScenario(App.UserAtStand(P208, 10, -2.5));
                Expect(app, "SLOW | R3 | STAND P208", Vdgs1, SLOW, L3);

                // Airborne at the same spot gives WAIT, with no part on the instance.
                app.WriteScenario(App.UserAtStand(P208, 10, 0, onGround: false));
                Expect(app, "WAIT | CENTER | STAND P208", Vdgs1);

                app.WriteScenario(App.UserAtStand(P208, 10));
                Expect(app, "SLOW | CENTER | STAND P208", Vdgs1, SLOW, CENTER);
                // 110 m short gives TOO FAR, again with no part shown.
                app.WriteScenario(App.UserAtStand(P208, 110));
                Expect(app, "TOO FAR | CENTER | STAND P208", Vdgs1);
            }
        }

        [Fact]
        public void StandLock_SwitchesOnlyWhenClearlyCloser_AndReleasesBeyond130m()
        {
            using (App app = App.StartConnected(App.UserAtStand(P208, 10)))
            {
                // Puts the reported position m metres to the right of a stand's stop point, on the
                // ground at the default heading.
                Action<JToken, double> rightOf = (stand, m) =>
                {
                    double[] p = FromStop(stand, 0, m);
                    app.WriteScenario(App.User(p[0], p[1]));
                };
                app.Until(() => app.Status.Contains("| STAND P208"), "the lock on P208");

                // P210 is 150 m to the right of P208: at 80 m from P208 and 70 m from P210 the
                // lock stays, at 95 m and 55 m it switches.
                rightOf(P208, 80);
                // A fixed pause leaves time for a switch that must not happen; the absence of a
                // change cannot be waited for.
                Thread.Sleep(1500);
                Assert.Contains("| STAND P208", app.Status);
                rightOf(P208, 95);
                app.Until(() => app.Status.Contains("| STAND P210"), "the switch to P210");

                // 120 m from P210 keeps the lock, and 140 m releases it, matching the 130 m
                // release in the test name.
                rightOf(P210, 120);
                Thread.Sleep(1500);
                Assert.Contains("| STAND P210", app.Status);
                rightOf(P210, 140);
                app.Until(() => app.Status.Contains("| STAND (none)"), "the release");
            }
        }

        [Fact]
        public void BeyondFiveKilometres_Disarms_AndHidesTheParts()
        {
            using (App app = App.StartConnected(App.UserAtStand(P208, 10)))
            {
                Expect(app, "SLOW | CENTER | STAND P208", Vdgs1, SLOW, CENTER);

                double[] p = FromStop(P208, 0, 0);
                // 4.9 km north of the stop point, with 20 s allowed.
                double[] near = App.Offset(p[0], p[1], 4900, 0, 0);
                app.WriteScenario(App.User(near[0], near[1]));
                app.Until(() => app.Status.StartsWith("VDGS: TOO FAR"), "still armed at 4.9 km", 20);

                double[] far = App.Offset(p[0], p[1], 5100, 0, 0);
                app.WriteScenario(App.User(far[0], far[1]));
                // Past 5 km the status changes to the nearest-airport line, and the parts return
                // to latitude and longitude 0.
                app.Until(() => app.Status.StartsWith("Nearest VDGS DB: LIME 5.1km"), "disarmed at 5.1 km");
                Assert.All(App.PART_TITLES.SelectMany(app.Objects), o => Assert.True(o.Lat == 0.0 && o.Lon == 0.0, o.Title));
            }
        }

        [Fact]
        public void AnAirportInAnInstalledPackage_IsFoundAndArmed()
        {
            // Created before the program starts, so the configuration variable is set when the
            // program looks for packages. Using order disposes the program first, then removes the
            // package tree.
            using (new InstalledAirport())
            using (App app = App.StartConnected(App.UserAtStand(InstalledAirport.Stand, 10)))
            {
                app.Until(() => app.Status.StartsWith("VDGS: SLOW | CENTER | STAND T1"), "guidance at T1");
                // The window title names the loaded airport's ICAO code.
                Assert.Contains("ICAO LTST", app.Title);

                // Connecting again after the simulator quit loads this airport, not the default one.
                File.Delete(app.ScenarioPath);
                app.Until(() => app.ButtonText == "Connect", "the disconnected window");
                app.WriteScenario(App.UserAtStand(InstalledAirport.Stand, 10));
                app.ClickConnect();
                app.Until(() => app.Status.StartsWith("VDGS: SLOW | CENTER | STAND T1"), "guidance at T1 on the second connection");
            }
        }
    }
}
