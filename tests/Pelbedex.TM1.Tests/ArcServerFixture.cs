using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    /// <summary>Runs the Arc stand-in on the port of the shipped settings' Arc URL while the tests of the collection run.</summary>
    public sealed class ArcServerFixture : IDisposable
    {
        private readonly Process server;

        public ArcServerFixture()
        {
            string folder = Path.GetDirectoryName(typeof(ArcServerFixture).Assembly.Location);
            Url = Settings.Load(folder).UrlInUse;
            server = Process.Start(new ProcessStartInfo("mono", "ArcServer.exe " + new Uri(Url).Port + " arc-record.log") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
        }

        public string Url { get; }

        public void Dispose()
        {
            server.Kill();
        }
    }

    [CollectionDefinition("Arc server")]
    public class ArcServerCollection : ICollectionFixture<ArcServerFixture>
    {
    }
}
