using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace OddsDump.Tests
{
    /// <summary>
    /// Runs the start (example/) in a process of its own on a fresh BepInEx root, as a user would, and
    /// reads what it wrote.
    /// </summary>
    internal sealed class Game
    {
        public readonly string Root = Directory.CreateTempSubdirectory("oddsdump-").FullName;
        public string Output { get; private set; }

        /// <summary>
        /// Writes the plug-in's config file, e.g. "[General]\nDumpInOrbit = true".
        /// </summary>
        public Game Config(string text)
        {
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            File.WriteAllText(Path.Combine(Root, "config", "talvotor.oddsdump.cfg"), text + "\n");
            return this;
        }

        public Game Play(params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            start.ArgumentList.Add(Root);
            using var process = Process.Start(start);
            process.StandardInput.Write(string.Join("\n", commands) + "\n");
            process.StandardInput.Close();
            Output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return this;
        }

        public bool Has(string file) { return File.Exists(Path.Combine(Root, file)); }
        public string Text(string file) { return File.ReadAllText(Path.Combine(Root, file)); }
        public JsonElement Json(string file) { return JsonDocument.Parse(Text(file)).RootElement; }
    }
}
