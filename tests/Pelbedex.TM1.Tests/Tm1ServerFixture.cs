using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    /// <summary>Runs the TM1 server stand-in on the port of the shipped settings while the tests of the collection run.</summary>
    public sealed class Tm1ServerFixture : IDisposable
    {
        private readonly Process server;

        public Tm1ServerFixture()
        {
            string folder = Path.GetDirectoryName(typeof(Tm1ServerFixture).Assembly.Location);
            int port = new Uri(Settings.Load(folder).Instances[0].BaseUrl).Port;
            server = Process.Start(new ProcessStartInfo("mono", "Tm1Server.exe " + port + " sample-model.json") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    [CollectionDefinition("TM1 server")]
    public class Tm1ServerCollection : ICollectionFixture<Tm1ServerFixture>
    {
    }
}
