using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Blot.Tests
{
    /// A world of the stand-in game in its own temporary folder, started through the host's own
    /// start code; each typed line returns what the game showed meanwhile.
    public sealed class TestWorld : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "blot-test-" + Guid.NewGuid().ToString("N"));
        public readonly string[] Args;
        public GameHost Host { get; private set; }
        private readonly List<string> m_lines = new List<string>();

        public TestWorld(params string[] args)
        {
            Args = new[] { "--root", Root }.Concat(args).ToArray();
            Directory.CreateDirectory(Root);
            StandIn.Output = line => { lock (m_lines) m_lines.Add(line); };
        }

        public static TestWorld Started(params string[] args) => new TestWorld(args).Start();

        public string ConfigDir => Path.Combine(Root, "BepInEx", "config");
        public string TablesDir => Path.Combine(ConfigDir, "Blot");
        public string WorldDir => Path.Combine(TablesDir, ((uint)new GameHost(Args).WorldName.GetStableHashCode()).ToString());

        public void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public TestWorld Start()
        {
            Host = new GameHost(Args);
            Host.Start();
            Host.RunSeconds(1f);
            return this;
        }

        /// Ends the world and starts it again from the same folder.
        public TestWorld Restart()
        {
            Host.Quit();
            return Start();
        }

        public List<string> Lines { get { lock (m_lines) return m_lines.ToList(); } }

        /// What the game showed while the line ran, one line a line.
        public string Type(string line)
        {
            int from = Lines.Count;
            Host.Type(line);
            return string.Join("\n", Lines.Skip(from));
        }

        public void Dispose()
        {
            Host?.Quit();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// The host started as its own process on this folder, given the lines; once until()
        /// holds (or 30 s have passed) its input ends. What it printed.
        public string RunChild(Func<bool> until, params string[] lines)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(GameHost).Assembly.Location);
            foreach (var a in Args) start.ArgumentList.Add(a);
            using var p = Process.Start(start);
            var output = p.StandardOutput.ReadToEndAsync();
            foreach (var l in lines) p.StandardInput.WriteLine(l);
            p.StandardInput.Flush();
            for (var sw = Stopwatch.StartNew(); !until() && sw.Elapsed.TotalSeconds < 30;) System.Threading.Thread.Sleep(50);
            p.StandardInput.Close();
            p.WaitForExit();
            return output.Result;
        }

        /// A stand-in's build output in this checkout, found from the tests' own folder.
        public static string BuiltFile(string project, string file)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string config = dir.Parent.Name;
            while (!File.Exists(Path.Combine(dir.FullName, "Blot.sln"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs", project, "bin", config, "net10.0", file);
        }
    }
}
