/*
 * Reads and writes INI key values in one file, fixed at construction, through the Win32 private
 * profile functions. Each call goes straight to kernel32, so nothing is cached and every read sees
 * the file's current contents.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace Addin
{
    class IniFile
    {
        public string filePath;

        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        private static extern long WritePrivateProfileString(string section, string key, string value, string fileName);

        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder result, int size, string fileName);

        public IniFile(string path)
        {
            filePath = path;
        }

        public void WriteValue(string section, string key, object value)
        {
            string text = string.Empty;
            // A null value is written as an empty string, so the key stays present with no text
            // rather than being removed.
            if (value != null)
            {
                text = value.ToString();
            }
            WritePrivateProfileString(section, key, text, filePath);
        }

        public string ReadValue(string section, string key)
        {
            // The 8000-character buffer includes the terminator, so longer values come back cut
            // short; a missing key, section or file returns the empty default.
            StringBuilder result = new StringBuilder(8000);
            GetPrivateProfileString(section, key, string.Empty, result, 8000, filePath);
            return result.ToString();
        }
    }
}
