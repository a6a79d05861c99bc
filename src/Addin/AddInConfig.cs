using Pelbedex.TM1;

namespace Addin
{
    /// <summary>
    /// The add-in's settings under the name the usage logging reaches them by.
    /// </summary>
    static class AddInConfig
    {
        public static Settings Instance() => AddIn.Settings;
    }
}
