/*
 * Loads service-vehicle data from the airport configuration in _airportCfg into runtime state for
 * several vehicle schemes, then spawns and positions those vehicles through SimConnect. Each SV2
 * loader takes the Nth valid route in JSON order, from the first to the fourth. It resolves the
 * route's two spawn-point ids to coordinates and fills one fixed vehicle slot. Only the first
 * loader reports status and starts the SV2 timer. The fleet loader turns every resolvable route
 * into a runtime route and gives up to four fleet vehicles one route each. The SV1 loader builds
 * one spawn point and one route, then resets SV1 runtime state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;

namespace TeltaDex
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Version and name strings for display. Nothing shown here reads them.
        /// </summary>
        private const string APP_VERSION = "v 5.0.8";
        private const string APP_NAME   = "dalririoVDGS";
        /// <summary>
        /// Compile-time switches. Because they are const, code guarded by a false switch is still
        /// compiled but its branch is constant.
        /// </summary>
        private const bool SV2_SINGLE_ENABLED = true;
        private const bool SV1_ENABLED = false;
        /// <summary>
        /// SV1 motion tuning. At one 0.8 m step every 120 ms, the speed would be about 6.7 m/s. The
        /// 0.9 m arrival tolerance is slightly larger than a single step.
        /// </summary>
        private const int SV1_TICK_MS = 120;
        private const double SV1_STEP_M = 0.8;
        private const double SV1_ARRIVE_EPS_M = 0.9;
        /// <summary>
        /// When true, the SV1 vehicle would presumably reverse between the route ends rather than
        /// stop.
        /// </summary>
        private const bool SV1_PINGPONG = true;

        /// <summary>
        /// Timer reserved for the SV1 stepping loop. It is not created anywhere in the code shown
        /// here.
        /// </summary>
        private Timer _sv1Timer;

        // ============================================================
        //  SV2 SINGLE / legacy one-route test
        //  Path P1 -> P2 da serviceVehicleSpawnPoints + serviceVehicleRoutes
        // ============================================================
        private const int SV2_FLEET_MAX_VEHICLES = 4;
        /// <summary>
        /// Two separate four-vehicle caps exist. The fleet loader below reads
        /// SV2_FLEET_MAX_VEHICLES, not this one.
        /// </summary>
        private const int PUNTO_MAX_ACTIVE_VEHICLES = 4;
        /// <summary>
        /// SV2 round-trip tuning. A vehicle counts as arrived within 12 m of an endpoint and waits
        /// 1800 ms (1.8 s) there. The rotate count is compared elsewhere.
        /// </summary>
        private const bool SV2_ENABLED = true;
        private const int SV2_MAX_ACTIVE_VEHICLES = 4;
        private const int SV2_ROUNDTRIPS_BEFORE_ROTATE = 3;
        private const double SV2_ARRIVE_DIST_M = 12.0;
        private const int SV2_DWELL_MS = 1800;

        /// <summary>
        /// Timer for the single-vehicle SV2 loop. LoadSv2FromAirportCfg starts it through
        /// StartSv2Timer, and only after a successful load.
        /// </summary>
        private Timer _sv2Timer;
        /// <summary>
        /// Four fixed SV2 slots. Slot N is filled from the Nth valid route by its own loader, and
        /// each loader sets its slot to null before it tries. A slot stays null when there are
        /// fewer than N valid routes or when its spawn ids do not resolve.
        /// </summary>
        private Sv2VehicleState _sv2Vehicle;
        private Sv2VehicleState _sv2Vehicle2;
        private Sv2VehicleState _sv2Vehicle3;
        private Sv2VehicleState _sv2Vehicle4;

        /// <summary>
        /// SV1 state. LoadSv1FromAirportCfg clears all three together and then rebuilds the spawn
        /// point and route before it resets the vehicle runtime.
        /// </summary>
        private Sv1SpawnPoint _sv1Spawn;
        private Sv1Route _sv1Route;
        private Sv1VehicleState _sv1Vehicle;

        // ============================================================
        //  TRAFFIC SCAN
        //  - finestra 1200 ms
        // ============================================================
        private const int TRAFFIC_SCAN_WINDOW_MS = 1200;

        // ============================================================
        //  HANGAR DOORS
        //   DALRIRIO_HANGAR_KNOB è una TITLE EVENT, NON una L:var.
        // ============================================================
        private const string LVAR_DOOR_FOURANTE = "L:DALRIRIO_DOOR_4ANTE";
        /// <summary>
        /// Each door is driven through its own local variable. The L: prefix marks these names as
        /// simulator local variables, not title events.
        /// </summary>
        private const string LVAR_DOOR_BASC     = "L:DALRIRIO_DOOR_BASC";
        private const string LVAR_DOOR_SERR     = "L:DALRIRIO_DOOR_SERRANDA";
        private const string LVAR_DOOR_SOFF     = "L:DALRIRIO_DOOR_SOFFIETTO";

        /// <summary>
        /// Tolerance for comparing a door variable's value. 0.5 lies halfway between 0 and 1, so a
        /// reading above it can count as one state and a reading below it as the other.
        /// </summary>
        private const double DOOR_LVAR_EPS = 0.5;

        // ============================================================
        //  TRAFFIC + HANGAR STATE MACHINE
        // ============================================================
        private const double HANGAR_OPEN_DIST_M  = 20.0;
        /// <summary>
        /// The open radius (20 m) is smaller than the close radius (100 m). This leaves an 80 m
        /// band in which neither threshold is crossed.
        /// </summary>
        private const double HANGAR_CLOSE_DIST_M = 100.0;
        private const string DEFAULT_HANGAR_DOOR_TITLE = "dalririo_HANGAR_KNOB";
        private const string STOPBAR_RED_TITLE = "dalririo_BarraStop_01_BARRAROSSA";
        /// <summary>
        /// The scan reaches 3000 m and repeats every 1000 ms. The 1200 ms window above is 200 ms
        /// longer than one period.
        /// </summary>
        private const double TRAFFIC_SCAN_RADIUS_M = 3000.0; // raggio scanner
        private const int    TRAFFIC_SCAN_PERIOD_MS = 1000;  // periodo scan
        /// <summary>
        /// Delay in seconds, not milliseconds, unlike the timer periods around it.
        /// </summary>
        private const double CLEAR_DELAY_SEC = 8.0;

        private Timer _stopbarTimer;
        private Timer _scanFinishTimer; // fine finestra scan dopo attivazione
        /// <summary>
        /// A 12 m margin. It equals the SV2 arrival distance but is a separate constant.
        /// </summary>
        private const double SWITCH_MARGIN_M = 12.0;

        // ============================================================
        // Header
        // ============================================================
        private Panel _hdr;
        private PictureBox _picLogo;
        private Label _lblBrand;

        // ============================================================
        //  CONFIG — coordinate P1BIS stop sign
        // ============================================================
        private const double DEFAULT_STOP_LAT = 45.666388955860870;
        private const double DEFAULT_STOP_LON = 9.699212831286344;

        // stand heading = 15.199997 + 180
        private const double DEFAULT_STAND_HDG = 195.199997;

        private Button btnConnect;
        private Label lblLat, lblLon, lblHdg, lblGnd, lblDist, lblVdgs;
        private Panel pnlHeader;
        private PictureBox picLogo;
        private Label lblStatus;

        // ============================================================
        //  SIMCONNECT
        // ============================================================
        private const int WM_USER_SIMCONNECT = 0x0400 + 2;
        /// <summary>
        /// Live SimConnect session. Every method below returns early while it is null, so nothing
        /// is spawned or moved before a connection exists.
        /// </summary>
        private SimConnect _sim;
        private bool _connected;

        // ============================================================
        //  CONFIG
        // ============================================================
        private const double SHOW_MAX_FWD_M = 100.0;   // distanza per mostrare il segnale
        /// <summary>
        /// The distance bands are ordered: the signal shows from 100 m, SLOW applies within 25 m,
        /// and STOP applies within 0.5 m.
        /// </summary>
        private const double STOP_TOL_M     =   0.5;   // tolleranza: dist <= 0.5m => STOP

        private const double SLOW_DIST_M = 25.0;

        /// <summary>
        /// Sample count for a moving average, presumably over recent readings.
        /// </summary>
        private const int MA_N = 10;
        private const double HIDE_ALT_FT = 32808.0;

        // Table names (esatti, case-sensitive)
        private const string T_CENTER = "dalririo_VDGS_04_CENTER";
        private const string T_L1     = "dalririo_VDGS_04_L1";
        private const string T_R1     = "dalririo_VDGS_04_R1";
        private const string T_L3     = "dalririo_VDGS_04_L3";
        private const string T_R3     = "dalririo_VDGS_04_R3";
        private const string T_GO     = "dalririo_VDGS_04_GO";
        private const string T_SLOW   = "dalririo_VDGS_04_SLOW";
        private const string T_STOP   = "dalririo_VDGS_04_STOP";

        // Periodi timer
        private const int VDGS_TICK_MS = 500;
        private const int VDGS_PUSH_MS = 200;

        /// <summary>
        /// Three nested radii, checked every 2000 ms: arm at 5000 m, activate at 100 m, unlock at
        /// 130 m. Unlock lies 30 m beyond activate, so crossing back over the activation line does
        /// not at once count as leaving.
        /// </summary>
        private const int DB_CHECK_MS = 2000;
        private const double DB_ARM_RADIUS_M = 5000.0;
        private const double DB_ACTIVATE_RADIUS_M = 100.0;
        private const double DB_UNLOCK_RADIUS_M = 130.0;

        /// <summary>
        /// Parsed airport configuration. Every loader below returns early when it is null and
        /// treats each null list in it as empty.
        /// </summary>
        private AirportConfig _airportCfg;

        /// <summary>
        /// Teleports the first SV2 vehicle onto one route end. At P2 it turns toward P1, and at P1
        /// toward P2, so it always faces the leg it will drive next. It acts only on _sv2Vehicle,
        /// and only after that vehicle is spawned with a nonzero object id.
        /// </summary>
        private void Sv2SnapToEndpoint(bool toP2)
        {
            if (_sv2Vehicle == null) return;
            if (_sim == null) return;
            if (!_sv2Vehicle.Spawned || _sv2Vehicle.ObjId == 0) return;

            try
            {
                double lat = toP2 ? _sv2Vehicle.P2Lat : _sv2Vehicle.P1Lat;
                double lon = toP2 ? _sv2Vehicle.P2Lon : _sv2Vehicle.P1Lon;
                double alt = toP2 ? _sv2Vehicle.P2Alt : _sv2Vehicle.P1Alt;

                // The heading is the bearing from the target endpoint to the opposite one. The
                // stored P1Heading/P2Heading values from the config are not used here.
                double hdg = toP2
                    ? BearingDegrees(_sv2Vehicle.P2Lat, _sv2Vehicle.P2Lon, _sv2Vehicle.P1Lat, _sv2Vehicle.P1Lon)
                    : BearingDegrees(_sv2Vehicle.P1Lat, _sv2Vehicle.P1Lon, _sv2Vehicle.P2Lat, _sv2Vehicle.P2Lon);

                hdg = NormalizeHeadingDeg(hdg);

                // On ground with zero airspeed and level attitude, so the object is placed rather
                // than flying.
                SIMCONNECT_DATA_INITPOSITION init = new SIMCONNECT_DATA_INITPOSITION
                {
                    Latitude  = lat,
                    Longitude = lon,
                    Altitude  = alt,
                    Pitch     = 0.0,
                    Bank      = 0.0,
                    Heading   = hdg,
                    OnGround  = 1,
                    Airspeed  = 0
                };

                // Writes the position directly onto the existing object through the AiInitPos
                // definition. Flag 0 means no extra options.
                _sim.SetDataOnSimObject(DEFINITIONS.AiInitPos, _sv2Vehicle.ObjId, 0, init);

                // Mirrors the new position into the cached fields so the local state matches at
                // once, without waiting for a position reply. LastSeenUtc is refreshed because
                // this write counts as a fresh known position.
                _sv2Vehicle.CurLat = lat;
                _sv2Vehicle.CurLon = lon;
                _sv2Vehicle.CurAlt = alt;
                _sv2Vehicle.CurHeading = hdg;
                _sv2Vehicle.LastSeenUtc = DateTime.UtcNow;

                _dbgSv2 = toP2 ? string.Format("SV2 snap @P2 hdg={0:F1}", hdg)
                               : string.Format("SV2 snap @P1 hdg={0:F1}", hdg);
            }
            catch (Exception exSnap)
            {
                // Failures are reported only through _dbgSv2. The cached position is updated only
                // after the write succeeds, so an error leaves it unchanged.
                _dbgSv2 = "SV2 snap ERR: " + exSnap.Message;
            }
        }

        /// <summary>
        /// Asks once (PERIOD.ONCE) for vehicle 2's position. Each call yields at most one reply, so
        /// callers must call again for every update. The request id Sv2Pos2 tells this reply apart
        /// from those for vehicles 3 and 4, which share the same Sv2Pos data definition.
        /// </summary>
        private void RequestSv2Position2()
        {
            if (_sim == null) return;
            if (_sv2Vehicle2 == null) return;
            // Without a spawned object and a nonzero id there is nothing to query, so the call is
            // skipped quietly.
            if (!_sv2Vehicle2.Spawned || _sv2Vehicle2.ObjId == 0) return;

            try
            {
                _sim.RequestDataOnSimObject(
                    REQUESTS.Sv2Pos2,
                    DEFINITIONS.Sv2Pos,
                    _sv2Vehicle2.ObjId,
                    SIMCONNECT_PERIOD.ONCE,
                    SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                    0,
                    0,
                    0
                );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same one-shot position request as for vehicle 2, but for slot 3 and tagged with Sv2Pos3
        /// so its reply can be routed to _sv2Vehicle3.
        /// </summary>
        private void RequestSv2Position3()
        {
            if (_sim == null) return;
            if (_sv2Vehicle3 == null) return;
            if (!_sv2Vehicle3.Spawned || _sv2Vehicle3.ObjId == 0) return;

            try
            {
                _sim.RequestDataOnSimObject(
                    REQUESTS.Sv2Pos3,
                    DEFINITIONS.Sv2Pos,
                    _sv2Vehicle3.ObjId,
                    SIMCONNECT_PERIOD.ONCE,
                    SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                    0,
                    0,
                    0
                );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same one-shot position request, for slot 4 and tagged with Sv2Pos4. Exceptions are
        /// swallowed, so a failed request leaves the slot's cached position untouched.
        /// </summary>
        private void RequestSv2Position4()
        {
            if (_sim == null) return;
            if (_sv2Vehicle4 == null) return;
            if (!_sv2Vehicle4.Spawned || _sv2Vehicle4.ObjId == 0) return;

            try
            {
                _sim.RequestDataOnSimObject(
                    REQUESTS.Sv2Pos4,
                    DEFINITIONS.Sv2Pos,
                    _sv2Vehicle4.ObjId,
                    SIMCONNECT_PERIOD.ONCE,
                    SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                    0,
                    0,
                    0
                );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the first SV2 vehicle from the first valid route. It clears the slot and the
        /// status first, so any early return leaves no vehicle and a reason string in _dbgSv2.
        /// Success ends with StartSv2Timer, so the timer runs only when a vehicle exists.
        /// </summary>
        private void LoadSv2FromAirportCfg()
        {
            _sv2Vehicle = null;
            _dbgSv2 = "SV2 no cfg";

            try
            {
                if (_airportCfg == null)
                {
                    _dbgSv2 = "SV2 no airportCfg";
                    return;
                }

                System.Collections.Generic.List<string> titles = _airportCfg.serviceVehicleTitles
                    ?? new System.Collections.Generic.List<string>();

                System.Collections.Generic.List<ServiceVehicleSpawnPointCfg> spawnPoints =
                    _airportCfg.serviceVehicleSpawnPoints
                    ?? new System.Collections.Generic.List<ServiceVehicleSpawnPointCfg>();

                System.Collections.Generic.List<ServiceVehicleRouteCfg> routes =
                    _airportCfg.serviceVehicleRoutes
                    ?? new System.Collections.Generic.List<ServiceVehicleRouteCfg>();

                // All three lists must be non-empty. The raw titles list is only checked for size
                // here, because the pool actually used comes from GetUsableServiceVehicleTitles.
                if (titles.Count == 0 || spawnPoints.Count == 0 || routes.Count == 0)
                {
                    _dbgSv2 = "SV2 missing JSON data";
                    return;
                }

                System.Collections.Generic.List<string> usableTitles = GetUsableServiceVehicleTitles();
                if (usableTitles.Count == 0)
                {
                    _dbgSv2 = "SV2 no usable titles";
                    return;
                }

                // A route is valid when it is non-null and both spawn ids are non-blank. Its own
                // id is not checked, so RouteId can end up null or empty.
                ServiceVehicleRouteCfg chosenRoute = null;

                // route valida generica
                foreach (ServiceVehicleRouteCfg rr in routes)
                {
                    if (rr == null) continue;
                    if (string.IsNullOrWhiteSpace(rr.fromSpawnPointId)) continue;
                    if (string.IsNullOrWhiteSpace(rr.toSpawnPointId)) continue;

                    chosenRoute = rr;
                    break;
                }

                if (chosenRoute == null)
                {
                    _dbgSv2 = "SV2 no valid route";
                    return;
                }

                ServiceVehicleSpawnPointCfg from = null;
                ServiceVehicleSpawnPointCfg to = null;

                // One pass resolves both ends. Each end takes the first point whose id matches
                // without regard to case, so a route from "a" to "B" matches points "A" and "b". A
                // route whose two ids are the same resolves both ends to one point.
                foreach (ServiceVehicleSpawnPointCfg sp in spawnPoints)
                {
                    if (sp == null) continue;
                    if (string.IsNullOrWhiteSpace(sp.id)) continue;

                    if (from == null && string.Equals(sp.id, chosenRoute.fromSpawnPointId, StringComparison.OrdinalIgnoreCase))
                        from = sp;

                    if (to == null && string.Equals(sp.id, chosenRoute.toSpawnPointId, StringComparison.OrdinalIgnoreCase))
                        to = sp;
                }

                if (from == null || to == null)
                {
                    _dbgSv2 = "SV2 route refs not found";
                    return;
                }

                // A title is drawn from the usable pool with _sv1Rnd.Next(count), which gives an
                // index in 0..count-1. Both endpoints are copied by value, and the vehicle starts
                // idle at P1.
                _sv2Vehicle = new Sv2VehicleState
                {
                    SimTitle = usableTitles[_sv1Rnd.Next(usableTitles.Count)],
                    SpawnPoint01Id = from.id,
                    SpawnPoint02Id = to.id,
                    RouteId = chosenRoute.id,
                    P1Lat = from.lat,
                    P1Lon = from.lon,
                    P1Alt = from.alt,
                    P1Heading = from.heading,
                    P2Lat = to.lat,
                    P2Lon = to.lon,
                    P2Alt = to.alt,
                    P2Heading = to.heading,
                    Phase = Sv2Phase.IdleAt01,
                    PhaseSinceUtc = DateTime.UtcNow
                };

                _dbgSv2 = "SV2 load ok title=" + _sv2Vehicle.SimTitle + " route=" + _sv2Vehicle.RouteId;

                StartSv2Timer();
            }
            catch (Exception exLoad)
            {
                _dbgSv2 = "SV2 load ERR: " + exLoad.Message;
            }
        }

        /// <summary>
        /// Fills slot 2 from the second valid route. Unlike the first loader, it sets no status
        /// string and starts no timer, and every failure just leaves _sv2Vehicle2 null.
        /// </summary>
        private void LoadSv2SecondFromAirportCfg()
        {
            _sv2Vehicle2 = null;

            try
            {
                if (_airportCfg == null) return;

                System.Collections.Generic.List<string> titles = _airportCfg.serviceVehicleTitles
                    ?? new System.Collections.Generic.List<string>();

                System.Collections.Generic.List<ServiceVehicleSpawnPointCfg> spawnPoints =
                    _airportCfg.serviceVehicleSpawnPoints
                    ?? new System.Collections.Generic.List<ServiceVehicleSpawnPointCfg>();

                System.Collections.Generic.List<ServiceVehicleRouteCfg> routes =
                    _airportCfg.serviceVehicleRoutes
                    ?? new System.Collections.Generic.List<ServiceVehicleRouteCfg>();

                if (titles.Count == 0 || spawnPoints.Count == 0 || routes.Count == 0) return;

                System.Collections.Generic.List<string> usableTitles = GetUsableServiceVehicleTitles();
                if (usableTitles.Count == 0) return;

                // secondo route valida nell'ordine del json
                ServiceVehicleRouteCfg chosenRoute = null;
                // The counter starts at -1, so the first valid route makes it 0 and the second
                // makes it 1. For example, with [null, R1, R2 with a blank toSpawnPointId, R3], R1
                // becomes 0 and R3 becomes 1, so R3 is chosen.
                int validRouteCount = -1;

                foreach (ServiceVehicleRouteCfg rr in routes)
                {
                    if (rr == null) continue;
                    if (string.IsNullOrWhiteSpace(rr.fromSpawnPointId)) continue;
                    if (string.IsNullOrWhiteSpace(rr.toSpawnPointId)) continue;

                    validRouteCount++;

                    if (validRouteCount == 1)
                    {
                        chosenRoute = rr;
                        break;
                    }
                }

                // With fewer than two valid routes the loop ends without a match and the slot
                // stays null.
                if (chosenRoute == null) return;

                ServiceVehicleSpawnPointCfg from = null;
                ServiceVehicleSpawnPointCfg to = null;

                foreach (ServiceVehicleSpawnPointCfg sp in spawnPoints)
                {
                    if (sp == null) continue;
                    if (string.IsNullOrWhiteSpace(sp.id)) continue;

                    if (from == null && string.Equals(sp.id, chosenRoute.fromSpawnPointId, StringComparison.OrdinalIgnoreCase))
                        from = sp;

                    if (to == null && string.Equals(sp.id, chosenRoute.toSpawnPointId, StringComparison.OrdinalIgnoreCase))
                        to = sp;
                }

                if (from == null || to == null) return;

                // The title is drawn separately from the other slots, so two slots can end up with
                // the same model.
                _sv2Vehicle2 = new Sv2VehicleState
                {
                    SimTitle = usableTitles[_sv1Rnd.Next(usableTitles.Count)],
                    SpawnPoint01Id = from.id,
                    SpawnPoint02Id = to.id,
                    RouteId = chosenRoute.id,
                    P1Lat = from.lat,
                    P1Lon = from.lon,
                    P1Alt = from.alt,
                    P1Heading = from.heading,
                    P2Lat = to.lat,
                    P2Lon = to.lon,
                    P2Alt = to.alt,
                    P2Heading = to.heading,
                    Phase = Sv2Phase.IdleAt01,
                    PhaseSinceUtc = DateTime.UtcNow
                };
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills slot 3 from the third valid route, by the same quiet pattern as slot 2.
        /// </summary>
        private void LoadSv2ThirdFromAirportCfg()
        {
            _sv2Vehicle3 = null;

            try
            {
                if (_airportCfg == null) return;

                System.Collections.Generic.List<string> titles = _airportCfg.serviceVehicleTitles
                    ?? new System.Collections.Generic.List<string>();

                System.Collections.Generic.List<ServiceVehicleSpawnPointCfg> spawnPoints =
                    _airportCfg.serviceVehicleSpawnPoints
                    ?? new System.Collections.Generic.List<ServiceVehicleSpawnPointCfg>();

                System.Collections.Generic.List<ServiceVehicleRouteCfg> routes =
                    _airportCfg.serviceVehicleRoutes
                    ?? new System.Collections.Generic.List<ServiceVehicleRouteCfg>();

                if (titles.Count == 0 || spawnPoints.Count == 0 || routes.Count == 0) return;

                System.Collections.Generic.List<string> usableTitles = GetUsableServiceVehicleTitles();
                if (usableTitles.Count == 0) return;

                // terza route valida nell'ordine del json
                ServiceVehicleRouteCfg chosenRoute = null;
                // Stops when the counter reaches 2, which is the third valid route. For example,
                // valid routes R1, R3 and R5 count as 0, 1 and 2, so R5 is chosen.
                int validRouteCount = -1;

                foreach (ServiceVehicleRouteCfg rr in routes)
                {
                    if (rr == null) continue;
                    if (string.IsNullOrWhiteSpace(rr.fromSpawnPointId)) continue;
                    if (string.IsNullOrWhiteSpace(rr.toSpawnPointId)) continue;

                    validRouteCount++;

                    if (validRouteCount == 2)
                    {
                        chosenRoute = rr;
                        break;
                    }
                }

                if (chosenRoute == null) return;

                ServiceVehicleSpawnPointCfg from = null;
                ServiceVehicleSpawnPointCfg to = null;

                foreach (ServiceVehicleSpawnPointCfg sp in spawnPoints)
                {
                    if (sp == null) continue;
                    if (string.IsNullOrWhiteSpace(sp.id)) continue;

                    if (from == null && string.Equals(sp.id, chosenRoute.fromSpawnPointId, StringComparison.OrdinalIgnoreCase))
                        from = sp;

                    if (to == null && string.Equals(sp.id, chosenRoute.toSpawnPointId, StringComparison.OrdinalIgnoreCase))
                        to = sp;
                }

                if (from == null || to == null) return;

                _sv2Vehicle3 = new Sv2VehicleState
                {
                    SimTitle = usableTitles[_sv1Rnd.Next(usableTitles.Count)],
                    SpawnPoint01Id = from.id,
                    SpawnPoint02Id = to.id,
                    RouteId = chosenRoute.id,
                    P1Lat = from.lat,
                    P1Lon = from.lon,
                    P1Alt = from.alt,
                    P1Heading = from.heading,
                    P2Lat = to.lat,
                    P2Lon = to.lon,
                    P2Alt = to.alt,
                    P2Heading = to.heading,
                    Phase = Sv2Phase.IdleAt01,
                    PhaseSinceUtc = DateTime.UtcNow
                };
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills slot 4 from the fourth valid route, by the same quiet pattern as slots 2 and 3.
        /// </summary>
        private void LoadSv2FourthFromAirportCfg()
        {
            _sv2Vehicle4 = null;

            try
            {
                if (_airportCfg == null) return;

                System.Collections.Generic.List<string> titles = _airportCfg.serviceVehicleTitles
                    ?? new System.Collections.Generic.List<string>();

                System.Collections.Generic.List<ServiceVehicleSpawnPointCfg> spawnPoints =
                    _airportCfg.serviceVehicleSpawnPoints
                    ?? new System.Collections.Generic.List<ServiceVehicleSpawnPointCfg>();

                System.Collections.Generic.List<ServiceVehicleRouteCfg> routes =
                    _airportCfg.serviceVehicleRoutes
                    ?? new System.Collections.Generic.List<ServiceVehicleRouteCfg>();

                if (titles.Count == 0 || spawnPoints.Count == 0 || routes.Count == 0) return;

                System.Collections.Generic.List<string> usableTitles = GetUsableServiceVehicleTitles();
                if (usableTitles.Count == 0) return;

                // quarta route valida nell'ordine del json
                ServiceVehicleRouteCfg chosenRoute = null;
                int validRouteCount = -1;

                foreach (ServiceVehicleRouteCfg rr in routes)
                {
                    if (rr == null) continue;
                    if (string.IsNullOrWhiteSpace(rr.fromSpawnPointId)) continue;
                    if (string.IsNullOrWhiteSpace(rr.toSpawnPointId)) continue;

                    validRouteCount++;

                    // Counter value 3 means the fourth valid route. A file with only three valid
                    // routes leaves _sv2Vehicle4 null.
                    if (validRouteCount == 3)
                    {
                        chosenRoute = rr;
                        break;
                    }
                }

                if (chosenRoute == null) return;

                ServiceVehicleSpawnPointCfg from = null;
                ServiceVehicleSpawnPointCfg to = null;

                foreach (ServiceVehicleSpawnPointCfg sp in spawnPoints)
                {
                    if (sp == null) continue;
                    if (string.IsNullOrWhiteSpace(sp.id)) continue;

                    if (from == null && string.Equals(sp.id, chosenRoute.fromSpawnPointId, StringComparison.OrdinalIgnoreCase))
                        from = sp;

                    if (to == null && string.Equals(sp.id, chosenRoute.toSpawnPointId, StringComparison.OrdinalIgnoreCase))
                        to = sp;
                }

                if (from == null || to == null) return;

                _sv2Vehicle4 = new Sv2VehicleState
                {
                    SimTitle = usableTitles[_sv1Rnd.Next(usableTitles.Count)],
                    SpawnPoint01Id = from.id,
                    SpawnPoint02Id = to.id,
                    RouteId = chosenRoute.id,
                    P1Lat = from.lat,
                    P1Lon = from.lon,
                    P1Alt = from.alt,
                    P1Heading = from.heading,
                    P2Lat = to.lat,
                    P2Lon = to.lon,
                    P2Alt = to.alt,
                    P2Heading = to.heading,
                    Phase = Sv2Phase.IdleAt01,
                    PhaseSinceUtc = DateTime.UtcNow
                };
            }
            catch
            {
            }
        }

        /// <summary>
        /// Per-vehicle step. Here it only makes sure the vehicle exists, by asking for a spawn
        /// whenever it is not spawned or has no object id. It does not move the vehicle.
        /// </summary>
        private void PuntoTickVehicle(PuntoVehicleState v)
        {
            if (v == null) return;

            if (!v.Spawned || v.ObjId == 0)
            {
                EnsurePuntoVehicleSpawned(v);
            }
        }

        /// <summary>
        /// Rebuilds the fleet from scratch. All three collections are emptied first, so a failed
        /// load leaves no routes and no vehicles behind.
        /// </summary>
        private void LoadPuntoFleetFromAirportCfg()
        {
            _puntoRoutes.Clear();
            _puntoVehicles.Clear();
            _sv2FleetVehicles.Clear();
            _dbgPuntoFleet = "PUNTO no cfg";

            try
            {
                if (_airportCfg == null)
                {
                    _dbgPuntoFleet = "PUNTO no airportCfg";
                    return;
                }

                System.Collections.Generic.List<string> titles = _airportCfg.serviceVehicleTitles
                    ?? new System.Collections.Generic.List<string>();

                System.Collections.Generic.List<ServiceVehicleSpawnPointCfg> spawnPoints =
                    _airportCfg.serviceVehicleSpawnPoints
                    ?? new System.Collections.Generic.List<ServiceVehicleSpawnPointCfg>();

                System.Collections.Generic.List<ServiceVehicleRouteCfg> routes =
                    _airportCfg.serviceVehicleRoutes
                    ?? new System.Collections.Generic.List<ServiceVehicleRouteCfg>();

                if (titles.Count == 0 || spawnPoints.Count == 0 || routes.Count == 0)
                {
                    _dbgPuntoFleet = "PUNTO missing JSON data";
                    return;
                }

                System.Collections.Generic.List<string> usableTitles =
                    new System.Collections.Generic.List<string>();

                // This loader filters titles itself, against a fixed list of four names, instead
                // of calling GetUsableServiceVehicleTitles. Names are trimmed and compared without
                // regard to case, and blank entries are skipped.
                foreach (string title in titles)
                {
                    if (string.IsNullOrWhiteSpace(title)) continue;

                    string ttTrim = title.Trim();

                    // pool di test: entrano solo questi titoli
                    if (string.Equals(ttTrim, "dalririo_PuntoAnim_ALDELIN", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(ttTrim, "dalririo_PuntoAnim_BGYGREEN", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(ttTrim, "dalririo_PuntoAnim_Ducato_XXX", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(ttTrim, "dalririo_PuntoAnim_BGY", StringComparison.OrdinalIgnoreCase))
                    {
                        usableTitles.Add(ttTrim);
                    }
                }

                if (usableTitles.Count == 0)
                {
                    _dbgPuntoFleet = "PUNTO no usable titles";
                    return;
                }

                // Unlike the single-slot loaders, which stop at their chosen route, this loop
                // keeps every route whose both ends resolve and skips the rest. Three routes with
                // one bad spawn id give two runtime routes.
                foreach (ServiceVehicleRouteCfg rr in routes)
                {
                    if (rr == null) continue;
                    if (string.IsNullOrWhiteSpace(rr.fromSpawnPointId)) continue;
                    if (string.IsNullOrWhiteSpace(rr.toSpawnPointId)) continue;

                    ServiceVehicleSpawnPointCfg from = null;
                    ServiceVehicleSpawnPointCfg to = null;

                    foreach (ServiceVehicleSpawnPointCfg sp in spawnPoints)
                    {
                        if (sp == null) continue;
                        if (string.IsNullOrWhiteSpace(sp.id)) continue;

                        if (from == null && string.Equals(sp.id, rr.fromSpawnPointId, StringComparison.OrdinalIgnoreCase))
                            from = sp;

                        if (to == null && string.Equals(sp.id, rr.toSpawnPointId, StringComparison.OrdinalIgnoreCase))
                            to = sp;
                    }

                    if (from == null || to == null) continue;

// Each runtime route copies both endpoints and starts unassigned. IsAssigned is what keeps two
// fleet vehicles off the same route.
_puntoRoutes.Add(new PuntoRouteRuntime
{
    RouteId = rr.id,
    ItineraryId = rr.itineraryId,
    FromSpawnPointId = rr.fromSpawnPointId,
    ToSpawnPointId = rr.toSpawnPointId,
    P1Lat = from.lat,
    P1Lon = from.lon,
    P1Alt = from.alt,
    P1Heading = from.heading,
    P2Lat = to.lat,
    P2Lon = to.lon,
    P2Alt = to.alt,
    P2Heading = to.heading,
    IsAssigned = false
});
                }

                if (_puntoRoutes.Count == 0)
                {
                    _dbgPuntoFleet = "PUNTO no valid routes";
                    return;
                }

// At most four vehicles, and never more than there are routes. Six routes give 4 vehicles, and two
// routes give 2.
int fleetCount = Math.Min(SV2_FLEET_MAX_VEHICLES, _puntoRoutes.Count);

// Each pass takes the first unassigned route and marks it. Since every route starts unassigned,
// vehicle 0 gets route 0, vehicle 1 gets route 1, and so on, in list order.
for (int fi = 0; fi < fleetCount; fi++)
{
    PuntoRouteRuntime rr = null;
    foreach (PuntoRouteRuntime candidate in _puntoRoutes)
    {
        if (candidate == null) continue;
        if (candidate.IsAssigned) continue;
        rr = candidate;
        break;
    }

    if (rr == null) break;

    rr.IsAssigned = true;

    // Each vehicle draws its title independently, so duplicates are possible.
    string pickedTitle = usableTitles[_sv1Rnd.Next(usableTitles.Count)];

    // The tag is the one-based index padded to two digits, so fi = 0 gives "FV01" and fi = 3 gives
    // "FV04". InvariantCulture keeps the digits the same on every locale.
    Sv2FleetVehicleState vv = new Sv2FleetVehicleState
    {
        SimTitle = pickedTitle,
        SpawnPoint01Id = rr.FromSpawnPointId,
        SpawnPoint02Id = rr.ToSpawnPointId,
        RouteId = rr.RouteId,
        P1Lat = rr.P1Lat,
        P1Lon = rr.P1Lon,
        P1Alt = rr.P1Alt,
        P1Heading = rr.P1Heading,
        P2Lat = rr.P2Lat,
        P2Lon = rr.P2Lon,
        P2Alt = rr.P2Alt,
        P2Heading = rr.P2Heading,
        Phase = Sv2Phase.IdleAt01,
        PhaseSinceUtc = DateTime.UtcNow,
        DebugTag = "FV" + (fi + 1).ToString("00", CultureInfo.InvariantCulture)
    };

    // Fleet vehicles go into _sv2FleetVehicles, which the load empties first, while the log line
    // counts _puntoVehicles.
    _sv2FleetVehicles.Add(vv);
}

// Status string built with invariant digits. Any exception in the load replaces it with the error
// message.
_dbgPuntoFleet =
    "PUNTO load ok routes=" + _puntoRoutes.Count.ToString(CultureInfo.InvariantCulture) +
    " vehicles=" + _puntoVehicles.Count.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception exLoad)
            {
                _dbgPuntoFleet = "PUNTO load ERR: " + exLoad.Message;
            }
        }

        /// <summary>
        /// Requests creation of a fleet vehicle at P1, facing P2. It is skipped if the vehicle
        /// already has a spawn flag or an object id, or if there is no session or title.
        /// </summary>
        private void EnsureSv2FleetVehicleSpawned(Sv2FleetVehicleState v)
        {
            if (v == null) return;
            if (_sim == null) return;
            if (v.Spawned || v.ObjId != 0) return;
            if (string.IsNullOrWhiteSpace(v.SimTitle)) return;

            try
            {
                double hdg = BearingDegrees(v.P1Lat, v.P1Lon, v.P2Lat, v.P2Lon);
                hdg = NormalizeHeadingDeg(hdg);

                SIMCONNECT_DATA_INITPOSITION init = new SIMCONNECT_DATA_INITPOSITION
                {
                    Latitude  = v.P1Lat,
                    Longitude = v.P1Lon,
                    Altitude  = v.P1Alt,
                    Pitch     = 0.0,
                    Bank      = 0.0,
                    Heading   = hdg,
                    OnGround  = 1,
                    Airspeed  = 0
                };

                // Post-increment, so this call uses the counter's current value and the next call
                // gets value + 1. The vehicle is stored under that id before the request is sent,
                // so a reply carrying it can be matched back to this vehicle.
                uint reqId = _nextPuntoCreateReq++;
                _sv2FleetCreateReqToVehicle[reqId] = v;

                // The request id is passed cast to AI_CREATE_REQ. The object id is not known yet
                // and arrives later with that request id.
                _sim.AICreateSimulatedObject(v.SimTitle, init, (AI_CREATE_REQ)reqId);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Steps every vehicle in _puntoVehicles. It does nothing while there is no session or the
        /// list is empty, and it skips null entries.
        /// </summary>
        private void PuntoFleetTick()
        {
            if (_sim == null) return;
            if (_puntoVehicles == null || _puntoVehicles.Count == 0) return;

            foreach (PuntoVehicleState v in _puntoVehicles)
            {
                if (v == null) continue;
                PuntoTickVehicle(v);
            }
        }

        /// <summary>
        /// Builds the SV1 vehicle. It clears the spawn point, route, vehicle and title first, and
        /// reports each missing list through its own status message.
        /// </summary>
        private void LoadSv1FromAirportCfg()
        {
            _sv1Spawn = null;
            _sv1Route = null;
            _sv1Vehicle = null;
            _sv1SimTitle = null;

            try
            {
                if (_airportCfg == null)
                {
                    _dbgSv1 = "SV1 no airportCfg";
                    return;
                }

                System.Collections.Generic.List<string> titles = _airportCfg.serviceVehicleTitles
                    ?? new System.Collections.Generic.List<string>();

                System.Collections.Generic.List<ServiceVehicleSpawnPointCfg> spawnPoints =
                    _airportCfg.serviceVehicleSpawnPoints
                    ?? new System.Collections.Generic.List<ServiceVehicleSpawnPointCfg>();

                System.Collections.Generic.List<ServiceVehicleRouteCfg> routes =
                    _airportCfg.serviceVehicleRoutes
                    ?? new System.Collections.Generic.List<ServiceVehicleRouteCfg>();

                if (titles.Count == 0)
                {
                    _dbgSv1 = "SV1 no titles";
                    return;
                }

                if (spawnPoints.Count == 0)
                {
                    _dbgSv1 = "SV1 no spawnPoints";
                    return;
                }

                if (routes.Count == 0)
                {
                    _dbgSv1 = "SV1 no routes";
                    return;
                }

                System.Collections.Generic.List<string> usableTitles =
                    new System.Collections.Generic.List<string>();

                // SV1 uses its own three-name pool, trimmed and compared without regard to case.
                // It is a different pool from the fleet's four names.
                foreach (string t in titles)
                {
                    if (string.IsNullOrWhiteSpace(t)) continue;
                    string ttTrim = t.Trim();

                    // pool di test: entrano solo questi titoli
                    if (string.Equals(ttTrim, "dalririo_PuntoAnim_ALDELIN", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(ttTrim, "dalririo_PuntoAnim_BGYGREEN", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(ttTrim, "dalririo_PuntoAnim_Ducato_XXX", StringComparison.OrdinalIgnoreCase))
                    {
                        usableTitles.Add(ttTrim);
                    }
                }

                if (usableTitles.Count == 0)
                {
                    _dbgSv1 = "SV1 no usable titles";
                    return;
                }

                // The title is drawn before the route checks. If a later check returns early,
                // _sv1SimTitle stays set while the spawn point and route stay null.
                _sv1SimTitle = usableTitles[_sv1Rnd.Next(usableTitles.Count)];

                ServiceVehicleRouteCfg chosenRoute = null;
                foreach (ServiceVehicleRouteCfg rr in routes)
                {
                    if (rr == null) continue;
                    if (string.IsNullOrWhiteSpace(rr.fromSpawnPointId)) continue;
                    if (string.IsNullOrWhiteSpace(rr.toSpawnPointId)) continue;
                    chosenRoute = rr;
                    break;
                }

                if (chosenRoute == null)
                {
                    _dbgSv1 = "SV1 no valid route";
                    return;
                }

                ServiceVehicleSpawnPointCfg from = null;
                ServiceVehicleSpawnPointCfg to = null;

                foreach (ServiceVehicleSpawnPointCfg sp in spawnPoints)
                {
                    if (sp == null) continue;
                    if (string.IsNullOrWhiteSpace(sp.id)) continue;

                    if (from == null && string.Equals(sp.id, chosenRoute.fromSpawnPointId, StringComparison.OrdinalIgnoreCase))
                        from = sp;

                    if (to == null && string.Equals(sp.id, chosenRoute.toSpawnPointId, StringComparison.OrdinalIgnoreCase))
                        to = sp;
                }

                // The message names both requested ids, so the unresolved one can be found in the
                // JSON.
                if (from == null || to == null)
                {
                    _dbgSv1 = "SV1 route refs not found from=" + chosenRoute.fromSpawnPointId + " to=" + chosenRoute.toSpawnPointId;
                    return;
                }

                // The config altitude is marked as above ground and is to be snapped to the
                // terrain, rather than taken as an absolute height.
                _sv1Spawn = new Sv1SpawnPoint
                {
                    Id = from.id,
                    Lat = from.lat,
                    Lon = from.lon,
                    Alt = from.alt,
                    HeadingDeg = from.heading,
                    AltitudeIsAgl = true,
                    SnapToGround = true
                };

                // The route runs from the start spawn point to the end spawn point. Both sets of
                // coordinates are copied from the resolved points.
                _sv1Route = new Sv1Route
                {
                    Id = chosenRoute.id,
                    StartLat = from.lat,
                    StartLon = from.lon,
                    StartAlt = from.alt,
                    EndLat = to.lat,
                    EndLon = to.lon,
                    EndAlt = to.alt
                };

                // Called only after both the spawn point and the route are set, so the reset has
                // complete data to start from.
                ResetSv1Runtime(true);

                _dbgSv1 = "SV1 load ok title=" + _sv1SimTitle + " route=" + _sv1Route.Id + " from=" + from.id + " to=" + to.id;
                // Copies the SV1 status into the shared debug string, on success and on error
                // alike.
                _lastDbg = _dbgSv1;
            }
            catch (Exception exLoad)
            {
                _dbgSv1 = "SV1 load ERR: " + exLoad.Message;
                _lastDbg = _dbgSv1;
            }
        }
    }
}
