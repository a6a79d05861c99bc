using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    /// <summary>Runs the Arc stand-in on the port of the shipped settings (UrlInUse) while the tests of the collection run.</summary>
    public sealed class ArcServerFixture : IDisposable
    {
        private readonly Process server;

        public readonly string RecordFile = Path.Combine(Path.GetTempPath(), "arc-record-" + Guid.NewGuid() + ".log");

        public readonly string Url;

        public ArcServerFixture()
        {
            string folder = Path.GetDirectoryName(typeof(ArcServerFixture).Assembly.Location);
            Url = Settings.Load(folder).UrlInUse;
            server = Process.Start(new ProcessStartInfo("mono", "ArcServer.exe " + new Uri(Url).Port + " \"" + RecordFile + "\"") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
        }

        /// <summary>The texts the stand-in recorded under that name (usage-state, usage-json, pulse ...).</summary>
        public string[] Records(string what) =>
            File.Exists(RecordFile) ? File.ReadAllLines(RecordFile).Select(l => l.Split('\t')).Where(p => p[1] == what).Select(p => p[2]).ToArray() : new string[0];

        public void Dispose()
        {
            server.Kill();
            File.Delete(RecordFile);
        }
    }

    [CollectionDefinition("Arc server")]
    public class ArcServerCollection : ICollectionFixture<ArcServerFixture>
    {
    }
}
