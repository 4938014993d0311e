using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json.Linq;
using Xunit;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeltaDex.Tests
{
    /// <summary>
    /// The program as its users run it: Program.Main on its own UI thread, the SimConnect stand-in
    /// as the simulator, fed by a scenario file the test writes.
    /// </summary>
    internal sealed class App : IDisposable
    {
        /// <summary>
        /// UserAtStand puts the aircraft's reported position this far behind the nose: with
        /// noseShortM 10 the position is 18.5 m behind the stop point along the stand heading.
        /// </summary>
        public const double NOSE_FWD_M = 8.5;

        /// <summary>
        /// Each test that connects expects exactly one object of each of these eight titles.
        /// </summary>
        public static readonly string[] PART_TITLES =
        {
            "dalririo_VDGS_04_CENTER", "dalririo_VDGS_04_L1", "dalririo_VDGS_04_R1", "dalririo_VDGS_04_L3",
            "dalririo_VDGS_04_R3", "dalririo_VDGS_04_GO", "dalririo_VDGS_04_SLOW", "dalririo_VDGS_04_STOP"
        };

        /// <summary>
        /// Loaded once per test run from the copy beside the test assembly; if the file is missing,
        /// the type fails to initialise and every test using App fails.
        /// </summary>
        public static readonly JObject Lime = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Airports", "LIME.json")));

        public Form1 Form { get; private set; }
        /// <summary>
        /// A GUID in the name gives each App its own file, so a file left behind by an earlier
        /// program cannot feed this one.
        /// </summary>
        public string ScenarioPath { get; } = Path.Combine(Path.GetTempPath(), "teltadex-" + Guid.NewGuid().ToString("N") + ".scenario");
        private Thread _ui;

        /// <summary>
        /// Starts the program; a null scenario means no simulator is running.
        /// </summary>
        public static App Start(string scenario)
        {
            var app = new App();
            if (scenario != null) app.WriteScenario(scenario);
            Environment.SetEnvironmentVariable("SIMCONNECT_STANDIN", scenario == null ? null : app.ScenarioPath);

            // Remembered so that a window left open by an earlier test is not taken for this
            // program's window.
            var before = new HashSet<Form>(OpenForms());
            // Main is static and non-public, so it is reached by reflection. If the Program type
            // is not found this throws a NullReferenceException.
            MethodInfo main = typeof(Form1).Assembly.GetType("TeltaDex.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            // A background thread does not keep the test process alive if Main never returns.
            app._ui = new Thread(() => main.Invoke(null, null)) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment, and it must be set before Start.
            app._ui.SetApartmentState(ApartmentState.STA);
            app._ui.Start();

            // The predicate also assigns Form, so Form holds the window once the wait succeeds.
            // The program gets 30 s to show it.
            Wait(() => (app.Form = OpenForms().OfType<Form1>().FirstOrDefault(f => !before.Contains(f) && f.Visible)) != null, 30, () => "the window");
            return app;
        }

        /// <summary>
        /// The button reading Quit is what the tests take as a completed connection.
        /// </summary>
        public static App StartConnected(string scenario)
        {
            App app = Start(scenario);
            app.ClickConnect();
            app.Until(() => app.ButtonText == "Quit", "the connection");
            return app;
        }

        /// <summary>
        /// Becomes false once Main returns, for example after the Quit button closes the program.
        /// </summary>
        public bool Running => _ui.IsAlive;

        public void Dispose()
        {
            try
            {
                // Close runs on the UI thread. The two catches cover a window that is already
                // closed or whose handle is gone, as after Quit.
                if (!Form.IsDisposed) Form.Invoke(new Action(Form.Close));
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            // Waits at most 10 s, then deletes the scenario file whether or not the thread has
            // ended.
            _ui.Join(10000);
            File.Delete(ScenarioPath);
        }

        // ------------------------------------------------------------
        // The window
        // ------------------------------------------------------------
        public T Ui<T>(Func<T> f) => (T)Form.Invoke(f);

        /// <summary>
        /// Blocks until the action has run on the UI thread, so its effects are visible on return.
        /// </summary>
        public void Ui(Action a) => Form.Invoke(a);

        /// <summary>
        /// Searches nested controls as well; throws IndexOutOfRangeException when no control has
        /// the name.
        /// </summary>
        public Control Find(string name) => Form.Controls.Find(name, true)[0];

        public string ButtonText => Ui(() => Find("btnConnect").Text);

        public string Status => Ui(() => Find("lblVdgs").Text);

        public string Title => Ui(() => Form.Text);

        /// <summary>
        /// Clicks Connect/Quit without waiting: the click may open a modal message box.
        /// </summary>
        public void ClickConnect() => Form.BeginInvoke(new Action(() => ((Button)Find("btnConnect")).PerformClick()));

        /// <summary>
        /// Sends a WM_KEYDOWN through the form's message pre-processing, the way a real key press
        /// would arrive, without needing keyboard input.
        /// </summary>
        public void PressKey(Keys key)
        {
            Ui(() =>
            {
                var m = Message.Create(Form.Handle, 0x0100 /* WM_KEYDOWN */, (IntPtr)key, IntPtr.Zero);
                Form.PreProcessMessage(ref m);
            });
        }

        /// <summary>
        /// The open message box's text, or null.
        /// </summary>
        public string MessageBoxText()
        {
            return Ui(() =>
            {
                // The box is found by its internal type name, and its text is read from a private
                // field. Both depend on the Windows Forms implementation the tests run on, and the
                // result is null when no box is open.
                Form box = OpenForms().FirstOrDefault(f => f.GetType().FullName == "System.Windows.Forms.MessageBox+MessageBoxForm");
                return (string)box?.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            });
        }

        public void CloseMessageBox()
        {
            // Throws when no message box is open.
            Ui(() => OpenForms().First(f => f.GetType().FullName == "System.Windows.Forms.MessageBox+MessageBoxForm").Close());
        }

        // ------------------------------------------------------------
        // The simulator
        // ------------------------------------------------------------
        public void WriteScenario(string text)
        {
            // Replaced in one step, so the simulator never reads half a file.
            string tmp = ScenarioPath + ".new";
            File.WriteAllText(tmp, text);
            // File.Replace needs an existing target, so the first write moves the temporary file
            // into place instead.
            if (File.Exists(ScenarioPath)) File.Replace(tmp, ScenarioPath, null);
            else File.Move(tmp, ScenarioPath);
        }

        public IList<SimObjectView> Snapshot() => Ui(() => SimConnect.SnapshotObjects());

        public List<SimObjectView> Objects(string title) => Snapshot().Where(o => o.Title == title).ToList();

        /// <summary>
        /// Filters by LIME's vehicle titles even when the test runs at another airport.
        /// </summary>
        public List<SimObjectView> Vehicles()
        {
            var titles = Lime["serviceVehicleTitles"].Select(t => (string)t).ToList();
            return Snapshot().Where(o => titles.Contains(o.Title)).ToList();
        }

        public IDictionary<string, double> UserLvars() => Ui(() => SimConnect.SnapshotUserLvars());

        public static string User(double lat, double lon, double hdg = 195.2, bool onGround = true, double aglFt = 0.0)
        {
            return string.Format(CultureInfo.InvariantCulture, "user {0:R} {1:R} 780 {2:R} {3} {4:R} TestJet\n", lat, lon, hdg, onGround ? 1 : 0, aglFt);
        }

        public static string Traffic(double lat, double lon)
        {
            return string.Format(CultureInfo.InvariantCulture, "traffic {0:R} {1:R} 780\n", lat, lon);
        }

        /// <summary>
        /// The user aircraft on a stand's centre line, its nose noseShortM short of the stop point
        /// (negative: past it) and rightM to the right of the line.
        /// </summary>
        public static string UserAtStand(JToken stand, double noseShortM, double rightM = 0.0, bool onGround = true)
        {
            double hdg = (double)stand["hdgTrue"];
            // Moving back by the nose distance too puts the nose noseShortM short: with noseShortM
            // -2 the position is 6.5 m behind the stop point, and the nose 2 m past it.
            double[] p = Offset((double)stand["stopLat"], (double)stand["stopLon"], -(noseShortM + NOSE_FWD_M), rightM, hdg);
            // Airborne aircraft are reported at 300 ft above ground.
            return User(p[0], p[1], hdg, onGround, onGround ? 0.0 : 300.0);
        }

        public static JToken Stand(string id) => Lime["stands"].First(s => (string)s["id"] == id);

        /// <summary>
        /// Single throws unless exactly one door's container title contains the family name.
        /// </summary>
        public static JToken Door(string family) => Lime["hangarDoors"].Single(d => ((string)d["containerTitle"]).Contains(family));

        /// <summary>
        /// The user aircraft on the ground southM south of a point of the airport file.
        /// </summary>
        public static string UserSouthOf(JToken point, double southM)
        {
            // At heading 0 forward is north, so a negative forward step moves the point south.
            double[] p = Offset((double)point["lat"], (double)point["lon"], -southM, 0.0, 0.0);
            return User(p[0], p[1]);
        }

        // ------------------------------------------------------------
        // Geometry and waiting
        // ------------------------------------------------------------
        /// <summary>
        /// A point fwdM ahead and rightM to the right of (lat, lon) facing hdg, on the flat-earth
        /// step the program uses.
        /// </summary>
        public static double[] Offset(double lat, double lon, double fwdM, double rightM, double hdg)
        {
            // The WGS84 equatorial radius. At heading 90 forward points east and right points
            // south (north = -rightM), and the longitude step is widened by 1/cos(lat). For
            // example, 111.3 m north adds about 0.001 degrees of latitude.
            const double R = 6378137.0;
            double h = hdg * Math.PI / 180.0;
            double east = fwdM * Math.Sin(h) + rightM * Math.Cos(h);
            double north = fwdM * Math.Cos(h) - rightM * Math.Sin(h);
            return new[]
            {
                lat + north / R * 180.0 / Math.PI,
                lon + east / (R * Math.Cos(lat * Math.PI / 180.0)) * 180.0 / Math.PI
            };
        }

        /// <summary>
        /// The inverse of Offset's flat-earth step, scaling longitude by the cosine of the first
        /// latitude; suited to the short distances the tests measure.
        /// </summary>
        public static double DistanceM(double lat1, double lon1, double lat2, double lon2)
        {
            const double R = 6378137.0;
            double north = (lat2 - lat1) * Math.PI / 180.0 * R;
            double east = (lon2 - lon1) * Math.PI / 180.0 * R * Math.Cos(lat1 * Math.PI / 180.0);
            return Math.Sqrt(north * north + east * east);
        }

        /// <summary>
        /// The point must carry lat and lon fields, as VDGS instances and doors in the airport file
        /// do.
        /// </summary>
        public static double DistanceM(SimObjectView o, JToken p) => DistanceM(o.Lat, o.Lon, (double)p["lat"], (double)p["lon"]);

        public void Until(Func<bool> condition, string what, double seconds = 15)
        {
            // The status and title are read only when building the timeout message, so a failure
            // shows what the window said at that moment.
            Wait(condition, seconds, () => what + " (status '" + Status + "', title '" + Title + "')");
        }

        public static void Wait(Func<bool> condition, double seconds, Func<string> what)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked before any sleep, so one that is already true returns at
            // once. Otherwise it is polled every 100 ms on the calling thread.
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new XunitException("Timed out waiting for " + what());
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// A copy, so callers can iterate while forms open or close.
        /// </summary>
        private static List<Form> OpenForms() => Application.OpenForms.Cast<Form>().ToList();
    }
}
