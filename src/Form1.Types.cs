/*
 * Declares the data shapes that Form1 exchanges with SimConnect and with JSON configuration, plus
 * the Windows Forms entry point. The packed structs are filled by SimConnect byte for byte, so
 * their field order and types must match the order in which values are added to the corresponding
 * data definition. The DEFINITIONS, REQUESTS, EVENTS and ID enums supply the numeric identifiers
 * that tie each registration to its incoming data. The configuration classes are plain property
 * bags for Newtonsoft.Json deserialization.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using NLB = Newtonsoft.Json.NullValueHandling;

namespace TeltaDex
{
    public partial class Form1 : Form
    {
        private partial class VdgsInstance
        {
            public string groupIndex { get; set; }
            public string containerTitle { get; set; }
            public double lat { get; set; }
            public double lon { get; set; }
            public double alt { get; set; }
            public double heading { get; set; }
            public double pitch { get; set; }
            public double bank { get; set; }
            /// <summary>
            /// Kept as a string rather than a bool, so any flag parsing happens wherever the value
            /// is read.
            /// </summary>
            public string altitudeIsAgl { get; set; }
            public string snapToGround { get; set; }
        }

        // JSON for hold section areas
        private class HoldAreasCfg
        {
            /// <summary>
            /// Either list stays null when its key is missing from the JSON, so readers must check
            /// it before iterating.
            /// </summary>
            public List<PolygonCfg> surfacePolygons { get; set; }
            public List<ApproachPolygonCfg> approachPolygons { get; set; }
        }

        private class PolygonCfg
        {
            public string id { get; set; }
            public string displayName { get; set; }
            /// <summary>
            /// Each inner array is one vertex; the shape is given only by the order of the
            /// vertices.
            /// </summary>
            public double[][] polygon { get; set; }
        }

        private class ApproachPolygonCfg : PolygonCfg
        {
            /// <summary>
            /// Nullable so that a missing key deserializes to null instead of zero, which tells an
            /// absent ceiling apart from a ceiling of 0 ft.
            /// </summary>
            public double? maxAglFt { get; set; }
        }

        private enum AI_CREATE_REQ : uint
        {
            Dummy = 0
        }
        private enum AI_REMOVE_REQ : uint
        {
            Dummy = 0
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct AiPosData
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
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BeaconSwitchData
        {
            public int beacon_on;
        }
        private enum DEFINITIONS
        {
            PlaneNum = 1,
            PlaneTitle = 2,
            UserLLA = 3,
            AiInitPos = 4,
            TrafficLLA = 5,
            BeaconSwitch = 6,
            UserPos = 7,
            /// <summary>
            /// The four door definitions follow DoorFamily order, so DoorLvar_4Ante plus a family
            /// value gives its definition; for example 9999 + 2 (Serranda) = 10001.
            /// </summary>
            DoorLvar_4Ante = 9999,
            DoorLvar_Basc = 10000,
            DoorLvar_Serranda = 10001,
            DoorLvar_Soffietto = 10002,
            Sv2Pos = 10003
        }
        private enum DoorFamily
        {
            FourAnte = 0,
            Basc = 1,
            Serranda = 2,
            Soffietto = 3
        }
        private struct DoorLvarData
        {
            public double value;
        }
        /// <summary>
        /// Members take implicit values 0 through 7 in declaration order, so reordering them
        /// changes every mapped event number.
        /// </summary>
        private enum EVENTS
        {
            KNOB_BEACON_SET,
            BEACON_LIGHTS_ON,
            BEACON_LIGHTS_OFF,
            THROTTLE_FULL,
            THROTTLE_CUT,
            BRAKES_ON,
            BRAKES_OFF,
            THROTTLE_25
        }
        private enum EVENT_GROUPS
        {
            GROUP0
        }
        private enum EVENT_ID : uint
        {
            FreezeLatLon = 6001,
            FreezeAlt = 6002,
            FreezeAtt = 6003
        }
        private enum GROUP_ID : uint
        {
            FreezeGroup = 7001
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct PlaneNumData
        {
            public double lat_deg;
            public double lon_deg;

            public double gps_lat_deg;
            public double gps_lon_deg;

            /// <summary>
            /// With Pack = 1 nothing is padded automatically: the five doubles take offsets 0 to
            /// 39, on_ground sits at 40, and _pad0 fills 44 to 47, so alt_agl_ft starts at 48.
            /// </summary>
            public double hdg_true_deg;
            public int on_ground;
            public int _pad0;
            public double alt_agl_ft;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct PlaneTitleData
        {
            /// <summary>
            /// Marshalled as an inline 256-character buffer; a title longer than that is truncated.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string title;
        }
        private enum REQUESTS
        {
            /// <summary>
            /// The implicit values run from 2 to 5, from PlaneTitle through UserPos, so inserting a
            /// member shifts every later request ID.
            /// </summary>
            PlaneNum = 1,
            PlaneTitle,
            UserLLA,
            TrafficScan,
            UserPos,
            HangarDoorCreate = 9100,
            Sv2Pos = 9101,
            Sv2Pos2 = 9102,
            Sv2Pos3 = 9103,
            Sv2Pos4 = 9104
        }
        /// <summary>
        /// The states form a loop: idle at one point, drive toward the other, slow down on
        /// approach, idle there, then return the same way.
        /// </summary>
        private enum Sv2Phase
        {
            Off,

            IdleAt01,
            DrivingTo02,
            SlowingTo02,
            IdleAt02,

            DrivingTo01,
            SlowingTo01
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Sv2PosData
        {
            public double lat_deg;
            public double lon_deg;
            public double alt_ft;
            public double hdg_true_deg;
        }
        private struct TrafficLLA
        {
            public double Lat;
            public double Lon;
            public double AltFeet;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct UserLlaData
        {
            public double lat_deg;
            public double lon_deg;
            public double alt_m;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct UserPosData
        {
            public double lat;
            public double lon;
            public double alt;
        }


    }

    /* Program entry point */
    static class Program
    {
        /// <summary>
        /// Punto di ingresso principale dell'applicazione.
        /// </summary>

        [STAThread]
        static void Main()
        {
            // Both rendering settings must be applied before the first window is created;
            // SetCompatibleTextRenderingDefault throws if a window already exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Runs the message loop and blocks until the form closes, which then ends the process.
            Application.Run(new Form1());
        }
    }
}
