using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace Dalrerix.P301A.Tests
{
    /// <summary>One test for each job in jobs.md, through the program's own code.</summary>
    public class JobTests : StandIn
    {
        const string Queue = "DALRERIX P301A Etiquetas";

        /// <summary>
        /// Reads a private instance field by name. A misspelt name makes GetField return null, so
        /// the test then fails with a NullReferenceException instead of an assertion message.
        /// </summary>
        static T Get<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        static void Pump(Func<bool> done)
        {
            // Handles queued window messages every 10 ms so work posted back to the UI thread can
            // finish. It stops when done holds or 20 seconds pass, and the assertion after the
            // loop turns a timeout into a test failure.
            for (var until = DateTime.Now.AddSeconds(20); !done() && DateTime.Now < until; Thread.Sleep(10)) Application.DoEvents();
            Assert.True(done());
        }

        /// <summary>Shows the window and waits for the scan that Shown starts.</summary>
        static SetupForm Open(bool preview)
        {
            var form = new SetupForm(preview);
            form.Show();
            // The scan counts as settled only when the form holds an inventory and its busy flag
            // is clear.
            Pump(() => Get<Inventory>(form, "inventory") != null && !Get<bool>(form, "busy"));
            return form;
        }

        /// <summary>
        /// A P301A on USB001 is plugged before the window opens, so the scan started by Shown finds
        /// it, names its port and enables Install.
        /// </summary>
        [Fact]
        public void WindowScansOnShowAndNamesTheDetectedPort()
        {
            Plug("usb", "USB001", "XP-P301A");
            using (var form = Open(false))
            {
                Assert.Equal("已识别标签打印机：USB001", Get<Label>(form, "device").Text);
                Assert.True(Get<Button>(form, "install").Enabled);
            }
        }

        [Fact]
        public void DetectScansAgain()
        {
            // Nothing is plugged yet, so the first scan leaves Install disabled.
            using (var form = Open(false))
            {
                Assert.False(Get<Button>(form, "install").Enabled);
                Plug("usb", "USB003", "XP-P301A");
                // Detect starts a new scan. Pump waits for it to enable Install, and the label
                // then names the port plugged after opening.
                Get<Button>(form, "refresh").PerformClick();
                Pump(() => Get<Button>(form, "install").Enabled);
                Assert.EndsWith("USB003", Get<Label>(form, "device").Text);
            }
        }

        [Fact]
        public void LanguageListSwitchesToSpanish()
        {
            using (var form = Open(false))
            {
                // The texts are checked right after the change with no pumping, so switching to
                // index 1 rewrites the labels at once.
                Get<ComboBox>(form, "languages").SelectedIndex = 1;
                Assert.Equal("Detectar", Get<Button>(form, "refresh").Text);
                Assert.Equal("Conecte la P301A y pulse Detectar", Get<Label>(form, "device").Text);
            }
        }

        [Fact]
        public void AdvancedChoiceMakesASelectedPlan()
        {
            // Only a receipt model is present, so no automatic plan exists until a port is picked
            // in advanced mode.
            Plug("usb", "USB002", "TM-T20");
            using (var form = Open(false))
            {
                Assert.Null(Get<InstallPlan>(form, "plan"));
                Get<Button>(form, "advanced").PerformClick();
                Get<ComboBox>(form, "ports").SelectedItem = "USB002";
                // The plan is read after both the port choice and the confirm tick. It carries
                // ExplicitPort and the native driver even though the port reports another model.
                Get<CheckBox>(form, "confirm").Checked = true;
                var plan = Get<InstallPlan>(form, "plan");
                Assert.True(plan.ExplicitPort);
                Assert.Equal("Xprinter XP-P301A", plan.Driver);
                Assert.Equal("所选标签打印端口：USB002", Get<Label>(form, "device").Text);
                Assert.True(Get<Button>(form, "install").Enabled);
            }
        }

        /// <summary>
        /// Preview mode still scans and builds a plan, but Install and Test both stay disabled.
        /// </summary>
        [Fact]
        public void PreviewKeepsInstallAndTestDisabled()
        {
            Plug("usb", "USB001", "XP-P301A");
            using (var form = Open(true))
            {
                Assert.NotNull(Get<InstallPlan>(form, "plan"));
                Assert.False(Get<Button>(form, "install").Enabled);
                Assert.False(Get<Button>(form, "test").Enabled);
            }
        }

        [Fact]
        public void CloseIsRefusedWhileBusy()
        {
            // The form is not wrapped in using because its disposal by Close is the thing being
            // checked.
            var form = Open(false);
            // SetBusy is private, so it is called by reflection to mark the form busy without
            // starting any work.
            var setBusy = typeof(SetupForm).GetMethod("SetBusy", BindingFlags.NonPublic | BindingFlags.Instance);
            setBusy.Invoke(form, new object[] { true });
            // While the form is busy, Close is refused and the form stays undisposed. Once busy is
            // cleared, the same call closes it, and a form opened with Show is disposed when it
            // closes.
            form.Close();
            Assert.False(form.IsDisposed);
            setBusy.Invoke(form, new object[] { false });
            form.Close();
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void InstallRunsEveryStepThroughWindowsBackend()
        {
            // No queue exists yet, so the engine has to create one, and the backup in before.json
            // records Existed as false.
            Plug("usb", "USB001", "XP-P301A");
            Plug("driver", "Xprinter XP-P301A");
            // The constructor stops at PrivateDirectory under Mono, so its two folders are set here.
            var backend = (WindowsBackend)FormatterServices.GetUninitializedObject(typeof(WindowsBackend));
            var runRoot = Directory.CreateDirectory(Path.Combine(Root, "run")).FullName;
            typeof(WindowsBackend).GetField("driverRoot", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(backend, Root);
            typeof(WindowsBackend).GetField("runRoot", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(backend, runRoot);
            var steps = new List<string>();

            var result = InstallEngine.Run(backend, SelectTarget.Automatic(PrinterNative.Inspect()), steps.Add);

            Assert.Equal(new[] { "driver", "queue", "paper", "gap" }, steps);
            // All three flags hold and Detail stays empty, so the device configuration step
            // succeeded as well.
            Assert.True(result.Ok && result.WindowsConfigured && result.ConfigurationQueued);
            Assert.Equal("", result.Detail);
            Assert.Equal("USB001", PrinterNative.Queues().Single(q => q.Name == Queue).Port);
            // After the paper step, the queue's stored mode must pass Matches.
            Assert.True(PrinterNative.Matches(PrinterNative.GetMode(Queue, 8u)));
            Assert.Equal(LabelProfile.ConfigureOnly(), Job(result.ConfigurationJob));
            Assert.Contains("\"Existed\":false", File.ReadAllText(Path.Combine(runRoot, "before.json")));
            Assert.Contains("\"windows_port\":\"USB001\"", File.ReadAllText(Path.Combine(runRoot, "profile.json")));
        }

        [Fact]
        public void TestLabelPrintsOneRasterJob()
        {
            Plug("usb", "USB001", "XP-P301A");
            Plug("queue", Queue, "Xprinter XP-P301A", "USB001");
            int id;
            // The test image is packed to one bit per pixel and wrapped in label commands before
            // being sent raw.
            using (var image = Program.TestImage()) id = PrinterNative.Raw(LabelProfile.RasterJob(Program.Packed(image)), "DALRERIX - ONE 32x19 mm label");

            var job = Job(id);
            var head = Encoding.ASCII.GetBytes("SIZE 32 mm,19 mm\r\nGAP 2 mm,0 mm\r\nDIRECTION 1\r\nREFERENCE 0,0\r\nCLS\r\nBITMAP 0,0,32,152,0,");
            var tail = Encoding.ASCII.GetBytes("\r\nPRINT 1,1\r\n");
            // The bitmap is 32 bytes wide (256 pixels) by 152 rows, so 32 × 152 = 4864 bytes sit
            // between the text header and the PRINT trailer.
            Assert.Equal(head.Length + 4864 + tail.Length, job.Length);
            Assert.Equal(head, job.Take(head.Length));
            Assert.Equal(tail, job.Skip(head.Length + 4864));
            // At least one byte is not all white, so the test image draws something.
            Assert.Contains(job.Skip(head.Length).Take(4864), b => b != 255);
        }

        [Fact]
        public void DiagnosticSummaryCarriesTheResult()
        {
            // The summary starts with the product name and version and carries the error, the
            // detail and the log path under their labels.
            var text = Program.DiagnosticSummary(new SetupResult { Error = "printer_busy", Detail = "two jobs", Log = "/run/setup.log" });
            Assert.StartsWith("DALRERIX P301A 1.0.3", text);
            Assert.Contains("Error: printer_busy", text);
            Assert.Contains("Detail: two jobs", text);
            Assert.Contains("Log: /run/setup.log", text);
        }

        [Fact]
        public void ApplyWithAMalformedRunIdReturnsOneAndWritesNoResult()
        {
            // Result files are counted before and after the run, so a file written by the rejected
            // run would show up in the count.
            var results = Path.Combine(WindowsBackend.DataRoot, "Results");
            Func<int> count = () => Directory.Exists(results) ? Directory.GetFiles(results).Length : 0;
            int before = count();
            // The run id holds a "../" segment, so Main returns exit code 1 without adding a
            // result file.
            Assert.Equal(1, Program.Main(new[] { "--apply", "--run", "../0123456789abcdef0123456789abcd", "--port", "USB001", "--driver", "Xprinter XP-P301A" }));
            Assert.Equal(before, count());
        }

        [Fact]
        public void InspectWritesTheInventoryAndTheAutomaticPlan()
        {
            // Two USB printers and two queues: the label queue on USB001 and a receipt queue on
            // USB002.
            Plug("usb", "USB001", "XP-P301A");
            Plug("usb", "USB002", "TM-T20");
            Plug("queue", "Receipt", "EPSON TM-T20 Receipt", "USB002");
            Plug("queue", Queue, "Xprinter XP-P301A", "USB001");
            var output = Path.Combine(Root, "inspect.json");

            Assert.Equal(0, Program.Main(new[] { "--inspect", output }));

            var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(output));
            var automatic = (Dictionary<string, object>)json["automatic"];
            // The automatic plan picks the P301A port and the native driver of the queue already
            // on it.
            Assert.Equal("USB001", automatic["Port"]);
            Assert.Equal("Xprinter XP-P301A", automatic["Driver"]);
            // The raw device id and the other queue's name appear in the written inventory, not
            // only the chosen target.
            Assert.Contains("MDL:XP-P301A;", File.ReadAllText(output));
            Assert.Contains("\"Name\":\"Receipt\"", File.ReadAllText(output));
            Assert.False((bool)json["existing_mode_matches"]);
            Assert.True((bool)json["in_memory_normalization_matches"]);
        }

        [Fact]
        public void EmbeddedDriverPackageMatchesItsManifest()
        {
            // Each archive entry must appear in the manifest and the manifest must list nothing
            // more, and each entry's hash must equal its manifest value.
            var manifest = Bundle.Manifest();
            using (var zip = new ZipArchive(typeof(Program).Assembly.GetManifestResourceStream("driver.zip")))
            {
                Assert.Equal(manifest.Keys.OrderBy(k => k), zip.Entries.Select(e => e.FullName).OrderBy(k => k));
                foreach (var entry in zip.Entries)
                    using (var stream = entry.Open()) Assert.Equal(manifest[entry.FullName], Bundle.Hash(stream));
            }
        }

        [Fact]
        public void SampleWritesTheLabelImageThatPackedThresholds()
        {
            var output = Path.Combine(Root, "sample.png");
            Assert.Equal(0, Program.Main(new[] { "--sample", output }));
            using (var image = new Bitmap(output)) Assert.Equal(new Size(256, 152), image.Size);

            using (var image = new Bitmap(256, 152))
            {
                using (var graphics = Graphics.FromImage(image)) graphics.Clear(Color.White);
                // One black pixel at x 10 in row 1. Row 1 starts at byte 32, and x 10 falls in
                // byte 32 + 10 / 8 = 33 at bit 10 % 8 = 2 from the left, so mask 0x80 >> 2 = 0x20
                // is cleared.
                image.SetPixel(10, 1, Color.Black);
                var bits = Program.Packed(image);
                Assert.Equal(4864, bits.Length);
                Assert.Equal(0xFF & ~0x20, bits[33]);
                // White pixels are set bits, so the other 4863 bytes all stay 255.
                Assert.Equal(4863, bits.Count(b => b == 255));
            }
        }
    }
}
