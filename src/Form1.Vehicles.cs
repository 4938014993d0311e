/*
 * Manages up to four service vehicles that shuttle between two ground spawn points, using the
 * airport config and SimConnect. Loading reads the configured vehicle titles and route endpoints,
 * builds a shared route pool, and fills the four slot fields `_sv2Vehicle` to `_sv2Vehicle4` with
 * fresh states that start idle at point 01. The Ensure…Spawned methods then ask the simulator to
 * create each object at its P1, facing P2. The Begin…/DriveCommand… methods set a driving phase
 * and send brakes-off plus a throttle event. Rotation moves a vehicle to another free route and
 * title after enough round trips, then clears its object so it is spawned again. The route pool's
 * `IsAssigned` flags and the shared `_sv1Rnd` generator are the state these steps share.
 */
using System;
using System.Collections.Generic;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;

namespace TeltaDex
{
    public partial class Form1
    {
        // ============================================================
        // SERVICE VEHICLES CORE 2
        // ============================================================

        private void Sv2BeginDrive2To01()
        {
            // Returns quietly when slot 2 is empty or its object has not been created yet (`ObjId`
            // 0), so no phase is recorded for a vehicle the simulator does not know.
            if (_sv2Vehicle2 == null) return;
            if (!_sv2Vehicle2.Spawned || _sv2Vehicle2.ObjId == 0) return;

            // The phase and its start time are set before the drive command is sent, so they are
            // recorded even if sending fails, because the command swallows its own errors.
            _sv2Vehicle2.Phase = Sv2Phase.DrivingTo01;
            _sv2Vehicle2.PhaseSinceUtc = DateTime.UtcNow;

            Sv2DriveCommand2To01();
        }

        private void Sv2DriveCommand2To02()
        {
            if (_sv2Vehicle2 == null) return;
            if (_sim == null) return;
            if (!_sv2Vehicle2.Spawned || _sv2Vehicle2.ObjId == 0) return;

            // Any failure from SimConnect is discarded so a lost connection cannot break the
            // caller. The slot-2 send helpers also catch their own errors.
            try
            {
                Sv2SendBrakesOff_2();
                Sv2SendThrottle50_2();
            }
            catch
            {
            }
        }

        private void Sv2DriveCommand2To01()
        {
            if (_sv2Vehicle2 == null) return;
            if (_sim == null) return;
            if (!_sv2Vehicle2.Spawned || _sv2Vehicle2.ObjId == 0) return;

            try
            {
                Sv2SendBrakesOff_2();
                Sv2SendThrottle50_2();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Teleports slot 2 onto one of its endpoints, on the ground and at rest, facing the other
        /// endpoint. For example, `toP2` true places it at P2 with the bearing from P2 back toward
        /// P1.
        /// </summary>
        private void Sv2SnapToEndpoint2(bool toP2)
        {
            if (_sv2Vehicle2 == null) return;
            if (_sim == null) return;
            if (!_sv2Vehicle2.Spawned || _sv2Vehicle2.ObjId == 0) return;

            try
            {
                double lat = toP2 ? _sv2Vehicle2.P2Lat : _sv2Vehicle2.P1Lat;
                double lon = toP2 ? _sv2Vehicle2.P2Lon : _sv2Vehicle2.P1Lon;
                double alt = toP2 ? _sv2Vehicle2.P2Alt : _sv2Vehicle2.P1Alt;

                double heading = toP2
                    ? BearingDegrees(_sv2Vehicle2.P2Lat, _sv2Vehicle2.P2Lon, _sv2Vehicle2.P1Lat, _sv2Vehicle2.P1Lon)
                    : BearingDegrees(_sv2Vehicle2.P1Lat, _sv2Vehicle2.P1Lon, _sv2Vehicle2.P2Lat, _sv2Vehicle2.P2Lon);

                // Normalization keeps the heading in one fixed degree range before it goes into
                // the init-position structure.
                heading = NormalizeHeadingDeg(heading);

                var init = new SIMCONNECT_DATA_INITPOSITION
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

                // Writes the whole init-position block to the existing object through the
                // `AiInitPos` data definition, which moves the vehicle without creating a new one.
                _sim.SetDataOnSimObject(DEFINITIONS.AiInitPos, _sv2Vehicle2.ObjId,
                    SIMCONNECT_DATA_SET_FLAG.DEFAULT, init);

                // The cached current position is updated locally rather than read back from the
                // simulator, and `LastSeenUtc` is set to now so this snapped position counts as
                // recent.
                _sv2Vehicle2.CurLat = lat;
                _sv2Vehicle2.CurLon = lon;
                _sv2Vehicle2.CurAlt = alt;
                _sv2Vehicle2.CurHeading = heading;
                _sv2Vehicle2.LastSeenUtc = DateTime.UtcNow;
            }
            catch
            {
            }
        }

        private void Sv2BeginDriveTo02()
        {
            if (_sv2Vehicle == null) return;
            if (!_sv2Vehicle.Spawned || _sv2Vehicle.ObjId == 0) return;

            _sv2Vehicle.Phase = Sv2Phase.DrivingTo02;
            _sv2Vehicle.PhaseSinceUtc = DateTime.UtcNow;

            // The command's own debug text is overwritten by the phase message on the next line,
            // so the phase text is what stays visible.
            Sv2DriveCommandTo02();
            _dbgSv2 = "SV2 DrivingTo02 obj=" + _sv2Vehicle.ObjId;
        }

        private void Sv2BeginDriveTo01()
        {
            if (_sv2Vehicle == null) return;
            if (!_sv2Vehicle.Spawned || _sv2Vehicle.ObjId == 0) return;

            _sv2Vehicle.Phase = Sv2Phase.DrivingTo01;
            _sv2Vehicle.PhaseSinceUtc = DateTime.UtcNow;

            Sv2DriveCommandTo01();
            _dbgSv2 = "SV2 DrivingTo01 obj=" + _sv2Vehicle.ObjId;
        }

        /// <summary>
        /// Reports whether slot 1's cached position was updated recently. `DateTime.MinValue` means
        /// no update has ever been recorded. With the default 1500 ms, an update 1200 ms ago passes
        /// and one 1600 ms ago fails.
        /// </summary>
        private bool Sv2HasFreshTelemetry(int maxAgeMs = 1500)
        {
            if (_sv2Vehicle == null) return false;
            if (_sv2Vehicle.LastSeenUtc == DateTime.MinValue) return false;

            return (DateTime.UtcNow - _sv2Vehicle.LastSeenUtc).TotalMilliseconds <= maxAgeMs;
        }

        private double Sv2DistToP1()
        {
            // A missing vehicle yields `double.MaxValue`, so any "close enough" comparison a
            // caller makes fails instead of throwing.
            if (_sv2Vehicle == null) return double.MaxValue;

            // Measures from the cached `CurLat`/`CurLon`, so the result is only as current as the
            // last telemetry or snap update.
            return HaversineMeters(
                _sv2Vehicle.CurLat, _sv2Vehicle.CurLon,
                _sv2Vehicle.P1Lat, _sv2Vehicle.P1Lon);
        }

        private double Sv2DistToP2()
        {
            if (_sv2Vehicle == null) return double.MaxValue;

            return HaversineMeters(
                _sv2Vehicle.CurLat, _sv2Vehicle.CurLon,
                _sv2Vehicle.P2Lat, _sv2Vehicle.P2Lon);
        }

        private void Sv2DriveCommandTo02()
        {
            if (_sv2Vehicle == null) return;
            if (_sim == null) return;
            if (!_sv2Vehicle.Spawned || _sv2Vehicle.ObjId == 0) return;

            try
            {
                // Brakes are released before throttle is applied. Both helpers target slot 1 only
                // and write `_dbgSv2` themselves, and this method then replaces that text with its
                // own message.
                Sv2SendBrakesOff();
                Sv2SendThrottle50();

                _dbgSv2 = "SV2 CMD->02 obj=" + _sv2Vehicle.ObjId;
            }
            catch (Exception ex)
            {
                _dbgSv2 = "SV2 CMD->02 ERR: " + ex.Message;
            }
        }

        private void Sv2DriveCommandTo01()
        {
            if (_sv2Vehicle == null) return;
            if (_sim == null) return;
            if (!_sv2Vehicle.Spawned || _sv2Vehicle.ObjId == 0) return;

            try
            {
                Sv2SendBrakesOff();
                Sv2SendThrottle50();

                _dbgSv2 = "SV2 CMD->01 obj=" + _sv2Vehicle.ObjId;
            }
            catch (Exception ex)
            {
                _dbgSv2 = "SV2 CMD->01 ERR: " + ex.Message;
            }
        }

        /// <summary>
        /// Cleans the configured title list: entries are trimmed, blank ones dropped and duplicates
        /// removed case-insensitively, keeping the first spelling and the original order. For
        /// example, [" A ", "a", "", "B"] becomes ["A", "B"]. A missing config or list yields an
        /// empty list.
        /// </summary>
        private List<string> GetUsableServiceVehicleTitles()
        {
            var result = new List<string>();

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var titles = _airportCfg?.serviceVehicleTitles ?? new List<string>();
            foreach (var t in titles)
            {
                string title = (t ?? "").Trim();
                if (title.Length == 0)
                    continue;

                if (!seen.Add(title))
                    continue;

                result.Add(title);
            }

            return result;
        }

        /// <summary>
        /// Deals titles to vehicles by drawing without replacement, so no title repeats until every
        /// title has been used once. For example, titles [A, B] and count 3 give A and B in random
        /// order, then a random pick from a refilled pool.
        /// </summary>
        private List<string> BuildAssignedSv2Titles(List<string> usableTitles, int vehicleCount)
        {
            var result = new List<string>();

            if (usableTitles == null || usableTitles.Count == 0 || vehicleCount <= 0)
                return result;

            var pool = new List<string>(usableTitles);

            for (int i = 0; i < vehicleCount; i++)
            {
                // The pool is refilled from the full list once it runs out, so any count can be
                // met from a short list.
                if (pool.Count == 0)
                    pool = new List<string>(usableTitles);

                int idx = _sv1Rnd.Next(pool.Count);
                result.Add(pool[idx]);
                pool.RemoveAt(idx);
            }

            return result;
        }

        /// <summary>
        /// Chooses a new title for a rotating vehicle, avoiding its current title and any title
        /// already held by another slot. For example, with titles [A, B, C, D], current A and the
        /// other slots on B and C, only D is free. If every title is taken, any title may be
        /// returned, including the current one.
        /// </summary>
        private string PickRandomServiceVehicleTitleForRotation(Sv2VehicleState current)
        {
            var titles = GetUsableServiceVehicleTitles();
            // With no usable titles the vehicle keeps its current title, or gets an empty string
            // if it has none, which makes the spawn methods skip it.
            if (titles.Count == 0)
                return current?.SimTitle ?? "";

            var busy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (current != null && !string.IsNullOrWhiteSpace(current.SimTitle))
                busy.Add(current.SimTitle);

            // `current` is skipped by reference here because its title was already added above.
            // This relies on the caller passing the state before its title changes.
            foreach (var v in new[] { _sv2Vehicle, _sv2Vehicle2, _sv2Vehicle3, _sv2Vehicle4 })
            {
                if (v == null || v == current)
                    continue;

                if (string.IsNullOrWhiteSpace(v.SimTitle))
                    continue;

                busy.Add(v.SimTitle);
            }

            var free = new List<string>();
            foreach (var t in titles)
            {
                if (!busy.Contains(t))
                    free.Add(t);
            }

            var pool = free.Count > 0 ? free : titles;
            return pool[_sv1Rnd.Next(pool.Count)];
        }

        /// <summary>
        /// Removes the vehicle's simulator object and resets the state to idle at point 01, facing
        /// P2, as if it had just been created. The Ensure…Spawned methods then see `Spawned` false
        /// and `ObjId` 0 and create it again with whatever title and route the state now holds.
        /// </summary>
        private void RespawnSv2VehicleWithCurrentState(Sv2VehicleState v)
        {
            if (v == null)
                return;

            try
            {
                if (_sim != null && v.Spawned && v.ObjId != 0)
                {
                    // Each remove request takes the next value of a shared counter, cast to the
                    // SimConnect request-ID enum, so each request carries its own ID.
                    uint removeReq = _sv2NextRemoveReq++;
                    _sim.AIRemoveObject(v.ObjId, (AI_REMOVE_REQ)removeReq);
                }
            }
            catch
            {
            }

            // The local reset runs even when the remove call threw, so the state always ends up
            // unspawned.
            v.ObjId = 0;
            v.Spawned = false;
            v.CurLat = v.P1Lat;
            v.CurLon = v.P1Lon;
            v.CurAlt = v.P1Alt;
            v.CurHeading = NormalizeHeadingDeg(BearingDegrees(v.P1Lat, v.P1Lon, v.P2Lat, v.P2Lon));
            // `MinValue` marks the telemetry as never seen, so `Sv2HasFreshTelemetry` reports
            // false until a new update arrives.
            v.LastSeenUtc = DateTime.MinValue;
            v.Phase = Sv2Phase.IdleAt01;
            v.PhaseSinceUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Rebuilds the route pool from scratch, resolving each route's from/to spawn-point IDs
        /// into coordinates. Clearing first also resets every `IsAssigned` flag, and a missing
        /// config leaves the pool empty.
        /// </summary>
        private void BuildSv2RoutePoolFromAirportCfg()
        {
            _puntoRoutes.Clear();

            if (_airportCfg == null)
                return;

            var spawnPoints = _airportCfg.serviceVehicleSpawnPoints ?? new List<ServiceVehicleSpawnPointCfg>();
            var routes = _airportCfg.serviceVehicleRoutes ?? new List<ServiceVehicleRouteCfg>();

            foreach (var r in routes)
            {
                if (r == null) continue;
                if (string.IsNullOrWhiteSpace(r.fromSpawnPointId)) continue;
                if (string.IsNullOrWhiteSpace(r.toSpawnPointId)) continue;

                ServiceVehicleSpawnPointCfg p1 = null;
                ServiceVehicleSpawnPointCfg p2 = null;

                // Spawn-point IDs are matched case-insensitively, and the first point with a given
                // ID wins if IDs repeat. A route whose endpoint cannot be found is dropped without
                // any message.
                foreach (var sp in spawnPoints)
                {
                    if (sp == null || string.IsNullOrWhiteSpace(sp.id))
                        continue;

                    if (p1 == null && string.Equals(sp.id, r.fromSpawnPointId, StringComparison.OrdinalIgnoreCase))
                        p1 = sp;

                    if (p2 == null && string.Equals(sp.id, r.toSpawnPointId, StringComparison.OrdinalIgnoreCase))
                        p2 = sp;
                }

                if (p1 == null || p2 == null)
                    continue;

                // The endpoint coordinates are copied into the runtime entry, so later vehicle
                // states do not depend on the config objects.
                _puntoRoutes.Add(new PuntoRouteRuntime
                {
                    RouteId = r.id,
                    ItineraryId = r.itineraryId,
                    FromSpawnPointId = r.fromSpawnPointId,
                    ToSpawnPointId = r.toSpawnPointId,

                    P1Lat = p1.lat,
                    P1Lon = p1.lon,
                    P1Alt = p1.alt,
                    P1Heading = p1.heading,

                    P2Lat = p2.lat,
                    P2Lon = p2.lon,
                    P2Alt = p2.alt,
                    P2Heading = p2.heading,

                    IsAssigned = false
                });
            }
        }

        
        
        /// <summary>
        /// Returns a random route that no vehicle holds, optionally excluding one route ID so a
        /// rotation cannot pick its own route again. It returns null when none qualify. It does not
        /// mark the route, so the caller must set `IsAssigned` before picking again or the same
        /// route may come back.
        /// </summary>
        private PuntoRouteRuntime PickRandomFreeSv2Route(string avoidRouteId = null)
        {
            var free = new List<PuntoRouteRuntime>();

            foreach (var r in _puntoRoutes)
            {
                if (r == null)
                    continue;

                if (r.IsAssigned)
                    continue;

                if (!string.IsNullOrWhiteSpace(avoidRouteId) &&
                    string.Equals(r.RouteId, avoidRouteId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                free.Add(r);
            }

            if (free.Count == 0)
                return null;

            return free[_sv1Rnd.Next(free.Count)];
        }

        /// <summary>
        /// Sets the flag on the first route whose ID matches case-insensitively. A blank ID or an
        /// ID that is not found changes nothing.
        /// </summary>
        private void MarkSv2RouteAssigned(string routeId, bool assigned)
        {
            if (string.IsNullOrWhiteSpace(routeId))
                return;

            foreach (var r in _puntoRoutes)
            {
                if (r == null) continue;

                if (string.Equals(r.RouteId, routeId, StringComparison.OrdinalIgnoreCase))
                {
                    r.IsAssigned = assigned;
                    return;
                }
            }
        }

        /// <summary>
        /// Builds a new state that copies the route's IDs and both endpoints, starts idle at point
        /// 01 with zero round trips, and carries the slot tag used in rotation messages. A null
        /// route gives null.
        /// </summary>
        private Sv2VehicleState CreateSv2VehicleState(PuntoRouteRuntime route, string title, string slotTag)
        {
            if (route == null)
                return null;

            return new Sv2VehicleState
            {
                SimTitle = title,
                SpawnPoint01Id = route.FromSpawnPointId,
                SpawnPoint02Id = route.ToSpawnPointId,
                RouteId = route.RouteId,

                P1Lat = route.P1Lat,
                P1Lon = route.P1Lon,
                P1Alt = route.P1Alt,
                P1Heading = route.P1Heading,

                P2Lat = route.P2Lat,
                P2Lon = route.P2Lon,
                P2Alt = route.P2Alt,
                P2Heading = route.P2Heading,

                Phase = Sv2Phase.IdleAt01,
                PhaseSinceUtc = DateTime.UtcNow,
                CompletedRoundTrips = 0,
                SlotTag = slotTag
            };
        }

        /// <summary>
        /// Called when a vehicle is back at point 01. It counts the round trip and, once the
        /// threshold is reached, moves the vehicle to another free route with a new title and
        /// respawns it. It returns true only when that happened.
        /// </summary>
        private bool TryRotateSv2VehicleAtP1(Sv2VehicleState v)
        {
            if (v == null)
                return false;

            // Новый счётчик: один полный заезд ВПЕРЁД + ОБРАТНО
            v.CompletedRoundTrips++;

            // Если маршрутов <= 4, на данном аэропорту ротация не выполняется
            if (_puntoRoutes.Count <= SV2_MAX_ACTIVE_VEHICLES)
                return false;

            // Пока не набрано 3 полных цикла — ротация не нужна.
            if (v.CompletedRoundTrips < SV2_ROUNDTRIPS_BEFORE_ROTATE)
                return false;

            // The vehicle's own route is excluded so a rotation always changes route.
            var next = PickRandomFreeSv2Route(v.RouteId);
            if (next == null)
            {
                // With no free route, the counter is reset so the next attempt waits for another
                // full set of round trips rather than retrying at every arrival.
                v.CompletedRoundTrips = 0;
                return false;
            }

            // The old route is released before the new one is claimed, so the pool shows the
            // correct owner for each route.
            MarkSv2RouteAssigned(v.RouteId, false);
            next.IsAssigned = true;

            var oldTitle = v.SimTitle;

            v.RouteId = next.RouteId;
            v.SpawnPoint01Id = next.FromSpawnPointId;
            v.SpawnPoint02Id = next.ToSpawnPointId;

            v.P1Lat = next.P1Lat;
            v.P1Lon = next.P1Lon;
            v.P1Alt = next.P1Alt;
            v.P1Heading = next.P1Heading;

            v.P2Lat = next.P2Lat;
            v.P2Lon = next.P2Lon;
            v.P2Alt = next.P2Alt;
            v.P2Heading = next.P2Heading;

            // `v` still has its old title at this point, so the picker counts it as busy and
            // avoids giving the same title again when it can.
            v.SimTitle = PickRandomServiceVehicleTitleForRotation(v);
            v.CompletedRoundTrips = 0;

            // Respawning after all fields are updated means the new object is created at the new
            // route's P1 with the new title.
            RespawnSv2VehicleWithCurrentState(v);

            _dbgSv2 =
                "SV2 rotate " + (v.SlotTag ?? "slot") +
                " -> route=" + v.RouteId +
                " title=" + v.SimTitle;

            return true;
        }
        /// <summary>
        /// Clears all four slots first, so any early return or exception leaves every slot empty.
        /// It then loads titles and routes and creates as many vehicles as both the maximum and the
        /// route count allow, each on its own route. For example, with 3 valid routes only slots 1
        /// to 3 are filled.
        /// </summary>
        private void LoadAllSv2VehiclesFromAirportCfg()
        {
            _sv2Vehicle = null;
            _sv2Vehicle2 = null;
            _sv2Vehicle3 = null;
            _sv2Vehicle4 = null;
            _dbgSv2 = "SV2 no cfg";

            try
            {
                if (_airportCfg == null)
                {
                    _dbgSv2 = "SV2 no airportCfg";
                    return;
                }

                var usableTitles = GetUsableServiceVehicleTitles();
                if (usableTitles.Count == 0)
                {
                    _dbgSv2 = "SV2 no usable titles";
                    return;
                }

                // The pool is rebuilt here, which also frees every route left assigned by a
                // previous load.
                BuildSv2RoutePoolFromAirportCfg();

                if (_puntoRoutes.Count == 0)
                {
                    _dbgSv2 = "SV2 no valid routes";
                    return;
                }

                int activeVehicles = Math.Min(SV2_MAX_ACTIVE_VEHICLES, _puntoRoutes.Count);
                var assignedTitles = BuildAssignedSv2Titles(usableTitles, activeVehicles);

                var created = new Sv2VehicleState[activeVehicles];

                for (int i = 0; i < activeVehicles; i++)
                {
                    var route = PickRandomFreeSv2Route();
                    if (route == null)
                        break;

                    // The route is marked taken before the next pick, so each created vehicle gets
                    // a different route.
                    route.IsAssigned = true;

                    // The random pick from all usable titles covers the case where the dealt list
                    // is shorter than the index.
                    string title = assignedTitles.Count > i
                        ? assignedTitles[i]
                        : usableTitles[_sv1Rnd.Next(usableTitles.Count)];

                    created[i] = CreateSv2VehicleState(route, title, $"SV2-{i + 1}");
                }

                // Only the first four entries are placed into the four slot fields. A slot stays
                // null when its route pick failed.
                if (activeVehicles > 0) _sv2Vehicle = created[0];
                if (activeVehicles > 1) _sv2Vehicle2 = created[1];
                if (activeVehicles > 2) _sv2Vehicle3 = created[2];
                if (activeVehicles > 3) _sv2Vehicle4 = created[3];

                _dbgSv2 =
                    $"SV2 load ok active={activeVehicles} " +
                    $"titles={usableTitles.Count} " +
                    $"routes={_puntoRoutes.Count}";
            }
            catch (Exception ex)
            {
                _dbgSv2 = "SV2 load ERR: " + ex.Message;
            }
        }

        /// <summary>
        /// The timer is stopped first and any failure there is ignored, so the removal steps below
        /// always run.
        /// </summary>
        private void StopSv2AndRemoveAll()
        {
            try
            {
                StopSv2Timer();
            }
            catch
            {
            }

            RemoveOneSv2Vehicle(_sv2Vehicle, ref _sv2Vehicle);
            RemoveOneSv2Vehicle(_sv2Vehicle2, ref _sv2Vehicle2);
            RemoveOneSv2Vehicle(_sv2Vehicle3, ref _sv2Vehicle3);
            RemoveOneSv2Vehicle(_sv2Vehicle4, ref _sv2Vehicle4);
        }

        /// <summary>
        /// Takes the slot's current value and the slot itself by reference, so it can clear the
        /// field after asking the simulator to remove the object. The slot is set to null even if
        /// removal throws. Unlike respawn, it checks only `ObjId`, not `Spawned`.
        /// </summary>
        private void RemoveOneSv2Vehicle(Sv2VehicleState current, ref Sv2VehicleState slot)
        {
            try
            {
                if (_sim != null && current != null && current.ObjId != 0)
                {
                    uint removeReq = _sv2NextRemoveReq++;
                    _sim.AIRemoveObject(current.ObjId, (AI_REMOVE_REQ)removeReq);
                }
            }
            catch
            {
            }

            slot = null;
        }

        /// <summary>
        /// Asks the simulator to create slot 1's object at P1, on the ground and at rest, facing
        /// P2. It runs only while the slot has no object yet and has a non-blank title, so once
        /// `Spawned` or `ObjId` is set, later calls do nothing.
        /// </summary>
        private void EnsureSv2VehicleSpawned()
        {
            if (_sim == null) return;
            if (_sv2Vehicle == null) return;
            if (_sv2Vehicle.Spawned || _sv2Vehicle.ObjId != 0) return;
            if (string.IsNullOrWhiteSpace(_sv2Vehicle.SimTitle)) return;

            try
            {
                double heading = BearingDegrees(
                    _sv2Vehicle.P1Lat, _sv2Vehicle.P1Lon,
                    _sv2Vehicle.P2Lat, _sv2Vehicle.P2Lon);

                heading = NormalizeHeadingDeg(heading);

                var init = new SIMCONNECT_DATA_INITPOSITION
                {
                    Latitude = _sv2Vehicle.P1Lat,
                    Longitude = _sv2Vehicle.P1Lon,
                    Altitude = _sv2Vehicle.P1Alt,
                    Pitch = 0,
                    Bank = 0,
                    Heading = heading,
                    OnGround = 1,
                    Airspeed = 0
                };

                // Each slot has its own create-request counter and a dictionary from request ID to
                // slot tag, so the result of a creation can be matched to its slot by request ID.
                uint createReq = _sv2NextCreateReq++;
                _sv2CreateReqToTag[createReq] = "SV2";

                // The create call only sends a request. `Spawned` and `ObjId` are not set here, so
                // this method leaves them unchanged.
                _sim.AICreateSimulatedObject(
                    _sv2Vehicle.SimTitle,
                    init,
                    (AI_CREATE_REQ)createReq);

                _dbgSv2 = "SV2 spawn req=" + createReq + " title=" + _sv2Vehicle.SimTitle;
            }
            catch (Exception ex)
            {
                _dbgSv2 = "SV2 spawn ERR: " + ex.Message;
            }
        }

        /// <summary>
        /// Same creation steps as slot 1, using slot 2's own request counter and tag dictionary.
        /// Errors are discarded instead of being written to the debug text.
        /// </summary>
        private void EnsureSv2Vehicle2Spawned()
        {
            if (_sim == null) return;
            if (_sv2Vehicle2 == null) return;
            if (_sv2Vehicle2.Spawned || _sv2Vehicle2.ObjId != 0) return;
            if (string.IsNullOrWhiteSpace(_sv2Vehicle2.SimTitle)) return;

            try
            {
                double heading = BearingDegrees(
                    _sv2Vehicle2.P1Lat, _sv2Vehicle2.P1Lon,
                    _sv2Vehicle2.P2Lat, _sv2Vehicle2.P2Lon);

                heading = NormalizeHeadingDeg(heading);

                var init = new SIMCONNECT_DATA_INITPOSITION
                {
                    Latitude = _sv2Vehicle2.P1Lat,
                    Longitude = _sv2Vehicle2.P1Lon,
                    Altitude = _sv2Vehicle2.P1Alt,
                    Pitch = 0,
                    Bank = 0,
                    Heading = heading,
                    OnGround = 1,
                    Airspeed = 0
                };

                uint createReq = _sv2NextCreateReq2++;
                _sv2CreateReqToTag2[createReq] = "SV2B";

                _sim.AICreateSimulatedObject(
                    _sv2Vehicle2.SimTitle,
                    init,
                    (AI_CREATE_REQ)createReq);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creation request for slot 3, with its own counter and tag map and errors discarded.
        /// </summary>
        private void EnsureSv2Vehicle3Spawned()
        {
            if (_sim == null) return;
            if (_sv2Vehicle3 == null) return;
            if (_sv2Vehicle3.Spawned || _sv2Vehicle3.ObjId != 0) return;
            if (string.IsNullOrWhiteSpace(_sv2Vehicle3.SimTitle)) return;

            try
            {
                double heading = BearingDegrees(
                    _sv2Vehicle3.P1Lat, _sv2Vehicle3.P1Lon,
                    _sv2Vehicle3.P2Lat, _sv2Vehicle3.P2Lon);

                heading = NormalizeHeadingDeg(heading);

                var init = new SIMCONNECT_DATA_INITPOSITION
                {
                    Latitude = _sv2Vehicle3.P1Lat,
                    Longitude = _sv2Vehicle3.P1Lon,
                    Altitude = _sv2Vehicle3.P1Alt,
                    Pitch = 0,
                    Bank = 0,
                    Heading = heading,
                    OnGround = 1,
                    Airspeed = 0
                };

                uint createReq = _sv2NextCreateReq3++;
                _sv2CreateReqToTag3[createReq] = "SV2C";

                _sim.AICreateSimulatedObject(
                    _sv2Vehicle3.SimTitle,
                    init,
                    (AI_CREATE_REQ)createReq);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creation request for slot 4, with its own counter and tag map and errors discarded.
        /// </summary>
        private void EnsureSv2Vehicle4Spawned()
        {
            if (_sim == null) return;
            if (_sv2Vehicle4 == null) return;
            if (_sv2Vehicle4.Spawned || _sv2Vehicle4.ObjId != 0) return;
            if (string.IsNullOrWhiteSpace(_sv2Vehicle4.SimTitle)) return;

            try
            {
                double heading = BearingDegrees(
                    _sv2Vehicle4.P1Lat, _sv2Vehicle4.P1Lon,
                    _sv2Vehicle4.P2Lat, _sv2Vehicle4.P2Lon);

                heading = NormalizeHeadingDeg(heading);

                var init = new SIMCONNECT_DATA_INITPOSITION
                {
                    Latitude = _sv2Vehicle4.P1Lat,
                    Longitude = _sv2Vehicle4.P1Lon,
                    Altitude = _sv2Vehicle4.P1Alt,
                    Pitch = 0,
                    Bank = 0,
                    Heading = heading,
                    OnGround = 1,
                    Airspeed = 0
                };

                uint createReq = _sv2NextCreateReq4++;
                _sv2CreateReqToTag4[createReq] = "SV2D";

                _sim.AICreateSimulatedObject(
                    _sv2Vehicle4.SimTitle,
                    init,
                    (AI_CREATE_REQ)createReq);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks once for slot 1's position through the `Sv2Pos` definition. The reply arrives later
        /// through SimConnect's message dispatch, not as a return value.
        /// </summary>
        private void RequestSv2Position()
        {
            if (_sim == null) return;
            if (_sv2Vehicle == null) return;
            if (!_sv2Vehicle.Spawned || _sv2Vehicle.ObjId == 0) return;

            try
            {
                _sim.RequestDataOnSimObject(
                    REQUESTS.Sv2Pos,
                    DEFINITIONS.Sv2Pos,
                    _sv2Vehicle.ObjId,
                    SIMCONNECT_PERIOD.ONCE,
                    SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                    0, 0, 0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends the throttle event to slot 1's object with 4096 as the event data. The guard
        /// checks only that an object ID exists, not `Spawned`.
        /// </summary>
        private void Sv2SendThrottle25()
        {
            if (_sim == null || _sv2Vehicle == null || _sv2Vehicle.ObjId == 0) return;

            try
            {
                // `GROUPID_IS_PRIORITY` tells SimConnect to read the group argument as a priority
                // rather than as a notification group.
                _sim.TransmitClientEvent(
                    _sv2Vehicle.ObjId,
                    EVENTS.THROTTLE_25,
                    4096,
                    EVENT_GROUPS.GROUP0,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);

                _dbgSv2 = "SV2 throttle 25 obj=" + _sv2Vehicle.ObjId;
            }
            catch (Exception ex)
            {
                _dbgSv2 = "SV2 throttle 25 ERR: " + ex.Message;
            }
        }

        /// <summary>
        /// Uses the same event as the 25 helper but with 9216 as the data value. This is the
        /// throttle step that both drive commands send after releasing the brakes.
        /// </summary>
        private void Sv2SendThrottle50()
        {
            if (_sim == null || _sv2Vehicle == null || _sv2Vehicle.ObjId == 0) return;

            try
            {
                _sim.TransmitClientEvent(
                    _sv2Vehicle.ObjId,
                    EVENTS.THROTTLE_25,
                    9216,
                    EVENT_GROUPS.GROUP0,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);

                _dbgSv2 = "SV2 throttle 50 obj=" + _sv2Vehicle.ObjId;
            }
            catch (Exception ex)
            {
                _dbgSv2 = "SV2 throttle 50 ERR: " + ex.Message;
            }
        }

        private void Sv2SendThrottleCut()
        {
            if (_sim == null || _sv2Vehicle == null || _sv2Vehicle.ObjId == 0) return;

            try
            {
                _sim.TransmitClientEvent(
                    _sv2Vehicle.ObjId,
                    EVENTS.THROTTLE_CUT,
                    0,
                    EVENT_GROUPS.GROUP0,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);

                _dbgSv2 = "SV2 throttle CUT obj=" + _sv2Vehicle.ObjId;
            }
            catch (Exception ex)
            {
                _dbgSv2 = "SV2 throttle CUT ERR: " + ex.Message;
            }
        }

        /// <summary>
        /// Sends the brakes-on event with 32767 as its data to slot 1's object and records the
        /// outcome in `_dbgSv2`.
        /// </summary>
        private void Sv2SendBrakesOn()
        {
            if (_sim == null || _sv2Vehicle == null || _sv2Vehicle.ObjId == 0) return;

            try
            {
                _sim.TransmitClientEvent(
                    _sv2Vehicle.ObjId,
                    EVENTS.BRAKES_ON,
                    32767,
                    EVENT_GROUPS.GROUP0,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);

                _dbgSv2 = "SV2 brakes ON obj=" + _sv2Vehicle.ObjId;
            }
            catch (Exception ex)
            {
                _dbgSv2 = "SV2 brakes ON ERR: " + ex.Message;
            }
        }

        /// <summary>
        /// Brakes-off event for slot 1, sent first by both slot-1 drive commands.
        /// </summary>
        private void Sv2SendBrakesOff()
        {
            if (_sim == null || _sv2Vehicle == null || _sv2Vehicle.ObjId == 0) return;

            try
            {
                _sim.TransmitClientEvent(
                    _sv2Vehicle.ObjId,
                    EVENTS.BRAKES_OFF,
                    0,
                    EVENT_GROUPS.GROUP0,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);

                _dbgSv2 = "SV2 brakes OFF obj=" + _sv2Vehicle.ObjId;
            }
            catch (Exception ex)
            {
                _dbgSv2 = "SV2 brakes OFF ERR: " + ex.Message;
            }
        }

        /// <summary>
        /// The `_2` helpers repeat the slot-1 events and values for slot 2's object but write no
        /// debug text, so their failures leave no trace.
        /// </summary>
        private void Sv2SendThrottle25_2()
        {
            if (_sim == null || _sv2Vehicle2 == null || _sv2Vehicle2.ObjId == 0) return;

            try
            {
                _sim.TransmitClientEvent(
                    _sv2Vehicle2.ObjId,
                    EVENTS.THROTTLE_25,
                    4096,
                    EVENT_GROUPS.GROUP0,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same event and 9216 data value as the slot-1 50 helper, aimed at slot 2. Both slot-2
        /// drive commands send it after brakes-off.
        /// </summary>
        private void Sv2SendThrottle50_2()
        {
            if (_sim == null || _sv2Vehicle2 == null || _sv2Vehicle2.ObjId == 0) return;

            try
            {
                _sim.TransmitClientEvent(
                    _sv2Vehicle2.ObjId,
                    EVENTS.THROTTLE_25,
                    9216,
                    EVENT_GROUPS.GROUP0,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }
            catch
            {
            }
        }

        private void Sv2SendThrottleCut_2()
        {
            if (_sim == null || _sv2Vehicle2 == null || _sv2Vehicle2.ObjId == 0) return;

            try
            {
                _sim.TransmitClientEvent(
                    _sv2Vehicle2.ObjId,
                    EVENTS.THROTTLE_CUT,
                    0,
                    EVENT_GROUPS.GROUP0,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }
            catch
            {
            }
        }

        private void Sv2SendBrakesOn_2()
        {
            if (_sim == null || _sv2Vehicle2 == null || _sv2Vehicle2.ObjId == 0) return;

            try
            {
                _sim.TransmitClientEvent(
                    _sv2Vehicle2.ObjId,
                    EVENTS.BRAKES_ON,
                    32767,
                    EVENT_GROUPS.GROUP0,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Brakes-off for slot 2, sent before the throttle step by both slot-2 drive commands.
        /// </summary>
        private void Sv2SendBrakesOff_2()
        {
            if (_sim == null || _sv2Vehicle2 == null || _sv2Vehicle2.ObjId == 0) return;

            try
            {
                _sim.TransmitClientEvent(
                    _sv2Vehicle2.ObjId,
                    EVENTS.BRAKES_OFF,
                    0,
                    EVENT_GROUPS.GROUP0,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }
            catch
            {
            }
        }
    }
}
