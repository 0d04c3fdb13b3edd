/*
 * Gives each test its own empty temporary folder and points the process-wide STANDIN_DEVICES
 * variable at it. Tests then write, delete and read key=value files there. Tests run one at a time
 * because the variable is shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A fresh stand-in device folder (STANDIN_DEVICES) for one test.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));

        public StandIn()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("STANDIN_DEVICES", Folder);
        }

        public void Attach(string name, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(Folder, name), lines);
        }

        public void Detach(string name)
        {
            File.Delete(Path.Combine(Folder, name));
        }

        public Dictionary<string, string> Read(string name)
        {
            // Splits each line at the first '=' only, so values may contain '='. A line without
            // '=' throws, and a repeated key makes ToDictionary throw.
            return File.ReadAllLines(Path.Combine(Folder, name)).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
