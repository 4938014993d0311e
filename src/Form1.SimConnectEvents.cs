/*
 * Sets up the SimConnect data definitions, periodic requests and event mappings for a connection,
 * then reacts to what the sim sends back. The open handler marks the connection live, updates the
 * UI and asks for the VDGS model parts. The assigned-object handler matches each new object id to
 * whichever pending-request map holds its request id: the four SV2 vehicles, stop bars, hangar
 * knobs or VDGS parts. The data handler dispatches on request id: SV2 positions, the user LLA
 * position (hangar knobs), the aircraft title (nose offset) and the per-frame aircraft data that
 * drives the VDGS guidance text. Shared fields such as _connected, _lastDbg and _lastUiUpdate
 * carry state between handlers, and label changes are posted with BeginInvoke so they run on the
 * form's thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace TeltaDex
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns without doing anything when _sim is null. Fields are added to each definition in
        /// order, so the struct registered for that definition must declare the same fields in the
        /// same order and types. Otherwise the casts of dwData[0] in Sim_OnRecvSimobjectData read
        /// the wrong values or throw.
        /// </summary>
        private void SetupSimConnectDefinitionsAndRequests()
        {
            if (_sim == null) return;

            // TrafficLLA reads a single LATLONALT block into UserLlaData. No request for it is
            // started in this method.
            _sim.AddToDataDefinition(
                DEFINITIONS.TrafficLLA,
                "STRUCT LATLONALT", null,
                SIMCONNECT_DATATYPE.LATLONALT,
                0.0f, 0);

            _sim.RegisterDataDefineStruct<UserLlaData>(DEFINITIONS.TrafficLLA);

            // Sim/user-like position
            _sim.AddToDataDefinition(DEFINITIONS.Sv2Pos, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _sim.AddToDataDefinition(DEFINITIONS.Sv2Pos, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _sim.AddToDataDefinition(DEFINITIONS.Sv2Pos, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _sim.AddToDataDefinition(DEFINITIONS.Sv2Pos, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _sim.RegisterDataDefineStruct<Sv2PosData>(DEFINITIONS.Sv2Pos);
            // UserPos holds the same first three fields as Sv2Pos but without heading, and is
            // registered as its own struct.
            _sim.AddToDataDefinition(DEFINITIONS.UserPos, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _sim.AddToDataDefinition(DEFINITIONS.UserPos, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _sim.AddToDataDefinition(DEFINITIONS.UserPos, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _sim.RegisterDataDefineStruct<UserPosData>(DEFINITIONS.UserPos);

            // User/aircraft data
            _sim.AddToDataDefinition(DEFINITIONS.PlaneNum, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, 0);
            _sim.AddToDataDefinition(DEFINITIONS.PlaneNum, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, 0);
            _sim.AddToDataDefinition(DEFINITIONS.PlaneNum, "GPS POSITION LAT", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, 0);
            _sim.AddToDataDefinition(DEFINITIONS.PlaneNum, "GPS POSITION LON", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, 0);
            _sim.AddToDataDefinition(DEFINITIONS.PlaneNum, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, 0);
            _sim.AddToDataDefinition(DEFINITIONS.PlaneNum, "SIM ON GROUND", "Bool", SIMCONNECT_DATATYPE.INT32, 0.0f, 0);
            _sim.AddToDataDefinition(DEFINITIONS.PlaneNum, "PLANE ALT ABOVE GROUND", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, 0);
            _sim.RegisterDataDefineStruct<PlaneNumData>(DEFINITIONS.PlaneNum);

            // Sent every sim frame for the user aircraft. It feeds the VDGS guidance branch, whose
            // visual and UI output is throttled in the handler rather than here.
            _sim.RequestDataOnSimObject(
                REQUESTS.PlaneNum,
                DEFINITIONS.PlaneNum,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.SIM_FRAME,
                SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                0, 0, 0);

            // TITLE is read as a fixed 256-character string. It is polled once per second, which
            // is enough to notice an aircraft change and look up its nose offset.
            _sim.AddToDataDefinition(DEFINITIONS.PlaneTitle, "TITLE", "", SIMCONNECT_DATATYPE.STRING256, 0f, 0);
            _sim.RegisterDataDefineStruct<PlaneTitleData>(DEFINITIONS.PlaneTitle);

            _sim.RequestDataOnSimObject(
                REQUESTS.PlaneTitle,
                DEFINITIONS.PlaneTitle,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.SECOND,
                SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                0, 0, 0);

            // UserLLA is requested every frame. Its handler updates the user position, spawns
            // hangar knobs and runs the door logic, and it also supplies the LLA fallback position
            // for the VDGS branch.
            _sim.AddToDataDefinition(
                DEFINITIONS.UserLLA,
                "STRUCT LATLONALT", null,
                SIMCONNECT_DATATYPE.LATLONALT,
                0.0f, 0);

            _sim.RegisterDataDefineStruct<UserLlaData>(DEFINITIONS.UserLLA);

            _sim.RequestDataOnSimObject(
                REQUESTS.UserLLA,
                DEFINITIONS.UserLLA,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.SIM_FRAME,
                SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                0, 0, 0);

            // =========================
            // AI placement
            // =========================
            _sim.AddToDataDefinition(
                DEFINITIONS.AiInitPos,
                "Initial Position", null,
                SIMCONNECT_DATATYPE.INITPOSITION,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);

            // AiPosData is registered as the struct for the single INITPOSITION field of
            // AiInitPos, so a whole position can be written in one block.
            _sim.RegisterDataDefineStruct<AiPosData>(DEFINITIONS.AiInitPos);

            // LIGHT BEACON is an INT32 where nonzero means on.
            _sim.AddToDataDefinition(DEFINITIONS.BeaconSwitch, "LIGHT BEACON", "Bool", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _sim.RegisterDataDefineStruct<BeaconSwitchData>(DEFINITIONS.BeaconSwitch);

            // ==================
            // Events
            // ==================
            _sim.MapClientEventToSimEvent(EVENT_ID.FreezeLatLon, "FREEZE_LATITUDE_LONGITUDE_SET");
            // The three freeze events take ids from EVENT_ID rather than EVENTS. They are
            // collected into FreezeGroup below.
            _sim.MapClientEventToSimEvent(EVENT_ID.FreezeAlt, "FREEZE_ALTITUDE_SET");
            _sim.MapClientEventToSimEvent(EVENT_ID.FreezeAtt, "FREEZE_ATTITUDE_SET");

            // KNOB_BEACON_SET is mapped to the toggle event, so sending it flips the current
            // beacon state. BEACON_LIGHTS_ON and BEACON_LIGHTS_OFF set the state directly.
            _sim.MapClientEventToSimEvent(EVENTS.KNOB_BEACON_SET, "TOGGLE_BEACON_LIGHTS");
            _sim.MapClientEventToSimEvent(EVENTS.BEACON_LIGHTS_ON, "BEACON_LIGHTS_ON");
            _sim.MapClientEventToSimEvent(EVENTS.BEACON_LIGHTS_OFF, "BEACON_LIGHTS_OFF");

            _sim.MapClientEventToSimEvent(EVENTS.THROTTLE_FULL, "THROTTLE_FULL");
            _sim.MapClientEventToSimEvent(EVENTS.THROTTLE_CUT, "THROTTLE_CUT");

            // Both client ids are mapped to the same sim event, BRAKES, so the sim receives the
            // same event for either id.
            _sim.MapClientEventToSimEvent(EVENTS.BRAKES_ON, "BRAKES");
            _sim.MapClientEventToSimEvent(EVENTS.BRAKES_OFF, "BRAKES");

            // THROTTLE_SET takes its level from the data value passed when the event is
            // transmitted, not from this mapping.
            _sim.MapClientEventToSimEvent(EVENTS.THROTTLE_25, "THROTTLE_SET");

            // The false argument leaves these events unmasked, so the sim and other clients still
            // receive them after this client is notified.
            _sim.AddClientEventToNotificationGroup(EVENT_GROUPS.GROUP0, EVENTS.THROTTLE_FULL, false);
            _sim.AddClientEventToNotificationGroup(EVENT_GROUPS.GROUP0, EVENTS.THROTTLE_CUT, false);
            _sim.AddClientEventToNotificationGroup(EVENT_GROUPS.GROUP0, EVENTS.BRAKES_ON, false);
            _sim.AddClientEventToNotificationGroup(EVENT_GROUPS.GROUP0, EVENTS.BRAKES_OFF, false);
            _sim.AddClientEventToNotificationGroup(EVENT_GROUPS.GROUP0, EVENTS.THROTTLE_25, false);

            _sim.AddClientEventToNotificationGroup(GROUP_ID.FreezeGroup, EVENT_ID.FreezeLatLon, false);
            _sim.AddClientEventToNotificationGroup(GROUP_ID.FreezeGroup, EVENT_ID.FreezeAlt, false);
            _sim.AddClientEventToNotificationGroup(GROUP_ID.FreezeGroup, EVENT_ID.FreezeAtt, false);

            // Only FreezeGroup gets a priority here. GROUP0 is given none in this method.
            _sim.SetNotificationGroupPriority(GROUP_ID.FreezeGroup, SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST);
        }

        // =========================================================
        // SimConnect event handlers
        // =========================================================
        private void Sim_OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
        {
            // Must be set before EnsureSpawnedVdgsParts, which returns early while _connected is
            // false.
            _connected = true;

            // Queued to the form's thread. The spawn and stop-bar calls below run right away on
            // the calling thread, before this UI update has necessarily run.
            this.BeginInvoke(new Action(() =>
            {
                if (btnConnect != null) btnConnect.Text = "Quit";
                SetUiIdleWaiting();
            }));

            // Calling it again is harmless because the _spawnRequested guard inside makes it spawn
            // only once.
            EnsureSpawnedVdgsParts();   // spawn model
            StartStopBarMonitor();      // monitor stopbars
        }

        /// <summary>
        /// Passes the full disconnect to the form's thread. BeginInvoke throws if the form has no
        /// handle or is disposed, and that exception is swallowed.
        /// </summary>
        private void Sim_OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
        {
            try
            {
                this.BeginInvoke(new Action(() => TryDisconnectHard()));
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// dwSendID identifies the failing SimConnect call and dwIndex the parameter it rejected.
        /// The text goes into lblGnd, which the next armed VDGS update overwrites.
        /// </summary>
        private void Sim_OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
        {
            try
            {
                this.BeginInvoke(new Action(() =>
                {
                    if (lblGnd != null)
                        lblGnd.Text = $"SIMCONNECT EXCEPTION: {data.dwException} send={data.dwSendID} idx={data.dwIndex}";
                }));
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Sends one create request per entry in VDGS_PART_TITLES and records each request id, so
        /// Sim_OnRecvAssignedObjectId can later map the returned object id back to its title. Once
        /// _spawnRequested is set, later calls do nothing unless other code clears it.
        /// </summary>
        private void EnsureSpawnedVdgsParts()
        {
            if (_sim == null || !_connected) return;
            if (_spawnRequested) return;          // guard against double-call
            _spawnRequested = true;

            // Clears the title maps so object ids or request ids from an earlier spawn cannot be
            // matched to this round.
            _objIdByTitle.Clear();
            _createReqToTitle.Clear();

            // Every part is created at latitude 0, longitude 0, on the ground. What happens to it
            // next is decided when its object id is assigned.
            var initPos = new SIMCONNECT_DATA_INITPOSITION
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

            foreach (var title in VDGS_PART_TITLES)
            {
                // Request ids come from a running counter. For example, if _nextCreateReqId is 500
                // and there are three titles, requests 500, 501 and 502 are used and the counter
                // ends at 503. The map entry is written before the call, so it stays in the map
                // even if the call throws.
                uint req = _nextCreateReqId++;
                _createReqToTitle[req] = title;

                try
                {
                    _sim.AICreateSimulatedObject(title, initPos, (AI_CREATE_REQ)req);
                }
                catch (Exception ex)
                {
                    // A failed create is only recorded in _lastDbg, and the loop goes on with the
                    // remaining titles.
                    _lastDbg = "SPAWN FAIL: " + title + " -> " + ex.GetType().Name + ": " + ex.Message;
                }
            }

            _lastDbg = "SPAWN requested...";
        }

        /// <summary>
        /// Checks the request id against the pending maps in a fixed order: the four SV2 tag maps,
        /// then stop bars, hangar knobs and VDGS titles. The first match handles the id, removes
        /// its map entry so the request is handled only once, and returns.
        /// </summary>
        private void Sim_OnRecvAssignedObjectId(SimConnect sender, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID data)
        {
            uint req = data.dwRequestID;
            uint obj = data.dwObjectID;


            string sv2Tag;

            // Handle SV2 spawns first
            if (_sv2CreateReqToTag.TryGetValue(req, out sv2Tag) && sv2Tag == "SV2")
            {
                // The tag must also equal "SV2". An id found with any other tag skips this branch
                // and is checked against the later maps.
                _sv2CreateReqToTag.Remove(req);

                if (_sv2Vehicle != null)
                {
                    _sv2Vehicle.ObjId = obj;
                    _sv2Vehicle.Spawned = true;

                    // The vehicle starts idle at point 01. PhaseSinceUtc marks when this phase
                    // began, so later code can time it.
                    _sv2Vehicle.Phase = Sv2Phase.IdleAt01;
                    _sv2Vehicle.PhaseSinceUtc = DateTime.UtcNow;

                    // Spawn exactly at 01
                    _sv2Vehicle.CurLat = _sv2Vehicle.P1Lat;
                    _sv2Vehicle.CurLon = _sv2Vehicle.P1Lon;
                    _sv2Vehicle.CurAlt = _sv2Vehicle.P1Alt;

                    // point toward 02
                    _sv2Vehicle.CurHeading = NormalizeHeadingDeg(
                        BearingDegrees(_sv2Vehicle.P1Lat, _sv2Vehicle.P1Lon, _sv2Vehicle.P2Lat, _sv2Vehicle.P2Lon));

                    // LastSeenUtc is also refreshed by every Sv2Pos data update.
                    _sv2Vehicle.LastSeenUtc = DateTime.UtcNow;

                    // In this handler, StartSv2Timer is called only from the first vehicle's
                    // branch.
                    StartSv2Timer();
                }

                return; // important
            }
            string sv2TagB;
            // Second vehicle: the same steps as above, keyed by _sv2CreateReqToTag2 and the tag
            // "SV2B".
            if (_sv2CreateReqToTag2.TryGetValue(req, out sv2TagB) && sv2TagB == "SV2B")
            {
                _sv2CreateReqToTag2.Remove(req);

                if (_sv2Vehicle2 != null)
                {
                    _sv2Vehicle2.ObjId = obj;
                    _sv2Vehicle2.Spawned = true;

                    _sv2Vehicle2.Phase = Sv2Phase.IdleAt01;
                    _sv2Vehicle2.PhaseSinceUtc = DateTime.UtcNow;

                    _sv2Vehicle2.CurLat = _sv2Vehicle2.P1Lat;
                    _sv2Vehicle2.CurLon = _sv2Vehicle2.P1Lon;
                    _sv2Vehicle2.CurAlt = _sv2Vehicle2.P1Alt;

                    _sv2Vehicle2.CurHeading = NormalizeHeadingDeg(
                        BearingDegrees(_sv2Vehicle2.P1Lat, _sv2Vehicle2.P1Lon, _sv2Vehicle2.P2Lat, _sv2Vehicle2.P2Lon));

                    _sv2Vehicle2.LastSeenUtc = DateTime.UtcNow;
                   
                }

                return;
            }

            string sv2TagC;
            // Third vehicle, keyed by _sv2CreateReqToTag3 and the tag "SV2C".
            if (_sv2CreateReqToTag3.TryGetValue(req, out sv2TagC) && sv2TagC == "SV2C")
            {
                _sv2CreateReqToTag3.Remove(req);

                if (_sv2Vehicle3 != null)
                {
                    _sv2Vehicle3.ObjId = obj;
                    _sv2Vehicle3.Spawned = true;

                    _sv2Vehicle3.Phase = Sv2Phase.IdleAt01;
                    _sv2Vehicle3.PhaseSinceUtc = DateTime.UtcNow;

                    _sv2Vehicle3.CurLat = _sv2Vehicle3.P1Lat;
                    _sv2Vehicle3.CurLon = _sv2Vehicle3.P1Lon;
                    _sv2Vehicle3.CurAlt = _sv2Vehicle3.P1Alt;

                    _sv2Vehicle3.CurHeading = NormalizeHeadingDeg(
                        BearingDegrees(_sv2Vehicle3.P1Lat, _sv2Vehicle3.P1Lon, _sv2Vehicle3.P2Lat, _sv2Vehicle3.P2Lon));

                    _sv2Vehicle3.LastSeenUtc = DateTime.UtcNow;
                }

                return;
            }

            string sv2TagD;
            // Fourth vehicle, keyed by _sv2CreateReqToTag4 and the tag "SV2D".
            if (_sv2CreateReqToTag4.TryGetValue(req, out sv2TagD) && sv2TagD == "SV2D")
            {
                _sv2CreateReqToTag4.Remove(req);

                if (_sv2Vehicle4 != null)
                {
                    _sv2Vehicle4.ObjId = obj;
                    _sv2Vehicle4.Spawned = true;

                    _sv2Vehicle4.Phase = Sv2Phase.IdleAt01;
                    _sv2Vehicle4.PhaseSinceUtc = DateTime.UtcNow;

                    _sv2Vehicle4.CurLat = _sv2Vehicle4.P1Lat;
                    _sv2Vehicle4.CurLon = _sv2Vehicle4.P1Lon;
                    _sv2Vehicle4.CurAlt = _sv2Vehicle4.P1Alt;

                    _sv2Vehicle4.CurHeading = NormalizeHeadingDeg(
                        BearingDegrees(_sv2Vehicle4.P1Lat, _sv2Vehicle4.P1Lon, _sv2Vehicle4.P2Lat, _sv2Vehicle4.P2Lon));

                    _sv2Vehicle4.LastSeenUtc = DateTime.UtcNow;
                }

                return;
            }

            // Written for every assignment that is not an SV2 vehicle, before the remaining maps
            // are checked. The knob branch overwrites it with a more specific message.
            _dbgHangar = $"ASSIGNED req={req} obj={obj}";

            string stopBarId;
            if (_spawnReqToStopBarId.TryGetValue(req, out stopBarId))
            {
                // Stores the red stop-bar object under its stop-bar id. A second assignment for
                // the same id replaces the earlier object id.
                _redObjIdByStopBarId[stopBarId] = obj;
                _spawnReqToStopBarId.Remove(req);
                _lastDbg = $"SB_ASSIGNED id={stopBarId} obj={obj} req={req}";
                return;
            }

            // Hangar knob assignment
            string knobDoorId;
            if (_spawnReqToHangarDoorId.TryGetValue(req, out knobDoorId))
            {
                // Removing the request first means a repeated callback for this id falls through
                // to the other maps instead of being handled as a knob again.
                _spawnReqToHangarDoorId.Remove(req);

                // Store knob object
                _knobObjIdByDoorId[knobDoorId] = obj;

                // Clear pending guard + per-id pending (prevents stuck pending)
                try { _knobPending.Remove(knobDoorId); } catch { }
                // The single pending door id is cleared only when it names this door. The pending
                // time is reset either way, so the next knob spawn is not held back by it.
                if (_knobPendingDoorId == knobDoorId) _knobPendingDoorId = null;
                _knobPendingSinceUtc = DateTime.MinValue;

                _dbgHangar = $"HDK_ASSIGNED door={knobDoorId} knobObj={obj} req={req}";

                // Default CLOSED and push visual state immediately
                try
                {
                    // Each new knob starts closed, both in _hangarDoorIsOpen and on the object
                    // itself. Any exception is swallowed, so the handler still returns normally.
                    _hangarDoorIsOpen[knobDoorId] = false;
                    SetKnobOpen(obj, false);
                }
                catch { }

                return;
            }

            // VDGS model part assignment
            string title;
            if (_createReqToTitle.TryGetValue(req, out title))
            {
                _createReqToTitle.Remove(req);
                // _objIdByTitle.Count goes up by one for each distinct part title assigned; it is
                // shown as parts= in the debug text.
                _objIdByTitle[title] = obj;

                // Hide replacement model per variant
                try
                {
                    // Parts whose title starts with this prefix go to HideObjectNearInstance when
                    // _activeVdgsId resolves to a non-null entry in _vdgsById. Otherwise, and for
                    // every other title, HideObject is used.
                    if (title.StartsWith("bma_VDGS_04_", StringComparison.OrdinalIgnoreCase))
                    {
                        VdgsInstance inst;
                        if (_vdgsById.TryGetValue(_activeVdgsId, out inst) && inst != null)
                            HideObjectNearInstance(obj, inst);
                        else
                            HideObject(obj);
                    }
                    else
                    {
                        HideObject(obj);
                    }
                }

                catch
                {
                }

                _lastDbg = $"VDGS_ASSIGNED title={title} obj={obj} req={req} parts={_objIdByTitle.Count}";
                return;
            }

            // Reached when no map holds this request id, for example if an entry was already
            // removed.
            _lastDbg = $"ASSIGNED (unmapped) req={req} obj={obj}";
        }



        /// <summary>
        /// Dispatches on request id. The SV2 and UserLLA branches run even while _connected is
        /// false. The title branch needs a connection, and the PlaneNum branch also needs
        /// _vdgsEnabled. Any other request id falls through and returns with no effect.
        /// </summary>
        private void Sim_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            if (data.dwRequestID == (uint)REQUESTS.Sv2Pos)
            {
                try
                {
                    // dwData is an object array whose first element is the struct registered for
                    // the definition. A cast failure is swallowed and this update is skipped.
                    var p = (Sv2PosData)((object[])data.dwData)[0];
                    if (_sv2Vehicle != null)
                    {
                        _sv2Vehicle.CurLat = p.lat_deg;
                        _sv2Vehicle.CurLon = p.lon_deg;
                        // Converts feet to metres, e.g. 1000 ft becomes 304.8 m.
                        _sv2Vehicle.CurAlt = p.alt_ft * 0.3048;
                        _sv2Vehicle.CurHeading = NormalizeHeadingDeg(p.hdg_true_deg);
                        _sv2Vehicle.LastSeenUtc = DateTime.UtcNow;
                    }
                }
                catch { }

                return;
            }
            if (data.dwRequestID == (uint)REQUESTS.Sv2Pos2)
            {
                try
                {
                    var p = (Sv2PosData)((object[])data.dwData)[0];
                    if (_sv2Vehicle2 != null)
                    {
                        _sv2Vehicle2.CurLat = p.lat_deg;
                        _sv2Vehicle2.CurLon = p.lon_deg;
                        _sv2Vehicle2.CurAlt = p.alt_ft * 0.3048;
                        _sv2Vehicle2.CurHeading = NormalizeHeadingDeg(p.hdg_true_deg);
                        _sv2Vehicle2.LastSeenUtc = DateTime.UtcNow;
                    }
                }
                catch { }
                return;
            }
            if (data.dwRequestID == (uint)REQUESTS.Sv2Pos3)
            {
                try
                {
                    var p = (Sv2PosData)((object[])data.dwData)[0];
                    if (_sv2Vehicle3 != null)
                    {
                        _sv2Vehicle3.CurLat = p.lat_deg;
                        _sv2Vehicle3.CurLon = p.lon_deg;
                        _sv2Vehicle3.CurAlt = p.alt_ft * 0.3048;
                        _sv2Vehicle3.CurHeading = NormalizeHeadingDeg(p.hdg_true_deg);
                        _sv2Vehicle3.LastSeenUtc = DateTime.UtcNow;
                    }
                }
                catch { }
                return;
            }
            if (data.dwRequestID == (uint)REQUESTS.Sv2Pos4)
            {
                try
                {
                    var p = (Sv2PosData)((object[])data.dwData)[0];
                    if (_sv2Vehicle4 != null)
                    {
                        _sv2Vehicle4.CurLat = p.lat_deg;
                        _sv2Vehicle4.CurLon = p.lon_deg;
                        _sv2Vehicle4.CurAlt = p.alt_ft * 0.3048;
                        _sv2Vehicle4.CurHeading = NormalizeHeadingDeg(p.hdg_true_deg);
                        _sv2Vehicle4.LastSeenUtc = DateTime.UtcNow;
                    }
                }
                catch { }
                return;
            }
            // ---------------------------------------
            // REQUEST 3 = UserLLA (hangar knobs)
            // ---------------------------------------
            if (data.dwRequestID == (uint)REQUESTS.UserLLA)
            {
                try
                {
                    // alt_m is in metres. The same sample is stored twice: the _lla fields feed
                    // position selection in the PlaneNum branch, and the _user fields feed the UI.
                    var lla = (UserLlaData)((object[])data.dwData)[0];
                    _llaLatDeg = lla.lat_deg;
                    _llaLonDeg = lla.lon_deg;
                    _llaAltM = lla.alt_m;

                    // UI Pos box uses THIS (real user position)
                    _userLatDeg = lla.lat_deg;
                    _userLonDeg = lla.lon_deg;
                    // Converts metres to feet, e.g. 100 m becomes 328.084 ft.
                    _userAltFt = lla.alt_m * 3.28084;
                }
                catch { }

                // Spawn/update knobs once we have a position reference
                try
                {
                    // Knobs are only spawned while connected. This check is needed because this
                    // branch runs before the _connected check further down.
                    if (_connected) EnsureHangarKnobsSpawned();
                }
                catch { }

                // Knob logic: run on every position update
                try { HangarDoorTick(); } catch { }

                // Update UI
                try
                {
                    // This return leaves the whole handler, so no UI work is queued once the form
                    // is disposed or has no handle.
                    if (IsDisposed || !IsHandleCreated) return;
                    BeginInvoke(new Action(() =>
                    {
                        UpdateDebugLineUI(null);
                    }));
                }
                catch { }

                return;
            }

            // ---------------------------------------
            // Normal VDGS logic requires connection
            // ---------------------------------------
            if (!_connected) return;

            // ---------------------------------------
            // REQUEST 2 = PlaneTitle (UI only)
            // ---------------------------------------
            if (data.dwRequestID == (uint)REQUESTS.PlaneTitle)
            {
                try
                {
                    // A null title becomes empty, and trimming removes the padding of the
                    // fixed-length string before it is compared.
                    string t = ((PlaneTitleData)((object[])data.dwData)[0]).title ?? "";
                    t = t.Trim();

                    // The title lookup runs only when the title changes. If the new title is not
                    // in _noseFwdByTitle, the previous nose offset stays in use. Resetting the
                    // moving average keeps samples taken with the old offset out of the new
                    // average.
                    if (!string.Equals(t, _lastTitle, StringComparison.Ordinal))
                    {
                        _lastTitle = t;

                        double fwd;
                        if (_noseFwdByTitle.TryGetValue(_lastTitle, out fwd))
                        {
                            _noseFwdMeters = fwd;
                            ResetMovingAverage();
                        }
                    }
                }
                catch { }

                return;
            }

            // ---------------------------------------
            // REQUEST 1 = Aircraft (VDGS engine input)
            // ---------------------------------------
            if (!_vdgsEnabled) return;
            if (data.dwRequestID != (uint)REQUESTS.PlaneNum) return;

            var acf = new PlaneNumData();
            // A failed cast drops this frame.
            try { acf = (PlaneNumData)((object[])data.dwData)[0]; } catch { return; }

            double userLat = acf.lat_deg;
            double userLon = acf.lon_deg;
            double gpsLat = acf.gps_lat_deg;
            double gpsLon = acf.gps_lon_deg;

            double llaLat = _llaLatDeg;
            double llaLon = _llaLonDeg;

            double latUse, lonUse;
            string srcRobust;

            // Picks one position from the sim, GPS and LLA latitude/longitude pairs. The chosen
            // pair is used for arming, stand selection and guidance.
            SelectBestLatLonRobust(
                userLat, userLon,          // Live userLat/userLon
                gpsLat, gpsLon,            // gpsLat/gpsLon
                llaLat, llaLon,            // llaLat/llaLon
                out latUse, out lonUse,
                out srcRobust);

            // Frames whose chosen position fails the basic validity check are dropped before
            // arming or guidance.
            if (!IsValidLatLonBasic(latUse, lonUse)) return;

            // Auto-arm/disarm standalone from DB proximity
            ArmOrDisarmByDbProximity(latUse, lonUse);

            // OnGround: SimConnect bool OR altAGL < 1 ft
            bool simGround = (acf.on_ground != 0);
            double aglFt = acf.alt_agl_ft;
            // Counts as on ground if the sim flag is set, or if AGL is finite and in [0, 1). For
            // example, flag 0 with AGL 0.4 ft is on ground, while AGL −0.2 ft or NaN relies on the
            // flag alone.
            bool onGround = simGround || (IsFinite(aglFt) && aglFt >= 0.0 && aglFt < 1.0);

            double hdgTrue = NormalizeDeg(acf.hdg_true_deg);

            // -------- ARM / DISARM from DB proximity --------
            if (!_dbArmed)
            {
                // No stand nearby => standalone OFF
                if ((DateTime.UtcNow - _lastUiUpdate).TotalMilliseconds < 200) return;
                // Uses the same timestamp as the 100 ms throttle in the armed path below. While
                // disarmed, the title and status are refreshed at most every 200 ms.
                _lastUiUpdate = DateTime.UtcNow;

                SetTitleSafe(string.IsNullOrWhiteSpace(_lastTitle)
                    ? APP_TITLE + " — " + _dbNearestIcao
                    : APP_TITLE + " — " + _dbNearestIcao + " — " + _lastTitle);

                // Shown in kilometres with one decimal, e.g. 12345 m becomes "12.3km". NaN becomes
                // "n/a".
                string d = double.IsNaN(_dbNearestDistM) ? "n/a" : ((_dbNearestDistM / 1000.0).ToString("F1") + "km");
                SetStatusSafe("Nearest VDGS DB: " + _dbNearestIcao + " " + d + " | dbg=" + _lastDbg);
                return;
            }

            // -------- ARMED: compute guidance from SELECTED stand --------
            AutoSelectStandIfNeeded(latUse, lonUse);

            double e, n;
            // Gives the east and north offsets in metres between the selected stand's stop point
            // and the chosen position.
            LatLonToLocalENMeters(_stopLatDeg, _stopLonDeg, latUse, lonUse, out e, out n);

            double standHdg = NormalizeDeg(_standHdgDeg);
            double f, r;
            // Rotates the east/north offset into the stand's frame using the stand heading, giving
            // forward (f) and right (r) distances.
            ENToForwardRight(e, n, standHdg, out f, out r);

            // Nose-relative offsets
            double fNose = f - _noseFwdMeters;
            // Shifts the offsets so they refer to the aircraft nose rather than the reference
            // point. The forward nose offset comes from the title lookup.
            double rNose = r - _noseRightMeters;

            // Average + smooth for VDGS decisions only
            double over_f, cross_f;
            // The average is fed on every frame, even when the visual update below is throttled
            // away, so smoothing does not depend on the UI rate.
            PushMovingAverage(fNose, rNose, out over_f, out cross_f);

            string msgOver;
            // While airborne the longitudinal message is always WAIT, whatever the distance.
            if (!onGround)
            {
                msgOver = "WAIT";
            }
            else
            {
                // Checks run in this order: beyond SHOW_MAX_FWD_M is TOO FAR, and more than
                // STOP_TOL_M past the stop is BACK. Within ±STOP_TOL_M is STOP. The rest is SLOW
                // up to SLOW_DIST_M, otherwise GO.
                if (over_f > SHOW_MAX_FWD_M) msgOver = "TOO FAR";
                else if (over_f < -STOP_TOL_M) msgOver = "BACK";
                else if (Math.Abs(over_f) <= STOP_TOL_M) msgOver = "STOP";
                else
                {
                    if (over_f <= SLOW_DIST_M) msgOver = "SLOW";
                    else msgOver = "GO";
                }
            }

            string msgLat;
            double ac = Math.Abs(cross_f);
            // The bounds are inclusive. For example, cross_f −1.2 gives |1.2| ≤ 1.5 and so L1; 2.0
            // gives R3; exactly 0.5 gives CENTER.
            if (ac <= 0.5) msgLat = "CENTER";
            else if (ac <= 1.5) msgLat = (cross_f > 0) ? "R1" : "L1";
            else msgLat = (cross_f > 0) ? "R3" : "L3";

            // Apply VDGS art (HDG + PAPI + STOP/LOCK/ERROR)
            if ((DateTime.UtcNow - _lastUiUpdate).TotalMilliseconds < 100) return;
            // Visuals and labels update at most every 100 ms, while the guidance values above are
            // computed every frame.
            _lastUiUpdate = DateTime.UtcNow;

            ApplyVdgsVisual(msgOver, msgLat, onGround);

            // UI update
            try
            {
                // The lambda captures this frame's locals, so the labels show the values from the
                // frame that queued it.
                this.BeginInvoke(new Action(() =>
                {
                    string title = string.IsNullOrWhiteSpace(_lastTitle)
                        ? "ICAO " + _dbNearestIcao + " — Stand " + _activeStandId + (_standLocked ? " [LOCK]" : "")
                        : "ICAO " + _dbNearestIcao + " — " + _lastTitle + " — Stand " + _activeStandId + (_standLocked ? " [LOCK]" : "");
                    SetWindowTitle(title);

                    if (lblLat != null) lblLat.Text = $"LAT: {latUse:F9}";
                    if (lblLon != null) lblLon.Text = $"LON: {lonUse:F9}";

                    // Two decimals here, one in the disarmed status line.
                    string d = double.IsNaN(_dbNearestDistM) ? "n/a" : ((_dbNearestDistM / 1000.0).ToString("F2") + "km");
                    if (lblDist != null)
                    {
                        // The detailed DB, radius, stand and debug text is shown only while
                        // _debugVisible is set. Otherwise the label is hidden.
                        if (_debugVisible)
                        {
                            lblDist.Visible = true;
                            lblDist.BringToFront();
                            lblDist.Text =
                                $"DB: {_dbNearestIcao} dist={d} | " +
                                $"actR={_activateRadiusM:F0}m unlockR={_unlockRadiusM:F0}m" +
                                $" | Stand={_activeStandId} vdgsId={_activeVdgsId}" +
                                $" | SB hits={_bytypeHits}" +
                                $" | dbg={_lastDbg}";
                        }
                        else
                        {
                            lblDist.Visible = false;
                        }
                    }

                    

                    if (lblHdg != null)
                    {
                        lblHdg.Text =
                            "HDG true: " + hdgTrue.ToString("F2") +
                            " | stand: " + standHdg.ToString("F2") +
                            " | noseFwd=" + _noseFwdMeters.ToString("F1") + "m";
                    }

                    if (lblGnd != null)
                    {
                        lblGnd.Text =
                            (onGround ? "GND: ON GROUND" : "GND: IN AIR") +
                            $" | AGL {aglFt:F1}ft" +
                            $" | OVER(nose,f): {over_f:F2} m" +
                            $" | CROSS(nose,f): {cross_f:F2} m";
                    }

                    // Shows the longitudinal and lateral messages that were passed to
                    // ApplyVdgsVisual, along with the active stand.
                    if (lblVdgs != null)
                        lblVdgs.Text = "VDGS: " + msgOver + " | " + msgLat + " | STAND " + _activeStandId + " | dbg=" + _lastDbg;
                }));
            }
            catch
            {
                // ignore
            }
        }

    }
}
