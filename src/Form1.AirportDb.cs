/*
 * Finds per-airport JSON configuration files in the simulator's package folders and in an
 * "Airports" folder beside the executable, and turns them into the active airport's state: stands,
 * VDGS instances, hangar doors, stop bars and per-runway maps of stop bars and polygons.
 * RefreshAirportDb builds a global ICAO-keyed index of every usable file. ArmOrDisarmByDbProximity
 * uses that index to arm near the closest stand and to swap in that airport's config.
 * LoadAirportJsonOrDefaults instead reads one resolved file straight from disk. Both paths set
 * _airportCfg before calling BuildRunwayMapsFromAirportCfg, which reads only that field, and both
 * restart the SV2 vehicles afterwards.
 */
using System;
using System.Collections.Generic;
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
/// Rebuilds the three per-run dictionaries from _airportCfg. It then gives each run key found a
/// "free" occupancy state with a last-occupied time of DateTime.MinValue. Keys already present in
/// _runOccupied or _runLastOccupiedUtc keep their old values, so a caller that wants a clean state
/// must clear those first. _foundOccupiedThisScanByRun is not touched here.
/// </summary>
private void BuildRunwayMapsFromAirportCfg()
{
    _stopBarsByRun.Clear();
    _surfacePolysByRun.Clear();
    _approachPolysByRun.Clear();

    // A null config or a null stopBars list gives an empty loop, so the stop-bar map stays empty
    // rather than throwing.
    var stopBars = _airportCfg?.stopBars ?? new List<StopBarCfg>();
    foreach (var sb in stopBars)
    {
        // chiave run preferita da displayName (es. "I-LIME-P208-LEFT-ARR-RUN35 HLDLFT 1")
        // fallback al file name/id.
        string label = !string.IsNullOrWhiteSpace(sb.displayName) ? sb.displayName : sb.id;
		string rk = ExtractRunKey(label);
		// Items whose label yields no run key from ExtractRunKey are dropped silently and never
		// reach a map.
		if (string.IsNullOrWhiteSpace(rk)) continue;
        AddStopBar(_stopBarsByRun, rk, sb);
    }

    var surfacePolys = _airportCfg?.holdAreas?.surfacePolygons;
    if (surfacePolys != null)
    {
        foreach (var p in surfacePolys)
        {
            // A polygon needs at least three vertices to enclose an area, so null or shorter
            // vertex arrays are skipped.
            if (p?.polygon == null || p.polygon.Length < 3) continue;
            string rk = ExtractRunKey(p.id);
			if (string.IsNullOrWhiteSpace(rk)) continue;
            AddPoly(_surfacePolysByRun, rk, p.polygon);
        }
    }

    var approachPolys = _airportCfg?.holdAreas?.approachPolygons;
    if (approachPolys != null)
    {
        foreach (var a in approachPolys)
        {
            if (a?.polygon == null || a.polygon.Length < 3) continue;
            string rk = ExtractRunKey(a.id);
			if (string.IsNullOrWhiteSpace(rk)) continue;
            AddPoly(_approachPolysByRun, rk, a.polygon);
        }
    }

    // Inizializza stato runway per tutte le chiavi trovate
    foreach (var k in _stopBarsByRun.Keys)
    {
        // The same run key can appear in all three maps; the ContainsKey guards keep the first
        // value set and also keep any state left from before this call.
        if (!_runOccupied.ContainsKey(k)) _runOccupied[k] = false;
        if (!_runLastOccupiedUtc.ContainsKey(k)) _runLastOccupiedUtc[k] = DateTime.MinValue;
    }
    foreach (var k in _surfacePolysByRun.Keys)
    {
        if (!_runOccupied.ContainsKey(k)) _runOccupied[k] = false;
        if (!_runLastOccupiedUtc.ContainsKey(k)) _runLastOccupiedUtc[k] = DateTime.MinValue;
    }
    foreach (var k in _approachPolysByRun.Keys)
    {
        if (!_runOccupied.ContainsKey(k)) _runOccupied[k] = false;
        if (!_runLastOccupiedUtc.ContainsKey(k)) _runLastOccupiedUtc[k] = DateTime.MinValue;
    }
}

		/// <summary>
		/// Returns only "RUN" plus exactly two digits, upper-cased, found at the first "RUN" in the
		/// trimmed text. For example, "x-run35 hld" gives "RUN35", and "RUN17R" gives "RUN17"
		/// because the suffix is cut off. "RUNWAY35" gives null, since the first match is followed
		/// by "WA" and later matches are never tried. Null, blank or too-short input also returns
		/// null.
		/// </summary>
		private static string ExtractRunIdFromStopBarDisplayName(string displayNameOrId)
{
    string u = (displayNameOrId ?? "").Trim().ToUpperInvariant();
    if (string.IsNullOrEmpty(u)) return null;

    // Cerca "RUN35", "RUN17R" ecc.
    int i = u.IndexOf("RUN", StringComparison.OrdinalIgnoreCase);
    if (i < 0) return null;

    // prendi sempre RUN + 2 cifre (es. RUN35)
    if (i + 5 > u.Length) return null;

    string code = u.Substring(i, 5); // "RUN35"
    if (code.Length == 5 &&
        code[0] == 'R' && code[1] == 'U' && code[2] == 'N' &&
        char.IsDigit(code[3]) && char.IsDigit(code[4]))
    {
        return code;
    }

    return null;
}

        /// <summary>
        /// Applies exactly the same rule as ExtractRunIdFromStopBarDisplayName, so a stop bar and a
        /// polygon whose ids both contain "RUN35" map to the same key.
        /// </summary>
        private static string ExtractRunIdFromPolygonId(string polyId)
{
    string u = (polyId ?? "").Trim().ToUpperInvariant();
    if (string.IsNullOrEmpty(u)) return null;

    int i = u.IndexOf("RUN", StringComparison.OrdinalIgnoreCase);
    if (i < 0) return null;

    if (i + 5 > u.Length) return null;

    string code = u.Substring(i, 5); // "RUN35"
    if (code.Length == 5 &&
        code[0] == 'R' && code[1] == 'U' && code[2] == 'N' &&
        char.IsDigit(code[3]) && char.IsDigit(code[4]))
    {
        return code;
    }

    return null;
}
		
		/// <summary>
		/// Makes the run id safe to look up in all six per-run dictionaries by adding a free state,
		/// a MinValue timestamp, a not-found flag and three empty lists wherever an entry is
		/// missing. It never overwrites existing entries, so calling it more than once is harmless.
		/// Blank ids are ignored.
		/// </summary>
		private void EnsureRunStateInitialized(string runId)
{
    if (string.IsNullOrWhiteSpace(runId)) return;

    if (!_runOccupied.ContainsKey(runId)) _runOccupied[runId] = false;
    if (!_runLastOccupiedUtc.ContainsKey(runId)) _runLastOccupiedUtc[runId] = DateTime.MinValue;
    if (!_foundOccupiedThisScanByRun.ContainsKey(runId)) _foundOccupiedThisScanByRun[runId] = false;

    if (!_stopBarsByRun.ContainsKey(runId)) _stopBarsByRun[runId] = new List<StopBarCfg>();
    if (!_surfacePolysByRun.ContainsKey(runId)) _surfacePolysByRun[runId] = new List<double[][]>();
    if (!_approachPolysByRun.ContainsKey(runId)) _approachPolysByRun[runId] = new List<double[][]>();
}
		
        /// <summary>
        /// Lists four candidate UserCfg.opt paths, those under local application data first and
        /// then those under roaming application data. Whether the files exist is not checked here;
        /// the caller does that.
        /// </summary>
        private IEnumerable<string> EnumerateUserCfgOptCandidates()
{
    var outPaths = new List<string>();
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    try
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(local))
        {
            var p1 = Path.Combine(local,
                "Packages",
                "Microsoft.Limitless_8wekyb3d8bbwe",
                "LocalCache",
                "UserCfg.opt");
            // The case-insensitive set keeps a path from being listed twice if two combinations
            // ever resolve to the same string.
            if (seen.Add(p1)) outPaths.Add(p1);

            var p2 = Path.Combine(local,
                "Packages",
                "Microsoft.FlightSimulator_8wekyb3d8bbwe",
                "LocalCache",
                "UserCfg.opt");
            if (seen.Add(p2)) outPaths.Add(p2);
        }
    }
    catch { }

    // Each special-folder lookup has its own try block, so a failure in one still keeps the paths
    // already gathered from the other.
    try
    {
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (!string.IsNullOrWhiteSpace(roaming))
        {
            var p1 = Path.Combine(roaming,
                "Microsoft Flight Simulator 2024",
                "UserCfg.opt");
            if (seen.Add(p1)) outPaths.Add(p1);

            var p2 = Path.Combine(roaming,
                "Microsoft Flight Simulator",
                "UserCfg.opt");
            if (seen.Add(p2)) outPaths.Add(p2);
        }
    }
    catch { }

    return outPaths;
}

/// <summary>
/// Scans the candidate files in order and returns the quoted value of the first line that starts
/// with InstalledPackagesPath, in any letter case. Later candidates are never read once a value is
/// found. It returns null if no file has a usable line.
/// </summary>
private string TryReadInstalledPackagesPathFromUserCfg()
{
    foreach (var cfgPath in EnumerateUserCfgOptCandidates())
    {
        try
        {
            if (!File.Exists(cfgPath))
                continue;

            foreach (var lineRaw in File.ReadAllLines(cfgPath))
            {
                string line = lineRaw ?? string.Empty;
                string t = line.Trim();

                if (!t.StartsWith("InstalledPackagesPath",
                        StringComparison.OrdinalIgnoreCase))
                    continue;

                // Worked example: for the line InstalledPackagesPath "D:\Sim\Packages", q1 is the
                // first quote and q2 the next one, and the Substring between them gives
                // D:\Sim\Packages. A line with a missing closing quote is skipped.
                int q1 = t.IndexOf('"');
                if (q1 < 0) continue;

                int q2 = t.IndexOf('"', q1 + 1);
                if (!(q2 > q1)) continue;

                string val = t.Substring(q1 + 1, q2 - q1 - 1).Trim();
                if (string.IsNullOrWhiteSpace(val))
                    continue;

                // If the value cannot be normalised into a full path, the raw quoted text is
                // returned unchanged.
                try { val = Path.GetFullPath(val); }
                catch { }

                return val;
            }
        }
        catch { }
    }

    return null;
}

/// <summary>
/// Yields the package roots in priority order: the folders under the InstalledPackagesPath from
/// UserCfg.opt, then the two local-cache bases, then the two roaming bases. The whole body is an
/// iterator, so it runs again, and UserCfg.opt is read again, on each new enumeration. Roots are
/// not checked for existence here.
/// </summary>
private IEnumerable<string> EnumerateCommunityRoots()
{
    var roots = new List<string>();

    Action<string> addRoot = (r) =>
    {
        try
        {
            if (string.IsNullOrWhiteSpace(r)) return;
            roots.Add(r);
        }
        catch { }
    };

    // For each base folder this adds six subfolders. These are the two community folders, the two
    // official folders and a "OneStore" folder under each official one.
    Action<string> addPackageFoldersFromBase = (basePackagesPath) =>
    {
        try
        {
            if (string.IsNullOrWhiteSpace(basePackagesPath)) return;

            // Microsoft Store base folders
            addRoot(Path.Combine(basePackagesPath, "Community"));
            addRoot(Path.Combine(basePackagesPath, "Community2024"));
            addRoot(Path.Combine(basePackagesPath, "Official"));
            addRoot(Path.Combine(basePackagesPath, "Official", "OneStore"));
            addRoot(Path.Combine(basePackagesPath, "Official2024"));
            addRoot(Path.Combine(basePackagesPath, "Official2024", "OneStore"));
        }
        catch { }
    };

    // 0) PRIORITA: CONFIGURAZIONE REALE ATTIVA DELL'UTENTE: UserCfg.opt
    //    Questa ha la precedenza su qualsiasi mirror o guess.
    try
    {
        // Added first so that, after de-duplication, the configured package path keeps the front
        // position in the yielded order.
        string installedPackagesPath = TryReadInstalledPackagesPathFromUserCfg();
        if (!string.IsNullOrWhiteSpace(installedPackagesPath))
        {
            addPackageFoldersFromBase(installedPackagesPath);
        }
    }
    catch { }

    // 1) Microsoft Store / Limitless / LocalCache
    try
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(local))
        {
            addPackageFoldersFromBase(Path.Combine(local,
                "Packages",
                "Microsoft.Limitless_8wekyb3d8bbwe",
                "LocalCache",
                "Packages"));

            addPackageFoldersFromBase(Path.Combine(local,
                "Packages",
                "Microsoft.FlightSimulator_8wekyb3d8bbwe",
                "LocalCache",
                "Packages"));
        }
    }
    catch { }

    // 2) Steam / path specifici di installazione
    try
    {
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (!string.IsNullOrWhiteSpace(roaming))
        {
            addPackageFoldersFromBase(Path.Combine(roaming, "Microsoft Flight Simulator 2024", "Packages"));
            addPackageFoldersFromBase(Path.Combine(roaming, "Microsoft Flight Simulator", "Packages"));
        }
    }
    catch { }

    // 3) dedup
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var r in roots)
    {
        if (string.IsNullOrWhiteSpace(r)) continue;

        string rr = r;
        // Paths are normalised before the case-insensitive check, so two spellings of the same
        // folder are yielded once, at their first position. If normalising fails, the raw string
        // is compared instead.
        try { rr = Path.GetFullPath(r); } catch { }

        if (seen.Add(rr))
            yield return rr;
    }
}

        /// <summary>
        /// Lazily yields every existing
        /// "&lt;package&gt;\bma-config\bma-VDGS\Airports\&lt;ICAO&gt;.json" across all roots, and
        /// then the copy in the executable's Airports folder. Callers that stop at the first item
        /// therefore prefer package files over the local one. An ICAO that is not exactly four
        /// characters after trimming yields nothing.
        /// </summary>
        private IEnumerable<string> EnumerateAirportJsonCandidateFiles(string icao)
        {
            var upper = (icao ?? "").Trim().ToUpperInvariant();

            // 1) SCAN MOD: TUTTI i mod che contengono la stessa cartella target
            if (upper.Length == 4)
            {
                foreach (var communityRoot in EnumerateCommunityRoots())
                {
                    if (!Directory.Exists(communityRoot))
                        continue;

                    string[] pkgDirs;
                    try { pkgDirs = Directory.GetDirectories(communityRoot); }
                    catch { continue; }

                    foreach (var pkg in pkgDirs)
                    {
                        // Only the top level of each root is searched; every subfolder is treated
                        // as one package, and any file at another depth is not found.
                        var candidate = Path.Combine(pkg, "bma-config", "bma-VDGS", "Airports", upper + ".json");
                        if (File.Exists(candidate))
                            yield return candidate;
                    }
                }
            }

            // 2) FALLBACK LOCALE: file personali accanto all'EXE
            var localAirportsDir = Path.Combine(AppContext.BaseDirectory, "Airports");
            if (upper.Length == 4)
            {
                var localCandidate = Path.Combine(localAirportsDir, upper + ".json");
                if (File.Exists(localCandidate))
                    yield return localCandidate;
            }
        }

        /// <summary>
        /// Chooses the ICAO in order: forceIcao, then _dbNearestIcao, then _airportIcao, then
        /// "LIME". Each step is replaced if it is not four characters long or is "----". For
        /// example, with forceIcao null, _dbNearestIcao "----" and _airportIcao " abcd", the result
        /// is "ABCD". It returns the first candidate file or null, and it never falls back to
        /// another ICAO's file.
        /// </summary>
        private string TryResolveAirportJsonPath(string forceIcao = null)
        {
            // priorità: ICAO forzato -> DB vicino -> ICAO corrente -> fallback LIME
            string icao = (forceIcao ?? "").Trim().ToUpperInvariant();
            if (icao.Length != 4 || icao == "----")
                icao = (_dbNearestIcao ?? "").Trim().ToUpperInvariant();
            if (icao.Length != 4 || icao == "----")
                icao = (_airportIcao ?? "").Trim().ToUpperInvariant();
            if (icao.Length != 4 || icao == "----")
                icao = "LIME";

            // prova ICAO richiesto - restituisce SOLO il primo file trovato
            foreach (var path in EnumerateAirportJsonCandidateFiles(icao))
                return path;

            return null;
        }

        /// <summary>
        /// Gathers every top-level *.json from each package's Airports folder, then from the
        /// executable's Airports folder, in that order. RefreshAirportDb depends on this order.
        /// </summary>
        private List<string> GetAllAirportJsonFiles()
        {
            // tutti i JSON in Community + anche una eventuale cartella locale "Airports" accanto all'EXE
            var list = new List<string>();
            // Duplicates are checked by exact path text, ignoring letter case only; the paths are
            // not normalised.
            var seen2 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1) Community (tutti i mods)
            foreach (var communityRoot in EnumerateCommunityRoots())
            {
                if (!Directory.Exists(communityRoot))
                    continue;

                string[] pkgDirs;
                try { pkgDirs = Directory.GetDirectories(communityRoot); }
                catch { continue; }

                foreach (var pkg in pkgDirs)
                {
                    var airDir = Path.Combine(pkg, "bma-config", "bma-VDGS", "Airports");
                    if (!Directory.Exists(airDir))
                        continue;

                    string[] jsons;
                    try { jsons = Directory.GetFiles(airDir, "*.json", SearchOption.TopDirectoryOnly); }
                    catch { continue; }

                    foreach (var j in jsons)
                        if (seen2.Add(j))
                            list.Add(j);
                }
            }

            // 2) Local: cartella "Airports" accanto all'eseguibile (FAILSAFE)
            var localDir = Path.Combine(AppContext.BaseDirectory, "Airports");

            // Crea la cartella se non esiste
            try
            {
                // The local folder is created if it is missing, so it exists for the user to drop
                // files into. A creation failure is ignored, and the Exists check below then skips
                // the folder.
                Directory.CreateDirectory(localDir);
            }
            catch { }

            if (Directory.Exists(localDir))
            {
                try
                {
                    foreach (var j in Directory.GetFiles(localDir, "*.json", SearchOption.TopDirectoryOnly))
                        if (seen2.Add(j))
                            list.Add(j);
                }
                catch { }
            }

            return list;
        }

        /// <summary>
        /// Carica STRETTAMENTE da Airports/{ICAO}.json.
        /// - Legge stands/vdgsInstances/raggi/hangarDoors/stopBars dal file.
        /// - ICAO viene risolto dal DB globale (quindi un solo Form1.cs universale).
        /// </summary>
        private void LoadAirportJsonOrDefaults(string forceIcao = null)
        {
            // Every piece of airport state is reset before the file is read. So when the file is
            // missing or fails to parse, the form keeps these defaults, and no data from the
            // previous airport is left behind.
            _dbgLoad = "HD_LOAD enter";

            // reset lista stand
            _airportCfg = null;
            _stands = new List<Stand>();
            _vdgsById.Clear();

            // defaults di fallback (se JSON manca o è corrotto)
            _stopLatDeg = DEFAULT_STOP_LAT;
            _stopLonDeg = DEFAULT_STOP_LON;
            _standHdgDeg = DEFAULT_STAND_HDG;

            // Fallback values used until a JSON file overrides them: stand "P208", VDGS id 0,
            // activation radius 60 m and unlock radius 80 m.
            _activeStandId = "P208";
            _standLocked = false;
            _activeVdgsId = 0;
            _activateRadiusM = 60.0;
            _unlockRadiusM = 80.0;

            ClearHangarDoorObjects();
            _hangarDoors = new List<HangarDoorCfg>();
            _hangarDoorObjIdById.Clear();
            _spawnReqToHangarDoorId.Clear();
            _hangarDoorIsOpen.Clear();
			
            _stopBars = new List<StopBarCfg>();
			_rwyPoly = null;

			_stopBarsByRun.Clear();
_surfacePolysByRun.Clear();
_approachPolysByRun.Clear();
_runOccupied.Clear();
_runLastOccupiedUtc.Clear();
_foundOccupiedThisScanByRun.Clear();

            try
            {
                // The path is resolved fresh from disk on each call; the DB index built by
                // RefreshAirportDb is not used here.
                string path = TryResolveAirportJsonPath(forceIcao);
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    _dbgLoad = $"HD_LOAD JSON missing for ICAO={(forceIcao ?? _dbNearestIcao ?? _airportIcao ?? "----").Trim().ToUpperInvariant()}";
                    _lastDbg = _dbgLoad;
                    return;
                }

                // The ICAO in the status text comes from the file name, not from the icao field
                // inside the JSON.
                string icao = Path.GetFileNameWithoutExtension(path).Trim().ToUpperInvariant();

                string json = File.ReadAllText(path);
                // A parse exception jumps to the catch at the end. Fields already assigned above
                // stay as they are, and _airportCfg stays null.
                _airportCfg = JsonConvert.DeserializeObject<AirportConfig>(json);

                _dbgLoad = $"HD_LOAD ok icao={icao} hangarDoors={_airportCfg?.hangarDoors?.Count ?? -1} path={path}";

                // PROVE VISIVE IN HD_DBG
                try
                {
                    var cc = _airportCfg;
                    int nStop = cc?.stopBars?.Count ?? 0;
                    int nHangarCfg = cc?.hangarDoors?.Count ?? 0;
                    int nStands = cc?.stands?.Count ?? 0;
                    int nVdgs = cc?.vdgsInstances?.Count ?? 0;

                    _lastDbg = $"DB LOAD OK ({icao}): stands={nStands} vdgsInstances={nVdgs} stopBars={nStop} hangarDoors={nHangarCfg}";
                }
                catch { }

                // vdgs locale dal JSON
                _vdgsById.Clear();
                if (_airportCfg != null && _airportCfg.vdgsInstances != null)
                {
                    foreach (var v in _airportCfg.vdgsInstances)
                    {
                        if (v == null) continue;
                        // When two VDGS instances share an id, the later one in the list replaces
                        // the earlier one.
                        _vdgsById[v.id] = v;
                    }
                }

                // prendi le posizioni direttamente dal JSON
                if (_airportCfg != null && _airportCfg.stands != null)
                    _stands = _airportCfg.stands;

                // An activation radius of 1 m or less is ignored; for example, 0.5 keeps the
                // default of 60 m.
                if (_airportCfg != null && _airportCfg.activationRadiusM.HasValue && _airportCfg.activationRadiusM.Value > 1.0)
                    _activateRadiusM = _airportCfg.activationRadiusM.Value;

                // The unlock radius must be larger than the activation radius. For example, with
                // activation 70 and unlock 65, the unlock value is rejected and becomes 70 plus
                // HANGAR_OPEN_DIST_M; the same happens when no unlock value is given.
                if (_airportCfg != null && _airportCfg.unlockRadiusM.HasValue && _airportCfg.unlockRadiusM.Value > _activateRadiusM)
                    _unlockRadiusM = _airportCfg.unlockRadiusM.Value;
                else
                    _unlockRadiusM = _activateRadiusM + HANGAR_OPEN_DIST_M;

                // _hangarDoors is the same list object as the config's list, so changes through
                // either reference are seen by both.
                _hangarDoors = (_airportCfg != null && _airportCfg.hangarDoors != null)
                    ? _airportCfg.hangarDoors
                    : new List<HangarDoorCfg>();

// All door families are marked closed, and the last-seen LVar values are set to NaN, so no door
// value is treated as known after the load.
for (int i = 0; i < _doorOpenByFamily.Length; i++) _doorOpenByFamily[i] = false;
for (int i = 0; i < _doorLvarLastValue.Length; i++) _doorLvarLastValue[i] = double.NaN;
// The closed state is written to the simulator only when a SimConnect session is live; otherwise
// only the local arrays are reset.
if (_connected && _sim != null)
{
    WriteDoorFamilyLvar(DoorFamily.FourAnte, 0);
    WriteDoorFamilyLvar(DoorFamily.Basc, 0);
    WriteDoorFamilyLvar(DoorFamily.Serranda, 0);
    WriteDoorFamilyLvar(DoorFamily.Soffietto, 0);
}

// ----monitor comando lungo del pomello da manuale----
_knobObjIdByDoorId.Clear();
// Clears any pending long knob press so that a press started at the previous airport cannot finish
// against the new door list.
_knobPending.Clear();
_knobPendingDoorId = null;
_knobPendingSinceUtc = DateTime.MinValue;
// ----monitor comando lungo del pomello da manuale----

                _spawnReqToHangarDoorId.Clear();
                _hangarDoorIsOpen.Clear();

                _dbgLoad = $"HD_LOAD ok icao={icao} hangarDoors={_hangarDoors.Count} path={path}";

// ----MEMO BARRE DI ARRESTO-- [INIZIO]--
                _stopBars = (_airportCfg != null && _airportCfg.stopBars != null) ? _airportCfg.stopBars : new List<StopBarCfg>();
                

// ----SV2 SPAWN-- [INIZIO]--
LoadAllSv2VehiclesFromAirportCfg();
// SV2 vehicles are loaded from _airportCfg, so this must run after the config has been assigned
// above.
StartSv2Timer();
// ----SV2 SPAWN-- [FINE]--

                // Nuove mappe per runway (stopBar/surface/approach)
BuildRunwayMapsFromAirportCfg();

// Compatibilità legacy: poligono "principale" surface
// (solo se da JSON esiste qualcosa di surface; altrimenti resta vuoto)
_rwyPoly = null;
// _rwyPoly takes the first polygon of whichever run key the dictionary yields first; if no surface
// polygons exist, it stays null.
try
{
    if (_surfacePolysByRun != null && _surfacePolysByRun.Count > 0)
    {
        // prende il primo poligono disponibile per vecchia logica/debug
        foreach (var kv in _surfacePolysByRun)
        {
            if (kv.Value != null && kv.Value.Count > 0)
            {
                _rwyPoly = kv.Value[0];
                break;
            }
        }
    }
}
catch { }

// aggiorna il debug generale per capire se ha caricato pista/stopline
int nRunKeys = _stopBarsByRun != null ? _stopBarsByRun.Count : 0;
int nSurfKeys = _surfacePolysByRun != null ? _surfacePolysByRun.Count : 0;
int nAppKeys = _approachPolysByRun != null ? _approachPolysByRun.Count : 0;

// This overwrites the earlier "DB LOAD OK" text in _lastDbg, so that text is only visible if a
// later step throws.
_lastDbg = $"Loaded {icao} stands={(_stands?.Count ?? 0)} vdgsInst={(_airportCfg?.vdgsInstances?.Count ?? 0)} stopBars={_stopBars.Count} runMaps(sb={nRunKeys},surf={nSurfKeys},app={nAppKeys})";

            }
            catch (Exception ex)
            {
                // Any exception is only recorded in the debug strings. The state stays partly
                // loaded, as far as the failing step got.
                _dbgLoad = "HD_LOAD EX: " + ex.GetType().Name + ": " + ex.Message;
                _lastDbg = _dbgLoad;
            }
        }

        /// <summary>
        /// Rebuilds _airportDb from every airport JSON at most once every 30 seconds unless force
        /// is true. Files that fail to parse, have no four-character ICAO or list no stands are
        /// left out.
        /// </summary>
        private void RefreshAirportDb(bool force)
        {
            if (!force)
            {
                if ((DateTime.UtcNow - _airportDbLastScanUtc).TotalSeconds < 30.0)
                    return;
            }
            // The timestamp is set before scanning, so even a scan that throws waits the full 30
            // seconds before the next try.
            _airportDbLastScanUtc = DateTime.UtcNow;

            try
            {
                var files = GetAllAirportJsonFiles();
                // The index is cleared only after the file list has been gathered. If
                // GetAllAirportJsonFiles throws, the catch is reached first and the old index is
                // kept.
                _airportDb.Clear();

                foreach (var fp in files)
                {
                    try
                    {
                        string json = File.ReadAllText(fp);
                        var cfg = JsonConvert.DeserializeObject<AirportConfig>(json);
                        if (cfg == null) continue;

                        string icao = (cfg.icao ?? "").Trim().ToUpperInvariant();
                        // The icao field inside the JSON takes priority. If it is not four
                        // characters, the file name is used instead; for example, an empty icao in
                        // "abcd.json" gives "ABCD". A five-letter file name is skipped.
                        if (icao.Length != 4)
                        {
                            icao = Path.GetFileNameWithoutExtension(fp).Trim().ToUpperInvariant();
                            if (icao.Length != 4) continue;
                        }

                        var stands = cfg.stands ?? new List<Stand>();
                        if (stands.Count == 0) continue; // non utile come destinazione

                        var vmap = new Dictionary<int, VdgsInstance>();
                        if (cfg.vdgsInstances != null)
                        {
                            foreach (var v in cfg.vdgsInstances)
                            {
                                if (v == null) continue;
                                vmap[v.id] = v;
                            }
                        }

                        // Files are processed in list order, so for an ICAO that appears twice the
                        // last file wins. That is the executable's Airports copy over a package
                        // copy, which is the opposite of TryResolveAirportJsonPath.
                        _airportDb[icao] = new AirportDbEntry
                        {
                            Icao = icao,
                            Cfg = cfg,
                            Stands = stands,
                            VdgsById = vmap
                        };
                    }
                    catch
                    {
                        // ignora file corrotti/incompleti
                    }
                }
            }
            catch
            {
                // DB non utilizzabile -> niente ARM
            }
        }

        /// <summary>
        /// Finds the stand stop point closest to the given position by checking every stand of
        /// every DB airport. When it returns false, the outputs are null, null and double.MaxValue.
        /// </summary>
        private bool TryGetNearestStopPoint(double latDeg, double lonDeg, out AirportDbEntry bestEntry, out Stand bestStand, out double bestDistM)
        {
            bestEntry = null;
            bestStand = null;
            bestDistM = double.MaxValue;

            if (!IsValidLatLonBasic(latDeg, lonDeg))
                return false;

            if (_airportDb.Count == 0)
                return false;

            foreach (var kv in _airportDb)
            {
                var entry = kv.Value;
                var stands = entry?.Stands;
                if (stands == null || stands.Count == 0)
                    continue;

                foreach (var s in stands)
                {
                    double d = DistanceMeters(latDeg, lonDeg, s.stopLat, s.stopLon);
                    // The strict less-than keeps the first stand found when two stands are the
                    // same distance away.
                    if (d < bestDistM)
                    {
                        bestDistM = d;
                        bestEntry = entry;
                        bestStand = s;
                    }
                }
            }

            return (bestEntry != null && bestStand != null);
        }

        /// <summary>
        /// Called repeatedly and throttled by DB_CHECK_MS. It arms when the nearest DB stand is
        /// within DB_ARM_RADIUS_M and disarms otherwise. On arming at a different airport, or when
        /// no stands are loaded, it swaps the whole airport state over from the DB entry.
        /// </summary>
        private void ArmOrDisarmByDbProximity(double latUse, double lonUse)
        {
            // scansione DB ogni 2.0 secondi
            if ((DateTime.UtcNow - _lastDbCheckUtc).TotalMilliseconds < DB_CHECK_MS)
                return;
            _lastDbCheckUtc = DateTime.UtcNow;

            // DB globale (scansione dei JSON nelle cartelle airports)
            RefreshAirportDb(force: false);

            // RefreshAirportDb runs first, so the index is filled before the search; on its own
            // 30-second throttle it may still be the previous scan.
            if (!TryGetNearestStopPoint(latUse, lonUse, out var bestEntry, out var bestStand, out double bestDist))
            {
                // DB vuoto o nessun punto valido -> DISARM
                if (_dbArmed)
                {
                    // This disarm path resets stand and VDGS state and hides parts, but unlike the
                    // out-of-radius path it leaves the stop bars and runway occupancy flags alone.
                    _dbArmed = false;
                    _dbNearestIcao = "----";
                    _dbNearestDistM = double.NaN;

                    // stato precedente attivo -> spegni/despawn
                    _standLocked = false;
                    _activeVdgsId = 0;
                    _activeStandId = "(none)";
                    HideAllParts();
                }
                return;
            }

            // aggiorna debug
            _dbNearestIcao = bestEntry.Icao;
            _dbNearestDistM = bestDist;

            // The nearest ICAO and distance are recorded even when the result is out of range, so
            // the debug output shows how far away the aircraft is.
            if (bestDist > DB_ARM_RADIUS_M)
            {
                if (_dbArmed)
                {
                    _dbArmed = false;

                    // se eravamo attivi (es. teleport dentro a 5km poi via) -> spegni
                    _standLocked = false;
                    _activeVdgsId = 0;
                    _activeStandId = "(none)";
                    HideAllParts();

                    _rwyOccupied = false;
                    _lastOccupiedUtc = DateTime.MinValue;
                    ApplyStopBars(false);
                }
                return;
            }

            // ARM
            if (!_dbArmed)
                _dbArmed = true;

            // se cambiamo aeroporto: carica JSON corretto e cambia pista
            if (!string.Equals(_airportIcao, bestEntry.Icao, StringComparison.OrdinalIgnoreCase) ||
                _stands == null || _stands.Count == 0)
            {
                // Switches to the cached config in the DB entry, without reading the file again,
                // so file changes show up only after the next RefreshAirportDb rescan.
                _airportIcao = bestEntry.Icao;
                _airportCfg = bestEntry.Cfg;
				
				_hangarDoors = (_airportCfg != null && _airportCfg.hangarDoors != null) ? _airportCfg.hangarDoors : new List<HangarDoorCfg>();
// Door open flags are cleared here, but the door objects, family LVars and knob state that
// LoadAirportJsonOrDefaults resets are left untouched on this path.
_hangarDoorIsOpen.Clear();
_dbgHangar = $"HD_LOAD ok icao={_airportIcao} hangarDoors={_hangarDoors.Count} (from DB)";


                _stands = bestEntry.Stands ?? new List<Stand>();
                _vdgsById.Clear();
                if (bestEntry.VdgsById != null)
                    foreach (var kv in bestEntry.VdgsById)
                        _vdgsById[kv.Key] = kv.Value;
				
                _stopBars = (_airportCfg != null && _airportCfg.stopBars != null) ? _airportCfg.stopBars : new List<StopBarCfg>();
				
                _rwyPoly = null;
                // Cleared first because BuildRunwayMapsFromAirportCfg keeps existing occupancy
                // entries; without this, a run key shared with the previous airport would carry
                // its old state over.
                _runOccupied.Clear();
                _runLastOccupiedUtc.Clear();
                BuildRunwayMapsFromAirportCfg();
                try
                {
                    if (_surfacePolysByRun != null && _surfacePolysByRun.Count > 0)
                    {
                        foreach (var kv in _surfacePolysByRun)
                        {
                            if (kv.Value != null && kv.Value.Count > 0)
                            {
                                _rwyPoly = kv.Value[0];
                                break;
                            }
                        }
                    }
                }
                catch { }

                int runLen = _rwyPoly != null ? _rwyPoly.Length : 0;
				int stopCnt = _stopBarsByRun != null ? _stopBarsByRun.Count : 0;

                // restart pulito: spegni il sistema precedente, poi lascia che si riarmi col nuovo aeroporto
                _standLocked = false;
                _activeVdgsId = 0;
                _activeStandId = "(none)";
                // Clears the position smoothing so that samples from the previous airport do not
                // affect the new one.
                ResetMovingAverage();

                _rwyOccupied = false;
                _lastOccupiedUtc = DateTime.MinValue;
                ApplyStopBars(false);

// ----SV2 SPAWN-- [INIZIO]--
try { StopSv2AndRemoveAll(); } catch { }
LoadAllSv2VehiclesFromAirportCfg();
StartSv2Timer();
// ----SV2 SPAWN-- [FINE]--

                _lastDbg = $"DB ARM -> {_airportIcao} " +
                           $"(stands={_stands.Count}, vdgsInst={_vdgsById.Count}, stopBars={_stopBars.Count}, runways={stopCnt}, legacyPolyPts={runLen})";

            }

            // ARM RADIUS DEFINITIVO = 5000, UNLOCK 130
            _activateRadiusM = DB_ACTIVATE_RADIUS_M;   // retrocompat (non usato per ARM)
            // While armed, every call sets these radii to the DB constants. This replaces any
            // per-airport radii that LoadAirportJsonOrDefaults read from JSON.
            _unlockRadiusM = DB_UNLOCK_RADIUS_M;

            // Se VDGS è ON, mantieni spawn
            if (_vdgsEnabled)
            {
                // VDGS parts are spawned again only when fewer objects are tracked than there are
                // part titles, so an already complete set is not spawned twice.
                if (_objIdByTitle.Count < VDGS_PART_TITLES.Length)
                    EnsureSpawnedVdgsParts();
            }
        }

    }
}
