using System.IO;
using Newtonsoft.Json;

namespace Pelbedex.TM1
{
    /// <summary>Writes the settings back to the file beside the add-in that AutoOpen reads.</summary>
    public class SettingsManager
    {
        public void SaveSettings(Settings settings)
        {
            string folder = Path.GetDirectoryName(typeof(AddIn).Assembly.Location);
            File.WriteAllText(Path.Combine(folder, Settings.FileName), JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
    }
}
