/*
 * Starts a Python server script on a free loopback port the first time Url is read and returns its
 * base address. Lazy runs Start only once, so all tests share one server process, and that process
 * is killed when the test process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AlredexTools.Tests
{
    /// <summary>The stand-in LLM server (stubs/llm-server) on a free local port, started once for the test run.</summary>
    internal static class LlmServer
    {
        static readonly Lazy<string> _url = new Lazy<string>(Start);

        public static string Url => _url.Value;

        static string Start()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped so the script can bind
            // that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var process = Process.Start(new ProcessStartInfo("python3")
            {
                Arguments = "\"" + Path.Combine(TestEnvironment.RepoRoot, "stubs", "llm-server", "llm_server.py") + "\" " + port,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Blocks until the script writes its first output line, so no request is sent before
            // then.
            process.StandardOutput.ReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { process.Kill(); } catch (InvalidOperationException) { } };
            return "http://127.0.0.1:" + port;
        }
    }
}
