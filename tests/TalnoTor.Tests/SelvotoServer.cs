/*
 * Runs the Selvoto server as its own dotnet process on a free loopback port for the duration of
 * one test, and ends it on Dispose. The constructor blocks until the process writes its first
 * output line or 20 seconds pass. Tests pass Adresse and Token to ServerApi and to direct HTTP
 * calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TalnoTor.Tests
{
    // Der Selvoto-Stand-in (stubs/Selvoto) auf einem freien Port, für die Dauer eines Tests.
    sealed class SelvotoServer : IDisposable
    {
        public const string Token = "inhaber-test";
        public readonly string Adresse;
        private readonly Process prozess;

        public SelvotoServer(string downloads = "")
        {
            // Port 0 lets the system choose a free port; the listener stops again at once so the
            // server process can bind that port.
            var frei = new TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            int port = ((IPEndPoint)frei.LocalEndpoint).Port;
            frei.Stop();
            Adresse = "http://localhost:" + port;
            string dll = Path.Combine(Hilfe.Repo, "stubs/Selvoto/bin/Debug/net10.0/Selvoto.dll");
            prozess = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port " + port + " --token " + Token + " --downloads \"" + downloads + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Die erste Zeile meldet, dass er lauscht; der Rest wird nur abgeholt.
            var lauscht = new ManualResetEvent(false);
            // The handler runs for every line, and also once with null data when the stream ends,
            // so an exiting process releases the wait too.
            prozess.OutputDataReceived += (s, e) => lauscht.Set();
            prozess.BeginOutputReadLine();
            // After 20 seconds this returns even without output; the result is not checked.
            lauscht.WaitOne(20000);
        }

        public void Dispose()
        {
            // The process is killed only if it still runs, and its handle is released either way.
            if (!prozess.HasExited) prozess.Kill();
            prozess.Dispose();
        }
    }
}
