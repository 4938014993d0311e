/*
 * Runs up to four simulated ground vehicles back and forth between two endpoints through
 * SimConnect, and spawns the punto fleet. A WinForms timer firing every 250 ms calls Sv2Tick,
 * Sv2Tick2, Sv2Tick3 and Sv2Tick4 in that order. For its vehicle, each tick requests a spawn if
 * the vehicle has none, or else requests a position. It then, only when that position is under
 * 1500 ms old, steps the vehicle through idle, driving and slowing phases based on haversine
 * distance to P1 and P2. On arrival the vehicle is braked and moved exactly onto the endpoint,
 * facing the other one. Punto spawns record their request id in _puntoCreateReqToVehicle so the
 * creation request can be traced back to its vehicle state.
 */
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

using WinFormsTimer = System.Windows.Forms.Timer;
namespace TeltaDex
{
    public partial class Form1 : Form
    {

        // =========================
        // SV2 SIMULATED TRUCK
        // =========================

        private const int SV2_TICK_MS = 250;
        /// <summary>
        /// Distance in meters at which a driving vehicle drops to reduced throttle and enters a
        /// slowing phase; arrival is checked against a separate, smaller constant, so the slowing
        /// band lies between the two thresholds.
        /// </summary>
        private const double SV2_SLOW_DIST_M = 22.0;



        /// <summary>
        /// Builds a fresh tick timer without starting it, and clears only the first vehicle;
        /// vehicles 2 to 4 keep their state. Any exception is written to the debug text rather than
        /// thrown.
        /// </summary>
        private void InitSv2System()
{
    try
    {
        // Stops the previous timer first so it does not keep firing Sv2Timer_Tick alongside the
        // replacement.
        StopSv2Timer();

        _sv2Timer = new System.Windows.Forms.Timer();
        _sv2Timer.Interval = SV2_TICK_MS;
        _sv2Timer.Tick += Sv2Timer_Tick;

        // With no first vehicle, Sv2Tick returns at once until something assigns _sv2Vehicle
        // again.
        _sv2Vehicle = null;
        _dbgSv2 = "SV2 init ok";
    }
    catch (Exception ex)
    {
        _dbgSv2 = "SV2 init ERR: " + ex.Message;
    }
}


        /// <summary>
        /// Creates the timer on first use, then starts it only if it is not already running, so
        /// repeated calls do not restart it.
        /// </summary>
        private void StartSv2Timer()
        {

            if (_sv2Timer == null)
                InitSv2System();

            if (_sv2Timer != null && !_sv2Timer.Enabled)
                _sv2Timer.Start();
        }

        /// <summary>
        /// Swallows any exception so a stop request never interrupts the caller.
        /// </summary>
        private void StopSv2Timer()
        {
            try
            {
                if (_sv2Timer != null && _sv2Timer.Enabled)
                    _sv2Timer.Stop();
            }
            catch
            {
            }
        }

        // =========================
        // SV2 (TRUCK SIM) - NO JSON
        // =========================




        private void EnsurePuntoVehiclesSpawned()
{
    // Without a SimConnect connection or with an empty fleet nothing is done; null entries are
    // skipped and each remaining vehicle gets its own spawn checks.
    if (_sim == null)
        return;

    if (_puntoVehicles == null || _puntoVehicles.Count == 0)
        return;

    foreach (PuntoVehicleState v in _puntoVehicles)
    {
        if (v == null)
            continue;

        EnsurePuntoVehicleSpawned(v);
    }
}

/// <summary>
/// Requests one AI object for a punto vehicle, placed at its route's P1. Returns without acting if
/// there is no connection or route, if the vehicle is already spawned or has an object id, or if it
/// has a blank title.
/// </summary>
private void EnsurePuntoVehicleSpawned(PuntoVehicleState v)
{
    if (v == null)
        return;

    if (_sim == null)
        return;

    if (v.Route == null)
        return;

    // Either marker counts as already spawned, so calling this repeatedly does not create
    // duplicate objects for a vehicle that has one.
    if (v.Spawned || v.ObjId != 0)
        return;

    if (string.IsNullOrWhiteSpace(v.SimTitle))
        return;

    try
    {
        // Points the new object from P1 toward P2 so it starts facing along its route.
        double heading = BearingDegrees(v.Route.P1Lat, v.Route.P1Lon, v.Route.P2Lat, v.Route.P2Lon);
        heading = NormalizeHeadingDeg(heading);

        // Level, on the ground and stationary at P1, using P1's stored altitude.
        SIMCONNECT_DATA_INITPOSITION initPos = new SIMCONNECT_DATA_INITPOSITION
        {
            Latitude = v.Route.P1Lat,
            Longitude = v.Route.P1Lon,
            Altitude = v.Route.P1Alt,
            Pitch = 0,
            Bank = 0,
            Heading = heading,
            OnGround = 1,
            Airspeed = 0
        };

        // The post-increment gives each request a new id; the vehicle is stored under that id
        // before the call so the request can be mapped back to this vehicle.
        uint req = _nextPuntoCreateReq++;
        _puntoCreateReqToVehicle[req] = v;

        // The counter value is cast to the request-id type so it travels with the creation
        // request.
        _sim.AICreateSimulatedObject(
            v.SimTitle,
            initPos,
            (AI_CREATE_REQ)req
        );

        _dbgPuntoFleet =
            "PUNTO spawn req=" + req +
            " tag=" + v.DebugTag +
            " title=" + v.SimTitle +
            " route=" + v.Route.RouteId;
    }
    catch (Exception ex)
    {
        // A failed call leaves only this message; the vehicle stays unspawned, so a later call
        // will try again.
        _dbgPuntoFleet = "PUNTO spawn ERR " + v.DebugTag + ": " + ex.Message;
    }
}

        /// <summary>
        /// Runs on the UI thread, since it is a WinForms timer. All four vehicle ticks share one
        /// try block, so an exception in an earlier one skips the later ones for this tick, and its
        /// message overwrites the first vehicle's debug text.
        /// </summary>
        private void Sv2Timer_Tick(object sender, EventArgs e)
{
    try
    {
        Sv2Tick();
        Sv2Tick2();
        Sv2Tick3();
        Sv2Tick4();

    }
    catch (Exception ex)
    {
        _dbgSv2 = "SV2 tick ERR: " + ex.Message;
    }
}

        /// <summary>
        /// Steps the first vehicle through a fixed cycle: IdleAt01, DrivingTo02, SlowingTo02,
        /// IdleAt02, DrivingTo01, SlowingTo01, then back to IdleAt01. Along the way it writes its
        /// current phase and distances to _dbgSv2.
        /// </summary>
        private void Sv2Tick()
{
    if (_sim == null)
        return;

    if (_sv2Vehicle == null)
        return;

    // Until the vehicle is spawned with a nonzero object id, the tick only asks for a spawn; no
    // phase changes happen.
    if (!_sv2Vehicle.Spawned || _sv2Vehicle.ObjId == 0)
    {
        EnsureSv2VehicleSpawned();
        return;
    }

    // Asks for a position on every tick, stale or not, so telemetry can resume after a gap.
    RequestSv2Position();

    // While telemetry is stale the phase is frozen, but PhaseSinceUtc keeps aging, so time spent
    // waiting still counts toward an idle dwell.
    if (!Sv2HasFreshTelemetry(1500))
    {
        _dbgSv2 = "SV2 waiting telemetry obj=" + _sv2Vehicle.ObjId;
        return;
    }

    // Both distances are computed each tick; each phase reads only the one for its target
    // endpoint, and the idle phases show both in the debug text.
    double d1 = Sv2DistToP1();
    double d2 = Sv2DistToP2();

    switch (_sv2Vehicle.Phase)
    {
        case Sv2Phase.IdleAt01:
            _dbgSv2 = "SV2 IdleAt01 d1=" + d1.ToString("F1") + " d2=" + d2.ToString("F1");
            // Idles at P1 until the dwell time has passed since the phase began, then starts the
            // drive toward P2.
            if ((DateTime.UtcNow - _sv2Vehicle.PhaseSinceUtc).TotalMilliseconds >= SV2_DWELL_MS)
                Sv2BeginDriveTo02();
            break;

        case Sv2Phase.DrivingTo02:
            _dbgSv2 =
                "SV2 DrivingTo02 d2=" + d2.ToString("F1") +
                " hdg=" + _sv2Vehicle.CurHeading.ToString("F1");

            // Example: d2 = 21.5 m is at or under 22, so throttle drops and the phase becomes
            // SlowingTo02; at 22.1 m the vehicle keeps driving and is checked again on the next
            // tick.
            if (d2 <= SV2_SLOW_DIST_M)
            {
                Sv2SendThrottle25();
                _sv2Vehicle.Phase = Sv2Phase.SlowingTo02;
                _sv2Vehicle.PhaseSinceUtc = DateTime.UtcNow;
                _dbgSv2 = "SV2 SlowingTo02 d2=" + d2.ToString("F1");
            }
            break;

        case Sv2Phase.SlowingTo02:
            _dbgSv2 =
                "SV2 SlowingTo02 d2=" + d2.ToString("F1") +
                " hdg=" + _sv2Vehicle.CurHeading.ToString("F1");

            // Arrival order is throttle cut, then brakes, then a snap onto P2 facing P1, so the
            // vehicle sits exactly on the endpoint and already points along the return leg.
            if (d2 <= SV2_ARRIVE_DIST_M)
            {
                Sv2SendThrottleCut();
                Sv2SendBrakesOn();
                Sv2SnapToEndpoint(true);

                // A fresh timestamp starts the dwell that IdleAt02 measures.
                _sv2Vehicle.Phase = Sv2Phase.IdleAt02;
                _sv2Vehicle.PhaseSinceUtc = DateTime.UtcNow;
                _dbgSv2 = "SV2 Arrived02 d2=" + d2.ToString("F1");
            }
            break;

        case Sv2Phase.IdleAt02:
            _dbgSv2 = "SV2 IdleAt02 d1=" + d1.ToString("F1") + " d2=" + d2.ToString("F1");
            if ((DateTime.UtcNow - _sv2Vehicle.PhaseSinceUtc).TotalMilliseconds >= SV2_DWELL_MS)
                Sv2BeginDriveTo01();
            break;

        case Sv2Phase.DrivingTo01:
            _dbgSv2 =
                "SV2 DrivingTo01 d1=" + d1.ToString("F1") +
                " hdg=" + _sv2Vehicle.CurHeading.ToString("F1");

            // Mirror of the P2 approach, measured against P1.
            if (d1 <= SV2_SLOW_DIST_M)
            {
                Sv2SendThrottle25();
                _sv2Vehicle.Phase = Sv2Phase.SlowingTo01;
                _sv2Vehicle.PhaseSinceUtc = DateTime.UtcNow;
                _dbgSv2 = "SV2 SlowingTo01 d1=" + d1.ToString("F1");
            }
            break;

        case Sv2Phase.SlowingTo01:
            _dbgSv2 =
                "SV2 SlowingTo01 d1=" + d1.ToString("F1") +
                " hdg=" + _sv2Vehicle.CurHeading.ToString("F1");

            if (d1 <= SV2_ARRIVE_DIST_M)
            {
                Sv2SendThrottleCut();
                Sv2SendBrakesOn();
                // Snapping happens before route rotation, so it uses the endpoints of the route
                // the vehicle just drove.
                Sv2SnapToEndpoint(false);

                // Rotation is tried only at P1; its result changes only which debug message is
                // written.
                bool rotated = TryRotateSv2VehicleAtP1(_sv2Vehicle);

                _sv2Vehicle.Phase = Sv2Phase.IdleAt01;
                _sv2Vehicle.PhaseSinceUtc = DateTime.UtcNow;

                _dbgSv2 = rotated
                    ? "SV2 rotated route=" + _sv2Vehicle.RouteId
                    : "SV2 Arrived01 d1=" + d1.ToString("F1");
            }
            break;

        // Any phase value not listed is reset to IdleAt01 with a new timestamp, so the vehicle
        // waits one dwell before driving again.
        default:
            _sv2Vehicle.Phase = Sv2Phase.IdleAt01;
            _sv2Vehicle.PhaseSinceUtc = DateTime.UtcNow;
            _dbgSv2 = "SV2 phase reset -> IdleAt01";
            break;
    }
}

        /// <summary>
        /// Same cycle as Sv2Tick for the second vehicle, but it writes no debug text and ignores
        /// the rotation result.
        /// </summary>
        private void Sv2Tick2()
{
    if (_sim == null) return;
    if (_sv2Vehicle2 == null) return;

    if (!_sv2Vehicle2.Spawned || _sv2Vehicle2.ObjId == 0)
    {
        EnsureSv2Vehicle2Spawned();
        return;
    }

    RequestSv2Position2();

    // Returns silently on stale telemetry; the phase does not change.
    if (!Sv2HasFreshTelemetry2(1500))
        return;

    double d1 = Sv2Dist2ToP1();
    double d2 = Sv2Dist2ToP2();

    switch (_sv2Vehicle2.Phase)
    {
        case Sv2Phase.IdleAt01:
            if ((DateTime.UtcNow - _sv2Vehicle2.PhaseSinceUtc).TotalMilliseconds >= SV2_DWELL_MS)
                Sv2BeginDrive2To02();
            break;

        case Sv2Phase.DrivingTo02:
            if (d2 <= SV2_SLOW_DIST_M)
            {
                Sv2SendThrottle25_2();
                _sv2Vehicle2.Phase = Sv2Phase.SlowingTo02;
                _sv2Vehicle2.PhaseSinceUtc = DateTime.UtcNow;
            }
            break;

        case Sv2Phase.SlowingTo02:
            if (d2 <= SV2_ARRIVE_DIST_M)
            {
                Sv2SendThrottleCut_2();
                Sv2SendBrakesOn_2();
                Sv2SnapToEndpoint2(true);
                _sv2Vehicle2.Phase = Sv2Phase.IdleAt02;
                _sv2Vehicle2.PhaseSinceUtc = DateTime.UtcNow;
            }
            break;

        case Sv2Phase.IdleAt02:
            if ((DateTime.UtcNow - _sv2Vehicle2.PhaseSinceUtc).TotalMilliseconds >= SV2_DWELL_MS)
                Sv2BeginDrive2To01();
            break;

        case Sv2Phase.DrivingTo01:
            if (d1 <= SV2_SLOW_DIST_M)
            {
                Sv2SendThrottle25_2();
                _sv2Vehicle2.Phase = Sv2Phase.SlowingTo01;
                _sv2Vehicle2.PhaseSinceUtc = DateTime.UtcNow;
            }
            break;

        case Sv2Phase.SlowingTo01:
            if (d1 <= SV2_ARRIVE_DIST_M)
            {
                Sv2SendThrottleCut_2();
                Sv2SendBrakesOn_2();
                Sv2SnapToEndpoint2(false);
                TryRotateSv2VehicleAtP1(_sv2Vehicle2);
                _sv2Vehicle2.Phase = Sv2Phase.IdleAt01;
                _sv2Vehicle2.PhaseSinceUtc = DateTime.UtcNow;
            }
            break;

        default:
            _sv2Vehicle2.Phase = Sv2Phase.IdleAt01;
            _sv2Vehicle2.PhaseSinceUtc = DateTime.UtcNow;
            break;
    }
}

        /// <summary>
        /// Third-vehicle copy of the cycle, using its own _3 helpers and no debug text.
        /// </summary>
        private void Sv2Tick3()
{
    if (_sim == null) return;
    if (_sv2Vehicle3 == null) return;

    if (!_sv2Vehicle3.Spawned || _sv2Vehicle3.ObjId == 0)
    {
        EnsureSv2Vehicle3Spawned();
        return;
    }

    RequestSv2Position3();

    if (!Sv2HasFreshTelemetry3(1500))
        return;

    double d1 = Sv2Dist3ToP1();
    double d2 = Sv2Dist3ToP2();

    switch (_sv2Vehicle3.Phase)
    {
        case Sv2Phase.IdleAt01:
            if ((DateTime.UtcNow - _sv2Vehicle3.PhaseSinceUtc).TotalMilliseconds >= SV2_DWELL_MS)
                Sv2BeginDrive3To02();
            break;

        case Sv2Phase.DrivingTo02:
            if (d2 <= SV2_SLOW_DIST_M)
            {
                Sv2SendThrottle25_3();
                _sv2Vehicle3.Phase = Sv2Phase.SlowingTo02;
                _sv2Vehicle3.PhaseSinceUtc = DateTime.UtcNow;
            }
            break;

        case Sv2Phase.SlowingTo02:
            if (d2 <= SV2_ARRIVE_DIST_M)
            {
                Sv2SendThrottleCut_3();
                Sv2SendBrakesOn_3();
                Sv2SnapToEndpoint3(true);
                _sv2Vehicle3.Phase = Sv2Phase.IdleAt02;
                _sv2Vehicle3.PhaseSinceUtc = DateTime.UtcNow;
            }
            break;

        case Sv2Phase.IdleAt02:
            if ((DateTime.UtcNow - _sv2Vehicle3.PhaseSinceUtc).TotalMilliseconds >= SV2_DWELL_MS)
                Sv2BeginDrive3To01();
            break;

        case Sv2Phase.DrivingTo01:
            if (d1 <= SV2_SLOW_DIST_M)
            {
                Sv2SendThrottle25_3();
                _sv2Vehicle3.Phase = Sv2Phase.SlowingTo01;
                _sv2Vehicle3.PhaseSinceUtc = DateTime.UtcNow;
            }
            break;

        case Sv2Phase.SlowingTo01:
            if (d1 <= SV2_ARRIVE_DIST_M)
            {
                Sv2SendThrottleCut_3();
                Sv2SendBrakesOn_3();
                Sv2SnapToEndpoint3(false);
                TryRotateSv2VehicleAtP1(_sv2Vehicle3);
                _sv2Vehicle3.Phase = Sv2Phase.IdleAt01;
                _sv2Vehicle3.PhaseSinceUtc = DateTime.UtcNow;
            }
            break;

        default:
            _sv2Vehicle3.Phase = Sv2Phase.IdleAt01;
            _sv2Vehicle3.PhaseSinceUtc = DateTime.UtcNow;
            break;
    }
}

        /// <summary>
        /// Fourth-vehicle copy of the cycle, using its own _4 helpers and no debug text.
        /// </summary>
        private void Sv2Tick4()
{
    if (_sim == null) return;
    if (_sv2Vehicle4 == null) return;

    if (!_sv2Vehicle4.Spawned || _sv2Vehicle4.ObjId == 0)
    {
        EnsureSv2Vehicle4Spawned();
        return;
    }

    RequestSv2Position4();

    if (!Sv2HasFreshTelemetry4(1500))
        return;

    double d1 = Sv2Dist4ToP1();
    double d2 = Sv2Dist4ToP2();

    switch (_sv2Vehicle4.Phase)
    {
        case Sv2Phase.IdleAt01:
            if ((DateTime.UtcNow - _sv2Vehicle4.PhaseSinceUtc).TotalMilliseconds >= SV2_DWELL_MS)
                Sv2BeginDrive4To02();
            break;

        case Sv2Phase.DrivingTo02:
            if (d2 <= SV2_SLOW_DIST_M)
            {
                Sv2SendThrottle25_4();
                _sv2Vehicle4.Phase = Sv2Phase.SlowingTo02;
                _sv2Vehicle4.PhaseSinceUtc = DateTime.UtcNow;
            }
            break;

        case Sv2Phase.SlowingTo02:
            if (d2 <= SV2_ARRIVE_DIST_M)
            {
                Sv2SendThrottleCut_4();
                Sv2SendBrakesOn_4();
                Sv2SnapToEndpoint4(true);
                _sv2Vehicle4.Phase = Sv2Phase.IdleAt02;
                _sv2Vehicle4.PhaseSinceUtc = DateTime.UtcNow;
            }
            break;

        case Sv2Phase.IdleAt02:
            if ((DateTime.UtcNow - _sv2Vehicle4.PhaseSinceUtc).TotalMilliseconds >= SV2_DWELL_MS)
                Sv2BeginDrive4To01();
            break;

        case Sv2Phase.DrivingTo01:
            if (d1 <= SV2_SLOW_DIST_M)
            {
                Sv2SendThrottle25_4();
                _sv2Vehicle4.Phase = Sv2Phase.SlowingTo01;
                _sv2Vehicle4.PhaseSinceUtc = DateTime.UtcNow;
            }
            break;

        case Sv2Phase.SlowingTo01:
            if (d1 <= SV2_ARRIVE_DIST_M)
            {
                Sv2SendThrottleCut_4();
                Sv2SendBrakesOn_4();
                Sv2SnapToEndpoint4(false);
                TryRotateSv2VehicleAtP1(_sv2Vehicle4);
                _sv2Vehicle4.Phase = Sv2Phase.IdleAt01;
                _sv2Vehicle4.PhaseSinceUtc = DateTime.UtcNow;
            }
            break;

        default:
            _sv2Vehicle4.Phase = Sv2Phase.IdleAt01;
            _sv2Vehicle4.PhaseSinceUtc = DateTime.UtcNow;
            break;
    }
}

        /// <summary>
        /// False with no vehicle or with LastSeenUtc still at DateTime.MinValue (never seen).
        /// Otherwise true when the last update is at most maxAgeMs old: with the default, 1200 ms
        /// old is fresh and 1600 ms old is stale.
        /// </summary>
        private bool Sv2HasFreshTelemetry4(int maxAgeMs = 1500)
{
    if (_sv2Vehicle4 == null)
        return false;

    if (_sv2Vehicle4.LastSeenUtc == DateTime.MinValue)
        return false;

    // A snap to an endpoint also sets LastSeenUtc, so the tick right after arrival counts as
    // fresh.
    return (DateTime.UtcNow - _sv2Vehicle4.LastSeenUtc).TotalMilliseconds <= maxAgeMs;
}

        /// <summary>
        /// Distance in meters from the cached current position to P1. It is double.MaxValue with no
        /// vehicle, so every "within threshold" comparison fails.
        /// </summary>
        private double Sv2Dist4ToP1()
        {
            if (_sv2Vehicle4 == null)
                return double.MaxValue;

            return HaversineMeters(
                _sv2Vehicle4.CurLat, _sv2Vehicle4.CurLon,
                _sv2Vehicle4.P1Lat, _sv2Vehicle4.P1Lon);
        }

        private double Sv2Dist4ToP2()
        {
            if (_sv2Vehicle4 == null)
                return double.MaxValue;

            return HaversineMeters(
                _sv2Vehicle4.CurLat, _sv2Vehicle4.CurLon,
                _sv2Vehicle4.P2Lat, _sv2Vehicle4.P2Lon);
        }

        /// <summary>
        /// Sets the phase and its timestamp before sending commands. Command failures are
        /// swallowed, so the phase reads DrivingTo02 even if nothing reached the simulator.
        /// </summary>
        private void Sv2BeginDrive4To02()
        {
            if (_sv2Vehicle4 == null)
                return;

            if (!_sv2Vehicle4.Spawned || _sv2Vehicle4.ObjId == 0)
                return;

            _sv2Vehicle4.Phase = Sv2Phase.DrivingTo02;
            _sv2Vehicle4.PhaseSinceUtc = DateTime.UtcNow;
            Sv2DriveCommand4To02();
        }

        /// <summary>
        /// Mirror of Sv2BeginDrive4To02 for the leg back to P1.
        /// </summary>
        private void Sv2BeginDrive4To01()
        {
            if (_sv2Vehicle4 == null)
                return;

            if (!_sv2Vehicle4.Spawned || _sv2Vehicle4.ObjId == 0)
                return;

            _sv2Vehicle4.Phase = Sv2Phase.DrivingTo01;
            _sv2Vehicle4.PhaseSinceUtc = DateTime.UtcNow;
            Sv2DriveCommand4To01();
        }

/// <summary>
/// Releases the brakes and then applies throttle, undoing the brakes left on at arrival. The To01
/// version is identical because direction comes from the heading set during the snap.
/// </summary>
private void Sv2DriveCommand4To02()
{
    if (_sv2Vehicle4 == null)
        return;

    if (_sim == null)
        return;

    if (!_sv2Vehicle4.Spawned || _sv2Vehicle4.ObjId == 0)
        return;

    try
    {
        Sv2SendBrakesOff_4();
        Sv2SendThrottle50_4();
    }
    catch
    {
    }
}

private void Sv2DriveCommand4To01()
{
    if (_sv2Vehicle4 == null)
        return;

    if (_sim == null)
        return;

    if (!_sv2Vehicle4.Spawned || _sv2Vehicle4.ObjId == 0)
        return;

    try
    {
        Sv2SendBrakesOff_4();
        Sv2SendThrottle50_4();
    }
    catch
    {
    }
}

        /// <summary>
        /// Moves the vehicle onto P2 when toP2 is true, else onto P1, by writing an init-position
        /// block to the spawned object. Heading faces the opposite endpoint: toP2 gives the bearing
        /// from P2 to P1.
        /// </summary>
        private void Sv2SnapToEndpoint4(bool toP2)
        {
            if (_sv2Vehicle4 == null)
                return;

            if (_sim == null)
                return;

            if (!_sv2Vehicle4.Spawned || _sv2Vehicle4.ObjId == 0)
                return;

            try
            {
                double lat = toP2 ? _sv2Vehicle4.P2Lat : _sv2Vehicle4.P1Lat;
                double lon = toP2 ? _sv2Vehicle4.P2Lon : _sv2Vehicle4.P1Lon;
                double alt = toP2 ? _sv2Vehicle4.P2Alt : _sv2Vehicle4.P1Alt;

                double heading = toP2
                    ? BearingDegrees(_sv2Vehicle4.P2Lat, _sv2Vehicle4.P2Lon, _sv2Vehicle4.P1Lat, _sv2Vehicle4.P1Lon)
                    : BearingDegrees(_sv2Vehicle4.P1Lat, _sv2Vehicle4.P1Lon, _sv2Vehicle4.P2Lat, _sv2Vehicle4.P2Lon);

                heading = NormalizeHeadingDeg(heading);

                SIMCONNECT_DATA_INITPOSITION initPos = new SIMCONNECT_DATA_INITPOSITION
                {
                    Latitude = lat,
                    Longitude = lon,
                    Altitude = alt,
                    Pitch = 0,
                    Bank = 0,
                    Heading = heading,
                    OnGround = 1,
                    Airspeed = 0
                };

                // Writes through the AiInitPos data definition, which sets position, attitude and
                // ground state in one call on the existing object.
                _sim.SetDataOnSimObject(
                    DEFINITIONS.AiInitPos,
                    _sv2Vehicle4.ObjId,
                    SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                    initPos
                );

                // The cache is updated locally so the next tick's distances and freshness use the
                // snapped point without waiting for a position reply.
                _sv2Vehicle4.CurLat = lat;
                _sv2Vehicle4.CurLon = lon;
                _sv2Vehicle4.CurAlt = alt;
                _sv2Vehicle4.CurHeading = heading;
                _sv2Vehicle4.LastSeenUtc = DateTime.UtcNow;
            }
            catch
            {
            }
        }

        /// <summary>
        /// These senders check only the object id, not Spawned, and target the vehicle's object id
        /// with GROUP0 and the priority flag; each swallows its own exceptions.
        /// </summary>
        private void Sv2SendThrottle25_4() {
            if (_sim == null || _sv2Vehicle4 == null || _sv2Vehicle4.ObjId == 0) return;
            try { _sim.TransmitClientEvent(_sv2Vehicle4.ObjId, EVENTS.THROTTLE_25, 4096, EVENT_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY); } catch { }
        }

        /// <summary>
        /// Sends the same event as Sv2SendThrottle25_4; only the data value passed differs.
        /// </summary>
        private void Sv2SendThrottle50_4() {
            if (_sim == null || _sv2Vehicle4 == null || _sv2Vehicle4.ObjId == 0) return;
            try { _sim.TransmitClientEvent(_sv2Vehicle4.ObjId, EVENTS.THROTTLE_25, 9216, EVENT_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY); } catch { }
        }

        private void Sv2SendThrottleCut_4() {
            if (_sim == null || _sv2Vehicle4 == null || _sv2Vehicle4.ObjId == 0) return;
            try { _sim.TransmitClientEvent(_sv2Vehicle4.ObjId, EVENTS.THROTTLE_CUT, 0, EVENT_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY); } catch { }
        }

        private void Sv2SendBrakesOn_4() {
            if (_sim == null || _sv2Vehicle4 == null || _sv2Vehicle4.ObjId == 0) return;
            // Brakes are applied with the data value given here; Sv2SendBrakesOff_4 passes zero
            // with its own event.
            try { _sim.TransmitClientEvent(_sv2Vehicle4.ObjId, EVENTS.BRAKES_ON, 0x7FFF, EVENT_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY); } catch { }
        }

        private void Sv2SendBrakesOff_4() {
            if (_sim == null || _sv2Vehicle4 == null || _sv2Vehicle4.ObjId == 0) return;
            try { _sim.TransmitClientEvent(_sv2Vehicle4.ObjId, EVENTS.BRAKES_OFF, 0, EVENT_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY); } catch { }
        }

        /// <summary>
        /// Third-vehicle freshness check with the same rules as Sv2HasFreshTelemetry4.
        /// </summary>
        private bool Sv2HasFreshTelemetry3(int maxAgeMs = 1500)
{
    if (_sv2Vehicle3 == null)
        return false;

    if (_sv2Vehicle3.LastSeenUtc == DateTime.MinValue)
        return false;

    return (DateTime.UtcNow - _sv2Vehicle3.LastSeenUtc).TotalMilliseconds <= maxAgeMs;
}

        /// <summary>
        /// Third-vehicle distances; double.MaxValue with no vehicle keeps thresholds unmet.
        /// </summary>
        private double Sv2Dist3ToP1()
        {
            if (_sv2Vehicle3 == null)
                return double.MaxValue;

            return HaversineMeters(
                _sv2Vehicle3.CurLat, _sv2Vehicle3.CurLon,
                _sv2Vehicle3.P1Lat, _sv2Vehicle3.P1Lon);
        }

        private double Sv2Dist3ToP2()
        {
            if (_sv2Vehicle3 == null)
                return double.MaxValue;

            return HaversineMeters(
                _sv2Vehicle3.CurLat, _sv2Vehicle3.CurLon,
                _sv2Vehicle3.P2Lat, _sv2Vehicle3.P2Lon);
        }

        /// <summary>
        /// Sets the phase before the commands, as in the fourth-vehicle version.
        /// </summary>
        private void Sv2BeginDrive3To02()
        {
            if (_sv2Vehicle3 == null)
                return;

            if (!_sv2Vehicle3.Spawned || _sv2Vehicle3.ObjId == 0)
                return;

            _sv2Vehicle3.Phase = Sv2Phase.DrivingTo02;
            _sv2Vehicle3.PhaseSinceUtc = DateTime.UtcNow;
            Sv2DriveCommand3To02();
        }

        private void Sv2BeginDrive3To01()
        {
            if (_sv2Vehicle3 == null)
                return;

            if (!_sv2Vehicle3.Spawned || _sv2Vehicle3.ObjId == 0)
                return;

            _sv2Vehicle3.Phase = Sv2Phase.DrivingTo01;
            _sv2Vehicle3.PhaseSinceUtc = DateTime.UtcNow;
            Sv2DriveCommand3To01();
        }

/// <summary>
/// Brakes off, then throttle; identical for both directions.
/// </summary>
private void Sv2DriveCommand3To02()
{
    if (_sv2Vehicle3 == null)
        return;

    if (_sim == null)
        return;

    if (!_sv2Vehicle3.Spawned || _sv2Vehicle3.ObjId == 0)
        return;

    try
    {
        Sv2SendBrakesOff_3();
        Sv2SendThrottle50_3();
    }
    catch
    {
    }
}

private void Sv2DriveCommand3To01()
{
    if (_sv2Vehicle3 == null)
        return;

    if (_sim == null)
        return;

    if (!_sv2Vehicle3.Spawned || _sv2Vehicle3.ObjId == 0)
        return;

    try
    {
        Sv2SendBrakesOff_3();
        Sv2SendThrottle50_3();
    }
    catch
    {
    }
}

        /// <summary>
        /// Third-vehicle snap: same placement, heading and cache-update steps as
        /// Sv2SnapToEndpoint4.
        /// </summary>
        private void Sv2SnapToEndpoint3(bool toP2)
        {
            if (_sv2Vehicle3 == null)
                return;

            if (_sim == null)
                return;

            if (!_sv2Vehicle3.Spawned || _sv2Vehicle3.ObjId == 0)
                return;

            try
            {
                double lat = toP2 ? _sv2Vehicle3.P2Lat : _sv2Vehicle3.P1Lat;
                double lon = toP2 ? _sv2Vehicle3.P2Lon : _sv2Vehicle3.P1Lon;
                double alt = toP2 ? _sv2Vehicle3.P2Alt : _sv2Vehicle3.P1Alt;

                double heading = toP2
                    ? BearingDegrees(_sv2Vehicle3.P2Lat, _sv2Vehicle3.P2Lon, _sv2Vehicle3.P1Lat, _sv2Vehicle3.P1Lon)
                    : BearingDegrees(_sv2Vehicle3.P1Lat, _sv2Vehicle3.P1Lon, _sv2Vehicle3.P2Lat, _sv2Vehicle3.P2Lon);

                heading = NormalizeHeadingDeg(heading);

                SIMCONNECT_DATA_INITPOSITION initPos = new SIMCONNECT_DATA_INITPOSITION
                {
                    Latitude = lat,
                    Longitude = lon,
                    Altitude = alt,
                    Pitch = 0,
                    Bank = 0,
                    Heading = heading,
                    OnGround = 1,
                    Airspeed = 0
                };

                _sim.SetDataOnSimObject(
                    DEFINITIONS.AiInitPos,
                    _sv2Vehicle3.ObjId,
                    SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                    initPos
                );

                _sv2Vehicle3.CurLat = lat;
                _sv2Vehicle3.CurLon = lon;
                _sv2Vehicle3.CurAlt = alt;
                _sv2Vehicle3.CurHeading = heading;
                _sv2Vehicle3.LastSeenUtc = DateTime.UtcNow;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Third-vehicle event senders, matching the fourth vehicle's in event ids and data values.
        /// </summary>
        private void Sv2SendThrottle25_3() {
            if (_sim == null || _sv2Vehicle3 == null || _sv2Vehicle3.ObjId == 0) return;
            try { _sim.TransmitClientEvent(_sv2Vehicle3.ObjId, EVENTS.THROTTLE_25, 4096, EVENT_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY); } catch { }
        }

        private void Sv2SendThrottle50_3() {
            if (_sim == null || _sv2Vehicle3 == null || _sv2Vehicle3.ObjId == 0) return;
            try { _sim.TransmitClientEvent(_sv2Vehicle3.ObjId, EVENTS.THROTTLE_25, 9216, EVENT_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY); } catch { }
        }

        private void Sv2SendThrottleCut_3() {
            if (_sim == null || _sv2Vehicle3 == null || _sv2Vehicle3.ObjId == 0) return;
            try { _sim.TransmitClientEvent(_sv2Vehicle3.ObjId, EVENTS.THROTTLE_CUT, 0, EVENT_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY); } catch { }
        }

        private void Sv2SendBrakesOn_3() {
            if (_sim == null || _sv2Vehicle3 == null || _sv2Vehicle3.ObjId == 0) return;
            try { _sim.TransmitClientEvent(_sv2Vehicle3.ObjId, EVENTS.BRAKES_ON, 0x7FFF, EVENT_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY); } catch { }
        }

        private void Sv2SendBrakesOff_3() {
            if (_sim == null || _sv2Vehicle3 == null || _sv2Vehicle3.ObjId == 0) return;
            try { _sim.TransmitClientEvent(_sv2Vehicle3.ObjId, EVENTS.BRAKES_OFF, 0, EVENT_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY); } catch { }
        }

        /// <summary>
        /// Second-vehicle freshness check: false with no vehicle or before the first position,
        /// otherwise age at most maxAgeMs.
        /// </summary>
        private bool Sv2HasFreshTelemetry2(int maxAgeMs = 1500)
        {
            if (_sv2Vehicle2 == null)
                return false;

            if (_sv2Vehicle2.LastSeenUtc == DateTime.MinValue)
                return false;

            return (DateTime.UtcNow - _sv2Vehicle2.LastSeenUtc).TotalMilliseconds <= maxAgeMs;
        }

        /// <summary>
        /// Second-vehicle distances to each endpoint, or double.MaxValue with no vehicle.
        /// </summary>
        private double Sv2Dist2ToP1()
        {
            if (_sv2Vehicle2 == null)
                return double.MaxValue;

            return HaversineMeters(
                _sv2Vehicle2.CurLat, _sv2Vehicle2.CurLon,
                _sv2Vehicle2.P1Lat, _sv2Vehicle2.P1Lon);
        }

        private double Sv2Dist2ToP2()
        {
            if (_sv2Vehicle2 == null)
                return double.MaxValue;

            return HaversineMeters(
                _sv2Vehicle2.CurLat, _sv2Vehicle2.CurLon,
                _sv2Vehicle2.P2Lat, _sv2Vehicle2.P2Lon);
        }

        /// <summary>
        /// Requires a spawned object, then switches to DrivingTo02 and starts the dwell-free drive
        /// timestamp.
        /// </summary>
        private void Sv2BeginDrive2To02()
        {
            if (_sv2Vehicle2 == null)
                return;

            if (!_sv2Vehicle2.Spawned || _sv2Vehicle2.ObjId == 0)
                return;

            _sv2Vehicle2.Phase = Sv2Phase.DrivingTo02;
            _sv2Vehicle2.PhaseSinceUtc = DateTime.UtcNow;
            // Issued after the phase change, so the phase reads DrivingTo02 even if the command
            // sends nothing.
            Sv2DriveCommand2To02();
        }
    }
}
