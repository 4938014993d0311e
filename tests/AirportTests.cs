/*
 * Drives the application against the simulator stub by scenario text. Each test starts an App
 * connected with the user at stand P208, or at InstalledAirport.Stand for the second airport. It
 * then rewrites the scenario to move the user or the traffic and polls what the connection shows
 * until the expected objects or L: variables appear. Positions, radii and routes come from
 * App.Lime or InstalledAirport.Config, so the assertions follow the JSON data rather than fixed
 * coordinates. The rotation test reaches into the form by reflection, reading private vehicle
 * fields and invoking TryRotateSv2VehicleAtP1 through app.Ui.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TeltaDex.Tests
{
    /// <summary>
    /// Runway stop bars, hangar doors and service vehicles at the shipped LIME.json.
    /// </summary>
    public class AirportTests
    {
        private const string STOPBAR_RED = "dalririo_BarraStop_01_BARRAROSSA";
        private const string KNOB = "dalririo_HANGAR_KNOB";

        /// <summary>
        /// Scenario text with the user aircraft at stand P208; each test appends traffic to it or
        /// replaces it.
        /// </summary>
        private static readonly string AT_P208 = App.UserAtStand(App.Stand("P208"), 40);

        /// <summary>
        /// Mean of the vertices, taking element 0 and 1 of each. For corners (0,0), (0,2), (2,2),
        /// (2,0) it gives (1,1), which lies inside any convex hold polygon.
        /// </summary>
        private static double[] Centre(JToken polygon)
        {
            return new[] { polygon.Average(v => (double)v[0]), polygon.Average(v => (double)v[1]) };
        }

        [Fact]
        public void RunwayStopBars_LightWhileTheHoldIsOccupied_AndGoOut8sAfterItClears()
        {
            double[] hold = Centre(App.Lime["holdAreas"]["approachPolygons"][0]["polygon"]);
            double[] outside = App.Offset(hold[0], hold[1], 0, 1000, 0);
            JToken[] bars = App.Lime["stopBars"].ToArray();

            using (new InstalledAirport())
            using (App app = App.StartConnected(AT_P208 + App.Traffic(outside[0], outside[1])))
            {
                // A negative check cannot poll for a state, so the test waits a fixed time and
                // asserts that no bar was placed.
                Thread.Sleep(3000);
                Assert.Empty(app.Objects(STOPBAR_RED));

                app.WriteScenario(AT_P208 + App.Traffic(hold[0], hold[1]));
                app.Until(() => app.Objects(STOPBAR_RED).Count == bars.Length, "the red bars");
                foreach (JToken bar in bars)
                {
                    // Each configured bar must have exactly one red object within 0.5 m of it,
                    // turned to the bar's heading within 0.01 degrees.
                    Assert.Single(app.Objects(STOPBAR_RED), o => App.DistanceM(o, bar) < 0.5 && Math.Abs(o.Heading - (double)bar["heading"]) < 0.01);
                }

                app.WriteScenario(AT_P208 + App.Traffic(outside[0], outside[1]));
                // Six seconds after the traffic leaves the hold, every bar must still stand; the
                // Until that follows then requires them all to go.
                Thread.Sleep(6000);
                Assert.Equal(bars.Length, app.Objects(STOPBAR_RED).Count);
                app.Until(() => app.Objects(STOPBAR_RED).Count == 0, "the red bars to go", 8);

                // The user aircraft on the hold counts as well.
                app.WriteScenario(App.User(hold[0], hold[1]) + App.Traffic(outside[0], outside[1]));
                app.Until(() => app.Objects(STOPBAR_RED).Count == bars.Length, "the red bars for the user aircraft");

                // At another airport with the same run key the runway starts free.
                app.WriteScenario(App.UserAtStand(InstalledAirport.Stand, 40) + App.Traffic(outside[0], outside[1]));
                app.Until(() => app.Status.Contains("| STAND T1"), "armed at LTST");
                Thread.Sleep(3000);
                Assert.Empty(app.Objects(STOPBAR_RED));
            }
        }

        [Fact]
        public void HangarDoor_OpensItsFamilyWithinTheOpenRadius_AndClosesBeyondTheCloseRadius()
        {
            JToken[] doors = App.Lime["hangarDoors"].ToArray();
            JToken basc = App.Door("BASC");

            using (App app = App.StartConnected(AT_P208))
            {
                // Exactly one knob must sit within 0.5 m of each door before any door variable
                // exists on the user aircraft.
                app.Until(() => doors.All(d => app.Objects(KNOB).Count(o => App.DistanceM(o, d) < 0.5) == 1), "a knob at each door");
                Assert.Empty(app.UserLvars());

                app.WriteScenario(App.UserSouthOf(basc, (double)basc["openRadiusM"] - 5));
                app.Until(() => app.UserLvars().TryGetValue("L:DALRIRIO_DOOR_BASC", out double v) && v == 1.0, "the BASC door open");
                // Only the BASC door's variable may be set when the user is inside that door's
                // open radius.
                Assert.Single(app.UserLvars());

                app.WriteScenario(App.UserSouthOf(basc, (double)basc["closeRadiusM"] - 10));
                // Ten metres inside the close radius the door must keep its open state.
                Thread.Sleep(1500);
                Assert.Equal(1.0, app.UserLvars()["L:DALRIRIO_DOOR_BASC"]);

                app.WriteScenario(App.UserSouthOf(basc, (double)basc["closeRadiusM"] + 10));
                app.Until(() => app.UserLvars()["L:DALRIRIO_DOOR_BASC"] == 0.0, "the BASC door closed");
            }
        }

        [Fact]
        public void ServiceVehicles_ShuttleBetweenP1AndP2_OnEveryRoute()
        {
            JToken[] points = App.Lime["serviceVehicleSpawnPoints"].ToArray();
            var routes = App.Lime["serviceVehicleRoutes"].Select(r => new
            {
                P1 = points.Single(p => (string)p["id"] == (string)r["fromSpawnPointId"]),
                P2 = points.Single(p => (string)p["id"] == (string)r["toSpawnPointId"])
            }).ToList();
            Func<JToken, JToken, double> distance = (a, b) => App.DistanceM((double)a["lat"], (double)a["lon"], (double)b["lat"], (double)b["lon"]);
            // Atan2 takes east (longitude difference scaled by the cosine of latitude) and north,
            // and adding 360 then taking the remainder gives 0 to 360. Due east gives 90, due
            // south 180, and due west −90 + 360 = 270.
            Func<JToken, JToken, double> bearing = (from, to) => (Math.Atan2(
                ((double)to["lon"] - (double)from["lon"]) * Math.Cos((double)from["lat"] * Math.PI / 180.0),
                (double)to["lat"] - (double)from["lat"]) * 180.0 / Math.PI + 360.0) % 360.0;

            using (App app = App.StartConnected(AT_P208))
            {
                app.Until(() => routes.All(r => app.Vehicles().Any(v => App.DistanceM(v, r.P1) < 0.5)), "a vehicle at each P1");
                app.Until(() => routes.All(r => app.Vehicles().Any(v => App.DistanceM(v, r.P2) < 0.01
                    && Math.Abs(v.Heading - bearing(r.P2, r.P1)) < 0.5)), "each vehicle placed on its P2 facing P1", 30);
                // More than 5 m from P2, nearer to P1 than the full route length, and still facing
                // P1 means the vehicle has set off back toward P1.
                app.Until(() => routes.All(r => app.Vehicles().Any(v => App.DistanceM(v, r.P2) > 5.0
                    && App.DistanceM(v, r.P1) < distance(r.P1, r.P2)
                    && Math.Abs(v.Heading - bearing(r.P2, r.P1)) < 0.5)), "each vehicle heading back to P1", 15);
            }
        }

        [Fact]
        public void ServiceVehicleRotation_AfterThreeRoundTrips_OnlyWithMoreThanFourRoutes()
        {
            using (App app = App.StartConnected(AT_P208))
            {
                object v = SpawnedFirstVehicle(app);
                string route = (string)Field(v, "RouteId");
                // At LIME none of three calls rotates, and the route is unchanged.
                for (int i = 0; i < 3; i++) Assert.False(Rotate(app, v));
                Assert.Equal(route, (string)Field(v, "RouteId"));
            }

            using (new InstalledAirport())
            using (App app = App.StartConnected(App.UserAtStand(InstalledAirport.Stand, 40)))
            {
                app.Until(() => app.Status.Contains("| STAND T1"), "armed at LTST");
                object v = SpawnedFirstVehicle(app);
                string route = (string)Field(v, "RouteId");
                uint obj = (uint)Field(v, "ObjId");

                Assert.False(Rotate(app, v));
                Assert.False(Rotate(app, v));
                // At the installed airport the third call is the one that rotates.
                Assert.True(Rotate(app, v));

                string newRoute = (string)Field(v, "RouteId");
                Assert.NotEqual(route, newRoute);
                // The new route must differ from the routes held by the other three vehicle
                // fields.
                Assert.DoesNotContain(newRoute, new[] { "_sv2Vehicle2", "_sv2Vehicle3", "_sv2Vehicle4" }.Select(f => app.Ui(() => (string)Field(Field(app.Form, f), "RouteId"))));
                // The rotated vehicle's old simulator object must be gone; the next check finds it
                // spawned again under a different id at the new route's P1.
                Assert.DoesNotContain(app.Snapshot(), o => o.Id == obj);

                JToken p1 = InstalledAirport.Config["serviceVehicleSpawnPoints"].Single(p => (string)p["id"] == (string)Field(v, "SpawnPoint01Id"));
                app.Until(() => app.Snapshot()
                    .Any(o => o.Id != obj && o.Title == (string)Field(v, "SimTitle") && App.DistanceM(o, p1) < 0.5), "the vehicle again on its new P1");
            }
        }

        private static object SpawnedFirstVehicle(App app)
        {
            object v = null;
            // The lambda assigns v on each poll, so the vehicle is returned once the field is set
            // and has a non-zero ObjId.
            app.Until(() => (v = app.Ui(() => Field(app.Form, "_sv2Vehicle"))) != null && (uint)Field(v, "ObjId") != 0, "the first vehicle");
            return v;
        }

        private static bool Rotate(App app, object vehicle)
        {
            // The private instance method is found by reflection and invoked on the form's UI
            // thread through app.Ui.
            MethodInfo rotate = typeof(Form1).GetMethod("TryRotateSv2VehicleAtP1", BindingFlags.Instance | BindingFlags.NonPublic);
            return app.Ui(() => (bool)rotate.Invoke(app.Form, new[] { vehicle }));
        }

        private static object Field(object o, string name)
        {
            // The name must be a field declared on the object's runtime type. Private fields of
            // base classes are not found, and a missing name makes GetValue fail on null.
            return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(o);
        }
    }
}
