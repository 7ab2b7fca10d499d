/*
 * Starts python3's http.server over one stubs folder, found by walking up from the test binaries,
 * on a loopback port taken from FreePort. The constructor returns only once that port accepts a
 * TCP connection. WaitFor is the shared polling loop that the tests also use to wait on the store
 * and the log. Dispose kills the process if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DorriVio.Tests
{
    // Serves one folder of stubs/ with python3 -m http.server on a free loopback port, as the
    // stand-in's README says, and kills it on Dispose.
    internal sealed class StandInServer : IDisposable
    {
        private readonly Process _process;
        public readonly int Port = FreePort();

        public StandInServer(string stub)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // TrimEnd drops a trailing separator so that GetDirectoryName moves up one level
            // instead of only removing the separator. At the root it returns null, which ends the
            // loop.
            while (dir != null && !Directory.Exists(Path.Combine(dir, "stubs", stub)))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            if (dir == null) throw new DirectoryNotFoundException("stubs/" + stub + " not found");
            _process = Process.Start(new ProcessStartInfo("python3",
                "-m http.server " + Port + " --bind 127.0.0.1 --directory \"" + Path.Combine(dir, "stubs", stub) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // The request log goes to stderr; drained so the pipe never fills.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // An exited process also ends the wait, so a python that fails at once is caught
            // without waiting the full 15 s. A timeout or an exit disposes the process and throws.
            if (!WaitFor(() => _process.HasExited || Answers(Port), 15000) || _process.HasExited)
            {
                Dispose();
                throw new InvalidOperationException("stubs/" + stub + " did not start on port " + Port);
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port; the listener stops at once so that
            // python can bind the same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool WaitFor(Func<bool> done, int timeoutMs)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        private static bool Answers(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit(5000);
            }
            _process.Dispose();
        }
    }
}
