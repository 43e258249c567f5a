using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Ports;

namespace UniTerm
{
    /// <summary>
    /// Thin wrapper over the Win32 private-profile INI functions, bound to one file path.
    /// </summary>
    class IniFile
    {
        public string path;

        [DllImport("kernel32")]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);
        /// <summary>
        /// INIFile Constructor.
        /// </summary>
        public IniFile(string INIPath)
        {
            path = INIPath;
        }
        /// <summary>
        /// Write String to INI File
        /// </summary>
        public void WriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, path);
        }
        /// <summary>
        /// Read string from INI File
        /// </summary>
        public string ReadValue(string Section, string Key, string Default)
        {
            StringBuilder temp = new StringBuilder(255);
            // Values longer than 254 characters are cut, because the buffer holds 255 characters
            // including the terminator.
            GetPrivateProfileString(Section, Key, Default, temp, 255, path);
            return temp.ToString();
        }
        /// <summary>
        /// Wrire Integer to INI File
        /// </summary>
        public void WriteValue(string Section, string Key, int Value)
        {
            WritePrivateProfileString(Section, Key, Value.ToString(), path);
        }
        /// <summary>
        /// Read integer from INI File
        /// </summary>
        public int ReadValue(string Section, string Key, int Default)
        {
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, Default.ToString(), temp, 255, path);
            // Stored text that is not an integer, such as an empty value, gives the default.
            int value;
            return Int32.TryParse(temp.ToString(), out value) ? value : Default;
        }
    }
}
