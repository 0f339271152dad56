using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalrerix.P301A.Tests
{
    /// <summary>
    /// A fresh folder for the spooler stand-in for each test; printers are plugged in with
    /// stubs/standin.sh, which the test command also runs under.
    /// </summary>
    public class StandIn : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "p301a-test-" + Guid.NewGuid().ToString("N"));

        public StandIn()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("SPOOLER_STUB_DIR", Root);
        }

        public void Plug(params string[] args)
        {
            // Walks up from the test output folder until the stubs script is found.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "standin.sh"))) dir = dir.Parent;
            var script = Path.Combine(dir.FullName, "stubs", "standin.sh");
            var psi = new ProcessStartInfo("bash", string.Join(" ", new[] { script }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false };
            using (var process = Process.Start(psi))
            {
                process.WaitForExit();
                // A failing plug command fails the test at once.
                Assert.Equal(0, process.ExitCode);
            }
        }

        public byte[] Job(int id)
        {
            return File.ReadAllBytes(Path.Combine(Root, "jobs", id.ToString()));
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
