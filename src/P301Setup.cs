/*
 * Unpacks a bundled driver package, chooses a USB port for the label printer, and installs or
 * updates its print queue, undoing queue changes if a step fails. Bundle.Extract checks each
 * archive entry against an embedded manifest of SHA-256 digests, then checks the catalog's
 * signature and signer name. SelectTarget turns an Inventory of queues and ports into an
 * InstallPlan and checks it again against a fresh inventory. InstallEngine.Run then drives an
 * IBackend through validation, backup, driver, queue and paper steps. The device gap step runs
 * last and only yields a warning when it fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Dalrerix.P301A {
public static class Bundle {
  /// <summary>
  /// WinVerifyTrust takes a TrustData whose File field points to a TrustFile held in unmanaged
  /// memory, so both structs must stay sequential to match the native layout.
  /// </summary>
  [DllImport("wintrust.dll", EntryPoint="WinVerifyTrust", ExactSpelling=true)]
  static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
  [StructLayout(LayoutKind.Sequential)] struct TrustData { public uint Size; public IntPtr Policy; public IntPtr Sip; public uint UI; public uint Revocation; public uint Choice; public IntPtr File; public uint State; public IntPtr StateData; public IntPtr Url; public uint Flags; public uint Context; }
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] struct TrustFile { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public IntPtr File; public IntPtr Subject; }
  /// <summary>
  /// The digest is returned as 64 lowercase hex characters with no dashes, which is the form the
  /// manifest values are compared against with plain string equality.
  /// </summary>
  public static string Hash(Stream stream) { using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant(); }
  public static string FileHash(string file) { using(var stream=File.OpenRead(file)) return Hash(stream); }
  /// <summary>
  /// The embedded manifest maps each archive entry name to its expected digest, and its entry count
  /// is the number of files Extract requires.
  /// </summary>
  public static Dictionary<string,string> Manifest() { using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("driver-manifest.json")) using(var reader=new StreamReader(stream)) return new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(reader.ReadToEnd()); }
  /// <summary>
  /// Any empty segment is rejected, so a directory entry such as "drivers/" fails because of its
  /// trailing slash. The archive may therefore hold only file entries.
  /// </summary>
  public static string SafeEntry(string root, string name) {
    if(string.IsNullOrWhiteSpace(name)||Path.IsPathRooted(name)||name.Contains(":")||name.Split(new[]{'/','\\'}).Any(x=>x==".."||x=="")) throw new SetupError("invalid_archive_path");
    // Appending the separator before the prefix test stops a sibling path such as "root2" from
    // passing as inside "root".
    var full=Path.GetFullPath(Path.Combine(root,name)); if(!full.StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new SetupError("invalid_archive_path");
    return full;
  }
  /// <summary>
  /// Each entry must be listed in the manifest, may appear only once, and may declare at most
  /// 100,000,000 bytes. FileMode.CreateNew fails if the target already exists, so a reused
  /// directory cannot have its files silently overwritten.
  /// </summary>
  public static void Extract(string directory) {
    WindowsBackend.PrivateDirectory(directory); var expected=Manifest(); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    using(var input=Assembly.GetExecutingAssembly().GetManifestResourceStream("driver.zip"))
    using(var archive=new ZipArchive(input,ZipArchiveMode.Read)) foreach(var entry in archive.Entries) {
      string digest; if(!expected.TryGetValue(entry.FullName,out digest)||!seen.Add(entry.FullName)||entry.Length>100000000) throw new SetupError("unexpected_archive_file");
      var target=SafeEntry(directory,entry.FullName); Directory.CreateDirectory(Path.GetDirectoryName(target));
      using(var source=entry.Open()) using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None)) source.CopyTo(output);
      // The digest is taken from the written file rather than the stream, so it covers exactly
      // what will be installed.
      if(FileHash(target)!=digest) throw new SetupError("driver_hash_invalid");
    }
    // Since every entry was already matched to the manifest without repeats, an equal count proves
    // that no manifest file is missing. The catalog is checked only after all file digests pass.
    if(seen.Count!=expected.Count) throw new SetupError("driver_files_missing"); VerifyCatalog(Path.Combine(directory,"Xprinter.cat"));
  }
  public static void VerifyCatalog(string path) {
    // The TrustFile is copied into a block from AllocHGlobal, and the finally clause frees the
    // marshaled path string with DestroyStructure before it frees the block.
    var file=new TrustFile{Size=(uint)Marshal.SizeOf(typeof(TrustFile)),Path=path};
    IntPtr fileData=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile))); Marshal.StructureToPtr(file,fileData,false);
    var data=new TrustData{Size=(uint)Marshal.SizeOf(typeof(TrustData)),UI=2,Choice=1,File=fileData,Flags=0x1000};
    var action=new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    try {
      int result=WinVerifyTrust(new IntPtr(-1),ref action,ref data);
      // A nonzero result becomes an error code made of the prefix and eight hex digits of the
      // result.
      if(result!=0) throw new SetupError("catalog_signature_"+result.ToString("x8"));
      // The signer certificate's simple name must equal one of two fixed publisher names exactly,
      // with case counting.
      using(var certificate=new X509Certificate2(X509Certificate.CreateFromSignedFile(path))) {
        string publisher=certificate.GetNameInfo(X509NameType.SimpleName,false);
        if(publisher!="Seagull Software, LLC"&&publisher!="Seagull Scientific, Inc.") throw new SetupError("driver_publisher_invalid");
      }
    } finally { Marshal.DestroyStructure(fileData,typeof(TrustFile)); Marshal.FreeHGlobal(fileData); }
  }
  /// <summary>
  /// Deletion happens only for an existing directory directly or deeply under the temp path whose
  /// own name starts with "DalrerixP301A-". Any other path is left alone without an error.
  /// </summary>
  public static void Cleanup(string directory) { var full=Path.GetFullPath(directory); var temp=Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\')+"\\"; if(full.StartsWith(temp,StringComparison.OrdinalIgnoreCase)&&Path.GetFileName(full).StartsWith("DalrerixP301A-",StringComparison.Ordinal)&&Directory.Exists(full)) Directory.Delete(full,true); }
}

public static class LabelProfile {
  public const string QueueName="DALRERIX P301A Etiquetas";
  public const string FormName="DALRERIX 32x19 mm";
  public const string NativeDriver="Xprinter XP-P301A";
  public const string CompatibleDriver="Xprinter XP-TT434B";
  public const int WidthMm=32; public const int HeightMm=19; public const int GapMm=2; public const int DotsPerMm=8;
  public static bool Supported(string driver) { return driver==NativeDriver||driver==CompatibleDriver; }
  /// <summary>
  /// The port name must be "USB" followed by at least three digits, so USB001 passes and USB01
  /// fails. The registry flag and one of two monitor names, compared without case, are also
  /// required.
  /// </summary>
  public static bool IsUsb(UsbPort port) { return port!=null&&Regex.IsMatch(port.Name??"","^USB[0-9]{3,}$")&&port.RegistryUsb&&(string.Equals(port.Monitor,"USB Monitor",StringComparison.OrdinalIgnoreCase)||string.Equals(port.Monitor,"Dynamic Print Monitor",StringComparison.OrdinalIgnoreCase)); }
  public static byte[] ConfigureOnly() { return Encoding.ASCII.GetBytes("SIZE 32 mm,19 mm\r\nGAP 2 mm,0 mm\r\nDIRECTION 1\r\nREFERENCE 0,0\r\n"); }
  /// <summary>
  /// The bitmap must be 32*19*8 = 4864 bytes, which equals the 32 bytes per row (256 dots) times
  /// the 152 rows in the BITMAP command.
  /// </summary>
  public static byte[] RasterJob(byte[] bitmap) { if(bitmap==null||bitmap.Length!=32*19*8) throw new SetupError("bitmap_size"); return Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(ConfigureOnly())+"CLS\r\nBITMAP 0,0,32,152,0,").Concat(bitmap).Concat(Encoding.ASCII.GetBytes("\r\nPRINT 1,1\r\n")).ToArray(); }
}

public sealed class SetupError : Exception { public readonly string Code; public SetupError(string code):base(code) { Code=code; } public SetupError(string code,string detail):base(detail) { Code=code; } }
public sealed class PrinterQueue { public string Name; public string Driver; public string Port; public uint Status; public uint Jobs; }
public sealed class UsbPort { public string Name; public string Monitor; public string DeviceId; public string Path; public string Model; public bool RegistryUsb; }
public sealed class Inventory { public List<PrinterQueue> Queues=new List<PrinterQueue>(); public List<UsbPort> Ports=new List<UsbPort>(); }
public sealed class InstallPlan { public string Port; public string Driver; public bool ExplicitPort; }
public static class SelectTarget {
  /// <summary>
  /// A single detected P301A port wins, and more than one returns null as ambiguous. With none, the
  /// existing named queue on a USB port is tried, then a lone queue with the native driver on a USB
  /// port. SingleOrDefault throws if two queues share the name.
  /// </summary>
  public static InstallPlan Automatic(Inventory i) {
    var usb=i.Ports.Where(p=>LabelProfile.IsUsb(p)&&IsP301(p.Model)).ToList();
    if(usb.Count==1) return new InstallPlan{Port=usb[0].Name,Driver=ExistingDriver(i)};
    if(usb.Count>1) return null;
    var owned=i.Queues.SingleOrDefault(q=>q.Name==LabelProfile.QueueName);
    if(owned!=null&&LabelProfile.Supported(owned.Driver)&&i.Ports.Any(p=>p.Name==owned.Port&&LabelProfile.IsUsb(p))) return new InstallPlan{Port=owned.Port,Driver=owned.Driver};
    var p301=i.Queues.Where(q=>q.Driver==LabelProfile.NativeDriver&&i.Ports.Any(p=>p.Name==q.Port&&LabelProfile.IsUsb(p))).ToList();
    return p301.Count==1?new InstallPlan{Port=p301[0].Port,Driver=LabelProfile.NativeDriver}:null;
  }
  /// <summary>
  /// Because the prefix group is optional and the pattern is unanchored, any model containing
  /// "P301A" in any case matches.
  /// </summary>
  public static bool IsP301(string model) { return Regex.IsMatch(model??"","(?:XP[-_ ]?)?P301A",RegexOptions.IgnoreCase); }
  /// <summary>
  /// An existing queue keeps its driver only when that driver is supported, so an automatic plan
  /// never proposes a driver switch on an owned queue.
  /// </summary>
  static string ExistingDriver(Inventory i) { var q=i.Queues.FirstOrDefault(x=>x.Name==LabelProfile.QueueName); return q!=null&&LabelProfile.Supported(q.Driver)?q.Driver:LabelProfile.NativeDriver; }
  /// <summary>
  /// Every check runs against the inventory passed in, so a plan built earlier is rejected if the
  /// queue, port or jobs have changed since.
  /// </summary>
  public static void Validate(Inventory current,InstallPlan plan) {
    if(plan==null||!LabelProfile.Supported(plan.Driver)) throw new SetupError("choose_device");
    if(!current.Ports.Any(p=>p.Name==plan.Port&&LabelProfile.IsUsb(p))) throw new SetupError("invalid_usb_port");
    var existing=current.Queues.FirstOrDefault(q=>q.Name==LabelProfile.QueueName);
    if(existing!=null&&!LabelProfile.Supported(existing.Driver)) throw new SetupError("queue_name_conflict");
    if(existing!=null&&existing.Driver!=plan.Driver) throw new SetupError("existing_driver_mismatch");
    if(existing!=null&&existing.Jobs>0) throw new SetupError("printer_busy");
    var targetPort=current.Ports.First(p=>p.Name==plan.Port);
    // A port whose model is not P301A is refused when a queue with an unsupported driver already
    // uses it.
    if(!IsP301(targetPort.Model)&&current.Queues.Any(q=>q.Port==plan.Port&&!LabelProfile.Supported(q.Driver))) throw new SetupError("usb_port_used_by_other_printer");
    // For an automatic plan, selection is rerun and must give the same port and driver, or the
    // install stops with device_changed.
    if(!plan.ExplicitPort) { var rerun=Automatic(current); if(rerun==null||rerun.Port!=plan.Port||rerun.Driver!=plan.Driver) throw new SetupError("device_changed"); }
  }
}

public sealed class QueueBackup { public bool Existed; public string Port; public string Driver; public byte[] GlobalMode; }
public sealed class SetupResult { public bool Ok; public bool WindowsConfigured; public bool ConfigurationQueued; public bool PhysicalPrintVerified; public string Error; public string Detail; public string Log; public int ConfigurationJob; }
public static class InstallEngine {
  public static SetupResult Run(IBackend b,InstallPlan plan,Action<string> progress) {
    // The backup is captured and written before any change, and Restore later uses this same
    // object.
    SelectTarget.Validate(b.Inspect(),plan); var backup=b.Capture(); b.WriteBackup(backup);
    bool created=false; bool configurationChanged=false;
    try {
      progress("driver"); if(!b.DriverExists(plan.Driver)) b.InstallDriver(plan.Driver); if(!b.DriverExists(plan.Driver)) throw new SetupError("driver_not_installed");
      // A new queue is marked for removal on failure. An existing queue is marked for restore only
      // when its port actually changes.
      progress("queue"); if(!backup.Existed) { b.CreateQueue(plan); created=true; } else if(backup.Port!=plan.Port) { configurationChanged=true; b.SetPort(plan.Port); }
      // The flag is set before ConfigurePaper, so a failure in paper setup, verification or
      // profile saving restores an existing queue.
      progress("paper"); configurationChanged=true; b.ConfigurePaper(); b.VerifyPaper(); b.SaveProfile(plan);
    } catch(Exception e) {
      // Rollback removes only a queue this run created. If rollback itself throws, rollback_failed
      // replaces the original exception.
      try { if(created) b.RemoveCreatedQueue(); else if(backup.Existed&&configurationChanged) b.Restore(backup); } catch(Exception rollback) { b.Log("ROLLBACK_FAILED "+rollback.Message); throw new SetupError("rollback_failed"); }
      b.Log("INSTALL_FAILED "+(e is SetupError?((SetupError)e).Code:e.GetType().Name)+" "+e.Message); throw;
    }
    // Device configuration runs after the Windows-side work is committed, so its failure only
    // leaves ConfigurationQueued false and puts the message in Detail.
    int job=0; string warning=""; try { progress("gap"); job=b.ConfigureDevice(); } catch(Exception e) { warning=e.Message; b.Log("CONFIGURATION_UNCERTAIN "+warning); }
    return new SetupResult{Ok=true,WindowsConfigured=true,ConfigurationQueued=job>0,ConfigurationJob=job,PhysicalPrintVerified=false,Detail=warning};
  }
}

public static class DriverInstallation {
  public const uint InteractiveUploadFlags = 0x00000000;
  public static string Arguments(string model,string inf) {
    if(!LabelProfile.Supported(model)) throw new SetupError("invalid_driver");
    // A quote, line break or NUL in the path is refused because the path is wrapped in double
    // quotes in the command line.
    if(string.IsNullOrWhiteSpace(inf)||inf.IndexOfAny(new[]{'"','\r','\n','\0'})>=0||!Path.IsPathRooted(inf)) throw new SetupError("invalid_driver_path");
    string printUi=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"printui.dll");
    return "\""+printUi+"\",PrintUIEntry /ia /K /h 3 /v 3 /m \""+model+"\" /f \""+inf+"\"";
  }
  public static void Ensure(IDriverInstallation backend,string model,string inf) {
    // The arguments are built before the registration check, so an unsupported model or bad path
    // throws even when the driver is already registered.
    string legacyArguments=Arguments(model,inf);
    if(backend.IsRegistered(model)) { backend.Log("DRIVER_ALREADY_REGISTERED "+model); return; }
    backend.Log("DRIVER_INSTALL model="+model+" architecture=Windows x64 type=3 ui="+CultureInfo.CurrentUICulture.Name+" version="+Program.Version);
    // Only a missing entry point or DLL falls back to PrintUI. Any other exception from the
    // package API propagates to the caller.
    try { backend.Log("SIGNED_PACKAGE_API interactive=true; Windows publisher confirmation may be required"); backend.InstallSignedPackage(model,inf); }
    catch(EntryPointNotFoundException) { backend.Log("PACKAGE_API_UNAVAILABLE; using interactive PrintUI"); Legacy(backend,legacyArguments,model); return; }
    catch(DllNotFoundException) { backend.Log("PACKAGE_API_UNAVAILABLE; using interactive PrintUI"); Legacy(backend,legacyArguments,model); return; }
    // Registration is checked again after both paths, since neither call's return proves the
    // driver was registered.
    if(!backend.IsRegistered(model)) throw new SetupError("driver_not_installed","Windows did not register "+model+" after the signed package API.");
    backend.Log("DRIVER_REGISTERED package API "+model);
  }
  static void Legacy(IDriverInstallation backend,string args,string model) {
    int code=backend.RunPrintUI(args); backend.Log("PrintUI interactive numeric exit="+code);
    if(!backend.IsRegistered(model)) throw new SetupError("driver_not_installed","Windows did not register "+model+". Interactive PrintUI exit="+code+".");
    backend.Log("DRIVER_REGISTERED PrintUI "+model);
  }
  public static void CheckHResult(int value,string stage) {
    // The low 16 bits give the code and bits 16 to 28 the facility. For example, 0x800704C7 gives
    // facility 7 and code 1223.
    if(value>=0) return; uint raw=unchecked((uint)value); int win32=value&0xffff; int facility=(value>>16)&0x1FFF;
    string detail; try { detail=Marshal.GetExceptionForHR(value).Message; } catch { detail="Windows rejected the driver package."; }
    // Two specific HRESULTs map to named codes. Every other failure uses the stage name as its
    // code, with the hex value and details in the message.
    string code=raw==0x800F0242?"driver_publisher_confirmation_required":raw==0x800704C7?"driver_install_cancelled":stage;
    throw new SetupError(code,"Windows "+stage+": HRESULT=0x"+raw.ToString("X8",System.Globalization.CultureInfo.InvariantCulture)+"; facility="+facility+"; "+(facility==7?"Win32 code=":"setup code=")+win32+"; "+detail);
  }
}
}
