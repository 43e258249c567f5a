/*
 * Holds the application's serial-port, modem and TCP/IP connection settings in static fields and
 * saves them to an INI file next to the executable. Read loads the settings and Write saves them.
 * Both find the file by replacing the last "exe" in the executable path with "ini". Port also
 * converts between a "rate,frame" string such as "9600,8N1" and a compact numeric code. Its
 * constructors assign the shared static BaudRate, DataBits and Parity fields that Read and Write
 * use.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace UniTerm
{
    class Settings
    {
        /// <summary>
        /// Lowercases both strings to find the last match without regard to case, then swaps in
        /// Replace at that index in the original Source, so the rest keeps its case. With no match,
        /// Source is returned unchanged. Example: "Term.EXE" with "exe" and "ini" gives "Term.ini".
        /// </summary>
        public static string ReplaceLastOccurrence(string Source, string Find, string Replace)
        {
            int Place = Source.ToLower().LastIndexOf(Find.ToLower());
            if (Place < 0)
                return Source;
            string result = Source.Remove(Place, Find.Length).Insert(Place, Replace);
            return result;
        }

        public class Port
        {
            /// <summary>
            /// Code divided by two indexes this table, so its order must agree with the bit-length
            /// mapping in the string constructor.
            /// </summary>
            private int[] WMBaudlist = new int[] { 9600, 4800, 2400, 1200 };
            private string baudFrameStr = "9600,8N1";
            private string ParityChar = "N";
            /// <summary>
            /// Code layout: bits 1-2 pick the rate from WMBaudlist. Bit 0 set means 7 data bits
            /// with even parity, and bit 0 clear means 8 bits with no parity.
            /// </summary>
            private int WMECmd = 0;

            /// <summary>
            /// Expects "rate,frame", where the frame's first character is the data bits and its
            /// second is the parity. Only '7' and 'E' change the defaults, so "9600,8O1" ends up as
            /// 8N1. Because the fields assigned are static, constructing any Port overwrites the
            /// shared Settings.Port values.
            /// </summary>
            public Port(string p_baudFrameStr)
            {
                string[] nparam;

                nparam = p_baudFrameStr.Split(',');
                BaudRate = Int32.Parse(nparam[0]);
                // The bit length of rate/1200 maps each rate to a table index: 9600→8→"1000"→0,
                // 4800→1, 2400→2, 1200→"1"→3. Clamping sends rates above 9600 to index 0, and
                // rates below 1200 (quotient 0, "0") to index 3.
                int tmpi = 4 - Convert.ToString(BaudRate / 1200, 2).Length;
                if (tmpi < 0)
                    tmpi = 0;
                if (tmpi > 3)
                    tmpi = 3;
                WMECmd = tmpi*2;
                DataBits = 8;
                Parity = System.IO.Ports.Parity.None;
                if (nparam[1][0] == '7')
                    DataBits = 7;
                if (nparam[1][1] == 'E')
                {
                     Parity = System.IO.Ports.Parity.Even;
                     ParityChar = "E";
                     // Sets bit 0 for even parity, matching the int constructor's decoding.
                     WMECmd++;
                }
                // The normalized string always ends in one stop bit, whatever StopBits holds.
                baudFrameStr = BaudRate + "," + DataBits + ParityChar + "1";
           }

            /// <summary>
            /// Valid codes are 0 to 7; a larger code indexes past the four-entry table and throws.
            /// Example: 5 has bit 0 set and index 2, giving "2400,7E1".
            /// </summary>
            public Port(int p_WMECmd)
            {
                int tmpi = p_WMECmd & 1;
                int index = p_WMECmd / 2;
                BaudRate = WMBaudlist[index];
                if(tmpi == 0)
                {
                    DataBits = 8;
                    Parity = System.IO.Ports.Parity.None;
                    ParityChar = "N";
                }
                else
                {
                    DataBits = 7;
                    Parity = System.IO.Ports.Parity.Even;
                    ParityChar = "E";
                }
                WMECmd = p_WMECmd;
                baudFrameStr = BaudRate + "," +DataBits + ParityChar + "1";
            }
            /// <summary>
            /// Returns the static BaudRate, which reflects the last Port constructed or the last
            /// Read, not necessarily this instance.
            /// </summary>
            public int getBaudrate()
            {
                return BaudRate;
            }

            public string getBaudFrameStr()
            {
                return baudFrameStr;
            }

            public int getWMECmd()
            {
                return WMECmd;
            }
            /// <summary>
            /// Shared state saved and loaded by Read and Write; modified is never saved.
            /// </summary>
            public static string PortName = "COM1";
            public static int BaudRate = 9600;
            public static int DataBits = 8;
            public static System.IO.Ports.Parity Parity = System.IO.Ports.Parity.None;
            public static System.IO.Ports.StopBits StopBits = System.IO.Ports.StopBits.One;
            public static System.IO.Ports.Handshake Handshake = System.IO.Ports.Handshake.None;
            public static bool modified = false;
        }
        /// <summary>
        /// Only PortName, BaudRate and CallNumber are saved; the other fields keep these initial
        /// values.
        /// </summary>
        public class ModemPort
        {
            public static string PortName = "COM1";
            public static int BaudRate = 9600;
            public static int DataBits = 8;
            public static string CallNumber = "";
            public static System.IO.Ports.Parity Parity = System.IO.Ports.Parity.None;
            public static System.IO.Ports.StopBits StopBits = System.IO.Ports.StopBits.One;
            public static System.IO.Ports.Handshake Handshake = System.IO.Ports.Handshake.None;
            public static bool modified = false;
        }
        public class TCPIP
        {
            public static string IPAddress = "";
            public static string PortNumber = "65000";
        }



        /// <summary>
        /// Each key is read with the current static value passed as its default. Enums are stored
        /// by name and parsed back with Enum.Parse, which throws on text that is not a member name.
        /// </summary>
        public static void Read()
        {
            IniFile MyIni = new IniFile(ReplaceLastOccurrence(Application.ExecutablePath, "exe", "ini"));

            Settings.Port.PortName = MyIni.ReadValue("Port", "PortName", Settings.Port.PortName);
            Settings.Port.BaudRate = MyIni.ReadValue("Port", "BaudRate", Settings.Port.BaudRate);
            Settings.Port.DataBits = MyIni.ReadValue("Port", "DataBits", Settings.Port.DataBits);
            Settings.Port.Parity = (System.IO.Ports.Parity)Enum.Parse(typeof(System.IO.Ports.Parity), 
                            MyIni.ReadValue("Port", "Parity", Settings.Port.Parity.ToString()));
            Settings.Port.StopBits = (System.IO.Ports.StopBits)Enum.Parse(typeof(System.IO.Ports.StopBits), 
                            MyIni.ReadValue("Port", "StopBits", Settings.Port.StopBits.ToString()));
            Settings.Port.Handshake = (System.IO.Ports.Handshake)Enum.Parse(typeof(System.IO.Ports.Handshake), 
                            MyIni.ReadValue("Port", "Handshake", Settings.Port.Handshake.ToString()));

            Settings.ModemPort.PortName = MyIni.ReadValue("ModemPort", "PortName", Settings.ModemPort.PortName);
            Settings.ModemPort.BaudRate = MyIni.ReadValue("ModemPort", "BaudRate", Settings.ModemPort.BaudRate);
            Settings.ModemPort.CallNumber = MyIni.ReadValue("ModemPort", "CallNumber", Settings.ModemPort.CallNumber);

            Settings.TCPIP.IPAddress = MyIni.ReadValue("TCPIP", "IPAddress", Settings.TCPIP.IPAddress);
            Settings.TCPIP.PortNumber = MyIni.ReadValue("TCPIP", "PortNumber", Settings.TCPIP.PortNumber);
        }

        /// <summary>
        /// Writes the same keys that Read loads, so every value saved here is restored by the next
        /// Read.
        /// </summary>
        public static void Write()
        {
            IniFile MyIni = new IniFile(ReplaceLastOccurrence(Application.ExecutablePath, "exe", "ini"));

            MyIni.WriteValue("Port", "PortName", Settings.Port.PortName);
            MyIni.WriteValue("Port", "BaudRate", Settings.Port.BaudRate);
            MyIni.WriteValue("Port", "DataBits", Settings.Port.DataBits);
            MyIni.WriteValue("Port", "Parity", Settings.Port.Parity.ToString());
            MyIni.WriteValue("Port", "StopBits", Settings.Port.StopBits.ToString());
            MyIni.WriteValue("Port", "Handshake", Settings.Port.Handshake.ToString());

            MyIni.WriteValue("ModemPort", "PortName", Settings.ModemPort.PortName);
            MyIni.WriteValue("ModemPort", "BaudRate", Settings.ModemPort.BaudRate);
            MyIni.WriteValue("ModemPort", "CallNumber", Settings.ModemPort.CallNumber);

            MyIni.WriteValue("TCPIP", "IPAddress", Settings.TCPIP.IPAddress);
            MyIni.WriteValue("TCPIP", "PortNumber", Settings.TCPIP.PortNumber);
        }

        /// <summary>
        /// Neither Read nor Write touches these fields.
        /// </summary>
        public class Option
        {
            public static string APNName;
            public static bool APNHasAuth;
            public static string APNUser;
            public static string APNPass;
            public static string TCPPort;
        }
    }
}
