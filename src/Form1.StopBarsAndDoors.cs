/*
 * Drives runway stop bars and hangar doors in a SimConnect session, and lays out the small status
 * window. A Windows Forms timer runs StopBarTick, which clears the per-scan occupancy accumulator,
 * marks runs from the user position, requests nearby aircraft, and arms a one-shot 350 ms timer
 * that runs FinishStopBarScan. That method folds the accumulator into held per-runway occupancy
 * with a delayed release, then spawns or removes red stop-bar objects through
 * ApplyStopBarsForRunway. HangarDoorTick separately picks the nearest door of each family and
 * writes that family's LVAR on the user aircraft, using open and close distances. Status and debug
 * text reach the labels through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

using Microsoft.FlightSimulator.SimConnect;

using TeltaDex.Properties;
using System.Drawing;
using System.Collections.Concurrent;
using System.Threading;

// === VISUAL THEME (Metro-like modern flat UI) ===
using System.Drawing; // GDI
using System.Drawing.Text; // High-quality fonts/text rendering
using System.Drawing.Drawing2D; // Advanced GDI (rounded rectangles, smoothing)

namespace TeltaDex
{
    public partial class Form1 : Form
    {
private void SetKnobOpen(uint knobObjId, bool open)
{
    // Nothing is sent while disconnected, and an object id of 0 is treated as "no knob spawned".
    if (_sim == null || !_connected) return;
    if (knobObjId == 0) return;

    // 1) Preferred: dedicated event KNOB_BEACON_SET with param 0/1
    try
    {
        // The set event carries the desired state as its parameter: 1 opens and 0 closes. The
        // GROUPID_IS_PRIORITY flag makes SimConnect read GROUP0 as a priority value rather than as
        // a notification group id.
        uint p = open ? 1u : 0u;
        _sim.TransmitClientEvent(knobObjId, EVENTS.KNOB_BEACON_SET, p, EVENT_GROUPS.GROUP0,
            SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        // Returning here means the fallback below runs only when the first TransmitClientEvent
        // call throws. A request that is accepted but ignored by the sim does not reach the
        // fallback.
        return;
    }
    catch
    {
        // fallthrough
    }

    // 2) Fallback: legacy ON/OFF events (ignoring param)
    try
    {
        // The legacy events encode the state in the event choice itself, so the parameter is
        // always 0.
        _sim.TransmitClientEvent(knobObjId, open ? EVENTS.BEACON_LIGHTS_ON : EVENTS.BEACON_LIGHTS_OFF, 0u,
            EVENT_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
    }
    catch { }
}

/// <summary>
/// Wraps into [0, 360) by repeated addition or subtraction. For example, -30 gives 330 and 725
/// gives 5. NaN fails both loop tests and is returned unchanged.
/// </summary>
private static double NormalizeHeadingDeg(double hdg)
{
    while (hdg < 0) hdg += 360.0;
    while (hdg >= 360.0) hdg -= 360.0;
    return hdg;
}

private static double DegToRad(double deg) => deg * Math.PI / 180.0;
private static double RadToDeg(double rad) => rad * 180.0 / Math.PI;

/// <summary>
/// Great-circle distance on a sphere of mean Earth radius 6,371 km. For example, one degree of
/// latitude along a meridian gives c = 0.017453 rad, which is about 111,195 m.
/// </summary>
private static double HaversineMeters(double lat1, double lon1, double lat2, double lon2)
{
    const double R = 6371000.0;
    double dLat = DegToRad(lat2 - lat1);
    double dLon = DegToRad(lon2 - lon1);
    double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
               Math.Cos(DegToRad(lat1)) * Math.Cos(DegToRad(lat2)) *
               Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
    // The atan2 form of the central angle stays accurate both for very short distances and near
    // antipodal points.
    double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    return R * c;
}

/// <summary>
/// Initial great-circle bearing from point 1 toward point 2, measured clockwise from true north.
/// </summary>
private static double BearingDegrees(double lat1, double lon1, double lat2, double lon2)
{
    double phi1 = DegToRad(lat1);
    double phi2 = DegToRad(lat2);
    double dLon = DegToRad(lon2 - lon1);
    double y = Math.Sin(dLon) * Math.Cos(phi2);
    double x = Math.Cos(phi1) * Math.Sin(phi2) - Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(dLon);
    // Atan2 yields a value in (-180, 180]. For example, a target due west gives -90, which
    // NormalizeHeadingDeg turns into 270.
    double brng = RadToDeg(Math.Atan2(y, x));
    return NormalizeHeadingDeg(brng);
}

        /// <summary>
        /// Per-runway counterpart of ApplyStopBars, called for every run key on every finished
        /// scan. Runs with no configured stop bars return at the lookup below.
        /// </summary>
        private void ApplyStopBarsForRunway(string runKey, bool occupied)
        {
            if (_sim == null || !_connected) return;
            if (string.IsNullOrWhiteSpace(runKey)) return;

            if (!_stopBarsByRun.TryGetValue(runKey, out var bars) || bars == null || bars.Count == 0) return;

            if (occupied)
            {
                foreach (var sb in bars)
                {
                    if (sb == null || string.IsNullOrWhiteSpace(sb.id)) continue;
                    // A bar whose id is already mapped to a red object is skipped, so repeated
                    // occupied scans do not stack duplicate objects on the same bar.
                    if (_redObjIdByStopBarId.ContainsKey(sb.id)) continue;
                    SpawnRedStopBar(sb);
                }
            }
            else
            {
                foreach (var sb in bars)
                {
                    if (sb == null || string.IsNullOrWhiteSpace(sb.id)) continue;
                    // Only bars that currently have a non-zero red object are removed. Each
                    // removal gets its own request id from the delete counter.
                    if (!_redObjIdByStopBarId.TryGetValue(sb.id, out uint objId) || objId == 0) continue;
                    try
                    {
                        uint reqId = _nextDeleteReqId++;
                        _sim.AIRemoveObject(objId, (AI_REMOVE_REQ)reqId);
                    }
                    catch { }
                    // The mapping is dropped even if AIRemoveObject threw, so the next occupied
                    // scan spawns a fresh bar for this id.
                    _redObjIdByStopBarId.Remove(sb.id);
                }
            }
        }

        private void StartStopBarMonitor()
        {
            // Any previous timer is stopped before it is replaced, so only the new instance keeps
            // calling StopBarTick. A Windows Forms timer ticks on the UI thread, so the tick and
            // the finish logic never run at the same time.
            try { _stopbarTimer?.Stop(); } catch { }

            // Periodic scan around the aircraft (OBJECT_ID_USER) for AIRCRAFT.
            _stopbarTimer = new System.Windows.Forms.Timer();
            _stopbarTimer.Interval = TRAFFIC_SCAN_PERIOD_MS;
            _stopbarTimer.Tick += (s, e) => StopBarTick();
            _stopbarTimer.Start();

            _lastDbg = "StopBarMonitor started";
        }

        // Quick on-screen debug line (F12)
        private void DebugLine(string s)
        {
            // The label is written only while the F12 debug line is shown.
            if (!_debugVisible) return;
            try
            {
                // BeginInvoke needs a created window handle. The checks skip the update during
                // startup and after disposal, and the catch absorbs races with closing.
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    if (lblDist != null) lblDist.Text = s;
                }));
            }
            catch { }
        }

        private void StopBarTick()
        {
            // One scan at a time. The flag is cleared only by FinishStopBarScan or by a failed
            // request below, so ticks that arrive during the 350 ms finish window are dropped.
            if (_scanActive)
            {
                _lastDbg = "StopBarTick: scan busy";
                return;
            }

            if (_sim == null || !_connected)
            {
                _lastDbg = "StopBarTick: no sim/conn";
                return;
            }
            if (_stopBarsByRun.Count == 0)
            {
                _lastDbg = "StopBarTick: no stopBarsByRun";
                return;
            }
            // Occupancy comes only from surface and approach polygons. With no polygons
            // configured, no run could ever be marked occupied, so no scan is started.
            if (_surfacePolysByRun.Count == 0 && _approachPolysByRun.Count == 0)
            {
                _lastDbg = "StopBarTick: no hold polys";
                return;
            }

            // Start a SimObjectType TRAFFIC_LLA scan around OBJECT_ID_USER.
            _scanActive = true;
            _scanStartedUtc = DateTime.UtcNow;

            // Reset counters for this scan
            _bytypeHits = 0;

            // Reset occupancy accumulator for this scan (LLA-derived objects are evaluated per-scan)
            _foundOccupiedThisScanByRun.Clear();

            // Also mark occupancy from the user aircraft position (useful when the user aircraft is on the hold polygon)
            MarkOccupancyForPoint(_useLatDeg, _useLonDeg, isUser: true);

            // The request asks for every AIRCRAFT within TRAFFIC_SCAN_RADIUS_M of the user, in the
            // TrafficLLA layout. Replies are tagged with REQUESTS.TrafficScan.
            try
            {
                _sim.RequestDataOnSimObjectType(REQUESTS.TrafficScan, DEFINITIONS.TrafficLLA,
                    (uint)TRAFFIC_SCAN_RADIUS_M, SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT);
                _lastDbg = $"StopBarTick -> RequestDataOnSimObjectType sent (R={TRAFFIC_SCAN_RADIUS_M:F0}m)";
                DebugLine(_lastDbg);
            }
            catch (Exception ex)
            {
                // On failure the busy flag is released immediately, so the next tick can retry.
                _scanActive = false;
                _lastDbg = "StopBarTick EX: " + ex.GetType().Name + ": " + ex.Message;
                DebugLine(_lastDbg);
                return;
            }

            // Reliable finish: MSFS often does NOT send EnumerateSimObjectsAndData endOfList=1.
            // So we finish via a timer (350 ms).
            if (_scanFinishTimer == null)
            {
                // The finish timer is created once and reused. Its handler stops it first, so each
                // Start produces exactly one FinishStopBarScan call.
                _scanFinishTimer = new System.Windows.Forms.Timer();
                _scanFinishTimer.Interval = 350;
                _scanFinishTimer.Tick += (ss, ee) =>
                {
                    _scanFinishTimer.Stop();
                    FinishStopBarScan();
                };
            }
            // Stopping before starting restarts the full 350 ms countdown for this scan.
            _scanFinishTimer.Stop();
            _scanFinishTimer.Start();
        }

        // Hangar door knob management
        // Multi-door aware knob management:
        // - Spawn a knob for every hangar door entry that has coords configured.
        private void EnsureHangarKnobsSpawned()
        {
            // Issues at most one spawn request per call. Callers must call it repeatedly, for
            // example from a tick, to cover every door.
            if (!_connected || _sim == null) return;
            if (_hangarDoors == null || _hangarDoors.Count == 0) return;

            foreach (var hd in _hangarDoors)
            {
                if (hd == null) continue;
                var doorId = (hd.id ?? "").Trim();
                if (doorId.Length == 0) continue;

                // already spawned?
                if (_knobObjIdByDoorId.TryGetValue(doorId, out var existing) && existing != 0) continue;

                // already pending?
                bool pending = false;
                // A door is pending while any outstanding spawn request id still maps to it. This
                // stops a second knob from being requested before the first reply arrives. The
                // check is a linear scan over the outstanding requests.
                foreach (var kv in _spawnReqToHangarDoorId)
                {
                    if (string.Equals(kv.Value, doorId, StringComparison.Ordinal))
                    {
                        pending = true;
                        break;
                    }
                }
                if (pending)
                {
                    _dbgHangar = "HDK_PENDING door=" + doorId;
                    continue;
                }

                // only spawn if we have sane coords
                var knobTitle = (hd.knobSimTitle ?? "").Trim();
                if (string.IsNullOrWhiteSpace(knobTitle)) knobTitle = DEFAULT_HANGAR_DOOR_TITLE;

                // Knob latitude and longitude override the door position only when finite and not
                // near zero, so an unset 0 falls back to the door. For example, knobLat = 0 and
                // lat = 45.1 gives 45.1.
                double lat = (IsFinite(hd.knobLat) && Math.Abs(hd.knobLat) > 1e-6) ? hd.knobLat : hd.lat;
                double lon = (IsFinite(hd.knobLon) && Math.Abs(hd.knobLon) > 1e-6) ? hd.knobLon : hd.lon;

                // Altitude and heading fall back only when non-finite, so an explicit 0 is kept.
                double alt = IsFinite(hd.knobAlt) ? hd.knobAlt : hd.alt;
                double heading = IsFinite(hd.knobHeading) ? hd.knobHeading : hd.heading;

                double hdg = NormalizeDeg(heading);

                if (!IsValidLatLonBasic(lat, lon))
                {
                    _lastDbg = $"HDK_BAD_POS door={doorId} lat={lat} lon={lon}";
                    continue;
                }

                // The request id links the asynchronous creation reply back to this door. It is
                // recorded before the call so the reply can be matched.
                uint reqId = _nextSpawnReqId++;
                _spawnReqToHangarDoorId[reqId] = doorId;

                var init = new SIMCONNECT_DATA_INITPOSITION
                {
                    Latitude = lat,
                    Longitude = lon,
                    Altitude = alt,
                    Pitch = 0,
                    Bank = 0,
                    Heading = hdg,
                    OnGround = 1,
                    Airspeed = 0
                };

                try
                {
                    _dbgHangar = $"HDK_SPAWN door={doorId} req={reqId} title={knobTitle}";
                    _sim.AICreateSimulatedObject(knobTitle, init, (AI_CREATE_REQ)reqId);
                }
                catch (Exception ex)
                {
                    // A request that threw is removed from the pending map, so the door is not
                    // seen as pending and is retried on a later call.
                    _spawnReqToHangarDoorId.Remove(reqId);
                    _dbgHangar = $"HDK_SPAWN_FAIL door={doorId} {ex.GetType().Name}: {ex.Message}";
                }

                // one per tick to keep SimConnect happy
                break;
            }
        }

        /// <summary>
        /// Spawns the knob for one door without checking whether it is already spawned or pending,
        /// so repeated calls issue repeated requests.
        /// </summary>
        private void SpawnHangarKnob(HangarDoorCfg hd)
        {
            if (_sim == null || !_connected) return;
            if (hd == null || string.IsNullOrWhiteSpace(hd.id)) return;

            var knobTitle = string.IsNullOrWhiteSpace(hd.knobSimTitle) ? DEFAULT_HANGAR_DOOR_TITLE : hd.knobSimTitle;

            // Knob coords fallback to door position if missing
            double lat = (hd.knobLat != 0) ? hd.knobLat : hd.lat;
            double lon = (hd.knobLon != 0) ? hd.knobLon : hd.lon;
            double alt = (hd.knobAlt != 0) ? hd.knobAlt : hd.alt;
            double hdg = (hd.knobHeading != 0) ? hd.knobHeading : hd.heading;

            var init = new SIMCONNECT_DATA_INITPOSITION
            {
                Latitude = lat,
                Longitude = lon,
                Altitude = alt,
                Pitch = 0,
                Bank = 0,
                Heading = NormalizeDeg(hdg),
                OnGround = 1,
                Airspeed = 0
            };

            uint reqId = _nextSpawnReqId++;
            // The mapping is stored before the call and removed again if the call throws, as in
            // EnsureHangarKnobsSpawned.
            _spawnReqToHangarDoorId[reqId] = hd.id;

            _dbgHangar = $"HDK_SPAWN door={hd.id} req={reqId} title={knobTitle}";

            try
            {
                _sim.AICreateSimulatedObject(knobTitle, init, (AI_CREATE_REQ)reqId);
            }
            catch (Exception ex)
            {
                _dbgHangar = $"HDK_SPAWN_FAIL door={hd.id} req={reqId} {ex.GetType().Name}: {ex.Message}";
                _spawnReqToHangarDoorId.Remove(reqId);
            }
        }

        

        // Open/close a specific hangar door using its OBJECTS-spawned knob (crank) object.
        private void SetHangarDoorOpen(string doorId, uint objId, bool open)
        {
            // Writes the BeaconSwitch data definition directly onto the given knob object.
            // beacon_on = 1 means open and 0 means closed.
            if (_sim == null || !_connected) return;

            try
            {
                var s = new BeaconSwitchData
                {
                    beacon_on = open ? 1 : 0
                };

                
_sim.SetDataOnSimObject(DEFINITIONS.BeaconSwitch, objId, SIMCONNECT_DATA_SET_FLAG.DEFAULT, s);

                // The cached state is updated only after SetDataOnSimObject returns without
                // throwing.
                _hangarDoorIsOpen[doorId] = open;
                _lastDbg = "HangarDoor " + doorId + " -> " + (open ? "OPEN" : "CLOSE") + " (beacon " + (open ? "ON" : "OFF") + ")";
            }
            catch (Exception ex)
            {
                
_lastDbg = "HangarDoor cmd FAIL " + doorId + ": " + ex.Message;
            }
        }
        

        
// Remove any spawned knob objects and clear mapping (enables deterministic respawn after reload).
private void ClearHangarDoorObjects()
{
    // Every recorded knob with a non-zero object id gets a removal request. The three maps are
    // then emptied whether or not the removals succeeded.
    if (_sim == null || !_connected) return;
    if (_hangarDoorObjIdById == null || _hangarDoorObjIdById.Count == 0) return;

    foreach (var kv in _hangarDoorObjIdById)
    {
        var objId = kv.Value;
        if (objId == 0) continue;

        try
        {
            uint req = _nextSpawnReqId++;
            _sim.AIRemoveObject(objId, (AI_REMOVE_REQ)req);
        }
        catch
        {
            // ignore cleanup failures
        }
    }

    _hangarDoorObjIdById.Clear();
    _hangarDoorIsOpen.Clear();
    // Clearing pending spawn requests means creation replies that arrive later no longer match any
    // door.
    _spawnReqToHangarDoorId.Clear();
}

/// <summary>
/// Records the requested state for the door before sending, even if both event attempts then fail.
/// </summary>
private void SetKnobOpen(string doorId, uint knobObjId, bool open)
{
    if (!string.IsNullOrWhiteSpace(doorId)) _hangarDoorIsOpen[doorId] = open;
    SetKnobOpen(knobObjId, open);
}

/// <summary>
/// Works in four door families, indexed by the integer value of DoorFamily. Each family has one
/// LVAR and one cached open flag in _doorOpenByFamily.
/// </summary>
private void HangarDoorTick()
{
    if (_hangarDoors == null || _hangarDoors.Count == 0) return;
    // The user position must be known. NaN here means no position has been received yet.
    if (double.IsNaN(_userLatDeg) || double.IsNaN(_userLonDeg)) return;

    // 4 independent door-family LVARs.
    // For each family, choose the nearest configured door of that family.
    double[] bestDist = new double[4];
    HangarDoorCfg[] best = new HangarDoorCfg[4];
    for (int i = 0; i < 4; i++) bestDist[i] = double.PositiveInfinity;

    // Finds the nearest door in each family. A family with no configured door keeps a null entry
    // and infinite distance and is skipped below.
    foreach (var d in _hangarDoors)
    {
        if (d == null) continue;
        var fam = GetDoorFamily(d);
        int fi = (int)fam;

        double dist = HaversineM(_userLatDeg, _userLonDeg, d.lat, d.lon);
        if (dist < bestDist[fi])
        {
            bestDist[fi] = dist;
            best[fi] = d;
        }
    }

    // Update open/close state per family (no knob required)
    for (int i = 0; i < 4; i++)
    {
        var d = best[i];
        if (d == null) continue;

        // Radius semantics: "openRadiusM" is the open distance; "closeRadiusM" is the close distance.
        double openR = d.openRadiusM > 0 ? d.openRadiusM : 50.0;
        double closeR = d.closeRadiusM > 0 ? d.closeRadiusM : HANGAR_CLOSE_DIST_M;

        // Close distance is capped at 100 m
        double closeLimit = Math.Min(closeR, HANGAR_CLOSE_DIST_M);

        bool fam = _doorOpenByFamily[i];
        bool newVal = fam;

        // Opening and closing use separate distances, which gives hysteresis. For example, with
        // openR = 50 and closeLimit = 80, a closed door opens at 50 m or less and closes again
        // only at 80 m or more. Between 50 and 80 m it keeps its state.
        if (!fam && bestDist[i] <= openR) newVal = true;
        if (fam && bestDist[i] >= closeLimit) newVal = false;

        // The LVAR is written only when the family's state actually changes.
        if (newVal != fam)
        {
            _doorOpenByFamily[i] = newVal;
            WriteDoorFamilyLvar((DoorFamily)i, newVal ? 1.0 : 0.0);
        }
    }

    // Debug: show which family is relevant (nearest) and whether it's open
    try
    {
        // The debug text reports whichever family has the nearest door overall, with its distance
        // and current open flag.
        if (_debugVisible)
        {
            int best2 = -1;
            double minD = double.PositiveInfinity;
            for (int i = 0; i < 4; i++)
            {
                if (best[i] == null) continue;
                if (bestDist[i] < minD)
                {
                    minD = bestDist[i];
                    best2 = i;
                }
            }

            if (best2 >= 0)
            {
                var d = best[best2];
                string fam = ((DoorFamily)best2).ToString();
                _dbgHangar = $"HD fam={fam} near={d.id} d={minD:0.0}m open={_doorOpenByFamily[best2]}";
            }
        }
    }
    catch { }
}

/// <summary>
/// The keyword checks run in order, so a title containing both BASC and SERR maps to Basc. A null
/// door, an empty title, or a title without any keyword maps to FourAnte. Upper-casing makes the
/// match case-insensitive.
/// </summary>
private DoorFamily GetDoorFamily(HangarDoorCfg d)
{
    string raw = (d?.containerTitle ?? "").Trim();
    string c = raw.ToUpperInvariant();

    // The LVARs refer to door-family cranks via container title keywords.
    if (c.Contains("BASC")) return DoorFamily.Basc;
    if (c.Contains("SERR")) return DoorFamily.Serranda;
    if (c.Contains("SOFF")) return DoorFamily.Soffietto;
    return DoorFamily.FourAnte;
}

/// <summary>
/// Maps each family to its own SimConnect data definition id. Every family other than the three
/// named ones uses the 4Ante definition.
/// </summary>
private DEFINITIONS GetDoorFamilyDefinition(DoorFamily fam)
{
    switch (fam)
    {
        case DoorFamily.Basc: return DEFINITIONS.DoorLvar_Basc;
        case DoorFamily.Serranda: return DEFINITIONS.DoorLvar_Serranda;
        case DoorFamily.Soffietto: return DEFINITIONS.DoorLvar_Soffietto;
        default: return DEFINITIONS.DoorLvar_4Ante;
    }
}

/// <summary>
/// Returns the LVAR name for a family, using the same family-to-default rule as
/// GetDoorFamilyDefinition.
/// </summary>
private string GetDoorFamilyLvarName(DoorFamily fam)
{
    switch (fam)
    {
        case DoorFamily.Basc: return LVAR_DOOR_BASC;
        case DoorFamily.Serranda: return LVAR_DOOR_SERR;
        case DoorFamily.Soffietto: return LVAR_DOOR_SOFF;
        default: return LVAR_DOOR_FOURANTE;
    }
}

private void EnsureDoorFamilyDefinition(DoorFamily fam)
{
    int i = (int)fam;
    // The definition is registered once per family on each connection. It is retried on later writes only if
    // registration threw, because the done flag is set only after both calls succeed.
    if (_doorLvarDefDone[i]) return;
    if (_sim == null) return;

    try
    {
        var def = GetDoorFamilyDefinition(fam);
        string lvar = GetDoorFamilyLvarName(fam);

        // The definition holds a single FLOAT64 field in "Number" units. The registered
        // DoorLvarData struct must match that one-double layout for SetDataOnSimObject to marshal
        // it.
        _sim.AddToDataDefinition(def, lvar, "Number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        _sim.RegisterDataDefineStruct<DoorLvarData>(def);
        _doorLvarDefDone[i] = true;
    }
    catch
    {
        // ignore
    }
}

private void WriteDoorFamilyLvar(DoorFamily fam, double value)
{
    if (!_connected || _sim == null) return;

    // The definition is registered lazily on the first write for each family.
    EnsureDoorFamilyDefinition(fam);

    int i = (int)fam;
    // NaN in the last-value cache means nothing has been written yet for this family, so the first
    // write always goes through.
    double last = _doorLvarLastValue[i];
    if (!double.IsNaN(last) && Math.Abs(last - value) < DOOR_LVAR_EPS) return; // avoid spamming identical values

    try
    {
        var def = GetDoorFamilyDefinition(fam);
        var data = new DoorLvarData { value = value };

        // The LVAR is written on the user aircraft object.
        _sim.SetDataOnSimObject(def, SimConnect.SIMCONNECT_OBJECT_ID_USER,
            SIMCONNECT_DATA_SET_FLAG.DEFAULT, data);

        // The cache is updated only after a successful send, so a failed write is retried on the
        // next call with the same value.
        _doorLvarLastValue[i] = value;
    }
    catch { }
}

        /// <summary>
        /// Runs once per scan on the finish timer. It first releases the busy flag, so the next
        /// StopBarTick can start a new scan.
        /// </summary>
        private void FinishStopBarScan()
        {
            _scanActive = false;

            // Consider ALL configured runways, not only those with stop bars.
            // Otherwise iRWYxxOCC can never be reset to 0 for hold-only runways.
            var runKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Run keys are merged case-insensitively from all three configuration maps, so a key
            // appearing in more than one map is processed once.
            foreach (var k in _stopBarsByRun.Keys) runKeys.Add(k);
            foreach (var k in _surfacePolysByRun.Keys) runKeys.Add(k);
            foreach (var k in _approachPolysByRun.Keys) runKeys.Add(k);

            int occCount = 0;
            foreach (var runKey in runKeys)
            {
                bool isOccNow = false;
                if (_foundOccupiedThisScanByRun.TryGetValue(runKey, out var foundNow) && foundNow)
                    isOccNow = true;

                if (isOccNow)
                {
                    // Immediate trigger when someone is effectively on the bar
                    _runOccupied[runKey] = true;
                    _runLastOccupiedUtc[runKey] = DateTime.UtcNow;
                }
                else
                {
                    // Delayed untrigger: only release if no occupancy has been seen for 8 seconds
                    if (_runOccupied.TryGetValue(runKey, out bool currentlyOcc) && currentlyOcc)
                    {
                        // A run marked occupied but with no timestamp gets DateTime.MinValue, so
                        // the elapsed time is huge and the run is released immediately.
                        var lastTs = _runLastOccupiedUtc.TryGetValue(runKey, out var t) ? t : DateTime.MinValue;
                        // Worked case: a run last seen occupied at t = 0 stays occupied on every
                        // scan until CLEAR_DELAY_SEC has elapsed since t = 0. Any hit in between
                        // resets the timestamp.
                        if ((DateTime.UtcNow - lastTs).TotalSeconds >= CLEAR_DELAY_SEC)
                            _runOccupied[runKey] = false;
                        else
                            _runOccupied[runKey] = true;
                    }
                    else
                    {
                        _runOccupied[runKey] = false;
                    }
                }

                // The count feeds only the debug summary line below.
                if (_runOccupied[runKey]) occCount++;

                // Apply to stop bars ONLY if this runway has stop bars
                ApplyStopBarsForRunway(runKey, _runOccupied[runKey]);
            }

            _lastDbg = $"FINISH runs={runKeys.Count} occ={occCount} hits={_bytypeHits} bad={_trafficBadCount} miss={_trafficMissingCount} lon0={_trafficLonZeroCount}";

            // Cleared here as well as at scan start, so hits that arrive after finishing do not
            // count toward the previous scan.
            _foundOccupiedThisScanByRun.Clear();
        }

        /// <summary>
        /// Applies one occupancy state to every entry in _stopBars, regardless of runway.
        /// </summary>
        private void ApplyStopBars(bool occupied)
        {
            if (_sim == null || !_connected) return;

            if (occupied)
            {
                foreach (var sb in _stopBars)
                {
                    if (sb == null || string.IsNullOrWhiteSpace(sb.id)) continue;
                    if (_redObjIdByStopBarId.ContainsKey(sb.id)) continue;
                    SpawnRedStopBar(sb);
                }
            }
            else
            {
                // Every mapped red object is removed. The maps are cleared only after the loop,
                // because a Dictionary cannot be modified while it is being enumerated.
                foreach (var kv in _redObjIdByStopBarId)
                {
                    uint objId = kv.Value;
                    if (objId == 0) continue;
                    try
                    {
                        uint reqId = _nextDeleteReqId++;
                        _sim.AIRemoveObject(objId, (AI_REMOVE_REQ)reqId);
                    }
                    catch { }
                }
                _redObjIdByStopBarId.Clear();
                // Outstanding stop-bar spawn requests are also dropped, so creation replies that
                // arrive later no longer map to a bar.
                _spawnReqToStopBarId.Clear();
            }
        }

        /// <summary>
        /// Creates a red stop-bar object at the bar's configured position, slightly raised, using
        /// the bar's normalized heading.
        /// </summary>
        private void SpawnRedStopBar(StopBarCfg sb)
        {
            var init = new SIMCONNECT_DATA_INITPOSITION
            {
                Latitude = sb.lat,
                Longitude = sb.lon,
                Altitude = sb.alt + 0.05,
                Pitch = 0,
                Bank = 0,
                Heading = NormalizeDeg(sb.heading),
                OnGround = 1,
                Airspeed = 0
            };

            // The request id lets the creation reply be matched back to this bar id. Presumably
            // that reply handler fills _redObjIdByStopBarId with the resulting object id, which is
            // what the duplicate check in ApplyStopBarsForRunway relies on.
            uint reqId = _nextSpawnReqId++;
            _spawnReqToStopBarId[reqId] = sb.id;

            // A failed creation call is swallowed, and the bar stays unmapped in
            // _redObjIdByStopBarId.
            try { _sim.AICreateSimulatedObject(STOPBAR_RED_TITLE, init, (AI_CREATE_REQ)reqId); } catch { }
        }

        // ===============================
        // === METRO-LIKE UI THEME ==========
        // ===============================
        private void ConfigureMinimalUi()
        {
            // Window
            SetWindowTitle("MARKER SBTEST");
            // The fixed dialog border and the disabled maximize box keep the window at this client
            // size, which the control widths below depend on.
            ClientSize = new Size(520, 210);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            // Background
            Color bg = Color.FromArgb(245, 248, 255);      // very light blue
            Color card = Color.White;
            Color accent = Color.FromArgb(60, 110, 190);    // blue
            Color textDark = Color.FromArgb(25, 25, 25);
            BackColor = bg;

            // Header banner with logo (pinned to top, auto-fit)
            if (_hdr == null)
            {
                // The header is built only on the first call. Later calls only resize it. For
                // example, with a client width of 520 the brand label starts at 162 and is 520 -
                // 162 - 12 = 346 wide.
                _hdr = new Panel();
                _hdr.Left = 0;
                _hdr.Top = 0;
                _hdr.Width = ClientSize.Width;
                _hdr.Height = 62;
                _hdr.BackColor = Color.FromArgb(225, 235, 250);
                _hdr.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

                _picLogo = new PictureBox();
                _picLogo.Left = 12;
                _picLogo.Top = 8;
                _picLogo.Width = 150;
                _picLogo.Height = 46;
                _picLogo.SizeMode = PictureBoxSizeMode.Zoom;
                _picLogo.TabStop = false;
                try { _picLogo.Image = TeltaDex.Properties.Resources.ZensatiaLogo; } catch { }

                _lblBrand = new Label();
                _lblBrand.Left = _picLogo.Width + 12;
                _lblBrand.Top = 18;
                _lblBrand.Width = ClientSize.Width - _lblBrand.Left - 12;
                _lblBrand.Height = 24;
                _lblBrand.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

                _hdr.Controls.Add(_picLogo);
                _hdr.Controls.Add(_lblBrand);
                Controls.Add(_hdr);
                _hdr.BringToFront();
            }
            else
            {
                _hdr.Width = ClientSize.Width;
                _lblBrand.Width = ClientSize.Width - 152;
            }

            // Connect button
            if (btnConnect != null)
            {
                btnConnect.Left = 12;
                // The controls below are positioned relative to the header bottom and to this
                // button. The button must be laid out first, and the status and debug labels use
                // its position.
                btnConnect.Top = _hdr.Bottom + 10;
                btnConnect.Width = 170;
                btnConnect.Height = 42;
                btnConnect.Text = "Connect";
                btnConnect.Font = new Font("Segoe UI Semibold", 11f, FontStyle.Regular);
                btnConnect.BackColor = accent;
                btnConnect.ForeColor = Color.White;
                btnConnect.FlatStyle = FlatStyle.Flat;
                btnConnect.FlatAppearance.BorderSize = 0;
            }

            // Status box (reuse lblVdgs as the main "VDGS: ..." line)
            if (lblVdgs != null)
            {
                lblVdgs.AutoSize = false;
                // The status label sits to the right of the Connect button, with its top 10 px
                // below the button's top and the same height as the button.
                lblVdgs.Left = btnConnect.Right + 12;
                lblVdgs.Top = btnConnect.Top + 10;
                lblVdgs.Width = ClientSize.Width - lblVdgs.Left - 12;
                lblVdgs.Height = btnConnect.Height;
                lblVdgs.BorderStyle = BorderStyle.FixedSingle;
                lblVdgs.Font = new Font("Segoe UI", 11.5f, FontStyle.Regular);
                lblVdgs.TextAlign = ContentAlignment.MiddleLeft;
                lblVdgs.Text = "VDGS: Disconnected";
                lblVdgs.Visible = true;
                lblVdgs.BackColor = card;
                lblVdgs.ForeColor = textDark;
                lblVdgs.Padding = new Padding(10, 0, 10, 0);
            }

            // Hide old labels if present
            if (lblLat != null) lblLat.Visible = false;
            if (lblLon != null) lblLon.Visible = false;
            if (lblHdg != null) lblHdg.Visible = false;
            if (lblGnd != null) lblGnd.Visible = false;

// Debug line (shown only when F12 is on)
if (lblDist != null)
{
    lblDist.Left = 12;
    lblDist.Height = 34;                 // force height, don't stretch
    lblDist.Width = ClientSize.Width - 24;
    // The debug line goes directly under the Connect button. Its visibility follows the current
    // F12 state.
    lblDist.Top = btnConnect.Bottom + 8; // two lines max
    lblDist.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
    lblDist.AutoSize = false;
    lblDist.Font = new Font("Consolas", 8.5f, FontStyle.Regular);
    lblDist.Visible = _debugVisible;
    lblDist.ForeColor = Color.FromArgb(90, 90, 90);
    lblDist.BackColor = bg;
    lblDist.Text = "dbg: (ready)";
    lblDist.BringToFront();
}
        }

        /// <summary>
        /// Safe to call from non-UI threads, because the label update is marshalled through
        /// BeginInvoke. A null text becomes an empty string.
        /// </summary>
        private void SetStatus(string text)
        {
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    if (lblVdgs != null) lblVdgs.Text = text ?? "";
                }));
            }
            catch { }
        }

        /// <summary>
        /// Same marshalling as SetStatus, but writes the debug label and does nothing while debug
        /// is hidden.
        /// </summary>
        private void SetDebug(string text)
        {
            if (!_debugVisible) return;
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    if (lblDist != null) lblDist.Text = text ?? "";
                }));
            }
            catch { }
        }

        // Hotkey toggle: F12 shows/hides debug line
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F12)
            {
                // Toggles debug visibility. Returning true marks F12 as handled, so it is not
                // passed on to the focused control.
                _debugVisible = !_debugVisible;
                try
                {
                    if (lblDist != null)
                    {
                        if (_debugVisible)
                        {
                            // The nearest-airport distance is shown in kilometres with two
                            // decimals. For example, 2345 m shows as "2.35km", and NaN shows as
                            // "n/a".
                            string km = double.IsNaN(_dbNearestDistM) ? "n/a" : (_dbNearestDistM / 1000.0).ToString("F2") + "km";
                            lblDist.AutoSize = false;
                            lblDist.TextAlign = ContentAlignment.TopLeft;
                            lblDist.Width = ClientSize.Width - 24;
                            lblDist.Height = 40;
                            lblDist.Left = 12;
                            lblDist.Top = btnConnect.Bottom + 8;
                            lblDist.Visible = true;
                            lblDist.BringToFront();
                            UpdateDebugLineUI(km);
                        }
                        else
                            lblDist.Visible = false;
                    }
                }
                catch { }
                return true;
            }
            // All other keys go through normal processing.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Adds hits to the current scan's accumulator and never clears marks. A run is marked if
        /// the point lies inside any of its surface polygons or any of its approach polygons.
        /// </summary>
        private void MarkOccupancyForPoint(double lat, double lon, bool isUser)
        {
            if (!IsValidLatLonBasic(lat, lon)) return;

            // Surfaces (ramp + runway) are considered all together: any occupied polygon marks the run as occupied
            foreach (var kv in _surfacePolysByRun)
            {
                var runKey = kv.Key;
                var polys = kv.Value;
                if (polys == null) continue;

                for (int i = 0; i < polys.Count; i++)
                {
                    if (PointInPolygon(lat, lon, polys[i]))
                    {
                        _foundOccupiedThisScanByRun[runKey] = true;
                        // The first containing polygon is enough for a run, so the remaining
                        // polygons of that run are skipped.
                        break;
                    }
                }
            }

            // Approach holds are separate
            foreach (var kv in _approachPolysByRun)
            {
                var runKey = kv.Key;
                var polys = kv.Value;
                if (polys == null) continue;

                for (int i = 0; i < polys.Count; i++)
                {
                    if (PointInPolygon(lat, lon, polys[i]))
                    {
                        _foundOccupiedThisScanByRun[runKey] = true;
                        break;
                    }
                }
            }
        }

        
        /// <summary>
        /// Only the first occurrence of RUN is examined. For example, "rwy_run01" gives "RUN01" and
        /// "RUN123" gives "RUN12". "RUNWAY01" gives null, because W and A are not digits, and
        /// "RUN1" gives null, because only one character follows.
        /// </summary>
        private static string ExtractRunKey(string s)
        {
            // Robust: find anywhere (case-insensitive) 'RUN' followed by 2 digits
            // Examples: 'RUN01', 'RWY_RUN01', 'RUN01$$$_VDGS_Holding_Point'
            if (string.IsNullOrWhiteSpace(s)) return null;

            s = s.ToUpperInvariant();
            int p = s.IndexOf("RUN", StringComparison.Ordinal);
            if (p < 0) return null;

            int idx = p + 3;
            if (idx + 1 >= s.Length) return null;

            char a = s[idx];
            char b = s[idx + 1];

            if (!char.IsDigit(a) || !char.IsDigit(b)) return null;

            return "RUN" + a + b;
        }

        private static void AddPoly(Dictionary<string, List<double[][]>> dict, string runKey, double[][] poly)
        {
            // A polygon needs at least three vertices. Shorter or null polygons, and blank keys,
            // are ignored silently.
            if (string.IsNullOrWhiteSpace(runKey) || poly == null || poly.Length < 3) return;
            if (!dict.TryGetValue(runKey, out var list))
            {
                list = new List<double[][]>();
                dict[runKey] = list;
            }
            list.Add(poly);
        }

        /// <summary>
        /// Groups stop bars by run key and creates the list on first use. A null bar or a blank key
        /// is ignored.
        /// </summary>
        private static void AddStopBar(Dictionary<string, List<StopBarCfg>> dict, string runKey, StopBarCfg sb)
        {
            if (string.IsNullOrWhiteSpace(runKey) || sb == null) return;
            if (!dict.TryGetValue(runKey, out var list))
            {
                list = new List<StopBarCfg>();
                dict[runKey] = list;
            }
            list.Add(sb);
        }


        /// <summary>
        /// An ICAO code is shown only when it is exactly four characters and not one of the
        /// placeholder codes. Otherwise the connected title omits it.
        /// </summary>
        private string BuildTitle(bool connected)
{
    string icao = (_dbNearestIcao ?? "").Trim().ToUpperInvariant();
    bool icaoKnown = (icao.Length == 4 && icao != "----" && icao != "XXXX");
    if (!connected) return APP_TITLE + " — Disconnected";
    return icaoKnown ? (APP_TITLE + " — Connected — " + icao) : (APP_TITLE + " — Connected");
}

/// <summary>
/// Uses the same ICAO test as BuildTitle.
/// </summary>
private bool HasKnownIcao()
{
    string icao = (_dbNearestIcao ?? "").Trim().ToUpperInvariant();
    return (icao.Length == 4 && icao != "----" && icao != "XXXX");
}

/// <summary>
/// Shows the connected title and an idle prompt. It sets the form title directly, so it must be
/// called on the UI thread.
/// </summary>
private void SetUiIdleWaiting()
{
    Text = BuildTitle(true);
    if (lblVdgs != null) lblVdgs.Text = "Waiting for airport… (start a flight)";
}

    }
}
