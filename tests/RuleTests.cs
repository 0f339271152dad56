/*
 * Checks the rules behind the jobs, mostly on hand-built inventories and fakes: automatic target
 * choice, plan validation codes, install order and rollback, driver installation fallbacks,
 * HRESULT mapping, archive paths, USB port and raster size checks, mode patching, form handling
 * and result paths. The two recording fakes, Backend and Driver, log each call by name and throw a
 * SetupError wherever a test asks for a failure. The Code helper reads that error's code. Call
 * lists are compared whole, so they also fix the order of steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Dalrerix.P301A.Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Native is the driver automatic plans fall back to. Compatible is one that selection
        /// keeps when the label queue already uses it, as AutomaticSelection shows.
        /// </summary>
        const string Native = "Xprinter XP-P301A", Compatible = "Xprinter XP-TT434B", Queue = "DALRERIX P301A Etiquetas";

        static UsbPort Usb(string name, string model)
        {
            // Fills every field that LabelProfile.IsUsb looks at with passing values, so only the
            // name and the model vary between tests.
            return new UsbPort { Name = name, Monitor = "USB Monitor", RegistryUsb = true, Model = model };
        }

        static Inventory Inventory(UsbPort[] ports, params PrinterQueue[] queues)
        {
            return new Inventory { Ports = ports.ToList(), Queues = queues.ToList() };
        }

        static string Code(Action action)
        {
            // Fails the test if the action throws nothing or throws another exception type.
            // Otherwise it yields the error code for comparison.
            return Assert.Throws<SetupError>(action).Code;
        }

        [Fact]
        public void AutomaticSelection()
        {
            // The label device on USB001 wins over the label queue's port USB002, but the queue's
            // compatible driver is kept.
            var p301 = Usb("USB001", "MDL:XP-P301A;");
            var receipt = Usb("USB002", "MDL:TM-T20;");
            var plan = SelectTarget.Automatic(Inventory(new[] { p301, receipt }, new PrinterQueue { Name = Queue, Driver = Compatible, Port = "USB002" }));
            Assert.Equal("USB001", plan.Port);
            Assert.Equal(Compatible, plan.Driver);

            // Two ports whose model strings both name a P301A make the choice ambiguous, so no
            // plan is returned.
            Assert.Null(SelectTarget.Automatic(Inventory(new[] { p301, Usb("USB003", "MDL:P301A;") })));

            // With no label device present, the port falls back to the label queue's own port.
            plan = SelectTarget.Automatic(Inventory(new[] { receipt }, new PrinterQueue { Name = Queue, Driver = Compatible, Port = "USB002" }));
            Assert.Equal("USB002", plan.Port);
            Assert.Equal(Compatible, plan.Driver);

            // A queue with another name but with the native driver also counts as the label
            // printer.
            plan = SelectTarget.Automatic(Inventory(new[] { receipt }, new PrinterQueue { Name = "Labels", Driver = Native, Port = "USB002" }));
            Assert.Equal("USB002", plan.Port);
            Assert.Equal(Native, plan.Driver);

            // A queue with neither the label name nor a label driver leaves nothing to pick.
            Assert.Null(SelectTarget.Automatic(Inventory(new[] { receipt }, new PrinterQueue { Name = "Receipt", Driver = "EPSON", Port = "USB002" })));
        }

        [Fact]
        public void ValidationCodes()
        {
            var p301 = Usb("USB001", "MDL:XP-P301A;");
            var receipt = Usb("USB002", "MDL:TM-T20;");
            var plan = new InstallPlan { Port = "USB001", Driver = Native };
            // One matching device with the native driver on it passes without an exception.
            SelectTarget.Validate(Inventory(new[] { p301 }), plan);

            // A missing plan and an unsupported driver both give choose_device.
            Assert.Equal("choose_device", Code(() => SelectTarget.Validate(Inventory(new[] { p301 }), null)));
            Assert.Equal("choose_device", Code(() => SelectTarget.Validate(Inventory(new[] { p301 }), new InstallPlan { Port = "USB001", Driver = "Generic" })));
            // USB01 fails the port-name check covered in UsbPortsAndRasterSize, even though its
            // model matches.
            Assert.Equal("invalid_usb_port", Code(() => SelectTarget.Validate(Inventory(new[] { Usb("USB01", "MDL:XP-P301A;") }), new InstallPlan { Port = "USB01", Driver = Native })));
            // A queue with the label name but an unknown driver is a name conflict. A queue with
            // the compatible driver only differs from the plan's driver.
            Assert.Equal("queue_name_conflict", Code(() => SelectTarget.Validate(Inventory(new[] { p301 }, new PrinterQueue { Name = Queue, Driver = "Generic", Port = "USB001" }), plan)));
            Assert.Equal("existing_driver_mismatch", Code(() => SelectTarget.Validate(Inventory(new[] { p301 }, new PrinterQueue { Name = Queue, Driver = Compatible, Port = "USB001" }), plan)));
            // One pending job on the target queue is enough to stop validation.
            Assert.Equal("printer_busy", Code(() => SelectTarget.Validate(Inventory(new[] { p301 }, new PrinterQueue { Name = Queue, Driver = Native, Port = "USB001", Jobs = 1 }), plan)));
            // An explicitly chosen port that already serves another printer's queue is refused.
            Assert.Equal("usb_port_used_by_other_printer", Code(() => SelectTarget.Validate(Inventory(new[] { receipt }, new PrinterQueue { Name = "Receipt", Driver = "EPSON", Port = "USB002" }), new InstallPlan { Port = "USB002", Driver = Native, ExplicitPort = true })));
            // A second P301A beside the planned one counts as a changed device set.
            Assert.Equal("device_changed", Code(() => SelectTarget.Validate(Inventory(new[] { p301, Usb("USB003", "MDL:XP-P301A;") }), plan)));
        }

        /// <summary>Records the engine's calls and fails the step that is named.</summary>
        sealed class Backend : IBackend
        {
            public readonly List<string> Calls = new List<string>();
            public readonly List<string> Failing = new List<string>();
            /// <summary>
            /// Capture returns this object as it is. Its Existed flag decides whether the engine
            /// creates a queue or changes the existing one.
            /// </summary>
            public QueueBackup Backup = new QueueBackup();
            /// <summary>
            /// DriverExists returns this on every call, so false makes the engine install the
            /// driver and then still find none.
            /// </summary>
            public bool Driver = true;

            /// <summary>
            /// Records the call before throwing, so a failing step still appears in Calls ahead of
            /// its SetupError named &lt;step&gt;_failed.
            /// </summary>
            void Step(string name)
            {
                Calls.Add(name);
                if (Failing.Contains(name)) throw new SetupError(name + "_failed");
            }

            public Inventory Inspect() { return RuleTests.Inventory(new[] { Usb("USB001", "MDL:XP-P301A;") }); }
            public bool DriverExists(string model) { return Driver; }
            public void InstallDriver(string model) { Step("InstallDriver"); }
            public QueueBackup Capture() { return Backup; }
            public void WriteBackup(QueueBackup backup) { Step("WriteBackup"); }
            public void CreateQueue(InstallPlan plan) { Step("CreateQueue"); }
            public void SetPort(string port) { Step("SetPort"); }
            public void ConfigurePaper() { Step("ConfigurePaper"); }
            public void VerifyPaper() { Step("VerifyPaper"); }
            /// <summary>
            /// 7 is returned as the id of the queued configuration job.
            /// </summary>
            public int ConfigureDevice() { Step("ConfigureDevice"); return 7; }
            public void SaveProfile(InstallPlan plan) { Step("SaveProfile"); }
            public void Restore(QueueBackup backup) { Step("Restore"); }
            public void RemoveCreatedQueue() { Step("RemoveCreatedQueue"); }
            public void Log(string text) { }
        }

        /// <summary>
        /// Every engine test shares this plan, with ExplicitPort set.
        /// </summary>
        static readonly InstallPlan Plan = new InstallPlan { Port = "USB001", Driver = Native, ExplicitPort = true };

        static string Fails(Backend backend)
        {
            // Progress reports are dropped; only the error code is returned.
            return Code(() => InstallEngine.Run(backend, Plan, _ => { }));
        }

        [Fact]
        public void RollbackRemovesOnlyTheQueueItCreated()
        {
            // A default backup has Existed false, and Driver true skips InstallDriver, so the
            // engine goes straight to creating a queue.
            var backend = new Backend();
            backend.Failing.Add("VerifyPaper");
            Assert.Equal("VerifyPaper_failed", Fails(backend));
            // The failing step is followed only by RemoveCreatedQueue and not by Restore, since
            // there was no earlier queue to put back.
            Assert.Equal(new[] { "WriteBackup", "CreateQueue", "ConfigurePaper", "VerifyPaper", "RemoveCreatedQueue" }, backend.Calls);
        }

        [Fact]
        public void RollbackRestoresAnExistingQueueOnlyOnceItChanged()
        {
            // An existing queue on another port is moved with SetPort instead of being created.
            var backend = new Backend { Backup = new QueueBackup { Existed = true, Port = "USB002" } };
            backend.Failing.Add("SaveProfile");
            Assert.Equal("SaveProfile_failed", Fails(backend));
            // SaveProfile fails after the port and the paper were changed, so the backup is
            // restored.
            Assert.Equal(new[] { "WriteBackup", "SetPort", "ConfigurePaper", "VerifyPaper", "SaveProfile", "Restore" }, backend.Calls);

            // Here the queue already sits on the planned port, and the driver install fails before
            // any queue change, so Restore never runs.
            backend = new Backend { Backup = new QueueBackup { Existed = true, Port = "USB001" }, Driver = false };
            backend.Failing.Add("InstallDriver");
            Assert.Equal("InstallDriver_failed", Fails(backend));
            Assert.DoesNotContain("Restore", backend.Calls);
        }

        [Fact]
        public void FailedRollbackAndMissingDriver()
        {
            var backend = new Backend();
            // When removal fails during rollback, rollback_failed replaces the failing step's own
            // code.
            backend.Failing.AddRange(new[] { "ConfigurePaper", "RemoveCreatedQueue" });
            Assert.Equal("rollback_failed", Fails(backend));

            // InstallDriver succeeds but DriverExists still reports false, so the run stops right
            // after it with driver_not_installed.
            backend = new Backend { Driver = false };
            Assert.Equal("driver_not_installed", Fails(backend));
            Assert.Equal(new[] { "WriteBackup", "InstallDriver" }, backend.Calls);
        }

        [Fact]
        public void FailingDeviceStepGivesOnlyAWarning()
        {
            var backend = new Backend();
            // Device configuration fails after Windows is set up. Ok and WindowsConfigured stay
            // true, ConfigurationQueued is false, and the step's code goes into Detail.
            backend.Failing.Add("ConfigureDevice");
            var result = InstallEngine.Run(backend, Plan, _ => { });
            Assert.True(result.Ok && result.WindowsConfigured);
            Assert.False(result.ConfigurationQueued);
            Assert.Equal("ConfigureDevice_failed", result.Detail);
        }

        /// <summary>Records the driver calls; Throw is what the package API raises.</summary>
        sealed class Driver : IDriverInstallation
        {
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// IsRegistered reports Registered. Registers is the value either install path leaves
            /// in Registered, so false models an install that runs but registers nothing.
            /// </summary>
            public bool Registered, Registers = true;
            /// <summary>
            /// When set, InstallSignedPackage throws this after recording its call.
            /// </summary>
            public Exception Throw;

            public bool IsRegistered(string model) { return Registered; }
            /// <summary>
            /// Returns exit code 0 and registers the driver when Registers is true.
            /// </summary>
            public int RunPrintUI(string arguments) { Calls.Add("PrintUI"); Registered = Registers; return 0; }
            public void InstallSignedPackage(string model, string inf) { Calls.Add("Package"); if (Throw != null) throw Throw; Registered = Registers; }
            public void Log(string text) { }
        }

        static Driver Ensure(Driver driver, string model = Native)
        {
            // The inf path is only passed through; nothing here reads the file.
            DriverInstallation.Ensure(driver, model, "/stage/xprinter.inf");
            return driver;
        }

        [Fact]
        public void DriverInstallationPaths()
        {
            // An already registered native driver needs no calls.
            Assert.Empty(Ensure(new Driver { Registered = true }).Calls);
            // Generic is refused with invalid_driver even though IsRegistered reports true, so the
            // model is checked before registration.
            Assert.Equal("invalid_driver", Code(() => Ensure(new Driver { Registered = true }, "Generic")));
            // The signed package path runs first, and once it registers the driver, PrintUI is not
            // run.
            Assert.Equal(new[] { "Package" }, Ensure(new Driver()).Calls);
            // A missing entry point or a missing library in the package API falls back to PrintUI.
            Assert.Equal(new[] { "Package", "PrintUI" }, Ensure(new Driver { Throw = new EntryPointNotFoundException() }).Calls);
            Assert.Equal(new[] { "Package", "PrintUI" }, Ensure(new Driver { Throw = new DllNotFoundException() }).Calls);
            // A SetupError from the package API is passed on unchanged, and no fallback runs.
            var refused = new Driver { Throw = new SetupError("driver_stage_failed") };
            Assert.Equal("driver_stage_failed", Code(() => Ensure(refused)));
            Assert.Equal(new[] { "Package" }, refused.Calls);
            // When neither path registers the driver, with or without the fallback, the result is
            // driver_not_installed.
            Assert.Equal("driver_not_installed", Code(() => Ensure(new Driver { Registers = false })));
            Assert.Equal("driver_not_installed", Code(() => Ensure(new Driver { Registers = false, Throw = new DllNotFoundException() })));
        }

        [Fact]
        public void HResultCodes()
        {
            // Zero means success and throws nothing.
            DriverInstallation.CheckHResult(0, "driver_stage_failed");
            // These two HRESULTs map to their own codes, whatever fallback code is passed in.
            Assert.Equal("driver_publisher_confirmation_required", Code(() => DriverInstallation.CheckHResult(unchecked((int)0x800F0242), "driver_stage_failed")));
            Assert.Equal("driver_install_cancelled", Code(() => DriverInstallation.CheckHResult(unchecked((int)0x800704C7), "driver_stage_failed")));
            // Other values keep the caller's code. The message splits the value into the facility,
            // taken from bit 16 up, and the low 16-bit code, so 0x80070005 gives facility 7 and
            // code 5.
            var error = Assert.Throws<SetupError>(() => DriverInstallation.CheckHResult(unchecked((int)0x80070005), "driver_registration_failed"));
            Assert.Equal("driver_registration_failed", error.Code);
            Assert.Contains("HRESULT=0x80070005; facility=7; Win32 code=5;", error.Message);
        }

        [Fact]
        public void ArchiveEntriesStayInsideTheStage()
        {
            var root = Path.Combine(Path.GetTempPath(), "stage");
            // A relative entry maps under the stage root using the platform separator.
            Assert.Equal(Path.Combine(root, "sub", "xprinter.inf"), Bundle.SafeEntry(root, "sub/xprinter.inf"));
            // Refused: a directory entry ending in a slash, an empty name, parent steps even when
            // nested, a rooted path, a drive-qualified name and an empty segment.
            foreach (var name in new[] { "drivers/", "", "../xprinter.inf", "sub/../../x", "/etc/passwd", "c:x", "a//b" })
                Assert.Equal("invalid_archive_path", Code(() => Bundle.SafeEntry(root, name)));
        }

        [Fact]
        public void UsbPortsAndRasterSize()
        {
            // Name, monitor and registry flag all count. USB001 and USB0042 pass, each with its
            // listed monitor. USB01 fails, and so does a port without the registry flag or with a
            // Local Port monitor.
            Assert.True(LabelProfile.IsUsb(Usb("USB001", "")));
            Assert.True(LabelProfile.IsUsb(new UsbPort { Name = "USB0042", Monitor = "dynamic print monitor", RegistryUsb = true }));
            Assert.False(LabelProfile.IsUsb(Usb("USB01", "")));
            Assert.False(LabelProfile.IsUsb(new UsbPort { Name = "USB001", Monitor = "USB Monitor" }));
            Assert.False(LabelProfile.IsUsb(new UsbPort { Name = "USB001", Monitor = "Local Port", RegistryUsb = true }));
            // A null port is answered with false, not an exception.
            Assert.False(LabelProfile.IsUsb(null));
            // RasterJob takes exactly 32 × 152 = 4864 bytes. One byte short, or null, gives
            // bitmap_size.
            Assert.Equal("bitmap_size", Code(() => LabelProfile.RasterJob(new byte[4863])));
            Assert.Equal("bitmap_size", Code(() => LabelProfile.RasterJob(null)));
        }

        [Fact]
        public void PatchModeSetsTheLabelSizeAndMatchesAllowsRounding()
        {
            // A zeroed 220-byte mode buffer with 0x00800000 at offset 72 is patched in place.
            var mode = new byte[220];
            BitConverter.GetBytes(0x00800000u).CopyTo(mode, 72);
            PrinterNative.PatchMode(mode);
            // PatchMode adds its flags at offset 72 and keeps the bit already there. It also
            // writes the form name as UTF-16 from offset 102.
            Assert.Equal(0x0081011Fu, BitConverter.ToUInt32(mode, 72));
            Assert.Equal("DALRERIX 32x19 mm", System.Text.Encoding.Unicode.GetString(mode, 102, 64).TrimEnd('\0'));
            Assert.True(PrinterNative.Matches(mode));
            // Writing 319 and then 322 into the 16-bit value at offset 82 shows that Matches
            // accepts a small difference there but not a larger one.
            BitConverter.GetBytes((short)319).CopyTo(mode, 82);
            Assert.True(PrinterNative.Matches(mode));
            BitConverter.GetBytes((short)322).CopyTo(mode, 82);
            Assert.False(PrinterNative.Matches(mode));
            Assert.False(PrinterNative.Matches(null));
            // 165 bytes is one short of the 166 that the form name field, offsets 102 to 165,
            // needs.
            Assert.Equal("invalid_devmode", Code(() => PrinterNative.PatchMode(new byte[165])));
        }

        [Fact]
        public void EnsureFormKeepsAnExistingFormAndRefusesOneOfAnotherSize()
        {
            // RuleTests does not derive from StandIn, so this test makes its own and disposes it
            // to delete the folder.
            using (var spooler = new StandIn())
            {
                spooler.Plug("usb", "USB001", "XP-P301A");
                spooler.Plug("queue", Queue, Native, "USB001");
                PrinterNative.EnsureForm();
                // A second call with the form already present succeeds, so repeating EnsureForm is
                // harmless.
                PrinterNative.EnsureForm();
                // Overwriting the stored form of the same name with other values makes EnsureForm
                // refuse it with form_name_conflict.
                File.WriteAllText(Path.Combine(spooler.Root, "forms", "DALRERIX 32x19 mm"), "2 32000 20000 0 0 32000 20000\n");
                Assert.Equal("form_name_conflict", Code(PrinterNative.EnsureForm));
            }
        }

        [Fact]
        public void ResultPathTakesOnlyARunId()
        {
            // Guid format "N" gives 32 lowercase hex digits, the accepted run id shape. Upper
            // case, 31 digits or a traversal prefix are refused.
            var run = Guid.NewGuid().ToString("N");
            Assert.Equal(Path.Combine(WindowsBackend.DataRoot, "Results", run + ".json"), Program.ResultPath(run));
            foreach (var bad in new[] { run.ToUpperInvariant(), run.Substring(1), "../" + run.Substring(3) })
                Assert.Equal("invalid_run_id", Code(() => Program.ResultPath(bad)));
        }
    }
}
