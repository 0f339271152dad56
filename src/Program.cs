/*
 * Runs as one executable whose command-line switches choose the mode. Install runs in the user's
 * process and relaunches this program elevated with --apply and a new run id. It waits for that
 * run, then reads the JSON that Apply wrote under the shared data root. Apply holds a machine-wide
 * mutex, extracts the bundle to a temp stage and runs InstallEngine through WindowsBackend. Other
 * switches write an inspection, a bundle check or a test image to the path given after them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Dalrerix.P301A {
 public static class Program {
  public const string Version="1.0.3";
  public static string DiagnosticSummary(SetupResult result){return "DALRERIX P301A "+Version+Environment.NewLine+"Windows: "+Environment.OSVersion+Environment.NewLine+"Process: "+(Environment.Is64BitProcess?"x64":"x86")+Environment.NewLine+"UI language: "+System.Globalization.CultureInfo.CurrentUICulture.Name+Environment.NewLine+"Error: "+(result.Error??"")+Environment.NewLine+"Detail: "+(result.Detail??"")+Environment.NewLine+"Log: "+(result.Log??"")+Environment.NewLine;}
  /// <summary>
  /// If the admin log cannot be read, only the exception type is added. The text goes into a new
  /// private temp folder before Notepad opens it.
  /// </summary>
  public static void OpenDiagnostic(SetupResult result){var text=DiagnosticSummary(result);try{if(!String.IsNullOrEmpty(result.Log)&&File.Exists(result.Log))text+=Environment.NewLine+File.ReadAllText(result.Log);}catch(Exception ex){text+="\nAdmin log could not be read: "+ex.GetType().Name;}var directory=Path.Combine(Path.GetTempPath(),"DalrerixP301A-Diagnostic-"+Guid.NewGuid().ToString("N"));WindowsBackend.PrivateDirectory(directory);var path=Path.Combine(directory,"setup-diagnostic.txt");File.WriteAllText(path,text,Encoding.UTF8);Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"notepad.exe"),"\""+path+"\""){UseShellExecute=true});}
  /// <summary>
  /// Returns "" when the key is missing or is the last token.
  /// </summary>
  static string Arg(string[] args,string key){int i=Array.IndexOf(args,key);return i<0||i+1>=args.Length?"":args[i+1];}
  /// <summary>
  /// Quotes a value so the receiver's command-line parsing rebuilds it exactly. Backslashes are
  /// doubled only where they come before a quote or the closing quote, so a"b\ becomes "a\"b\\".
  /// </summary>
  static string Quote(string value){
   var text=new StringBuilder("\"");int slashes=0;
   foreach(char c in value??""){
    if(c=='\\'){slashes++;continue;}
    if(c=='"'){text.Append('\\',slashes*2+1);text.Append('"');}
    else{text.Append('\\',slashes);text.Append(c);}
    slashes=0;
   }
   text.Append('\\',slashes*2).Append('"');return text.ToString();
  }
  public static string ResultPath(string run){
   if(!Regex.IsMatch(run,"^[0-9a-f]{32}$"))throw new SetupError("invalid_run_id");
   return Path.Combine(WindowsBackend.DataRoot,"Results",run+".json");
  }
  /// <summary>
  /// Unlike PrivateDirectory, this grants Users read access, so the unelevated Install can read the
  /// result that the elevated Apply writes.
  /// </summary>
  static void WriteResult(string run,SetupResult result){
   string path=ResultPath(run);
   WindowsBackend.RejectLinks(Path.GetDirectoryName(path));
   Directory.CreateDirectory(Path.GetDirectoryName(path));
   WindowsBackend.RejectLinks(Path.GetDirectoryName(path));
   var ds=new DirectorySecurity();ds.SetAccessRuleProtection(true,false);
   foreach(var sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid})
    ds.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
   ds.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null),FileSystemRights.ReadAndExecute,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
   Directory.SetAccessControl(Path.GetDirectoryName(path),ds);
   File.WriteAllText(path,new JavaScriptSerializer().Serialize(result));
  }
  /// <summary>
  /// Returns 5 when not elevated. A bad --run throws before the try, so no result file is written
  /// and Main returns 1 silently.
  /// </summary>
  static int Apply(string[] args){
   if(!PrinterNative.Administrator)return 5;
   string run=Arg(args,"--run");ResultPath(run);string src=Path.Combine(Path.GetTempPath(),"DalrerixP301A-"+Guid.NewGuid().ToString("N"));
   var plan=new InstallPlan{Port=Arg(args,"--port"),Driver=Arg(args,"--driver"),ExplicitPort=args.Contains("--explicit")};
   SetupResult result; bool got=false;
   // WaitOne(0) does not wait, so a second concurrent run fails with installer_busy. A mutex
   // abandoned by a crashed run counts as taken.
   using(var instance=new Mutex(false,@"Global\DALRERIX-P301A-Setup")){try{try{got=instance.WaitOne(0);}catch(AbandonedMutexException){got=true;}
    if(!got)throw new SetupError("installer_busy");
    // The spooler and plan are checked against current printers before anything is extracted or
    // any run folder is created.
    PrinterNative.EnsureSpooler();SelectTarget.Validate(PrinterNative.Inspect(),plan);Bundle.Extract(src);var backend=new WindowsBackend(src,run);result=InstallEngine.Run(backend,plan,backend.Log);result.Log=backend.LogPath;}
    catch(Exception ex){result=new SetupResult{Ok=false,Error=ex is SetupError?((SetupError)ex).Code:"windows_"+((ex is System.ComponentModel.Win32Exception)?((System.ComponentModel.Win32Exception)ex).NativeErrorCode:ex.HResult),Detail=ex.Message,Log=Path.Combine(WindowsBackend.DataRoot,"Backups",run,"setup.log")};}
   finally{if(got)instance.ReleaseMutex();
    try{if(!File.Exists(Path.Combine(src,"keep-stage-on-timeout.txt")))Bundle.Cleanup(src);}catch{}}}
   WriteResult(run,result);return result.Ok?0:1;
  }
  /// <summary>
  /// The "N" GUID form matches the run id pattern. The runas verb needs UseShellExecute. The wait
  /// of 600000 ms, ten minutes, runs on a pool thread.
  /// </summary>
  public static async Task<SetupResult> Install(InstallPlan plan){
   if(!Environment.Is64BitOperatingSystem||!Environment.Is64BitProcess)throw new SetupError("x64_required");
   string run=Guid.NewGuid().ToString("N");var arguments="--apply --run "+run+" --port "+Quote(plan.Port)+" --driver "+Quote(plan.Driver)+(plan.ExplicitPort?" --explicit":"");
   var psi=new ProcessStartInfo(System.Reflection.Assembly.GetExecutingAssembly().Location,arguments){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden};
   using(var child=Process.Start(psi)){
    var completed=await Task.Run(()=>child.WaitForExit(600000));
    if(!completed)throw new SetupError("installation_still_running");
    if(!File.Exists(ResultPath(run)))throw new SetupError("installation_result_missing");
    var result=new JavaScriptSerializer().Deserialize<SetupResult>(File.ReadAllText(ResultPath(run)));
    // After success, the same label mode is applied here with 9u. On failure the earlier bytes are
    // restored only if they were read, and the error is appended to Detail while Ok stays true.
    if(result.Ok){
     byte[] oldMode=null;bool changed=false;
     try{oldMode=PrinterNative.GetMode(LabelProfile.QueueName,9u);changed=true;var mode=PrinterNative.NormalizedLabelMode(LabelProfile.QueueName);PrinterNative.SetMode(LabelProfile.QueueName,mode,9u);if(!PrinterNative.Matches(PrinterNative.GetMode(LabelProfile.QueueName,9u)))throw new SetupError("user_paper_verify_failed");}
     catch(Exception ex){if(changed)try{PrinterNative.SetMode(LabelProfile.QueueName,oldMode,9u);}catch{}result.Detail=(result.Detail??"")+" user_preference_not_applied: "+ex.Message;}}
    return result;
   }
  }
  /// <summary>
  /// At the profile's 203 dpi, 256×152 pixels is about 32.0×19.0 mm (256/203×25.4≈32.03).
  /// Single-bit text avoids gray edges before Packed thresholds the image.
  /// </summary>
  public static Bitmap TestImage(){
   var image=new Bitmap(256,152,PixelFormat.Format24bppRgb);
   using(var graphics=Graphics.FromImage(image))using(var title=new Font("Segoe UI",17f,FontStyle.Bold,GraphicsUnit.Pixel))using(var body=new Font("Segoe UI",14f,FontStyle.Regular,GraphicsUnit.Pixel)){
    graphics.Clear(Color.White);graphics.TextRenderingHint=System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
    var center=new StringFormat{Alignment=StringAlignment.Center};
    graphics.DrawString("DALRERIX",title,Brushes.Black,new RectangleF(8f,12f,240f,28f),center);
    graphics.DrawString("32 x 19 mm",body,Brushes.Black,new RectangleF(8f,52f,240f,24f),center);
    graphics.DrawString("P301A  /  OK",body,Brushes.Black,new RectangleF(8f,89f,240f,24f),center);
    graphics.DrawRectangle(Pens.Black,8,7,239,130);
   }
   return image;
  }
  /// <summary>
  /// Packs one bit per pixel, most significant bit first: 32 bytes per row, 32×152=4864 bytes. Bits
  /// start at 1 and dark pixels (R+G+B&lt;384) clear theirs; x=10,y=1 clears mask 0x20 in byte 33.
  /// </summary>
  public static byte[] Packed(Bitmap image){
   if(image.Width!=256||image.Height!=152)throw new SetupError("bitmap_size");
   var bits=Enumerable.Repeat((byte)255,4864).ToArray();
   for(int y=0;y<152;y++)for(int x=0;x<256;x++){var pixel=image.GetPixel(x,y);if(pixel.R+pixel.G+pixel.B<384)bits[y*32+x/8]&=(byte)~(128>>x%8);}
   return bits;
  }
  [STAThread]
  public static int Main(string[] args){
   try{
    if(args.Contains("--apply"))return Apply(args);
    if(args.Contains("--inspect")){
     var inventory=PrinterNative.Inspect();var automatic=SelectTarget.Automatic(inventory);byte[] existing=null,normalized=null;string error=null;
     // A failure reading or normalizing the mode is reported in error instead of aborting the
     // inspection.
     if(inventory.Queues.Any(q=>q.Name==LabelProfile.QueueName)){try{existing=PrinterNative.GetMode(LabelProfile.QueueName,8u);normalized=PrinterNative.NormalizedLabelMode(LabelProfile.QueueName);}catch(Exception ex){error=ex.Message;}}
     File.WriteAllText(Arg(args,"--inspect"),new JavaScriptSerializer().Serialize(new{inventory=inventory,automatic=automatic,existing_mode_matches=PrinterNative.Matches(existing),in_memory_normalization_matches=PrinterNative.Matches(normalized),error=error,read_only=true,windows_modified=false,physical_print_tested=false}));
     return 0;
    }
    if(args.Contains("--verify-bundle")){
     var stage=Path.Combine(Path.GetTempPath(),"DalrerixP301A-"+Guid.NewGuid().ToString("N"));
     // The true flags are constants written once Extract returns; an exception reaches Main's
     // catch, which writes passed=false instead.
     try{Bundle.Extract(stage);File.WriteAllText(Arg(args,"--verify-bundle"),new JavaScriptSerializer().Serialize(new{passed=true,files=Bundle.Manifest().Count,catalog_signature_valid=true,all_hashes_verified=true}));return 0;}
     finally{Bundle.Cleanup(stage);}
    }
    if(args.Contains("--sample")){using(var sample=TestImage())sample.Save(Arg(args,"--sample"),ImageFormat.Png);return 0;}
    Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
    using(var form=new SetupForm(args.Contains("--preview")))Application.Run(form);
    return 0;
   }catch(Exception ex){
    // Report modes write failures to their output file; --apply shows nothing, and the other modes
    // show a message box.
    var output=Arg(args,"--inspect");if(output=="")output=Arg(args,"--verify-bundle");
    if(output!="")File.WriteAllText(output,new JavaScriptSerializer().Serialize(new{passed=false,error=ex.Message}));
    else if(!args.Contains("--apply"))MessageBox.Show(ex.Message,"DALRERIX P301A",MessageBoxButtons.OK,MessageBoxIcon.Error);
    return 1;
   }
  }
 }
}
