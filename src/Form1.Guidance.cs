/*
 * Processes SimConnect replies for a traffic scan and a VDGS docking display. By-type traffic
 * replies pass through time, request and ownership gates, are decoded into a position and recorded
 * for occupancy marking. The docking side picks the nearest stand with hysteresis and chooses the
 * most plausible aircraft position among three sources, rejecting sudden jumps. It then shows at
 * most two VDGS parts at the active instance and moves the rest aside, sending commands only when
 * the displayed state changes. Config classes, a ring-buffer moving average, flat-earth and
 * spherical geometry helpers and the form layout support these paths.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace TeltaDex
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// Runs once per object in a by-type reply; only objects accepted by every check update the
        /// last-traffic fields and occupancy marking, while rejected ones bump one counter and
        /// leave a reason in _lastDbg.
        /// </summary>
        private void Sim_OnRecvSimobjectDataBytype(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
        {
            // These gates run before _bytypeHits is incremented, so replies outside an active
            // TrafficScan request, the user aircraft or replies after the window are not counted
            // at all.
            if (!_scanActive) return;
            if (data.dwRequestID != (uint)REQUESTS.TrafficScan) return;

            // ignoriamo utente
            if (data.dwObjectID == SimConnect.SIMCONNECT_OBJECT_ID_USER) return;

            // prendi solo dati dentro finestra di scan (qualche ms)
            if ((DateTime.UtcNow - _scanStartedUtc).TotalMilliseconds > TRAFFIC_SCAN_WINDOW_MS) return;

            // Counted before decoding, so the hit number in the debug text also numbers replies
            // that later fail the cast or validity checks.
            _bytypeHits++;

            // A decode failure leaves lat and lon as NaN; how carries the reason into the debug
            // text.
            if (!TryExtractTrafficLla(data.dwData, out double lat, out double lon, out double altFt, out string how))
            {
                _trafficMissingCount++;
                _lastDbg = "BYTYPE #" + _bytypeHits + " obj=" + data.dwObjectID + " <cast fail> how=" + how;
                return;
            }

            // IsValidLatLonBasic rejects non-finite values, out-of-range values and a point where
            // both coordinates are near zero.
            if (!IsValidLatLonBasic(lat, lon))
            {
                _trafficBadCount++;
                _lastDbg = "BYTYPE #" + _bytypeHits + " obj=" + data.dwObjectID + " <bad LLA> how=" + how + " lat=" + lat + " lon=" + lon;
                return;
            }

            // Catches a near-zero longitude that the basic check lets through; for example lat
            // 45.0 with lon 0.0000005 passes IsValidLatLonBasic but is counted here as lon0 and
            // dropped.
            if (Math.Abs(lon) < 1e-6)
            {
                _trafficLonZeroCount++;
                _lastDbg = "BYTYPE #" + _bytypeHits + " obj=" + data.dwObjectID + " <lon0> lat=" + lat.ToString("F6") + " lon=" + lon.ToString("F6") + " how=" + how;
                return;
            }

            // Both the traffic fields and the by-type fields are set only from an accepted
            // position.
            _lastTrafficLat = lat;
            _lastTrafficLon = lon;
            _lastTrafficObjId = data.dwObjectID;
            _lastTrafficUtc = DateTime.UtcNow;

            // Reuses the same timestamp so the by-type and traffic records always agree on when
            // they were last written.
            _lastByTypeUtc = _lastTrafficUtc;
            _lastByTypeLat = lat;
            _lastByTypeLon = lon;
            _lastByTypeObj = data.dwObjectID;

            // scia multi-megaradar
            MarkOccupancyForPoint(lat, lon, false);

            // Checks whether any run has been flagged as occupied in this scan; the result only
            // feeds the debug text and changes no state.
            bool any = false;
            foreach (var kv in _foundOccupiedThisScanByRun)
                if (kv.Value) { any = true; break; }

            // Overwritten on each accepted reply, so _lastDbg shows only the most recent object
            // processed.
            _lastDbg =
                "BYTYPE #" + _bytypeHits +
                " obj=" + data.dwObjectID +
                " lat=" + lat.ToString("F6") +
                " lon=" + lon.ToString("F6") +
                " hitAnyRun=" + any +
                " how=" + how;
        }

        // ----------------------------
        // VDGS visual 3D object control
        // ----------------------------
        private static readonly string APP_TITLE =
        $"dalririoVDGS ({(Environment.Is64BitProcess ? "x64" : "x86")}) v 5.0.8";

        /// <summary>
        /// The eight part objects of one VDGS display; ApplyVdgsVisual and HideAllParts walk this
        /// list and resolve each title through _objIdByTitle, and a part counts as shown only when
        /// its title equals the T_ constant chosen for the current message.
        /// </summary>
        private static readonly string[] VDGS_PART_TITLES = new[]
        {
            "dalririo_VDGS_04_CENTER",
            "dalririo_VDGS_04_L1",
            "dalririo_VDGS_04_R1",
            "dalririo_VDGS_04_L3",
            "dalririo_VDGS_04_R3",
            "dalririo_VDGS_04_GO",
            "dalririo_VDGS_04_SLOW",
            "dalririo_VDGS_04_STOP"
        };

        // ----------------------------
        // PUNTO SERVICE VEHICLES ENGINE
        // ----------------------------

        private sealed class PuntoRouteRuntime
        {
            /// <summary>
            /// Runtime record of one route joining two spawn points, identified by route, itinerary
            /// and the two spawn point ids.
            /// </summary>
            public string RouteId;
            public string ItineraryId;
            public string FromSpawnPointId;
            public string ToSpawnPointId;

            // FROM spawn point
            public double P1Lat;
            public double P1Lon;
            public double P1Alt;      // AGL
            public double P1Heading;

            // TO spawn point
            public double P2Lat;
            public double P2Lon;
            public double P2Alt;      // AGL
            public double P2Heading;

            /// <summary>
            /// Starts false by default.
            /// </summary>
            public bool IsAssigned;
        }


        /// <summary>
        /// Per-vehicle runtime record; Phase starts at Sv2Phase.Off and both timestamps at
        /// DateTime.MinValue, so any elapsed time measured from them reads as very large until they
        /// are first set.
        /// </summary>
        private sealed class PuntoVehicleState
        {
            public uint ObjId;
            public bool Spawned;
            public string SimTitle;

            public PuntoRouteRuntime Route;

            public double CurLat;
            public double CurLon;
            public double CurAlt;      // AGL
            public double CurHeading;

            public Sv2Phase Phase = Sv2Phase.Off;
            public DateTime PhaseSinceUtc = DateTime.MinValue;
            public DateTime LastSeenUtc = DateTime.MinValue;

            // debug
            public string DebugTag;
        }

        /// <summary>
        /// Vehicle record that carries its own copies of both endpoint positions rather than a
        /// route object; CompletedRoundTrips starts at zero and the timestamps at
        /// DateTime.MinValue.
        /// </summary>
        private sealed class Sv2VehicleState
        {
            public uint ObjId;
            public bool Spawned;
            public string SimTitle;

            public string SpawnPoint01Id;
            public string SpawnPoint02Id;

            public string RouteId;

            public double P1Lat;
            public double P1Lon;
            public double P1Alt;
            public double P1Heading;

            public double P2Lat;
            public double P2Lon;
            public double P2Alt;
            public double P2Heading;

            public double CurLat;
            public double CurLon;
            public double CurAlt;
            public double CurHeading;

            public string SlotTag;

            public Sv2Phase Phase = Sv2Phase.Off;
            public DateTime PhaseSinceUtc = DateTime.MinValue;
            public DateTime LastSeenUtc = DateTime.MinValue;
            public int CompletedRoundTrips = 0;
        }

        /// <summary>
        /// Same endpoint and current-position layout as Sv2VehicleState, without a round-trip
        /// counter.
        /// </summary>
        private sealed class Sv2FleetVehicleState
        {
            public uint ObjId;
            public bool Spawned;
            public string SimTitle;

            public string SpawnPoint01Id;
            public string SpawnPoint02Id;
            public string RouteId;

            public double P1Lat;
            public double P1Lon;
            public double P1Alt;
            public double P1Heading;

            public double P2Lat;
            public double P2Lon;
            public double P2Alt;
            public double P2Heading;

            public double CurLat;
            public double CurLon;
            public double CurAlt;
            public double CurHeading;

            public string DebugTag;

            public Sv2Phase Phase = Sv2Phase.Off;
            public DateTime PhaseSinceUtc = DateTime.MinValue;
            public DateTime LastSeenUtc = DateTime.MinValue;
        }

        // ----------------------------
        // GLOBAL SERVICE VEHICLES
        // Standard per aeroporto: spawnPoints + routes
        // ----------------------------
        

        private class ServiceVehicleSpawnPointCfg
        {
            /// <summary>
            /// Auto-properties so values can be assigned by property setters; alt is the height
            /// above ground, as the note on it says.
            /// </summary>
            public string id { get; set; }
            public double lat { get; set; }
            public double lon { get; set; }
            public double alt { get; set; }     // AGL
            public double heading { get; set; }
        }

        /// <summary>
        /// Links two spawn points by their string ids, of the kind held in
        /// ServiceVehicleSpawnPointCfg.id.
        /// </summary>
        private class ServiceVehicleRouteCfg
        {
            public string id { get; set; }
            public string itineraryId { get; set; }
            public string fromSpawnPointId { get; set; }
            public string toSpawnPointId { get; set; }
        }

            /// <summary>
            /// Spawn point using PascalCase fields; the two bool flags default to false.
            /// </summary>
            private sealed class Sv1SpawnPoint
            {
                public string Id;
                public double Lat;
                public double Lon;
                public double Alt;
                public double HeadingDeg;

                    // opzionali, utili dopo per editor/runtime
                    public bool AltitudeIsAgl;
                    public bool SnapToGround;
            }

            /// <summary>
            /// Route reduced to start and end positions without headings.
            /// </summary>
            private sealed class Sv1Route
            {
                public string Id;

                public double StartLat;
                public double StartLon;
                public double StartAlt;

                public double EndLat;
                public double EndLon;
                public double EndAlt;
            }

            /// <summary>
            /// Forward starts true and ActiveMove starts false, so a new vehicle starts moving from
            /// start toward end and is idle until ActiveMove is set.
            /// </summary>
            private sealed class Sv1VehicleState
            {
                public string SpawnId;
                public string RouteId;

                public uint ObjId;
                public bool Spawned;

                public double Lat;
                public double Lon;
                public double Alt;
                public double HeadingDeg;

                // start -> end -> start
                public bool Forward = true;

                public bool ActiveMove = false;
            }
        
        /// <summary>
        /// Bundles one airport's config with its stand list and a lookup of VDGS instances.
        /// </summary>
        private class AirportDbEntry
        {
                public string Icao;
                public AirportConfig Cfg;
                public List<Stand> Stands;
                /// <summary>
                /// Keyed by the integer VdgsInstance id, the same value that Stand.vdgsId refers
                /// to.
                /// </summary>
                public Dictionary<int, VdgsInstance> VdgsById;
        }

        /// <summary>
        /// The AGL and snap flags are strings here, unlike the bool fields of Sv1SpawnPoint.
        /// </summary>
        private class StopBarCfg
        {
            public string id { get; set; }
            public string containerTitle { get; set; }
            public string displayName { get; set; }   // HUMAN

            public double lat { get; set; }
            public double lon { get; set; }
            public double alt { get; set; }
            public double heading { get; set; }

            // future-proof come serviceVehicles
            public string altitudeIsAgl { get; set; } // FALSE for now
            public string snapToGround { get; set; }  // FALSE for now
        }

        private class HangarDoorCfg
        {
            public string id { get; set; }
            public string containerTitle { get; set; }
            public double lat { get; set; }
            public double lon { get; set; }
            public double alt { get; set; }
            public double heading { get; set; }

            // runtime semantica
            public string altitudeIsAgl { get; set; } // FALSE for now
            public string snapToGround { get; set; }  // FALSE for now

            // range per la porta (montati)
            public double openRadiusM { get; set; } = 50.0;
            /// <summary>
            /// Property initializers supply 50 m and HANGAR_CLOSE_DIST_M whenever a config leaves
            /// these values unset.
            /// </summary>
            public double closeRadiusM { get; set; } = HANGAR_CLOSE_DIST_M;

            // knob collegato
            public string knobId { get; set; }
            public string knobSimTitle { get; set; }

            // knob positions
            public double knobLat { get; set; }
            public double knobLon { get; set; }
            public double knobAlt { get; set; }
            public double knobHeading { get; set; }
        }



        /// <summary>
        /// The radius values are nullable, so a missing value can be told apart from an explicit
        /// zero.
        /// </summary>
        private class AirportConfig
        {
            public string icao { get; set; }
            public double? activationRadiusM { get; set; }
            public double? unlockRadiusM { get; set; }
            public List<Stand> stands { get; set; }
            public List<VdgsInstance> vdgsInstances { get; set; }
            public List<StopBarCfg> stopBars { get; set; }
            public List<HangarDoorCfg> hangarDoors { get; set; }
            public HoldAreasCfg holdAreas { get; set; }
            public List<string> serviceVehicleTitles { get; set; }
            public List<ServiceVehicleSpawnPointCfg> serviceVehicleSpawnPoints { get; set; }
            public List<ServiceVehicleRouteCfg> serviceVehicleRoutes { get; set; }
        }

        /// <summary>
        /// stopLat and stopLon are the point that AutoSelectStandIfNeeded measures aircraft
        /// distance to, and hdgTrue becomes _standHdgDeg when the stand is selected.
        /// </summary>
        private class Stand
        {
            public string id { get; set; }
            public double stopLat { get; set; }
            public double stopLon { get; set; }
            public double hdgTrue { get; set; }
            /// <summary>
            /// Null means no linked display; AutoSelectStandIfNeeded turns null into 0, which
            /// ApplyVdgsVisual treats as no active VDGS.
            /// </summary>
            public int? vdgsId { get; set; }
        }

        private partial class VdgsInstance
        {
            /// <summary>
            /// Because _activeVdgsId of 0 means none, an instance whose id is 0 is never shown by
            /// ApplyVdgsVisual.
            /// </summary>
            public int id { get; set; }
            public string name { get; set; }
        }


        // ----------------------------
        // STATIONARY FREEZE (FIXED)
        // ----------------------------

        private void TeleportToInstance(uint objId, VdgsInstance inst, bool reinforce)
        {
            // Moves the object onto the instance's lat and lon at Altitude 0 with OnGround 1 and a
            // heading normalized to 0 to 360; does nothing without a connection, a nonzero id and
            // an instance.
            if (_sim == null || !_connected || objId == 0 || inst == null) return;

            // Spawn "pier-like" with OnGround=1 and Altitude=0, so it sits at ground placement.
            var pos = new AiPosData
            {
                Latitude = inst.lat,
                Longitude = inst.lon,
                Altitude = 0.0,
                Pitch = 0,
                Bank = 0,
                Heading = NormalizeDeg(inst.heading),
                OnGround = 1,
                Airspeed = 0
            };

            // Exceptions are swallowed, so a failed set leaves the object where it was and the
            // caller is not told.
            try
            {
                _sim.SetDataOnSimObject(DEFINITIONS.AiInitPos, objId, SIMCONNECT_DATA_SET_FLAG.DEFAULT, pos);
                // The same packet is sent a second time; ApplyVdgsVisual always asks for this
                // second pass.
                if (reinforce)
                {
                    // second pass improves stickiness
                    _sim.SetDataOnSimObject(DEFINITIONS.AiInitPos, objId, SIMCONNECT_DATA_SET_FLAG.DEFAULT, pos);
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries three reply layouts in a fixed order: a typed struct, an array in the first
        /// element, then three separate elements; outputs start as NaN so a false return never
        /// yields usable numbers, and altitude in metres is converted to feet by 3.28084, e.g. 100
        /// m gives 328.084 ft.
        /// </summary>
        private bool TryExtractTrafficLla(object[] dwData, out double lat, out double lon, out double altFt, out string how)
        {
            lat = double.NaN; lon = double.NaN; altFt = double.NaN;
            how = "unknown";

            try
            {
                // An empty or null reply gives false with the reason in how.
                if (dwData == null || dwData.Length < 1) { how = "dwData null/empty"; return false; }

                var o = dwData[0];
                // Without a first element there is nothing to test the three layouts against.
                if (o == null) { how = "dwData[0] null"; return false; }

                // A) Se arriva gi come struct casted
                if (o is UserLlaData u0)
                {
                    // The struct already holds degrees, so only altitude needs converting.
                    lat = u0.lat_deg; lon = u0.lon_deg;
                    altFt = u0.alt_m * 3.28084;
                    how = "UserLlaData(LATLONALT)";
                    return true;
                }

                // B) Se arriva come array di double
                if (o is Array arr && arr.Length >= 3)
                {
                    lat = Convert.ToDouble(arr.GetValue(0));
                    lon = Convert.ToDouble(arr.GetValue(1));
                    double alt_m = Convert.ToDouble(arr.GetValue(2));
                    altFt = alt_m * 3.28084;
                    // Records the element type name, for example array[Double], so the debug text
                    // shows which layout matched.
                    how = "array[" + ((arr.GetType().GetElementType() != null) ? arr.GetType().GetElementType().Name : "?") + "]";
                    return true;
                }

                // C) Se arriva come object[] o similar (se dwData contiene 3 fields separati)
                if (dwData.Length >= 3)
                {
                    // Used only when the first element is neither the struct nor an array,
                    // treating the first three elements as lat, lon and altitude in metres.
                    lat = Convert.ToDouble(dwData[0]);
                    lon = Convert.ToDouble(dwData[1]);
                    double alt_m = Convert.ToDouble(dwData[2]);
                    altFt = alt_m * 3.28084;
                    how = "dwData fields";
                    return true;
                }

                // D) diagnostica: che tipo sto ricevendo ?
                how = "unhandled type=" + o.GetType().FullName + " len=" + dwData.Length;
                // No layout matched; the type name and length go into how for diagnosis.
                return false;
            }
            catch (Exception ex)
            {
                // A Convert failure, such as a non-numeric element, lands here and returns false
                // with the exception type and message.
                how = "EX " + ex.GetType().Name + " msg=" + ex.Message;
                return false;
            }
        }

        private void HideObjectNearInstance(uint objId, VdgsInstance inst)
        {
            // Same guard as TeleportToInstance.
            if (_sim == null || !_connected || objId == 0 || inst == null) return;

            // Pick a hide spot 250m behind and 250m to the right of the instance nose.
            ForwardRightToEN(-250.0, 250.0, NormalizeDeg(inst.heading), out double hideEast, out double hideNorth);
            // Converts the east and north offset into a latitude and longitude relative to the
            // instance position.
            AddENMetersToLatLon(inst.lat, inst.lon, hideEast, hideNorth, out double hlat, out double hlon);

            // Parks the object 0.3 ft above the value GetGroundAltFt returns and with OnGround 0,
            // unlike TeleportToInstance, which uses OnGround 1 and Altitude 0.
            double groundAltFt = GetGroundAltFt();
            double hideAltFt = groundAltFt + 0.3;

            var pos = new AiPosData
            {
                Latitude = hlat,
                Longitude = hlon,
                Altitude = hideAltFt,
                Pitch = 0,
                Bank = 0,
                Heading = NormalizeDeg(inst.heading),
                OnGround = 0,
                Airspeed = 0
            };

            // Exceptions are swallowed, as in the other placement helpers.
            try
            {
                _sim.SetDataOnSimObject(DEFINITIONS.AiInitPos, objId, SIMCONNECT_DATA_SET_FLAG.DEFAULT, pos);
            }
            catch { }
        }

        /// <summary>
        /// Moves every resolved VDGS part to latitude 0 and longitude 0 through HideObject, not to
        /// the spot near the instance used by ApplyVdgsVisual.
        /// </summary>
        private void HideAllParts()
        {
            foreach (var t in VDGS_PART_TITLES)
            {
                uint id;
                // Titles never resolved, or resolved to id 0, are skipped.
                if (_objIdByTitle.TryGetValue(t, out id) && id != 0) HideObject(id);
            }
        }

        private void HideObject(uint objId)
        {
            if (_sim == null || !_connected || objId == 0) return;

            // Latitude 0, longitude 0, altitude 0 on the ground, with no attitude or speed.
            var pos = new AiPosData
            {
                Latitude = 0,
                Longitude = 0,
                Altitude = 0,
                Pitch = 0,
                Bank = 0,
                Heading = 0,
                OnGround = 1,
                Airspeed = 0
            };

            // A failed set is ignored and the object stays in place.
            try { _sim.SetDataOnSimObject(DEFINITIONS.AiInitPos, objId, SIMCONNECT_DATA_SET_FLAG.DEFAULT, pos); }
            catch { }
        }

        private void FreezeObject(uint objId, bool freeze)
        {
            if (_sim == null || !_connected || objId == 0) return;

            // 1 sets the freezes and 0 clears them, applied the same way to position, altitude and
            // attitude.
            uint v = freeze ? 1u : 0u;

            try
            {
                // Three events go out in order; if one throws, the rest are skipped and the object
                // may be only partly frozen or released.
                _sim.TransmitClientEvent(objId, EVENT_ID.FreezeLatLon, v, GROUP_ID.FreezeGroup, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                _sim.TransmitClientEvent(objId, EVENT_ID.FreezeAlt, v, GROUP_ID.FreezeGroup, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                _sim.TransmitClientEvent(objId, EVENT_ID.FreezeAtt, v, GROUP_ID.FreezeGroup, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }
            catch { }
        }
        
        /// <summary>
        /// Keeps a locked stand until the aircraft moves beyond _unlockRadiusM or another stand
        /// within _activateRadiusM is nearer by more than SWITCH_MARGIN_M; when unlocked, it locks
        /// the nearest stand within _activateRadiusM.
        /// </summary>
        private void AutoSelectStandIfNeeded(double aircraftLatDeg, double aircraftLonDeg)
        {
            // With no stands the selection state is left unchanged.
            if (_stands == null || _stands.Count == 0) return;

            if (_standLocked)
            {
                // se siamo troppo lontani dal stand attivo -> sgancia e passa a free-search
                LatLonToLocalENMeters(_stopLatDeg, _stopLonDeg, aircraftLatDeg, aircraftLonDeg, out double eL, out double nL);
                // Distance from the aircraft to the currently stored stop point, using the flat
                // approximation.
                double dActive = Math.Sqrt(eL * eL + nL * nL);

                // isteresi: sgancia con radius pi grande
                if (dActive > _unlockRadiusM)
                {
                    // Unlocking only clears the ids and returns; the stop coordinates keep their
                    // old values, and the free search runs on the next call.
                    _standLocked = false;
                    _activeVdgsId = 0;
                    _activeStandId = "(none)";
                }
                else
                {
                    // se un altro stand diventa chiaramente pi vicino, switch
                    double best = double.MaxValue;
                    // The scan includes the active stand itself; if it is still nearest, best
                    // equals dActive and the margin test fails, so nothing switches.
                    Stand bestS = null;

                    foreach (var s in _stands)
                    {
                        double e, n;
                        LatLonToLocalENMeters(s.stopLat, s.stopLon, aircraftLatDeg, aircraftLonDeg, out e, out n);
                        double d = Math.Sqrt(e * e + n * n);
                        if (d < best) { best = d; bestS = s; }
                    }

                    // Example: with the active stop 40 m away and another 25 m away, the switch
                    // happens only if 25 is within _activateRadiusM and 25 + SWITCH_MARGIN_M is
                    // less than 40.
                    if (bestS != null && best <= _activateRadiusM && best + SWITCH_MARGIN_M < dActive)
                    {
                        _stopLatDeg = bestS.stopLat;
                        _stopLonDeg = bestS.stopLon;
                        _standHdgDeg = bestS.hdgTrue;
                        _activeStandId = bestS.id ?? "?";
                        _activeVdgsId = (bestS.vdgsId != null) ? bestS.vdgsId.Value : 0;

                        // Averages built against the previous stop point would be measured from
                        // the wrong reference, so they are discarded.
                        ResetMovingAverage();
                    }
                }
            }
            else
            {
                // free-search: prendi lo stand pi vicino
                double best = double.MaxValue;
                // Nearest stand by flat distance; on equal distance the stand earlier in the list
                // wins because the comparison is strict.
                Stand bestS = null;

                foreach (var s in _stands)
                {
                    double e, n;
                    LatLonToLocalENMeters(s.stopLat, s.stopLon, aircraftLatDeg, aircraftLonDeg, out e, out n);
                    double d = Math.Sqrt(e * e + n * n);
                    if (d < best) { best = d; bestS = s; }
                }

                // Locking also stores the stop point, heading and display id that ApplyVdgsVisual
                // and ConsiderCandidate read.
                if (bestS != null && best <= _activateRadiusM)
                {
                    _stopLatDeg = bestS.stopLat;
                    _stopLonDeg = bestS.stopLon;
                    _standHdgDeg = bestS.hdgTrue;
                    _activeStandId = bestS.id ?? "?";
                    _activeVdgsId = (bestS.vdgsId != null) ? bestS.vdgsId.Value : 0;

                    // From the next call the locked branch applies, with unlocking at the larger
                    // unlock radius.
                    _standLocked = true; // <<< QUI: aggancia davvero lo stand
                    ResetMovingAverage();
                }
                else
                {
                    if (!_standLocked)
                    {
                        // No stand in range clears the ids only; _stopLatDeg and _stopLonDeg keep
                        // their previous values.
                        _activeVdgsId = 0;
                        _activeStandId = "(none)";
                    }
                }
            }
        }
        
        private void SelectBestLatLonRobust(
            double latPlane, double lonPlane,
            double latGps, double lonGps,
            double latLla, double lonLla,
            out double latUse, out double lonUse, out string srcUse)
        {
            // Default
            latUse = double.NaN; lonUse = double.NaN; srcUse = "NONE";

            // 1) prova candidati e scegli quello pi vicino allo STOP (soprattutto in scan)
            // SCAN deve essere orientata ALLO STOP, non al centro POI
            double bestD = double.MaxValue;

            // Candidates are ranked by distance to the current stop point; with the strict
            // comparison, equal distances favour PLANE, then GPS, then LLA.
            ConsiderCandidate(latPlane, lonPlane, "PLANE", ref bestD, ref latUse, ref lonUse, ref srcUse);
            ConsiderCandidate(latGps, lonGps, "GPS", ref bestD, ref latUse, ref lonUse, ref srcUse);
            ConsiderCandidate(latLla, lonLla, "LLA", ref bestD, ref latUse, ref lonUse, ref srcUse);

            // 2) se nessun candidato  buono, fallback sullultimo valido
            if (!IsValidLatLonBasic(latUse, lonUse))
            {
                // With no usable candidate the last good position is reused; if there is none, the
                // outputs stay NaN and NONE.
                if (IsValidLatLonBasic(_useLatDeg, _useLonDeg))
                {
                    latUse = _useLatDeg; lonUse = _useLonDeg; srcUse = _useSrc;
                }
                // Returns without refreshing _lastGoodUseUtc, so a fallback does not extend the
                // recent window used by the jump check.
                return;
            }

            // 3) anti-teletrasporto: ignora salti assurdi tra cicli (es. >2000m)
            if (IsValidLatLonBasic(_useLatDeg, _useLonDeg))
            {
                // Distance between the previous chosen position and the new candidate.
                double jumpM = DistanceMeters(_useLatDeg, _useLonDeg, latUse, lonUse);

                // se stato recente e salto enorme -> tieni ultimo
                if (jumpM > 2000.0 && (DateTime.UtcNow - _lastGoodUseUtc).TotalSeconds < 5.0)
                {
                    // A rejected jump leaves _lastGoodUseUtc untouched, so once 5 seconds pass
                    // since the last accepted position, the same jump is accepted; e.g. a 3000 m
                    // jump 2 s after the last update is held back, at 6 s it goes through.
                    latUse = _useLatDeg; lonUse = _useLonDeg; srcUse = _useSrc;
                    // non aggiornare _useSrc
                    return;
                }

                // se cambia sorgente, reset MA rolling per evitare EW/AL/VS finti
                if (!string.Equals(srcUse, _useSrc, StringComparison.Ordinal))
                {
                    // Switching source can shift the position by a small offset, so the averages
                    // are reset as well.
                    ResetMovingAverage();
                }
            }

            // 4) aggiorna ultimo buono
            _useLatDeg = latUse;
            // Only positions that pass the jump check become the new reference.
            _useLonDeg = lonUse;
            _useSrc = srcUse;
            _lastGoodUseUtc = DateTime.UtcNow;
        }

        // aggiorna best se il candidato  valido e pi vicino allo STOP
        private void ConsiderCandidate(double lat, double lon, string name, ref double bestD, ref double bestLat, ref double bestLon, ref string bestSrc)
        {
            // Stricter than IsValidLatLonBasic alone: either coordinate near zero rejects the
            // candidate, not just both together.
            if (!IsValidLatLonBasic(lat, lon)) return;
            if (Math.Abs(lon) < 1e-6) return;
            if (Math.Abs(lat) < 1e-6) return;

            double e, n;
            // Distance is measured from the stored stop point, so the choice depends on whichever
            // stand was last selected.
            LatLonToLocalENMeters(_stopLatDeg, _stopLonDeg, lat, lon, out e, out n);
            double d = Math.Sqrt(e * e + n * n); // metri dallo stop

            // Strict less-than keeps the earlier candidate on a tie.
            if (d < bestD)
            {
                bestD = d;
                bestLat = lat;
                bestLon = lon;
                bestSrc = name;
            }
        }

        private void RemoveAllVdgsAiObjects()
        {
            // Requires only a SimConnect instance, not the connected flag.
            if (_sim == null) return;

            // Walks every entry in _objIdByTitle, not only the VDGS part titles; the entries
            // remain in the dictionary after this call.
            foreach (var kv in _objIdByTitle)
            {
                uint id = kv.Value;
                if (id == 0) continue;

                try
                {
                    // Each removal gets a fresh request id; the counter advances before the call,
                    // so it moves on even when the call throws.
                    uint removeReq = (uint)_nextRemoveReqId++;
                    _sim.AIRemoveObject(id,
                            (AI_REMOVE_REQ)removeReq);
                }
                catch { /* ignore */ }
            }
        }

        // ----------------------------
        // MOVING AVERAGE (ring buffer)
        // ----------------------------
        private void ResetMovingAverage()
        {
            // Clearing the buffers and both sums together keeps each sum equal to the total of the
            // stored samples.
            Array.Clear(_maOver, 0, _maOver.Length);
            Array.Clear(_maCross, 0, _maCross.Length);
            _maIdx = 0;
            _maCount = 0;
            _maOverSum = 0;
            _maCrossSum = 0;
        }

        /// <summary>
        /// Running average of the last MA_N samples kept by adjusting two sums; e.g. pushing 2 then
        /// 4 into an empty buffer gives a count of 2 and an average of 3.
        /// </summary>
        private void PushMovingAverage(double over, double cross, out double overAvg, out double crossAvg)
        {
            // se finestra piena, togli il valore che uscirebbe e sottrai dalla sum
            if (_maCount == MA_N)
            {
                // When full, the slot at _maIdx holds the oldest sample, which is removed from the
                // sum before it is overwritten.
                _maOverSum -= _maOver[_maIdx];
                _maCrossSum -= _maCross[_maIdx];
            }
            else
            {
                // Until the window fills, the count grows and no sample is removed.
                _maCount++;
            }

            _maOver[_maIdx] = over;
            _maCross[_maIdx] = cross;
            _maOverSum += over;
            _maCrossSum += cross;

            // Wraps the write position back to 0 after slot MA_N minus 1.
            _maIdx = (_maIdx + 1) % MA_N;

            // _maCount is at least 1 here, so the division is always defined.
            overAvg = _maOverSum / _maCount;
            crossAvg = _maCrossSum / _maCount;
        }

        /// <summary>
        /// Ray-casting test with each vertex stored as lat then lon; the point is inside when a ray
        /// crosses an odd number of edges, and fewer than three vertices count as outside.
        /// </summary>
        private static bool PointInPolygon(double lat, double lon, double[][] poly)
        {
            if (poly == null || poly.Length < 3) return false;

            bool inside = false;
            // j trails i and starts at the last vertex, so the closing edge from last to first
            // vertex is also tested.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                double yi = poly[i][0], xi = poly[i][1];
                double yj = poly[j][0], xj = poly[j][1];

                // The edge must straddle the point's latitude, and the crossing longitude must lie
                // east of the point; the tiny 1e-15 term keeps the division defined.
                bool intersect = ((yi > lat) != (yj > lat)) &&
                                 (lon < (xj - xi) * (lat - yi) / ((yj - yi) + 1e-15) + xi);
                if (intersect) inside = !inside;
            }
            return inside;
        }
        
        private static bool IsFinite(double v)
        {
            // Rejects NaN and both infinities.
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        private static bool IsValidLatLonBasic(double lat, double lon)
        {
            // NaN or infinite values fail before the range checks.
            if (!IsFinite(lat) || !IsFinite(lon)) return false;
            if (lat < -90 || lat > 90) return false;
            if (lon < -180 || lon > 180) return false;

            // 0/0 tipicamente  nullo o non valido per SCAN
            if (Math.Abs(lat) < 1e-9 && Math.Abs(lon) < 1e-9) return false;

            return true;
        }

        /// <summary>
        /// Flat-plane distance from LatLonToLocalENMeters; the result is the same whichever point
        /// is passed first.
        /// </summary>
        private static double DistanceMeters(double latA, double lonA, double latB, double lonB)
        {
            // Distanza approssimata euclidea nel piano tangente (va bene per switch anti-teletrasporto)
            LatLonToLocalENMeters(latA, lonA, latB, lonB, out double e, out double n);
            return Math.Sqrt(e * e + n * n);
        }


        private static double NormalizeDeg(double deg)
        {
            // The % operator keeps the sign, so -30 stays -30 and becomes 330, while 725 becomes
            // 5.
            deg %= 360.0;
            if (deg < 0) deg += 360.0;
            return deg;
        }

        /// <summary>
        /// Gives the offset of point A as seen from point B, scaled by 6378137 m, with east shrunk
        /// by the cosine of B's latitude; e.g. A 0.001 degree north of B gives about 111.3 m north.
        /// </summary>
        private static void LatLonToLocalENMeters(double latADeg, double lonADeg, double latBDeg, double lonBDeg, out double east_m, out double north_m)
        {
            // Local tangent approx
            double latA = latADeg * (Math.PI / 180.0);
            double lonA = lonADeg * (Math.PI / 180.0);
            double latB = latBDeg * (Math.PI / 180.0);
            double lonB = lonBDeg * (Math.PI / 180.0);

            // A minus B, so the result points from B toward A.
            double dLat = latA - latB;
            double dLon = lonA - lonB;

            // Earth radius ~ 6378137 m
            north_m = dLat * 6378137.0;
            east_m = dLon * 6378137.0 * Math.Cos(latB);
        }

        /// <summary>
        /// Projects an east and north offset onto a heading's axes; e.g. at heading 90 forward
        /// equals east and right equals minus north, so a point to the south reads as to the right.
        /// </summary>
        private static void ENToForwardRight(double east_m, double north_m, double hdgDeg, out double fwd_m, out double right_m)
        {
            double h = hdgDeg * (Math.PI / 180.0);
            // forward unit = (sin(h), cos(h)) in (East, North)
            // right unit   = (cos(h), -sin(h)) in (East, North)
            fwd_m = east_m * Math.Sin(h) + north_m * Math.Cos(h);
            right_m = east_m * Math.Cos(h) - north_m * Math.Sin(h);
        }
        
        /// <summary>
        /// Great-circle distance on a sphere of radius 6371000 m; e.g. one degree of latitude gives
        /// about 111195 m, slightly less than LatLonToLocalENMeters yields with its 6378137 m
        /// radius.
        /// </summary>
        private static double HaversineM(double lat1Deg, double lon1Deg, double lat2Deg, double lon2Deg)
        {
            // Distanza sferica (solo per le scie MP: meglio robustezza che precisione da CAD)
            double lat1 = lat1Deg * (Math.PI / 180.0);
            double lat2 = lat2Deg * (Math.PI / 180.0);
            double dLat = (lat2Deg - lat1Deg) * (Math.PI / 180.0);
            double dLon = (lon2Deg - lon1Deg) * (Math.PI / 180.0);

            double a = Math.Sin(dLat / 2.0) * Math.Sin(dLat / 2.0) +
                       Math.Cos(lat1) * Math.Cos(lat2) *
                       Math.Sin(dLon / 2.0) * Math.Sin(dLon / 2.0);

            // Raggio medio terra ~ 6371000 m
            return 6371000.0 * 2.0 * Math.Asin(Math.Sqrt(a));
        }


        // ----------------------------
        // VDGS standalone: set data on AI object (ORIGINAL SCHEMA - NOT MP BLOB)
        // ----------------------------
        private void ApplyVdgsVisual(string msgOver, string msgLat, bool onGround)
        {
            // Does nothing unless connected, VDGS is enabled and at least one part object is
            // known.
            if (_sim == null || !_connected) return;
            // kill-switch runtime (handler)
            if (!_vdgsEnabled)  return;
            // No resolved part objects means nothing to move.
            if (_objIdByTitle.Count == 0) return;

            // throttle fisso: no anti-spam oscillazioni
            if ((DateTime.UtcNow - _lastVdgsTickUtc).TotalMilliseconds < VDGS_TICK_MS) return;
            // The timestamp is set before the later early returns, so every call past this point
            // counts against VDGS_TICK_MS even when nothing is sent.
            _lastVdgsTickUtc = DateTime.UtcNow;

            // No active display, being airborne, or a WAIT or TOO FAR message all hide the whole
            // display.
            bool tooFar = (_activeVdgsId == 0) || (!onGround) || (msgOver == "WAIT") || (msgOver == "TOO FAR");
            if (tooFar)
            {
                // The _lastHideAll2 latch hides the parts once and then skips further hide
                // commands until something is shown again.
                if (!_lastHideAll2)
                {
                    HideAllParts();
                    _lastHideAll2 = true;
                    _lastShowLong2 = null;
                    _lastShowLat2 = null;
                    // The last-shown titles are set to null so the next visible state always
                    // counts as a change.
                    _lastVdgsId2 = _activeVdgsId;
                }
                return;
            }

            VdgsInstance inst;
            // An active id missing from _vdgsById is handled like the too-far case.
            if (!_vdgsById.TryGetValue(_activeVdgsId, out inst) || inst == null)
            {
                if (!_lastHideAll2)
                {
                    HideAllParts();
                    _lastHideAll2 = true;
                    _lastShowLong2 = null;
                    _lastShowLat2 = null;
                    _lastVdgsId2 = _activeVdgsId;
                }
                return;
            }

            string showLong =
                (msgOver == "GO") ? T_GO :
                (msgOver == "SLOW") ? T_SLOW :
                (msgOver == "STOP" || msgOver == "BACK") ? T_STOP :
                null;

            // LAT precedence: CENTER > L1/R1 > L3/R3
            // Original naming convention preserved: dalririo_VDGS_04_L1 is the RIGHT live bar, dalririo_VDGS_04_R1 is the LEFT live bar.
            string showLat =
                (msgLat == "CENTER") ? T_CENTER :
                (msgLat == "L1") ? T_R1 :
                (msgLat == "R1") ? T_L1 :
                (msgLat == "L3") ? T_R3 :
                (msgLat == "R3") ? T_L3 :
                null;
                

            // A redraw is needed after a hide, a change of display id, or a change of either shown
            // title; otherwise no command is sent.
            bool changed =
                _lastHideAll2 ||
                _activeVdgsId != _lastVdgsId2 ||
                !string.Equals(showLong, _lastShowLong2, StringComparison.Ordinal) ||
                !string.Equals(showLat, _lastShowLat2, StringComparison.Ordinal);

            // Unchanged state returns here, so parts are not teleported again on every tick.
            if (!changed) return;

            // The new state is recorded before the commands go out, since failures inside the
            // helpers are swallowed and would not stop the loop.
            _lastHideAll2 = false;
            _lastVdgsId2 = _activeVdgsId;
            _lastShowLong2 = showLong;
            _lastShowLat2 = showLat;

            // Each resolved part is either placed at the instance or parked near it, so at most
            // two parts stand at the instance.
            foreach (var title in VDGS_PART_TITLES)
            {
                uint id;
                if (!_objIdByTitle.TryGetValue(title, out id) || id == 0) continue;

                // A part is shown only when its title matches the chosen long or lateral constant.
                bool isShown = (title == showLong) || (title == showLat);
                if (isShown)
                {
                    // Frozen again only once it sits at the instance; parts parked nearby are left
                    // unfrozen.
                    FreezeObject(id, false);
                    TeleportToInstance(id, inst, true);
                    FreezeObject(id, true);
                }
                else
                {
                    // Released before parking so hidden parts do not keep a freeze from an earlier
                    // display.
                    FreezeObject(id, false);
                    HideObjectNearInstance(id, inst);
                }
            }
        }

        /// <summary>
        /// Disposes the designer component container when disposing is true, then passes to the
        /// base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the Connect button and six labels inside SuspendLayout and ResumeLayout so layout
        /// runs once; only the button has a handler, wired to btnConnect_Click.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnConnect = new System.Windows.Forms.Button();
            this.lblLat = new System.Windows.Forms.Label();
            this.lblLon = new System.Windows.Forms.Label();
            this.lblHdg = new System.Windows.Forms.Label();
            this.lblGnd = new System.Windows.Forms.Label();
            this.lblDist = new System.Windows.Forms.Label();
            this.lblVdgs = new System.Windows.Forms.Label();
            this.SuspendLayout();

            this.btnConnect.Location = new System.Drawing.Point(95, 22);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new System.Drawing.Size(75, 23);
            this.btnConnect.TabIndex = 0;
            this.btnConnect.Text = "Connect";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);

            this.lblLat.AutoSize = true;
            this.lblLat.Location = new System.Drawing.Point(92, 95);
            this.lblLat.Name = "lblLat";
            this.lblLat.Size = new System.Drawing.Size(27, 13);
            this.lblLat.TabIndex = 1;
            this.lblLat.Text = "LAT";

            this.lblLon.AutoSize = true;
            this.lblLon.Location = new System.Drawing.Point(92, 143);
            this.lblLon.Name = "lblLon";
            this.lblLon.Size = new System.Drawing.Size(29, 13);
            this.lblLon.TabIndex = 2;
            this.lblLon.Text = "LON";

            this.lblHdg.AutoSize = true;
            this.lblHdg.Location = new System.Drawing.Point(92, 195);
            this.lblHdg.Name = "lblHdg";
            this.lblHdg.Size = new System.Drawing.Size(31, 13);
            this.lblHdg.TabIndex = 3;
            this.lblHdg.Text = "HDG";

            this.lblGnd.AutoSize = true;
            this.lblGnd.Location = new System.Drawing.Point(92, 243);
            this.lblGnd.Name = "lblGnd";
            this.lblGnd.Size = new System.Drawing.Size(56, 13);
            this.lblGnd.TabIndex = 4;
            this.lblGnd.Text = "OnGround";

            this.lblDist.AutoSize = true;
            this.lblDist.Location = new System.Drawing.Point(234, 301);
            this.lblDist.Name = "lblDist";
            this.lblDist.Size = new System.Drawing.Size(36, 13);
            this.lblDist.TabIndex = 5;
            this.lblDist.Text = "-";


            this.lblVdgs.AutoSize = true;
            this.lblVdgs.Location = new System.Drawing.Point(92, 325);
            this.lblVdgs.Name = "lblVdgs";
            this.lblVdgs.Size = new System.Drawing.Size(37, 13);
            this.lblVdgs.TabIndex = 6;
            this.lblVdgs.Text = "VDGS";

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.lblVdgs);
            this.Controls.Add(this.lblDist);
            this.Controls.Add(this.lblGnd);
            this.Controls.Add(this.lblHdg);
            this.Controls.Add(this.lblLon);
            this.Controls.Add(this.lblLat);
            this.Controls.Add(this.btnConnect);
            this.Name = "Form1";
            this.Text = "Form1";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
