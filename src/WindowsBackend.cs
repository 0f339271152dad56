/*
 * Performs the Windows changes for one setup run, keeping that run's log, queue backup and profile
 * in a private folder named by its run id. Driver work goes through winspool's package functions
 * or rundll32 started in the extracted driver folder. Queue, port and paper changes are handed to
 * PrinterNative for the fixed queue "DALRERIX P301A Etiquetas". Capture and WriteBackup record the
 * queue before any change, so Restore or RemoveCreatedQueue can undo the run afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Dalrerix.P301A {
 public sealed class WindowsBackend:IBackend,IDriverInstallation{
  readonly string driverRoot,runRoot; public string LogPath{get{return Path.Combine(runRoot,"setup.log");}} public static string DataRoot{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"DALRERIX","P301A Setup");}}
  /// <summary>
  /// The run id must be exactly 32 lowercase hex digits, so it cannot put separators or ".." into
  /// the backup path. The folder is made private before any log line is written to it.
  /// </summary>
  public WindowsBackend(string driverRoot,string runId){if(!Regex.IsMatch(runId,"^[0-9a-f]{32}$"))throw new SetupError("invalid_run_id");this.driverRoot=driverRoot;runRoot=Path.Combine(DataRoot,"Backups",runId);PrivateDirectory(runRoot);}
  [DllImport("winspool.drv",EntryPoint="UploadPrinterDriverPackageW",CharSet=CharSet.Unicode,SetLastError=false,ExactSpelling=true)] static extern int UploadPrinterDriverPackage(string server,string inf,string environment,uint flags,IntPtr window,StringBuilder destination,ref uint characters);
  [DllImport("winspool.drv",EntryPoint="InstallPrinterDriverFromPackageW",CharSet=CharSet.Unicode,SetLastError=false,ExactSpelling=true)] static extern int InstallPrinterDriverFromPackage(string server,string inf,string model,string environment,uint flags);
  /// <summary>
  /// Walks from the full path up to the drive root and rejects the path if any existing ancestor is
  /// a reparse point. Levels that do not exist yet are skipped.
  /// </summary>
  public static void RejectLinks(string path){for(var d=new DirectoryInfo(Path.GetFullPath(path));d!=null;d=d.Parent)if(d.Exists && (d.Attributes&FileAttributes.ReparsePoint)!=0)throw new SetupError("installation_path_is_link");}
  /// <summary>
  /// Checks for links both before and after creating the folder, then protects its ACL without
  /// copying inherited rules. Only SYSTEM, Administrators and the current account keep full
  /// control, and subfolders and files inherit it.
  /// </summary>
  public static void PrivateDirectory(string path){RejectLinks(path);Directory.CreateDirectory(path);RejectLinks(path);var ds=new DirectorySecurity();ds.SetAccessRuleProtection(true,false);foreach(var sid in new[]{new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),WindowsIdentity.GetCurrent().User})ds.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));Directory.SetAccessControl(path,ds);}
  public void Log(string text){File.AppendAllText(LogPath,DateTime.UtcNow.ToString("o")+" "+text+Environment.NewLine,Encoding.UTF8);}
  public Inventory Inspect(){return PrinterNative.Inspect();}
  public bool DriverExists(string model){return PrinterNative.HasDriver(model);} public void InstallDriver(string model){DriverInstallation.Ensure(this,model,Path.Combine(driverRoot,"xprinter.inf"));}
  public bool IsRegistered(string model){return PrinterNative.HasDriver(model);}
  /// <summary>
  /// Waits up to 180000 ms, three minutes. On timeout the child may still be using the staged
  /// files, so it leaves a marker in driverRoot; Apply checks for it and then skips deleting the
  /// stage.
  /// </summary>
  public int RunPrintUI(string arguments){var psi=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"rundll32.exe"),arguments){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=driverRoot};using(var p=Process.Start(psi)){if(!p.WaitForExit(180000)){File.WriteAllText(Path.Combine(driverRoot,"keep-stage-on-timeout.txt"),"Driver installer PID "+p.Id+" may still be running; retain this source until it exits.");Log("DRIVER_TIMEOUT PID="+p.Id);throw new SetupError("driver_install_timeout");}return p.ExitCode;}}
  public void InstallSignedPackage(string model,string inf){
   if(!LabelProfile.Supported(model))throw new SetupError("invalid_driver");
   // The 0x8000 = 32768 character capacity is passed in by reference along with the buffer.
   uint characters=0x8000; StringBuilder destination=new StringBuilder((int)characters);
   Log("UploadPrinterDriverPackage interactive=true flags="+DriverInstallation.InteractiveUploadFlags);
   int hr=UploadPrinterDriverPackage(null,inf,"Windows x64",DriverInstallation.InteractiveUploadFlags,IntPtr.Zero,destination,ref characters);
   // The unchecked cast prints negative HRESULTs as eight hex digits, so -1 is logged as FFFFFFFF.
   Log("UploadPrinterDriverPackage HRESULT=0x"+unchecked((uint)hr).ToString("X8"));
   DriverInstallation.CheckHResult(hr,"driver_stage_failed");
   string packagePath=destination.ToString();
   // Registration needs the path the upload returned, so an empty or relative answer stops the
   // install here.
   if(string.IsNullOrWhiteSpace(packagePath)||!Path.IsPathRooted(packagePath))throw new SetupError("driver_stage_path_missing");
   hr=InstallPrinterDriverFromPackage(null,packagePath,model,"Windows x64",0);
   Log("InstallPrinterDriverFromPackage HRESULT=0x"+unchecked((uint)hr).ToString("X8"));
   DriverInstallation.CheckHResult(hr,"driver_registration_failed");
  }
  /// <summary>
  /// Matches the queue by exact name. The backup stores the driver, the port and the 8u mode bytes
  /// that ConfigurePaper later overwrites.
  /// </summary>
  public QueueBackup Capture(){var q=Inspect().Queues.FirstOrDefault(x=>x.Name==LabelProfile.QueueName);if(q!=null)return new QueueBackup{Existed=true,Driver=q.Driver,Port=q.Port,GlobalMode=PrinterNative.GetMode(q.Name,8u)};return new QueueBackup{Existed=false};}
  public void WriteBackup(QueueBackup backup){File.WriteAllText(Path.Combine(runRoot,"before.json"),new JavaScriptSerializer().Serialize(backup),Encoding.UTF8);}
  public void CreateQueue(InstallPlan plan){PrinterNative.Create(plan);Log("Queue created");}
  public void SetPort(string port){PrinterNative.Port(port);Log("Port updated "+port);}
  /// <summary>
  /// The form is ensured before the mode is built and written; VerifyPaper rereads the same 8u
  /// setting.
  /// </summary>
  public void ConfigurePaper(){PrinterNative.EnsureForm();var mode=PrinterNative.NormalizedLabelMode(LabelProfile.QueueName);PrinterNative.SetMode(LabelProfile.QueueName,mode,8u);}
  public void VerifyPaper(){if(!PrinterNative.Matches(PrinterNative.GetMode(LabelProfile.QueueName,8u)))throw new SetupError("paper_verify_failed");Log("Global form verified 32x19 mm");}
  public int ConfigureDevice(){var id=PrinterNative.Raw(LabelProfile.ConfigureOnly(),"DALRERIX P301A - Size and Gap (no label)");Log("Configuration job queued "+id);return id;}
  public void SaveProfile(InstallPlan plan){File.WriteAllText(Path.Combine(runRoot,"profile.json"),new JavaScriptSerializer().Serialize(new{queue=LabelProfile.QueueName,width_mm=LabelProfile.WidthMm,height_mm=LabelProfile.HeightMm,gap_mm=LabelProfile.GapMm,dpi=203,windows_port=plan.Port,windows_driver=plan.Driver,dalrerix_output_format="label_32x19",business_database_modified=false}),Encoding.UTF8);Log("Profile saved; DALRERIX routing unchanged");}
  public void Restore(QueueBackup backup){PrinterNative.Port(backup.Port);PrinterNative.SetMode(LabelProfile.QueueName,backup.GlobalMode,8u);Log("Existing queue restored");}
  public void RemoveCreatedQueue(){PrinterNative.RemoveOwnedCreatedQueue();Log("Only newly created owned queue removed");}
 }
}
