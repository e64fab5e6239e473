using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FulingHeckler.Tests
{
    /// <summary>
    /// One run of the host program: the plugin loaded into the stand-in world, fed typed lines,
    /// its output read line by line.
    /// </summary>
    internal sealed class HostRun : IDisposable
    {
        private readonly Process _process;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        private readonly StringBuilder _output = new StringBuilder();
        private readonly bool _ownDir;

        public string Dir { get; }
        public string Config => Path.Combine(Dir, "BepInEx", "config");
        public string Output { get { lock (_output) return _output.ToString(); } }

        public HostRun(string args = "", float speed = 50, string dir = null, string name = null)
        {
            _ownDir = dir == null;
            Dir = dir ?? NewDir();
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--dir", Dir, "--speed", speed.ToString(System.Globalization.CultureInfo.InvariantCulture) }
                .Concat(args.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Concat(name != null ? new[] { "--name", name } : new string[0]))
                start.ArgumentList.Add(a);
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) => Take(e.Data);
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) Take(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>A fresh game folder, with a settings file already in it when one is given.</summary>
        public static string NewDir(string settings = null)
        {
            var dir = Path.Combine(Path.GetTempPath(), "fuling-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            if (settings != null) File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "author.valheim.fulingheckler.cfg"), settings);
            return dir;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Runs a whole script to the end of its input and gives back everything printed.</summary>
        public static string Run(string script, string args = "", float speed = 50, string dir = null)
        {
            using var host = new HostRun(args, speed, dir);
            host.Send(script.Split('\n'));
            return host.Finish();
        }

        private void Take(string line)
        {
            if (line == null) { _lines.CompleteAdding(); return; }
            lock (_output) _output.AppendLine(line);
            if (!_lines.IsAddingCompleted) _lines.Add(line);
        }

        public void Send(params string[] lines)
        {
            foreach (var l in lines) _process.StandardInput.WriteLine(l);
            _process.StandardInput.Flush();
        }

        /// <summary>Reads on until a line matches; the lines before it are passed over.</summary>
        public Match WaitFor(string pattern, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                if (!_lines.TryTake(out var line, 200))
                {
                    if (_lines.IsCompleted) break;
                    continue;
                }
                var m = Regex.Match(line, pattern);
                if (m.Success) return m;
            }
            throw new Xunit.Sdk.XunitException($"no line matched '{pattern}'. Output:\n{Output}");
        }

        private const string FulingAt = @"Fuling at (\S+) \S+ ([^,\s]+)";

        /// <summary>
        /// Where his goblin was, on the ground plane, at the next `heckler where` the test sent. The
        /// question goes with the lines before it, so the game answers at a known moment.
        /// </summary>
        public (float X, float Z) Where() => Position(WaitFor(FulingAt));

        /// <summary>The answers to every `heckler where` in a run's output, in order.</summary>
        public static (float X, float Z)[] Positions(string output) => Regex.Matches(output, FulingAt).Select(Position).ToArray();

        private static (float X, float Z) Position(Match m) =>
            (float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>The heading, in degrees, that faces a point from the spawn point.</summary>
        public static string Facing(float x, float z) =>
            (Math.Atan2(x, z) * 180 / Math.PI).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Ends the input and waits for the host to unload the plugin and exit.</summary>
        public string Finish()
        {
            _process.StandardInput.Close();
            if (!_process.WaitForExit(180_000)) _process.Kill(true);
            _process.WaitForExit();
            return Output;
        }

        public string Setting(string key) =>
            Regex.Match(File.ReadAllText(Path.Combine(Config, "author.valheim.fulingheckler.cfg")), "^" + Regex.Escape(key) + " = (.*)$", RegexOptions.Multiline).Groups[1].Value;

        public void Dispose()
        {
            if (!_process.HasExited) { try { _process.Kill(true); } catch (InvalidOperationException) { } }
            _process.Dispose();
            if (_ownDir) try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
