/*
 * Builds a one-stand airport, LTST, as JSON, and installs it in a temporary package tree with a
 * UserCfg.opt naming that tree. It then points XDG_CONFIG_HOME at the tree so the program finds
 * it; Dispose restores the variable and deletes the tree. All positions come from App.Offset
 * around the stop point at 45.9, 9.9, so they follow the same flat-earth step as the tests' own
 * placements.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TeltaDex.Tests
{
    /// <summary>
    /// Test data: airport LTST in an installed package, found as the program finds one
    /// (UserCfg.opt in the user's application-data folder names the packages folder). One stand,
    /// T1, a RUN28 stop bar and hold, and six service-vehicle routes.
    /// </summary>
    internal sealed class InstalledAirport : IDisposable
    {
        /// <summary>
        /// Gives six routes and twelve spawn points, an A and a B for each route.
        /// </summary>
        public const int ROUTES = 6;

        /// <summary>
        /// Built once when the type is first used and shared by every instance.
        /// </summary>
        public static readonly JObject Config = Build();

        private readonly string _root = Path.Combine(Path.GetTempPath(), "teltadex-packages-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so Dispose can restore it; a null value removes the variable again.
        /// </summary>
        private readonly string _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public InstalledAirport()
        {
            // Under Mono the application-data folder is XDG_CONFIG_HOME.
            string config = Path.Combine(_root, "config");
            Directory.CreateDirectory(Path.Combine(config, "Microsoft Flight Simulator"));
            // The packages path is written in quotes, so the temporary path is read as one value.
            File.WriteAllText(Path.Combine(config, "Microsoft Flight Simulator", "UserCfg.opt"),
                "Version 1\nInstalledPackagesPath \"" + Path.Combine(_root, "Packages") + "\"\n");

            string airports = Path.Combine(_root, "Packages", "Community", "test-scenery", "bma-config", "bma-VDGS", "Airports");
            Directory.CreateDirectory(airports);
            File.WriteAllText(Path.Combine(airports, "LTST.json"), Config.ToString());
            // Set only after the files exist, so the program never sees a configuration without
            // its airport.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
            // Recursive delete of the whole temporary tree, configuration and packages together.
            Directory.Delete(_root, true);
        }

        public static JToken Stand => Config["stands"][0];

        private static JObject Build()
        {
            const double LAT = 45.9, LON = 9.9;
            // At heading 90 forward is east: the VDGS stands 30 m east of the stop point, and its
            // heading of 270 faces back west toward the stand.
            double[] vdgs = App.Offset(LAT, LON, 30, 0, 90);
            // The stop bar is 500 m north of the stop point.
            double[] hold = App.Offset(LAT, LON, 500, 0, 0);
            // Offsets north and east from the stop bar; the four corners below make a 40 m square
            // around it.
            Func<double, double, double[]> corner = (north, east) => App.Offset(hold[0], hold[1], north, east, 0);
            Func<int, double, object> spawnPoint = (i, north) =>
            {
                // Spawn point i lies 40·i m east of the stop point. With north 0 it is 200 m south
                // (ids like S3A); with north 100 it is 100 m south (S3B).
                double[] p = App.Offset(LAT, LON, -200 + north, 40 * i, 0);
                return new { id = "S" + i + (north > 0 ? "B" : "A"), lat = p[0], lon = p[1], alt = 0.0, heading = 0.0 };
            };

            return JObject.FromObject(new
            {
                icao = "LTST",
                stands = new[] { new { id = "T1", stopLat = LAT, stopLon = LON, hdgTrue = 90.0, vdgsId = 1 } },
                vdgsInstances = new[] { new { id = 1, name = "VDGS T1", lat = vdgs[0], lon = vdgs[1], alt = 0.0, heading = 270.0 } },
                stopBars = new[] { new { id = "T28-1", containerTitle = "dalririo_BarraStop_01", displayName = "I-LTST-RUN28 HLD 1", lat = hold[0], lon = hold[1], alt = 0.0, heading = 180.0 } },
                holdAreas = new { surfacePolygons = new[] { new { id = "LTST_RUN28_SURFACE", polygon = new[] { corner(-20, -20), corner(-20, 20), corner(20, 20), corner(20, -20) } } } },
                serviceVehicleTitles = new[] { "dalririo_PuntoAnim_BGY", "dalririo_PuntoAnim_ALDELIN" },
                serviceVehicleSpawnPoints = Enumerable.Range(1, ROUTES).SelectMany(i => new[] { spawnPoint(i, 0), spawnPoint(i, 100) }),
                serviceVehicleRoutes = Enumerable.Range(1, ROUTES).Select(i => new
                {
                    id = "TR" + i, itineraryId = "IT", fromSpawnPointId = "S" + i + "A", toSpawnPointId = "S" + i + "B"
                })
            });
        }
    }
}
