/*
 * Holds the form's connection-side state and drives one SimConnect session, plus a timer-driven AI
 * vehicle that shuttles back and forth along a straight segment. TryConnect refreshes the airport
 * database and loads airport JSON first, then opens SimConnect on this window's handle, so
 * simulator replies arrive as window messages that WndProc pumps into the registered OnRecv
 * handlers on the UI thread. The many dictionaries keyed by run, door, stop bar or request id are
 * shared with those handlers, and SetStatusDisconnected clears most of them together so a new
 * session starts from empty maps. SV1 movement works on a stored centerline position and applies a
 * constant sideways offset only when writing the position to the simulator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;



namespace TeltaDex
{
    public partial class Form1 : Form
    {
        // =========================================================
        //  SV1 CAR SPAWN (AI VEHICLE) - STRAIGHT SHUTTLE A<->B
        // =========================================================

        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<StopBarCfg>> _stopBarsByRun
        = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<StopBarCfg>>(StringComparer.OrdinalIgnoreCase);

        // Poly strisce per casing (surface/approach) -> polys array
        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double[][]>> _surfacePolysByRun
            = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double[][]>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Approach polygons per run, with the same case-insensitive run keys as the surface map
        /// above; each list item is one polygon stored as an array of coordinate arrays.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double[][]>> _approachPolysByRun
            = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double[][]>>(StringComparer.OrdinalIgnoreCase);

        // stato per run
        private readonly System.Collections.Generic.Dictionary<string, bool> _runOccupied
            = new System.Collections.Generic.Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per-run time of the last occupied reading, the per-run counterpart of _lastOccupiedUtc;
        /// cleared together with _runOccupied on disconnect.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, DateTime> _runLastOccupiedUtc
            = new System.Collections.Generic.Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per-run flag for the scan in progress, mirroring the single-runway
        /// _foundOccupiedThisScan; all three per-run maps are emptied in SetStatusDisconnected.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, bool> _foundOccupiedThisScanByRun
            = new System.Collections.Generic.Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);


        private int _trafficBadCount = 0;
        private int _trafficMissingCount = 0;
        private int _trafficLonZeroCount = 0;

        /// <summary>
        /// "----" is the placeholder for an unknown airport; SoftDisconnect and
        /// SetStatusDisconnected put the same placeholder back into _dbNearestIcao.
        /// </summary>
        private string _airportIcao = "----";
        private string _dbNearestIcao = "----";

        private int _bytypeHits = 0;

        /// <summary>
        /// NaN marks that no traffic position has been recorded yet; any comparison with NaN is
        /// false, so code must test for it explicitly.
        /// </summary>
        private double _lastTrafficLat = double.NaN;
        private double _lastTrafficLon = double.NaN;
        private uint _lastTrafficObjId = 0;
        private bool _lastTrafficInPoly = false;
        private DateTime _lastTrafficUtc = DateTime.MinValue;


        /// <summary>
        /// MinValue together with the NaN coordinates below means no by-type sample has been
        /// stored.
        /// </summary>
        private DateTime _lastByTypeUtc = DateTime.MinValue;
        private double _lastByTypeLat = double.NaN;
        private double _lastByTypeLon = double.NaN;
        private bool _lastByTypeInPoly = false;
        private uint _lastByTypeObj = 0;


        // cache stato porte per evitare rewrite continui
        private readonly bool[] _doorOpenByFamily = new bool[4] { false, false, false, false };

        // ===== Hangar doors -> LVARs =====
        private readonly bool[] _doorLvarDefDone = new bool[4] { false, false, false, false };
        /// <summary>
        /// Filled with NaN in the constructor, so the first value written for each of the four door
        /// families never compares equal to the cached one.
        /// </summary>
        private readonly double[] _doorLvarLastValue = new double[4];

        private DateTime _doorLastWriteUtc = DateTime.MinValue;
        private int _doorWriteBurst = 0;

        /// <summary>
        /// Hangar door configuration; the three maps below key door state by door id
        /// (case-insensitive) or by SimConnect request id.
        /// </summary>
        private List<HangarDoorCfg> _hangarDoors = new List<HangarDoorCfg>();
        private readonly Dictionary<string, uint> _hangarDoorObjIdById = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<uint, string> _spawnReqToHangarDoorId = new Dictionary<uint, string>();
        private readonly Dictionary<string, bool> _hangarDoorIsOpen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // ===== Hangar doors spawn in attesa =====
        private readonly HashSet<string> _hangarDoorPending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A single pending door id with the time it became pending, next to the set of all pending
        /// ids above.
        /// </summary>
        private bool _hangarDoorSpawnsDoneOnce = false;
        private string _hangarDoorPendingId = null;
        private DateTime _hangarDoorPendingSinceUtc = DateTime.MinValue;

        // ===== AI doors / knob (Sliding) =====
        private readonly Dictionary<string, uint> _knobObjIdByDoorId = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);    // spawnInfo.id -> ObjectId
        /// <summary>
        /// Open/closed flag per door id, kept separately from the knob object id map above.
        /// </summary>
        private readonly Dictionary<string, bool> _doorIsOpenByDoorId = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);    // porta aperta/chiusa (flag)

        /// <summary>
        /// Same pending pattern as the hangar doors: a set of waiting ids plus one current id and
        /// its start time.
        /// </summary>
        private readonly HashSet<string> _knobPending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _knobPendingDoorId = null;
        private DateTime _knobPendingSinceUtc = DateTime.MinValue;

        /// <summary>
        /// Each subsystem draws request ids from its own base (SV1 40000/41000, SV2 42000-43000,
        /// fleet 52000-54000, stop bars 90000/95000, VDGS 10000/20000), so a reply's request id
        /// shows which subsystem issued it as long as no counter grows into the next base.
        /// </summary>
        private uint _sv1NextCreateReq = 40000;
        private uint _sv1NextRemoveReq = 41000;
        /// <summary>
        /// Create request id to tag, so the assigned-object reply for an SV1 spawn can be matched
        /// back to what was requested.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<uint, string> _sv1CreateReqToTag = new System.Collections.Generic.Dictionary<uint, string>();

        // ====== VEICOLI PUNTO (Fleet) ======
        private readonly System.Collections.Generic.List<PuntoRouteRuntime> _puntoRoutes = new System.Collections.Generic.List<PuntoRouteRuntime>();
        /// <summary>
        /// Runtime state of each fleet vehicle, paired with the route list above.
        /// </summary>
        private readonly System.Collections.Generic.List<PuntoVehicleState> _puntoVehicles = new System.Collections.Generic.List<PuntoVehicleState>();

        /// <summary>
        /// SV2 fleet vehicles, with a separate map below from create request id to the vehicle that
        /// asked for it.
        /// </summary>
        private readonly System.Collections.Generic.List<Sv2FleetVehicleState> _sv2FleetVehicles
            = new System.Collections.Generic.List<Sv2FleetVehicleState>();

        private readonly System.Collections.Generic.Dictionary<uint, Sv2FleetVehicleState> _sv2FleetCreateReqToVehicle
            = new System.Collections.Generic.Dictionary<uint, Sv2FleetVehicleState>();

        /// <summary>
        /// One shared Random instance for SV1, so repeated draws do not come from freshly seeded
        /// generators.
        /// </summary>
        private readonly System.Random _sv1Rnd = new System.Random();

        // SV1 (destra = +X, sinistra = -X)
        private double _sv1RightOffsetM = +1.0;


        // request ids veicoli
        private readonly System.Collections.Generic.Dictionary<uint, PuntoVehicleState> _puntoCreateReqToVehicle
            = new System.Collections.Generic.Dictionary<uint, PuntoVehicleState>();

        /// <summary>
        /// Position request id to vehicle, a third id family next to create and remove.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<uint, PuntoVehicleState> _puntoPosReqToVehicle
            = new System.Collections.Generic.Dictionary<uint, PuntoVehicleState>();

        private uint _nextPuntoCreateReq = 52000;
        private uint _nextPuntoRemoveReq = 53000;
        private uint _nextPuntoPosReq = 54000;

        private string _dbgPuntoFleet = "PUNTO fleet idle";

        /// <summary>
        /// SV2 uses four create counters (42000, 42100, 42200, 42300), each with its own tag map,
        /// matching the four SV2 vehicle slots reset in SetStatusDisconnected; remove requests
        /// share one counter.
        /// </summary>
        private uint _sv2NextCreateReq = 42000;
        private uint _sv2NextRemoveReq = 43000;
        private readonly System.Collections.Generic.Dictionary<uint, string> _sv2CreateReqToTag = new System.Collections.Generic.Dictionary<uint, string>();

        private uint _sv2NextCreateReq2 = 42100;
        private readonly System.Collections.Generic.Dictionary<uint, string> _sv2CreateReqToTag2 = new System.Collections.Generic.Dictionary<uint, string>();

        private string _dbgSv2 = "SV2 idle";
        private string _dbgSv2Pos = "";

        private uint _sv2NextCreateReq3 = 42200;
        private readonly System.Collections.Generic.Dictionary<uint, string> _sv2CreateReqToTag3 = new System.Collections.Generic.Dictionary<uint, string>();

        private uint _sv2NextCreateReq4 = 42300;
        private readonly System.Collections.Generic.Dictionary<uint, string> _sv2CreateReqToTag4 = new System.Collections.Generic.Dictionary<uint, string>();

        private string _sv1SimTitle = null;

        private string _dbgSv1 = "SV1 idle";


        /// <summary>
        /// User position stays NaN until simulator data is received.
        /// </summary>
        private double _userLatDeg = double.NaN;
        private double _userLonDeg = double.NaN;
        private double _userAltFt = double.NaN;

        private List<StopBarCfg> _stopBars = new List<StopBarCfg>();

        /// <summary>
        /// Time of the last stop bar test, MinValue until one has run.
        /// </summary>
        private DateTime _lastStopBarTestUtc = DateTime.MinValue;

        // RW box (poly di TUTTE le strisce)
        private double[][] _rwyPoly = null;     // lista vertici della pista    

        /// <summary>
        /// Single-runway occupancy and scan state; the per-run dictionaries at the top hold the
        /// same information for each run.
        /// </summary>
        private bool _rwyOccupied = false;
        private DateTime _lastOccupiedUtc = DateTime.MinValue;

        private bool _scanActive = false;
        private bool _foundOccupiedThisScan = false;
        private DateTime _scanStartedUtc = DateTime.MinValue;


        // SimConnect IDs
        private readonly Dictionary<string, uint> _redObjIdByStopBarId = new Dictionary<string, uint>();
        private readonly Dictionary<uint, string> _spawnReqToStopBarId = new Dictionary<uint, string>();

        private uint _nextSpawnReqId = 90000;
        private uint _nextDeleteReqId = 95000;

        /// <summary>
        /// Set back to MinValue in SoftConnect, so the next VDGS tick sees the last one as long
        /// past.
        /// </summary>
        private DateTime _lastVdgsTickUtc = DateTime.MinValue;

        // cache su coordinate arrotondate per evitare reinvii
        private string _lastShowLong2 = null;
        /// <summary>
        /// Together with _lastShowLong2 these cache the last coordinates, VDGS id and hide state
        /// sent; SoftConnect and SoftDisconnect reset them to null, -1 and true so the next update
        /// is sent again and not skipped as a repeat.
        /// </summary>
        private string _lastShowLat2 = null;
        private int _lastVdgsId2 = -1;
        private bool _lastHideAll2 = true;

        // ====== VDGS armed/disarmed by AIRPORT DB (ICAO / lat / lon) ======
        private bool _vdgsEnabled = false;          // true = CONNECTED user
        private DateTime _lastDbCheckUtc = DateTime.MinValue;

        /// <summary>
        /// Reset to false with the nearest ICAO and distance in SetStatusDisconnected.
        /// </summary>
        private bool _dbArmed = false;              // true se vicino ICAO in DB
        private double _dbNearestDistM = double.NaN;

        /// <summary>
        /// Airport entries keyed by code, compared case-insensitively.
        /// </summary>
        private readonly Dictionary<string, AirportDbEntry> _airportDb =
            new Dictionary<string, AirportDbEntry>(StringComparer.OrdinalIgnoreCase);

        private DateTime _airportDbLastScanUtc = DateTime.MinValue;

        /// <summary>
        /// A fixed initial position with latitude, longitude, altitude and all angles at zero,
        /// marked on ground with zero airspeed.
        /// </summary>
        private readonly SIMCONNECT_DATA_INITPOSITION _spawnPosHidden = new SIMCONNECT_DATA_INITPOSITION
        {
            Latitude = 0.0,
            Longitude = 0.0,
            Altitude = 0.0,
            Pitch = 0.0,
            Bank = 0.0,
            Heading = 0.0,
            OnGround = 1,
            Airspeed = 0
        };

        // ===== LOCK stand =====
        private double _stopLatDeg = 45.66638895586087;
        /// <summary>
        /// Starting stand values; _activeStandId is replaced by "(none)" on disconnect and soft
        /// disconnect.
        /// </summary>
        private double _stopLonDeg = 9.699212831286344;
        private double _standHdgDeg = 195.199997;
        private string _activeStandId = "P208";
        private bool _standLocked = false;

        private bool _debugVisible = false;
        private int _activeVdgsId = 0;

        /// <summary>
        /// The unlock radius (80 m) is 20 m larger than the activation radius (60 m).
        /// </summary>
        private double _activateRadiusM = 60.0;
        private double _unlockRadiusM = 80.0;

        // nose offsets
        private double _noseFwdMeters = 8.5;
        /// <summary>
        /// Default forward nose offset, equal to the per-title entries below; _noseRightMeters
        /// starts at zero.
        /// </summary>
        private double _noseRightMeters = 0.0;

        /// <summary>
        /// Forward nose offset by aircraft title, matched case-insensitively; both listed titles
        /// use 8.5 m, the same as the default.
        /// </summary>
        private readonly Dictionary<string, double> _noseFwdByTitle =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                ["FenixA320 CFM SL"] = 8.5,
                ["FenixA320 IAE SL"] = 8.5
            };

        // UI throttle
        private string _lastTitle = "";
        /// <summary>
        /// Last title shown and last UI refresh time; both are reset in SetStatusDisconnected so
        /// the next update is not throttled.
        /// </summary>
        private DateTime _lastUiUpdate = DateTime.MinValue;

        // LLA + USE watchdog
        private double _llaLatDeg = double.NaN;
        /// <summary>
        /// Raw position from the latitude/longitude/altitude data, NaN until received; _llaAltM is
        /// metres and GetGroundAltFt converts it.
        /// </summary>
        private double _llaLonDeg = double.NaN;
        private double _llaAltM = double.NaN;

        private double _useLatDeg = double.NaN;
        private double _useLonDeg = double.NaN;
        /// <summary>
        /// Source of the position in use; "NONE" with NaN coordinates means none is valid, and
        /// SetStatusDisconnected restores exactly this state.
        /// </summary>
        private string _useSrc = "NONE"; // "NONE"
        private DateTime _lastGoodUseUtc = DateTime.MinValue;

        // Moving average windows
        private readonly double[] _maOver = new double[MA_N];
        /// <summary>
        /// Two ring buffers of MA_N samples with a shared write index, a fill count and running
        /// sums, so each average is the sum divided by the count without rescanning the buffer.
        /// </summary>
        private readonly double[] _maCross = new double[MA_N];
        private int _maIdx = 0;
        private int _maCount = 0;
        private double _maOverSum = 0.0;
        private double _maCrossSum = 0.0;

        private List<Stand> _stands = new List<Stand>();
        private readonly Dictionary<int, VdgsInstance> _vdgsById = new Dictionary<int, VdgsInstance>();

        // === SimConnect object registry ===
        private readonly Dictionary<string, uint> _objIdByTitle = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Create request id to part title; SoftConnect compares _objIdByTitle.Count with
        /// VDGS_PART_TITLES.Length to decide whether parts are still missing.
        /// </summary>
        private readonly Dictionary<uint, string> _createReqToTitle = new Dictionary<uint, string>();

        /// <summary>
        /// Reset to 10000 in SetStatusDisconnected together with _spawnRequested and both maps.
        /// </summary>
        private uint _nextCreateReqId = 10000;
        private bool _spawnRequested = false;
        private int _nextRemoveReqId = 20000;

        // === Debug strings ===
        private string _lastDbg = "";
        /// <summary>
        /// Debug texts shown by UpdateDebugLineUI.
        /// </summary>
        private string _dbgLoad = "";
        private string _dbgHangar = "";

        /// <summary>
        /// A null or blank suffix gives APP_TITLE alone; otherwise the suffix follows an em dash,
        /// e.g. "APP — Connected".
        /// </summary>
        private void SetWindowTitle(string suffix = null)
        {
            string t = string.IsNullOrWhiteSpace(suffix) ? APP_TITLE : $"{APP_TITLE} — {suffix}";
            SetTitleSafe(t);
        }

        /// <summary>
        /// BeginInvoke queues the change on the UI thread, so any thread may call this; it needs a
        /// window handle, hence the return when the form is disposed or the handle is not yet
        /// created, and any error is swallowed.
        /// </summary>
        private void SetTitleSafe(string text)
        {
            try
            {
                if (this.IsDisposed || !this.IsHandleCreated) return;
                this.BeginInvoke((Action)(() => this.Text = text));
            }
            catch { }
        }
        /// <summary>
        /// Clears the four position labels and puts the text in lblVdgs, all in one queued UI call;
        /// same handle checks as SetTitleSafe.
        /// </summary>
        private void SetStatusSafe(string text)
        {
            try
            {
                if (this.IsDisposed || !this.IsHandleCreated) return;
                this.BeginInvoke((Action)(() =>
                {
                    if (lblLat != null) lblLat.Text = "";
                    if (lblLon != null) lblLon.Text = "";
                    if (lblHdg != null) lblHdg.Text = "";
                    if (lblGnd != null) lblGnd.Text = "";

                    if (lblVdgs != null) lblVdgs.Text = text;
                    
                }));


            }
            catch { }
        }

        

        /// <summary>
        /// The label is hidden whenever debug is off; otherwise it shows the hangar and load debug
        /// strings and is brought to the front so other controls do not cover it.
        /// </summary>
        private void UpdateDebugLineUI(string dText = null)
        {
            try
            {
                if (lblDist == null) return;

                if (!_debugVisible)
                {
                    lblDist.Visible = false;
                    return;
                }

                lblDist.Visible = true;
                lblDist.BringToFront();

                lblDist.Text = $"###HDTEST### hd={_dbgHangar} | load={_dbgLoad}";
            }
            catch { }
        }

        /// <summary>
        /// Rotates a body-frame offset (forward, right) into east/north metres for a compass
        /// heading; e.g. at heading 90, fwd 10 gives east 10, north 0, and right 1 gives north -1,
        /// which is to the right of an east-facing vehicle.
        /// </summary>
        private static void ForwardRightToEN(double fwd_m, double right_m, double hdgDeg, out double east_m, out double north_m)
        {
            double hdg = hdgDeg * Math.PI / 180.0;

            east_m = (fwd_m * Math.Sin(hdg)) + (right_m * Math.Cos(hdg));
            north_m = (fwd_m * Math.Cos(hdg)) - (right_m * Math.Sin(hdg));
        }

        /// <summary>
        /// Flat-earth step using the equatorial radius 6378137 m, good for short offsets; north
        /// 111.32 m adds about 0.001 deg latitude, and at latitude 60 an east step of 55.66 m also
        /// adds about 0.001 deg longitude because cos 60 = 0.5 halves the circle radius. Near the
        /// poles cos(lat) approaches zero and the longitude change grows without limit.
        /// </summary>
        private static void AddENMetersToLatLon(double latDeg, double lonDeg, double east_m, double north_m, out double outLatDeg, out double outLonDeg)
        {
            const double R = 6378137.0;
            const double RAD2DEG = 180.0 / Math.PI;

            double lat = latDeg * Math.PI / 180.0;

            outLatDeg = latDeg + (north_m / R) * RAD2DEG;
            outLonDeg = lonDeg + (east_m / (R * Math.Cos(lat))) * RAD2DEG;
        }

        

        /// <summary>
        /// Converts the LLA altitude from metres to feet (100 m gives 328.084 ft); NaN or infinite
        /// altitude yields 0.
        /// </summary>
        private double GetGroundAltFt()
        {
            if (IsFinite(_llaAltM))
                return (_llaAltM * 3.28084);

            return 0.0;
        }

        // =========================================================
        //  SV1: VEICOLO SPAWN AI + MOVIMENTO A/R
        // =========================================================

        private void MoveSv1VehicleStraight()
        {
            // Target attuale in base alla direzione
            double tgtLat = _sv1Vehicle.Forward ? _sv1Route.StartLat : _sv1Route.EndLat;
            // The vehicle moves from tgt toward other: with Forward true it runs from the route
            // start to its end, and with Forward false from the end back to the start.
            double tgtLon = _sv1Vehicle.Forward ? _sv1Route.StartLon : _sv1Route.EndLon;
            double tgtAlt = _sv1Vehicle.Forward ? _sv1Route.StartAlt : _sv1Route.EndAlt;

            // Estremo opposto: usato anche per calcolare heading (sempre nella direzione di viaggio)
            double otherLat = _sv1Vehicle.Forward ? _sv1Route.EndLat : _sv1Route.StartLat;
            // The far end of the current leg; arrival is measured against it.
            double otherLon = _sv1Vehicle.Forward ? _sv1Route.EndLon : _sv1Route.StartLon;
            double otherAlt = _sv1Vehicle.Forward ? _sv1Route.EndAlt : _sv1Route.StartAlt;

            // Leg length in metres; under 1 mm the leg is treated as degenerate and the tick is
            // skipped, which also keeps the division for t below from dividing by zero.
            double totalDist = HaversineMeters(tgtLat, tgtLon, otherLat, otherLon);
            if (totalDist < 0.001)
            {
                _dbgSv1 = "SV1 bad totalDist";
                return;
            }

            // Remaining distance from the stored centerline position to the far end.
            double distToTgt = HaversineMeters(_sv1Vehicle.Lat, _sv1Vehicle.Lon, otherLat, otherLon);

            // Se sono arrivato, inverto e imposto subito la posizione sul bordo
            if (distToTgt <= SV1_ARRIVE_EPS_M)
            {
                // On arrival the stored position snaps exactly onto the endpoint, so the next leg
                // starts at a vertex and not short of it.
                _sv1Vehicle.Lat = otherLat;
                _sv1Vehicle.Lon = otherLon;
                _sv1Vehicle.Alt = otherAlt;

                // Flipping Forward swaps which endpoint is tgt and which is other for every later
                // tick.
                _sv1Vehicle.Forward = !_sv1Vehicle.Forward;
                _sv1Vehicle.ActiveMove = true;

                double nextTgtLat = _sv1Vehicle.Forward ? _sv1Route.StartLat : _sv1Route.EndLat;
                double nextTgtLon = _sv1Vehicle.Forward ? _sv1Route.StartLon : _sv1Route.EndLon;
                double nextOtherLat = _sv1Vehicle.Forward ? _sv1Route.EndLat : _sv1Route.StartLat;
                double nextOtherLon = _sv1Vehicle.Forward ? _sv1Route.EndLon : _sv1Route.StartLon;

                // Heading of the new leg, from its new start toward its new far end, so the
                // vehicle turns around at once instead of facing the old direction for a tick.
                double hdgNext = BearingDegrees(nextTgtLat, nextTgtLon, nextOtherLat, nextOtherLon);
                hdgNext = NormalizeHeadingDeg(hdgNext);

                double e_m, n_m, tLat, tLon;
                // Only the sideways offset is applied (forward 0), so the visible object sits
                // _sv1RightOffsetM to the right of the endpoint for the new direction.
                ForwardRightToEN(0.0, _sv1RightOffsetM, hdgNext, out e_m, out n_m);
                AddENMetersToLatLon(otherLat, otherLon, e_m, n_m, out tLat, out tLon);

                try
                {
                    // With AltitudeIsAgl the spawn's own Alt is sent; otherwise the endpoint's
                    // altitude from the route.
                    var pos = new SIMCONNECT_DATA_INITPOSITION
                    {
                        Latitude = tLat,
                        Longitude = tLon,
                        Altitude = _sv1Spawn.AltitudeIsAgl ? _sv1Spawn.Alt : otherAlt,
                        Pitch = 0.0,
                        Bank = 0.0,
                        Heading = hdgNext,
                        OnGround = 1,
                        Airspeed = 0
                    };

                    // Moves the already spawned object by its ObjId; a failure here is ignored
                    // because the internal state is already at the endpoint, so the next tick
                    // continues from there.
                    _sim.SetDataOnSimObject(
                        DEFINITIONS.AiInitPos,
                        _sv1Vehicle.ObjId,
                        SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                        pos);
                }
                catch { }

                _dbgSv1 = $"SV1 reverse dir={(_sv1Vehicle.Forward ? "FWD" : "REV")}";
                _lastDbg = _dbgSv1;

                return;
            }

            // 1) quanto è il passo (non oltre la distanza rimanente)
            double stepM = Math.Min(SV1_STEP_M, distToTgt);

            // 2) nuova distanza percorsa dal punto-estremo = distTotale - distRimanente + step
            double distFrom = totalDist - distToTgt + stepM;
            // Example: totalDist 100 m, distToTgt 30 m and a 5 m step give distFrom 75 m; the
            // clamps hold it to 0..totalDist.
            if (distFrom < 0.0) distFrom = 0.0;
            if (distFrom > totalDist) distFrom = totalDist;

            // 3) frazione lungo il tratto
            double t = distFrom / totalDist;
            // t is the fraction of the leg covered, 0.75 in the example above; clamped to 0..1 so
            // the point never leaves the segment.
            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;

            // 4) nuova posizione "centrale" lungo a-b
            double ctrLat = tgtLat + (otherLat - tgtLat) * t;
            // Linear interpolation in degrees between the two endpoints; altitude is interpolated
            // the same way.
            double ctrLon = tgtLon + (otherLon - tgtLon) * t;
            double ctrAlt = tgtAlt + (otherAlt - tgtAlt) * t;

            // 5) heading sempre nella direzione di viaggio (corpo sempre allineato alla rotta)
            double hdg = BearingDegrees(tgtLat, tgtLon, otherLat, otherLon);
            // The bearing is the same for the whole leg, so the heading stays constant until the
            // next reversal.
            hdg = NormalizeHeadingDeg(hdg);

            // 6) offset laterale costante (solo right, forward = 0) rispetto alla rotta
            double e_m0, n_m0, posLat, posLon;
            // The sideways offset is added to the centerline point only when sending, so it never
            // accumulates from tick to tick.
            ForwardRightToEN(
                0.0,
                _sv1RightOffsetM,
                hdg,
                out e_m0, out n_m0
            );
            // posLat and posLon are the offset position that the simulator receives.
            AddENMetersToLatLon(ctrLat, ctrLon, e_m0, n_m0, out posLat, out posLon);

            // 7) SetDataOnSimObject su OBJECT_ID (non rinominare/rispawnare MAI)
            try
            {
                // Same altitude rule as on reversal: a fixed Alt when AltitudeIsAgl, otherwise the
                // interpolated route altitude.
                var initPos = new SIMCONNECT_DATA_INITPOSITION
                {
                    Latitude = posLat,
                    Longitude = posLon,
                    Altitude = _sv1Spawn.AltitudeIsAgl ? _sv1Spawn.Alt : ctrAlt,
                    Pitch = 0.0,
                    Bank = 0.0,
                    Heading = hdg,
                    OnGround = 1,
                    Airspeed = 0
                };

                // AI: uso AiInitPos (NON SimConnectPosition che è per USER)
                _sim.SetDataOnSimObject(DEFINITIONS.AiInitPos, _sv1Vehicle.ObjId, SIMCONNECT_DATA_SET_FLAG.DEFAULT, initPos);


                // stato interno aggiornato al punto "centrale"
                _sv1Vehicle.Lat = ctrLat;
                // The centerline point is stored, not the offset one, so the next HaversineMeters
                // call measures along the route; these fields change only after SetDataOnSimObject
                // succeeds, so a failed call leaves the vehicle where it was.
                _sv1Vehicle.Lon = ctrLon;
                _sv1Vehicle.Alt = ctrAlt;
                _sv1Vehicle.HeadingDeg = hdg;
                _sv1Vehicle.ActiveMove = true;

                _dbgSv1 = $"SV1 move obj={_sv1Vehicle.ObjId} d={(int)distToTgt}m hdg={hdg:F1}";
                _lastDbg = _dbgSv1;
            }
            catch (Exception ex)
            {
                // The error text replaces the status, and the next tick retries from the unchanged
                // position.
                _dbgSv1 = $"SV1 move ERR: {ex.Message}";
                _lastDbg = _dbgSv1;
            }
        }

        /// <summary>
        /// Prepares the SV1 timer and clears spawn, route and vehicle; it does not start the timer,
        /// and Sv1Tick stays idle until spawn, route and vehicle are filled in again.
        /// </summary>
        private void InitSv1System()
        {
            try
            {
                // Stops any existing timer before a new one replaces the field.
                StopSv1Timer();

                _sv1Timer = new Timer();
                _sv1Timer.Interval = SV1_TICK_MS;
                _sv1Timer.Tick += Sv1Timer_Tick;

                // NIENTE spawn hardcoded:
                // lo spawn parte quando arrivano LOAD_STOPBARS e FB_RES
                _sv1Spawn = null;
                // With these null, the guard in Sv1Tick returns at once on every tick.
                _sv1Route = null;
                _sv1Vehicle = null;

                _dbgSv1 = "SV1 init ok (waiting JSON)";
            }
            catch (Exception ex)
            {
                _dbgSv1 = $"SV1 init ERR: {ex.Message}";
            }
        }

        /// <summary>
        /// Replaces the vehicle state with a fresh one; when spawn and route are kept (or already
        /// present) the vehicle is put at the route start, facing the spawn heading normalized,
        /// moving forward but not yet marked as moving.
        /// </summary>
        private void ResetSv1Runtime(bool keepRouteAndSpawn)
        {
            StopSv1Timer();
            _sv1Vehicle = new Sv1VehicleState();

            if (!keepRouteAndSpawn)
            {
                _sv1Spawn = null;
                _sv1Route = null;
            }

            if (_sv1Spawn != null && _sv1Route != null)
            {
                _sv1Vehicle.SpawnId = _sv1Spawn.Id;
                _sv1Vehicle.RouteId = _sv1Route.Id;
                _sv1Vehicle.Lat = _sv1Route.StartLat;
                _sv1Vehicle.Lon = _sv1Route.StartLon;
                _sv1Vehicle.Alt = _sv1Route.StartAlt;
                _sv1Vehicle.HeadingDeg = NormalizeHeadingDeg(_sv1Spawn.HeadingDeg);
                _sv1Vehicle.Forward = true;
                _sv1Vehicle.ActiveMove = false;
            }

            _dbgSv1 = "SV1 reset";
        }

        /// <summary>
        /// Only stops a running timer; the timer object and its Tick handler stay in place.
        /// </summary>
        private void StopSv1Timer()
        {
            try
            {
                if (_sv1Timer != null && _sv1Timer.Enabled)
                    _sv1Timer.Stop();
            }
            catch { }
        }

        /// <summary>
        /// Catches everything so a failing tick only updates the debug text and does not raise on
        /// the UI message loop.
        /// </summary>
        private void Sv1Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                Sv1Tick();
            }
            catch (Exception ex)
            {
                _dbgSv1 = $"SV1 tick ERR: {ex.Message}";
            }
        }

        /// <summary>
        /// All guards must pass: the feature flag, a live connected session, a complete
        /// vehicle/route/spawn set and a nonzero object id, since the move writes data to that
        /// object.
        /// </summary>
        private void Sv1Tick()
        {
            if (!SV1_ENABLED) return;
            if (_sim == null || !_connected) return;
            if (_sv1Vehicle == null || _sv1Route == null || _sv1Spawn == null || _sv1Vehicle.ObjId == 0) return;

            MoveSv1VehicleStraight();
        }

        #region InitializeComponent (UI minimal)

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public Form1()
        {
            InitializeComponent();
            ConfigureMinimalUi();

            // NaN marks each door LVAR as never written, since NaN is unequal to every value
            // including itself.
            for (int i = 0; i < _doorLvarLastValue.Length; i++)
                _doorLvarLastValue[i] = double.NaN;

            KeyPreview = true;

            // The title shows whether the process runs as 64-bit or 32-bit.
            Text = $"dalririoVDGS ({(Environment.Is64BitProcess ? "x64" : "x86")}) v 5.0.8";

            if (lblDist != null)
            {
                lblDist.AutoSize = false;
                lblDist.Visible = _debugVisible;
                lblDist.BringToFront();
                lblDist.Text = "dbg: (ready)";
            }

            // SV2 is prepared at construction; the moving average and the disconnected UI state
            // are reset after it.
            InitSv2System();

            ResetMovingAverage();
            SetStatusDisconnected();
        }

        /// <summary>
        /// Disposes the SimConnect session before the base class closes the form; errors are
        /// ignored so closing is not blocked.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try { _sim?.Dispose(); } catch { }
            _sim = null;
            base.OnFormClosing(e);
        }


        /// <summary>
        /// SimConnect was created with this window's handle and WM_USER_SIMCONNECT, so that message
        /// means data is waiting; ReceiveMessage dispatches it to the OnRecv handlers on the UI
        /// thread. The base call runs for every message, including this one.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_USER_SIMCONNECT)
            {
                if (_sim != null)
                {
                    try { _sim.ReceiveMessage(); } catch { }
                }
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Acts as a toggle: with no session or not connected it enables VDGS and connects; when
        /// connected it closes the form, and OnFormClosing then disposes the session.
        /// </summary>
        private void btnConnect_Click(object sender, EventArgs e)
        {
            // Se NON sono connesso a SimConnect -> mi connetto
            // e simulo il click su "CONNECTED"
            if (_sim == null || !_connected)
            {
                _vdgsEnabled = true;
                TryConnect();
            }
            else
                this.Close();
        }

        // =========================
        // UTIL
        // =========================
        private void SoftConnect()
        {
            // Re-arms VDGS without opening a new session; the cache resets below force the next
            // VDGS update to be sent again.
            _vdgsEnabled = true;

            // forza refresh quando torni connected
            _lastHideAll2 = true;
            _lastShowLong2 = null;
            _lastShowLat2 = null;
            _lastVdgsId2 = -1;
            _lastVdgsTickUtc = DateTime.MinValue;

            // Forces an airport database refresh, then spawns VDGS parts only if none were
            // requested yet or fewer objects are registered than there are part titles.
            RefreshAirportDb(true);

            if (!_spawnRequested || _objIdByTitle.Count < VDGS_PART_TITLES.Length)
                EnsureSpawnedVdgsParts();

            try { this.BeginInvoke((Action)(() => btnConnect.Text = "Disconnect")); } catch { }
        }

        /// <summary>
        /// Hides parts and clears the active stand and nearest airport while keeping the SimConnect
        /// session open, unlike TryDisconnectHard.
        /// </summary>
        private void SoftDisconnect()
        {
            _vdgsEnabled = false;

            HideAllParts();

            _lastHideAll2 = true;
            _lastShowLong2 = null;
            _lastShowLat2 = null;
            _lastVdgsId2 = -1;
            _activeStandId = "(none)";
            _activeVdgsId = 0;

            _dbNearestIcao = "----";
            _dbNearestDistM = double.NaN;

            try
            {
                this.BeginInvoke((Action)(() =>
                {
                    // With no known ICAO the UI falls back to the idle/waiting state; otherwise it
                    // shows the connect button and a disconnected title and label.
                    if (!HasKnownIcao())
                    {
                        // Nessun aeroporto conosciuto -> rimani in idle/waiting
                        SetUiIdleWaiting();
                    }
                    else
                    {
                        // Aeroporto conosciuto ma non connesso
                        if (btnConnect != null) btnConnect.Text = "Connect";
                        Text = BuildTitle(false);
                        if (lblVdgs != null) lblVdgs.Text = "Disconnected";
                    }
                }));
            }
            catch { }


        }


        /// <summary>
        /// Order matters: the airport database and JSON load first, then a fresh session is
        /// created, the handlers are attached, and only then are definitions and requests
        /// registered, so no reply arrives before a handler exists.
        /// </summary>
        private void TryConnect()
        {
            try
            {
                // aggiorna DB aeroporti prima di armare VDGS
                RefreshAirportDb(force: true);                
                // 1) PRIMA carico DB + coordinate (così JSON stands arrivano)
                LoadAirportJsonOrDefaults(null);

                // 2) POI apro SimConnect e setup (una sessione ancora aperta viene chiusa prima)
                try { _sim?.Dispose(); } catch { }
                // The window handle and user message id route simulator notifications through
                // WndProc.
                _sim = new SimConnect(APP_NAME, this.Handle, WM_USER_SIMCONNECT, null, 0);

                _sim.OnRecvOpen += Sim_OnRecvOpen;
                _sim.OnRecvQuit += Sim_OnRecvQuit;
                _sim.OnRecvException += Sim_OnRecvException;
                _sim.OnRecvSimobjectData += Sim_OnRecvSimobjectData;
                _sim.OnRecvSimobjectDataBytype += Sim_OnRecvSimobjectDataBytype;
                _sim.OnRecvAssignedObjectId += Sim_OnRecvAssignedObjectId;

                ResetMovingAverage();
                SetupSimConnectDefinitionsAndRequests();
            }
            catch (Exception ex)
            {
                // On any failure the half-built session is disposed, the error is shown and the
                // disconnected state is applied.
                try { _sim?.Dispose(); } catch { }
                _sim = null;
                MessageBox.Show("Connect fallita: " + ex.Message);
                SetStatusDisconnected();
            }
        }

        /// <summary>
        /// SV2 vehicles and VDGS objects are removed while the session is still alive, because
        /// removal goes through it; SetStatusDisconnected runs even if disposing fails.
        /// </summary>
        private void TryDisconnectHard()
        {
            try
            {
                if (_sim != null)
                {
                    try { StopSv2AndRemoveAll(); } catch { }
                    RemoveAllVdgsAiObjects();
                    _sim.Dispose();
                    _sim = null;

                }
            }
            catch
            {
                // ignora
            }

            SetStatusDisconnected();
        }

        // =========================
        // UTIL
        // =========================
        private void SetStatusDisconnected()
        {
            // Resets connection flags, position, stand, VDGS registry, database arming, SV2
            // vehicles and stop bar/run state to their initial values; it does not dispose _sim
            // itself.
            _connected = false;
            _vdgsEnabled = false;

            // reset UI
            _lastTitle = "";
            _lastUiUpdate = DateTime.MinValue;
            _llaLatDeg = double.NaN;
            _llaLonDeg = double.NaN;
            _llaAltM = double.NaN;
            _useLatDeg = double.NaN;
            _useLonDeg = double.NaN;
            _useSrc = "NONE";
            _lastGoodUseUtc = DateTime.MinValue;

            _standLocked = false;
            _activeVdgsId = 0;
            _activeStandId = "(none)";
            _lastDbg = "";

            _spawnRequested = false;
            _nextCreateReqId = 10000;
            // Clearing both VDGS maps means replies to earlier create requests no longer match any
            // title.
            _objIdByTitle.Clear();
            _createReqToTitle.Clear();

            // reset arming DB
            _dbArmed = false;
            _dbNearestIcao = "----";
            _dbNearestDistM = double.NaN;
            _lastDbCheckUtc = DateTime.MinValue;

            // =========================================================
            // SV2 / veicoli aria: stop totale e reset variabili
            // =========================================================
            try { StopSv2Timer(); } catch { }

            // All four SV2 vehicle slots are dropped after their timer is stopped.
            _sv2Vehicle = null;
            _sv2Vehicle2 = null;
            _sv2Vehicle3 = null;
            _sv2Vehicle4 = null;

            _dbgSv2 = "SV2 idle";
            _dbgSv2Pos = "";

            ResetMovingAverage();

            try
            {
                // Label and title updates are queued on the UI thread, so this method may be
                // called from any thread.
                this.BeginInvoke((Action)(() =>
                {
                    if (btnConnect != null) btnConnect.Text = "Connect";
                    this.Text = BuildTitle(false);
                    if (lblVdgs != null) lblVdgs.Text = "VDGS: Disconnected";
                    if (lblLat != null) lblLat.Text = ".";
                    if (lblLon != null) lblLon.Text = ".";
                    if (lblHdg != null) lblHdg.Text = ".";
                    if (lblGnd != null) lblGnd.Text = ".";
                    if (lblDist != null) lblDist.Text = ".";
                }));
            }
            catch { }

            // The stop bar timer is stopped and dropped, and every stop bar, polygon and occupancy
            // map is emptied, so the next session rebuilds them from new data.
            try { _stopbarTimer?.Stop(); } catch { }
            _stopbarTimer = null;
            _rwyOccupied = false;
            _lastOccupiedUtc = DateTime.MinValue;
            _redObjIdByStopBarId.Clear();
            _spawnReqToStopBarId.Clear();

            _stopBarsByRun.Clear();
            _surfacePolysByRun.Clear();
            _approachPolysByRun.Clear();

            _runOccupied.Clear();
            _runLastOccupiedUtc.Clear();
            _foundOccupiedThisScanByRun.Clear();

            // Clearing these flags makes each door family define its LVAR again in the next
            // session.
            for (int i = 0; i < _doorLvarDefDone.Length; i++) _doorLvarDefDone[i] = false;
        }




        #endregion
    }
}
