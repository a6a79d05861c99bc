using System.Runtime.InteropServices;
using System.Text;

namespace A
{
    /// <summary>
    /// Create a New INI file to store or load data
    /// </summary>
    internal class IniFile
    {
        public string FilePath;

        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        private static extern long WritePrivateProfileString(
            string section,
            string key,
            string value,
            string filePath);

        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(
            string section,
            string key,
            string defaultValue,
            StringBuilder result,
            int size,
            string filePath);

        public IniFile(string filePath)
        {
            FilePath = filePath;
        }

        public void Write(string section, string key, object value)
        {
            // A null value writes the default text instead of passing null, which would delete the
            // key.
            var vs = abo.aic.y();

            if (value != null)
            {
                vs = value.ToString();
            }

            WritePrivateProfileString(section, key, vs, FilePath);
        }

        public string Read(string section, string key)
        {
            // The buffer holds at most 7999 characters plus the terminator; longer values are cut
            // off.
            var jk = new StringBuilder(8000);
            // A missing section or key yields the default text rather than an error.
            GetPrivateProfileString(section, key, abo.aic.y(), jk, 8000, FilePath);

            return jk.ToString();
        }
    }
}
