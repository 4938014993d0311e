// Stand-in for the flight simulator and its SimConnect library (not the real ones, which can't
// run here). It keeps a small world read from the scenario file that the environment variable
// SIMCONNECT_STANDIN names, and answers the program's calls from it: only the types and members
// that the program uses. The README says what it does and doesn't.
//
// Scenario file, one object a line, '#' starts a comment:
//   user <lat> <lon> <altitudeFt> <headingDeg> <onGround 0|1> <aglFt> <title...>
//   traffic <lat> <lon> <altitudeFt>
// The file is read again every frame; deleting it is the simulator quitting.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.FlightSimulator.SimConnect
{
    /// <summary>
    /// Imitates the managed SimConnect client. A connection reads its objects from the scenario
    /// file and re-reads that file on a 50 ms Windows Forms timer. On each tick it moves the AI
    /// objects it created and answers requests by packing values, datum after datum, into a buffer
    /// that is marshalled into the struct registered for the definition. Every reply and
    /// notification is queued, and one posted user message announces the queue to the client's
    /// window. The window's call to ReceiveMessage then raises the events. Static snapshot methods
    /// let tests read the world of the connection opened last.
    /// </summary>
    public enum SIMCONNECT_DATATYPE { INT32, FLOAT64, STRING256, LATLONALT, INITPOSITION }

    /// <summary>
    /// The library also has NEVER and VISUAL_FRAME. Here there is no way to stop a request, and
    /// SIM_FRAME is answered on every 50 ms timer tick rather than on each simulator frame.
    /// </summary>
    public enum SIMCONNECT_PERIOD { ONCE, SIM_FRAME, SECOND }

    public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT }

    public enum SIMCONNECT_DATA_SET_FLAG { DEFAULT }

    public enum SIMCONNECT_EVENT_FLAG { GROUPID_IS_PRIORITY }

    public enum SIMCONNECT_SIMOBJECT_TYPE { AIRCRAFT }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SIMCONNECT_DATA_INITPOSITION
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double Pitch;
        public double Bank;
        public double Heading;
        public uint OnGround;
        public uint Airspeed;
    }

    public class SIMCONNECT_RECV { }

    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV { }

    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
    {
        public uint dwException;
        public uint dwSendID;
        public uint dwIndex;
    }

    public class SIMCONNECT_RECV_ASSIGNED_OBJECT_ID : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public uint dwObjectID;
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public uint dwObjectID;
        public object[] dwData;
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV_SIMOBJECT_DATA { }

    /// <summary>
    /// What the simulator would show of one object, for tests to read.
    /// </summary>
    public sealed class SimObjectView
    {
        public uint Id { get; internal set; }
        public string Title { get; internal set; }
        public double Lat { get; internal set; }
        public double Lon { get; internal set; }
        public double Heading { get; internal set; }
    }

    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;
        public const uint SIMCONNECT_GROUP_PRIORITY_HIGHEST = 1;

        /// <summary>
        /// Sent when a request names a variable this simulator does not know.
        /// </summary>
        private const uint EXCEPTION_UNKNOWN_VARIABLE = 1;
        private const int FRAME_MS = 50;
        private const double EARTH_RADIUS_M = 6371000.0;
        private const double FEET_TO_M = 0.3048;

        private static readonly string[] KNOWN_VARIABLES =
        {
            "PLANE LATITUDE", "PLANE LONGITUDE", "GPS POSITION LAT", "GPS POSITION LON", "PLANE ALTITUDE",
            "PLANE HEADING DEGREES TRUE", "SIM ON GROUND", "PLANE ALT ABOVE GROUND", "TITLE",
            "STRUCT LATLONALT", "Initial Position", "LIGHT BEACON"
        };

        public delegate void RecvEventHandler<T>(SimConnect sender, T data) where T : SIMCONNECT_RECV;

        public event RecvEventHandler<SIMCONNECT_RECV_OPEN> OnRecvOpen;
        public event RecvEventHandler<SIMCONNECT_RECV> OnRecvQuit;
        public event RecvEventHandler<SIMCONNECT_RECV_EXCEPTION> OnRecvException;
        public event RecvEventHandler<SIMCONNECT_RECV_SIMOBJECT_DATA> OnRecvSimobjectData;
        public event RecvEventHandler<SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE> OnRecvSimobjectDataBytype;
        public event RecvEventHandler<SIMCONNECT_RECV_ASSIGNED_OBJECT_ID> OnRecvAssignedObjectId;

        private sealed class SimObject
        {
            public uint Id;
            public string Title;
            public double Lat;
            public double Lon;
            public double AltFt;
            public double Heading;
            public bool OnGround;
            public double AglFt;
            public double Throttle;
            public bool BrakesHeld;
            public bool Frozen;
            public bool Beacon;
            public readonly Dictionary<string, double> Lvars = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class Datum
        {
            public string Name;
            public SIMCONNECT_DATATYPE Type;
        }

        private sealed class Request
        {
            public uint Id;
            public uint Definition;
            public uint ObjectId;
            public SIMCONNECT_PERIOD Period;
            public DateTime LastSentUtc = DateTime.MinValue;
        }

        private static SimConnect _current;
        private static int _openClients;
        private static MethodInfo _postMessage;
        private static Type _msgType;

        private readonly string _scenarioPath;
        private readonly IntPtr _hWnd;
        private readonly uint _userEvent;
        private readonly System.Windows.Forms.Timer _frame;
        private readonly Queue<Action> _messages = new Queue<Action>();
        private bool _posted;
        private bool _closed;
        private DateTime _lastFrameUtc;

        private readonly SimObject _user = new SimObject { Id = SIMCONNECT_OBJECT_ID_USER };
        private bool _userPresent;
        private List<SimObject> _traffic = new List<SimObject>();
        private readonly Dictionary<uint, SimObject> _created = new Dictionary<uint, SimObject>();
        private uint _nextObjectId = 1000;

        private readonly Dictionary<uint, List<Datum>> _definitions = new Dictionary<uint, List<Datum>>();
        private readonly Dictionary<uint, Type> _structs = new Dictionary<uint, Type>();
        private readonly Dictionary<uint, Request> _requests = new Dictionary<uint, Request>();
        private readonly Dictionary<uint, string> _simEventByClientEvent = new Dictionary<uint, string>();
        private readonly Dictionary<uint, uint> _groupByClientEvent = new Dictionary<uint, uint>();
        private readonly Dictionary<uint, uint> _groupPriority = new Dictionary<uint, uint>();

        /// <summary>
        /// hEventHandle and ConfigIndex are ignored. Replies are announced only by posting
        /// UserEventWin32 to hWnd, whereas the library can also signal a passed event handle.
        /// </summary>
        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
        {
            _scenarioPath = Environment.GetEnvironmentVariable("SIMCONNECT_STANDIN");
            if (string.IsNullOrWhiteSpace(_scenarioPath) || !File.Exists(_scenarioPath))
                throw new COMException("no simulator is running (SIMCONNECT_STANDIN names no scenario file)");

            _hWnd = hWnd;
            _userEvent = UserEventWin32;
            ReadScenario();
            _current = this;
            _openClients++;
            Console.WriteLine("[sim] client '" + szName + "' connected, scenario " + _scenarioPath);

            _lastFrameUtc = DateTime.UtcNow;
            _frame = new System.Windows.Forms.Timer { Interval = FRAME_MS };
            _frame.Tick += (s, e) => Frame();
            _frame.Start();

            Enqueue(() => OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN()));
        }

        // =========================================================
        // What the simulator would show (the last connection's world)
        // =========================================================
        public static IList<SimObjectView> SnapshotObjects()
        {
            // The snapshot methods have no counterpart in the SimConnect library. Because Dispose
            // does not clear _current, they still read the last connection's world after it is
            // closed.
            SimConnect sim = _current;
            if (sim == null) return new List<SimObjectView>();
            return sim.AllObjects().Select(o => new SimObjectView
            {
                Id = o.Id, Title = o.Title, Lat = o.Lat, Lon = o.Lon, Heading = o.Heading
            }).ToList();
        }

        /// <summary>
        /// The connections opened and not yet closed, as a simulator lists its clients.
        /// </summary>
        public static int SnapshotOpenClients() => _openClients;

        public static IDictionary<string, double> SnapshotUserLvars()
        {
            SimConnect sim = _current;
            return sim == null
                ? new Dictionary<string, double>()
                : new Dictionary<string, double>(sim._user.Lvars, StringComparer.OrdinalIgnoreCase);
        }

        // =========================================================
        // Data definitions and requests
        // =========================================================
        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
        {
            uint def = Key(DefineID);
            if (!_definitions.TryGetValue(def, out List<Datum> datums))
                _definitions[def] = datums = new List<Datum>();
            datums.Add(new Datum { Name = DatumName, Type = DatumType });
        }

        public void RegisterDataDefineStruct<T>(Enum dwID)
        {
            _structs[Key(dwID)] = typeof(T);
        }

        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
        {
            uint req = Key(RequestID);
            uint def = Key(DefineID);
            if (!CheckDefinition(req, def)) return;

            _requests[req] = new Request { Id = req, Definition = def, ObjectId = ObjectID, Period = Period };
        }

        /// <summary>
        /// In SimConnect a radius of zero returns the user aircraft. Here only traffic lines within
        /// the radius are answered, never the user aircraft or created objects, and the replies are
        /// queued at once rather than on a later frame.
        /// </summary>
        public void RequestDataOnSimObjectType(Enum RequestID, Enum DefineID, uint dwRadiusMeters, SIMCONNECT_SIMOBJECT_TYPE type)
        {
            uint req = Key(RequestID);
            uint def = Key(DefineID);
            if (!CheckDefinition(req, def) || !_userPresent) return;

            foreach (SimObject t in _traffic)
            {
                if (DistanceM(_user, t) <= dwRadiusMeters)
                    SendData(req, def, t, true);
            }
        }

        /// <summary>
        /// Only INITPOSITION datums, L: variables and LIGHT BEACON take effect. Any other datum is
        /// dropped without an exception, where the simulator would write the variable.
        /// </summary>
        public void SetDataOnSimObject(Enum DefineID, uint ObjectID, SIMCONNECT_DATA_SET_FLAG Flags, object pDataSet)
        {
            SimObject o = Find(ObjectID);
            if (o == null || pDataSet == null || !_definitions.TryGetValue(Key(DefineID), out List<Datum> datums)) return;

            int[] at = Offsets(datums, out int size);
            byte[] buf = new byte[Math.Max(size, Marshal.SizeOf(pDataSet.GetType()))];
            IntPtr p = Marshal.AllocHGlobal(buf.Length);
            try
            {
                Marshal.StructureToPtr(pDataSet, p, false);
                Marshal.Copy(p, buf, 0, buf.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }

            for (int i = 0; i < datums.Count; i++)
                Apply(o, datums[i], buf, at[i]);
        }

        // =========================================================
        // Objects and events
        // =========================================================
        public void AICreateSimulatedObject(string szContainerTitle, SIMCONNECT_DATA_INITPOSITION InitPos, Enum RequestID)
        {
            var o = new SimObject { Id = _nextObjectId++, Title = szContainerTitle };
            Place(o, InitPos);
            _created[o.Id] = o;
            Console.WriteLine("[sim] created " + Describe(o));

            uint req = Key(RequestID);
            Enqueue(() => OnRecvAssignedObjectId?.Invoke(this,
                new SIMCONNECT_RECV_ASSIGNED_OBJECT_ID { dwRequestID = req, dwObjectID = o.Id }));
        }

        public void AIRemoveObject(uint ObjectID, Enum RequestID)
        {
            if (_created.TryGetValue(ObjectID, out SimObject o) && _created.Remove(ObjectID))
                Console.WriteLine("[sim] removed " + Describe(o));
        }

        public void MapClientEventToSimEvent(Enum EventID, string EventName)
        {
            _simEventByClientEvent[Key(EventID)] = EventName;
        }

        public void AddClientEventToNotificationGroup(Enum GroupID, Enum EventID, bool bMaskable)
        {
            _groupByClientEvent[Key(EventID)] = Key(GroupID);
        }

        public void SetNotificationGroupPriority(Enum GroupID, uint uPriority)
        {
            _groupPriority[Key(GroupID)] = uPriority;
        }

        /// <summary>
        /// Only the listed event names change anything, and GroupID and Flags are ignored. The
        /// simulator acts on its whole set of key events and honours group priority.
        /// </summary>
        public void TransmitClientEvent(uint ObjectID, Enum EventID, uint dwData, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags)
        {
            SimObject o = Find(ObjectID);
            if (o == null || !_simEventByClientEvent.TryGetValue(Key(EventID), out string name)) return;

            switch (name)
            {
                case "THROTTLE_SET": o.Throttle = Math.Min(dwData, 16383u) / 16383.0; break;
                case "THROTTLE_CUT": o.Throttle = 0.0; break;
                case "THROTTLE_FULL": o.Throttle = 1.0; break;
                case "BRAKES": o.BrakesHeld = dwData > 0; break;
                case "FREEZE_LATITUDE_LONGITUDE_SET":
                case "FREEZE_ALTITUDE_SET":
                case "FREEZE_ATTITUDE_SET": o.Frozen = dwData != 0; break;
                case "BEACON_LIGHTS_ON": o.Beacon = true; break;
                case "BEACON_LIGHTS_OFF": o.Beacon = false; break;
                case "TOGGLE_BEACON_LIGHTS": o.Beacon = !o.Beacon; break;
                default: return;
            }
            Console.WriteLine("[sim] event " + name + "(" + dwData + ") on " + Describe(o));
        }

        // =========================================================
        // Delivery: queued messages are announced to the window, which calls ReceiveMessage
        // =========================================================
        public void ReceiveMessage()
        {
            _posted = false;
            // Messages queued by the handlers themselves wait for the next announcement.
            for (int n = _messages.Count; n > 0 && _messages.Count > 0; n--)
                _messages.Dequeue()();
        }

        public void Dispose()
        {
            if (_closed) return;
            _closed = true;
            _openClients--;
            _frame.Stop();
            _frame.Dispose();
            _messages.Clear();
            Console.WriteLine("[sim] client disconnected");
        }

        private void Enqueue(Action raise)
        {
            if (_closed) return;
            _messages.Enqueue(raise);
            if (_posted) return;
            _posted = true;
            PostToWindow(_hWnd, _userEvent);
        }

        /// <summary>
        /// Mono has no user32 PostMessage; its own internal XplatUI.PostMessage delivers the
        /// message to the window's WndProc.
        /// </summary>
        private static void PostToWindow(IntPtr hWnd, uint message)
        {
            if (_postMessage == null)
            {
                Assembly forms = typeof(Control).Assembly;
                _msgType = forms.GetType("System.Windows.Forms.Msg", true);
                _postMessage = forms.GetType("System.Windows.Forms.XplatUI", true).GetMethod("PostMessage",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new[] { typeof(IntPtr), _msgType, typeof(IntPtr), typeof(IntPtr) }, null);
            }
            _postMessage.Invoke(null, new object[] { hWnd, Enum.ToObject(_msgType, message), IntPtr.Zero, IntPtr.Zero });
        }

        // =========================================================
        // The sim frame
        // =========================================================
        private void Frame()
        {
            if (!File.Exists(_scenarioPath))
            {
                _frame.Stop();
                Console.WriteLine("[sim] quit");
                Enqueue(() => OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV()));
                return;
            }

            try { ReadScenario(); }
            catch (IOException) { }

            DateTime now = DateTime.UtcNow;
            double dt = (now - _lastFrameUtc).TotalSeconds;
            _lastFrameUtc = now;

            foreach (SimObject o in _created.Values)
            {
                if (!o.Frozen && !o.BrakesHeld && o.Throttle > 0.0)
                    Move(o, o.Throttle * 20.0 * dt);
            }

            foreach (Request r in _requests.Values.ToList())
            {
                if (r.Period == SIMCONNECT_PERIOD.SECOND && (now - r.LastSentUtc).TotalSeconds < 1.0) continue;
                r.LastSentUtc = now;
                if (r.Period == SIMCONNECT_PERIOD.ONCE) _requests.Remove(r.Id);

                SimObject o = Find(r.ObjectId);
                if (o != null) SendData(r.Id, r.Definition, o, false);
            }
        }

        private void ReadScenario()
        {
            var traffic = new List<SimObject>();
            bool userPresent = false;

            foreach (string raw in File.ReadAllLines(_scenarioPath))
            {
                string[] w = raw.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length >= 7 && w[0] == "user")
                {
                    userPresent = true;
                    _user.Lat = Num(w[1]);
                    _user.Lon = Num(w[2]);
                    _user.AltFt = Num(w[3]);
                    _user.Heading = Num(w[4]);
                    _user.OnGround = Num(w[5]) != 0.0;
                    _user.AglFt = Num(w[6]);
                    _user.Title = string.Join(" ", w.Skip(7));
                }
                else if (w.Length >= 4 && w[0] == "traffic")
                {
                    traffic.Add(new SimObject
                    {
                        Id = (uint)(100 + traffic.Count),
                        Title = "traffic",
                        Lat = Num(w[1]),
                        Lon = Num(w[2]),
                        AltFt = Num(w[3])
                    });
                }
            }

            _userPresent = userPresent;
            _traffic = traffic;
        }

        // =========================================================
        // Marshalling: datum after datum, each at the next multiple of its own size
        // =========================================================
        private bool CheckDefinition(uint request, uint definition)
        {
            if (_definitions.TryGetValue(definition, out List<Datum> datums) && _structs.ContainsKey(definition))
            {
                int unknown = datums.FindIndex(d => !IsKnown(d.Name));
                if (unknown < 0) return true;
                Enqueue(() => OnRecvException?.Invoke(this, new SIMCONNECT_RECV_EXCEPTION
                {
                    dwException = EXCEPTION_UNKNOWN_VARIABLE, dwSendID = request, dwIndex = (uint)unknown
                }));
            }
            return false;
        }

        private void SendData(uint request, uint definition, SimObject o, bool byType)
        {
            List<Datum> datums = _definitions[definition];
            Type type = _structs[definition];
            int[] at = Offsets(datums, out int size);
            byte[] buf = new byte[Math.Max(size, Marshal.SizeOf(type))];

            for (int i = 0; i < datums.Count; i++)
            {
                Datum d = datums[i];
                switch (d.Type)
                {
                    case SIMCONNECT_DATATYPE.INT32:
                        BitConverter.GetBytes((int)Value(o, d.Name)).CopyTo(buf, at[i]);
                        break;
                    case SIMCONNECT_DATATYPE.FLOAT64:
                        BitConverter.GetBytes(Value(o, d.Name)).CopyTo(buf, at[i]);
                        break;
                    case SIMCONNECT_DATATYPE.STRING256:
                        byte[] s = Encoding.Default.GetBytes(o.Title ?? "");
                        Array.Copy(s, 0, buf, at[i], Math.Min(s.Length, 255));
                        break;
                    case SIMCONNECT_DATATYPE.LATLONALT:
                        BitConverter.GetBytes(o.Lat).CopyTo(buf, at[i]);
                        BitConverter.GetBytes(o.Lon).CopyTo(buf, at[i] + 8);
                        BitConverter.GetBytes(o.AltFt * FEET_TO_M).CopyTo(buf, at[i] + 16);
                        break;
                }
            }

            object value;
            IntPtr p = Marshal.AllocHGlobal(buf.Length);
            try
            {
                Marshal.Copy(buf, 0, p, buf.Length);
                value = Marshal.PtrToStructure(p, type);
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }

            if (byType)
            {
                var msg = new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE { dwRequestID = request, dwObjectID = o.Id, dwData = new[] { value } };
                Enqueue(() => OnRecvSimobjectDataBytype?.Invoke(this, msg));
            }
            else
            {
                var msg = new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = request, dwObjectID = o.Id, dwData = new[] { value } };
                Enqueue(() => OnRecvSimobjectData?.Invoke(this, msg));
            }
        }

        private void Apply(SimObject o, Datum d, byte[] buf, int at)
        {
            switch (d.Type)
            {
                case SIMCONNECT_DATATYPE.INITPOSITION:
                    Place(o, new SIMCONNECT_DATA_INITPOSITION
                    {
                        Latitude = BitConverter.ToDouble(buf, at),
                        Longitude = BitConverter.ToDouble(buf, at + 8),
                        Altitude = BitConverter.ToDouble(buf, at + 16),
                        Heading = BitConverter.ToDouble(buf, at + 40),
                        OnGround = BitConverter.ToUInt32(buf, at + 48)
                    });
                    Console.WriteLine("[sim] placed " + Describe(o));
                    return;
                case SIMCONNECT_DATATYPE.INT32:
                    SetVariable(o, d.Name, BitConverter.ToInt32(buf, at));
                    return;
                case SIMCONNECT_DATATYPE.FLOAT64:
                    SetVariable(o, d.Name, BitConverter.ToDouble(buf, at));
                    return;
            }
        }

        private static void SetVariable(SimObject o, string name, double value)
        {
            if (name.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                o.Lvars[name] = value;
            else if (string.Equals(name, "LIGHT BEACON", StringComparison.OrdinalIgnoreCase))
                o.Beacon = value != 0.0;
            else
                return;
            Console.WriteLine("[sim] set " + name + "=" + value.ToString(CultureInfo.InvariantCulture) + " on " + Describe(o));
        }

        private static double Value(SimObject o, string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "PLANE LATITUDE":
                case "GPS POSITION LAT": return o.Lat;
                case "PLANE LONGITUDE":
                case "GPS POSITION LON": return o.Lon;
                case "PLANE ALTITUDE": return o.AltFt;
                case "PLANE HEADING DEGREES TRUE": return o.Heading;
                case "SIM ON GROUND": return o.OnGround ? 1.0 : 0.0;
                case "PLANE ALT ABOVE GROUND": return o.AglFt;
                case "LIGHT BEACON": return o.Beacon ? 1.0 : 0.0;
            }
            return o.Lvars.TryGetValue(name, out double v) ? v : 0.0;
        }

        private static bool IsKnown(string name)
        {
            return name.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                || KNOWN_VARIABLES.Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        private static int[] Offsets(List<Datum> datums, out int size)
        {
            var at = new int[datums.Count];
            int offset = 0;
            for (int i = 0; i < datums.Count; i++)
            {
                int n = SizeOf(datums[i].Type);
                offset = (offset + n - 1) / n * n;
                at[i] = offset;
                offset += n;
            }
            size = offset;
            return at;
        }

        private static int SizeOf(SIMCONNECT_DATATYPE type)
        {
            switch (type)
            {
                case SIMCONNECT_DATATYPE.INT32: return 4;
                case SIMCONNECT_DATATYPE.FLOAT64: return 8;
                case SIMCONNECT_DATATYPE.STRING256: return 256;
                case SIMCONNECT_DATATYPE.LATLONALT: return 24;
                default: return Marshal.SizeOf(typeof(SIMCONNECT_DATA_INITPOSITION));
            }
        }

        // =========================================================
        // World helpers
        // =========================================================
        private IEnumerable<SimObject> AllObjects()
        {
            if (_userPresent) yield return _user;
            foreach (SimObject t in _traffic) yield return t;
            foreach (SimObject o in _created.Values) yield return o;
        }

        private SimObject Find(uint id)
        {
            return AllObjects().FirstOrDefault(o => o.Id == id);
        }

        private static void Place(SimObject o, SIMCONNECT_DATA_INITPOSITION p)
        {
            o.Lat = p.Latitude;
            o.Lon = p.Longitude;
            o.AltFt = p.Altitude;
            o.Heading = p.Heading;
            o.OnGround = p.OnGround != 0;
        }

        private static void Move(SimObject o, double metres)
        {
            double h = o.Heading * Math.PI / 180.0;
            o.Lat += metres * Math.Cos(h) / EARTH_RADIUS_M * 180.0 / Math.PI;
            o.Lon += metres * Math.Sin(h) / (EARTH_RADIUS_M * Math.Cos(o.Lat * Math.PI / 180.0)) * 180.0 / Math.PI;
        }

        private static double DistanceM(SimObject a, SimObject b)
        {
            double north = (b.Lat - a.Lat) * Math.PI / 180.0 * EARTH_RADIUS_M;
            double east = (b.Lon - a.Lon) * Math.PI / 180.0 * EARTH_RADIUS_M * Math.Cos(a.Lat * Math.PI / 180.0);
            return Math.Sqrt(north * north + east * east);
        }

        private static string Describe(SimObject o)
        {
            return string.Format(CultureInfo.InvariantCulture, "#{0} '{1}' at {2:F6},{3:F6} hdg {4:F1}",
                o.Id, o.Title, o.Lat, o.Lon, o.Heading);
        }

        private static double Num(string s)
        {
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static uint Key(Enum e)
        {
            return Convert.ToUInt32(e, CultureInfo.InvariantCulture);
        }
    }
}
