/*
 * Wraps the Windows print spooler and USB device calls in static methods that the setup flow calls
 * in sequence. Queues, HasDriver and Inspect enumerate spooler data by first asking for the buffer
 * size and then calling again with a filled buffer. Inspect also adds each USB port's registry
 * identity and, for ports LabelProfile.IsUsb accepts, the device's IEEE 1284 ID. Create, Port,
 * EnsureForm, RemoveOwnedCreatedQueue and Raw all act on one fixed queue name, so the queue must
 * exist before the others can open it. The DEVMODE helpers read a driver's settings as bytes,
 * patch them to the label size, have the driver validate them and write them back through SetMode.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace Dalrerix.P301A {
public static class PrinterNative {
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  private struct DocInfo { public string Name; public string Output; public string Datatype; }
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  private struct PortInfo { public string Name, Monitor, Description; public uint Type, Reserved; }
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  private struct DriverInfo { public string Name; }
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  public struct PrinterInfo {
    public string Server, Name, Share, Port, Driver, Comment, Location;
    public nint Mode;
    public string SepFile, Processor, Datatype, Parameters;
    public nint Security;
    public uint Attributes, Priority, DefaultPriority, Start, Until, Status, Jobs, Average;
  }
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  private struct PrinterInfo5 { public string Name, Port; public uint Attributes, DeviceTimeout, RetryTimeout; }
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  private struct FormInfo { public uint Flags; public string Name; public SizeL Size; public RectL Area; }
  /// <summary>
  /// One pointer to a DEVMODE. This matches the single-pointer buffer SetMode builds and the first
  /// pointer GetMode reads.
  /// </summary>
  private struct ModeInfo { public nint Mode; }
  [StructLayout(LayoutKind.Sequential)]
  private struct SizeL { public int W, H; }
  [StructLayout(LayoutKind.Sequential)]
  private struct RectL { public int L, T, R, B; }
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  private struct Defaults { public nint Datatype; public nint Mode; public uint Access; }
  [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)]
  private static extern bool EnumPrinters(uint flags,string name,uint level,nint buffer,uint bytes,out uint needed,out uint returned);
  [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)]
  private static extern bool EnumPorts(string name,uint level,nint buffer,uint bytes,out uint needed,out uint returned);
  [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)]
  private static extern bool EnumPrinterDrivers(string name,string environment,uint level,nint buffer,uint bytes,out uint needed,out uint returned);
  [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)]
  private static extern bool OpenPrinter(string name,out nint handle,ref Defaults defaults);
  [DllImport("winspool.drv", SetLastError=true)]
  private static extern bool ClosePrinter(nint h);
  [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)]
  private static extern bool GetPrinter(nint h,uint level,nint buffer,uint bytes,out uint needed);
  [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)]
  private static extern bool SetPrinter(nint h,uint level,nint buffer,uint command);
  [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)]
  private static extern nint AddPrinter(string server,uint level,ref PrinterInfo info);
  [DllImport("winspool.drv", SetLastError=true)]
  private static extern bool DeletePrinter(nint h);
  [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)]
  private static extern bool AddForm(nint h,uint level,ref FormInfo form);
  [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)]
  private static extern bool GetForm(nint h,string name,uint level,nint buffer,uint bytes,out uint needed);
  [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)]
  private static extern int DocumentProperties(nint hwnd,nint printer,string device,nint output,nint input,uint mode);
  [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)]
  private static extern uint StartDocPrinter(nint h,uint level,ref DocInfo doc);
  [DllImport("winspool.drv", SetLastError=true)]
  private static extern bool StartPagePrinter(nint h);
  [DllImport("winspool.drv", SetLastError=true)]
  private static extern bool WritePrinter(nint h,byte[] data,uint count,out uint written);
  [DllImport("winspool.drv", SetLastError=true)]
  private static extern bool EndPagePrinter(nint h);
  [DllImport("winspool.drv", SetLastError=true)]
  private static extern bool EndDocPrinter(nint h);
  [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
  private static extern SafeFileHandle CreateFile(string path,uint access,uint share,nint attributes,uint creation,uint flags,nint template);
  [DllImport("kernel32.dll", SetLastError=true)]
  private static extern bool DeviceIoControl(SafeFileHandle file,uint code,nint input,uint inBytes,byte[] output,uint outBytes,out uint count,nint overlapped);
  /// <summary>
  /// Reads the last error right away, so it must be called straight after the P/Invoke, before any
  /// other native call can overwrite it.
  /// </summary>
  private static void Check(bool ok){ if(!ok) throw new Win32Exception(Marshal.GetLastWin32Error()); }
  /// <summary>
  /// The admin flag picks the broader access mask; without it the handle is opened with the
  /// narrower access used for reading and printing.
  /// </summary>
  private static nint Open(string name,bool admin){ nint h; Defaults d=new Defaults{Access=(uint)(admin?0xF000C:8)}; Check(OpenPrinter(name,out h,ref d)); return h; }
  public static bool Administrator { get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } }
  public static List<PrinterQueue> Queues() {
    uint need,count;
    // This is a size probe with no buffer. Only need matters here; the return value is ignored.
    EnumPrinters(2,null,2,IntPtr.Zero,0,out need,out count);
    var list=new List<PrinterQueue>();
    // If need is zero and no error was set, there are no queues and the list comes back empty. If
    // an error was set, it is raised.
    if(need==0) { if(Marshal.GetLastWin32Error()!=0) throw new Win32Exception(Marshal.GetLastWin32Error()); return list; }
    nint buffer=Marshal.AllocHGlobal((int)need);
    try {
      Check(EnumPrinters(2,null,2,buffer,need,out need,out count));
      int size=Marshal.SizeOf(typeof(PrinterInfo));
      // Records sit back to back at size-byte strides. The strings they point to also live in the
      // buffer, so they are copied into PrinterQueue before the buffer is freed.
      for(int i=0;i<count;i++){ var x=(PrinterInfo)Marshal.PtrToStructure(IntPtr.Add(buffer,i*size),typeof(PrinterInfo)); list.Add(new PrinterQueue{Name=x.Name,Driver=x.Driver,Port=x.Port,Jobs=x.Jobs,Status=x.Status}); }
    } finally { Marshal.FreeHGlobal(buffer); }
    return list;
  }
  public static bool HasDriver(string model) {
    uint need,count;
    // Only x64 drivers are enumerated, so a driver installed just for another architecture reports
    // false.
    EnumPrinterDrivers(null,"Windows x64",1,IntPtr.Zero,0,out need,out count);
    if(need==0) return false;
    nint buffer=Marshal.AllocHGlobal((int)need);
    try {
      Check(EnumPrinterDrivers(null,"Windows x64",1,buffer,need,out need,out count));
      int size=Marshal.SizeOf(typeof(DriverInfo));
      for(int i=0;i<count;i++)
        if(((DriverInfo)Marshal.PtrToStructure(IntPtr.Add(buffer,i*size),typeof(DriverInfo))).Name==model) return true;
      return false;
    } finally { Marshal.FreeHGlobal(buffer); }
  }
  public static Inventory Inspect() {
    var inv=new Inventory{ Queues=Queues() };
    uint need,count;
    EnumPorts(null,2,IntPtr.Zero,0,out need,out count);
    if(need==0) return inv;
    nint buffer=Marshal.AllocHGlobal((int)need);
    try {
      Check(EnumPorts(null,2,buffer,need,out need,out count));
      int size=Marshal.SizeOf(typeof(PortInfo));
      for(int i=0;i<count;i++) {
        var x=(PortInfo)Marshal.PtrToStructure(IntPtr.Add(buffer,i*size),typeof(PortInfo));
        // Only port names with USB followed by three or more digits are kept: USB001 passes, USB1
        // does not. Other ports are skipped and never added to the inventory.
        if(!Regex.IsMatch(x.Name ?? "", @"^USB[0-9]{3,}$")) continue;
        var port=new UsbPort{Name=x.Name,Monitor=x.Monitor};
        using(RegistryKey key=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\USB Monitor\Ports\"+x.Name)){
          if(key!=null) {
            port.DeviceId=key.GetValue("Device Id","").ToString();
            port.Path=key.GetValue("Device Path","").ToString();
            // Set only when both registry values carry USB prefixes. If the key is missing,
            // DeviceId and Path keep whatever UsbPort starts with.
            port.RegistryUsb=port.DeviceId.StartsWith(@"USB\",StringComparison.OrdinalIgnoreCase)
              && port.Path.StartsWith(@"\\?\usb#",StringComparison.OrdinalIgnoreCase);
          }
        }
        if(LabelProfile.IsUsb(port)) port.Model=Read1284(port.Path);
        inv.Ports.Add(port);
      }
    } finally { Marshal.FreeHGlobal(buffer); }
    return inv;
  }
  private static string Read1284(string path) {
    try {
      using(SafeFileHandle h=CreateFile(path,0x80000000,3,IntPtr.Zero,3,0,IntPtr.Zero)) {
        if(h.IsInvalid) return "";
        byte[] raw=new byte[4094];
        uint count;
        // The IEEE 1284 ID reply starts with a two-byte length, so only the
        // text after it is kept.
        if(!DeviceIoControl(h,0x220034,IntPtr.Zero,0,raw,(uint)raw.Length,out count,IntPtr.Zero) || count < 3) return "";
        // A reply of 40 bytes yields 38 characters from offset 2, with trailing nulls trimmed. Any
        // failure, including an exception, yields an empty string.
        return System.Text.Encoding.ASCII.GetString(raw,2,(int)Math.Min(count-2,4092)).TrimEnd('\0');
      }
    } catch { return ""; }
  }
  // A DEVMODE is variable-size because its private-driver block follows the
  // public fields, so the copy covers both declared lengths.
  private static byte[] CopyMode(nint p) {
    if(p==IntPtr.Zero) return null;
    // The two 16-bit lengths are read unsigned, so a large value cannot turn negative.
    int detail=(ushort)Marshal.ReadInt16(p,68);
    int driverData=(ushort)Marshal.ReadInt16(p,70);
    int size=detail+driverData;
    // 166 is the least the patch code needs, because the form name is written at bytes 102 to 165.
    if(size < 166 || size > 1048576)
      throw new SetupError("invalid_devmode");
    var output=new byte[size];
    Marshal.Copy(p,output,0,size);
    return output;
  }
  public static byte[] GetMode(string name,uint level) {
    nint h=Open(name,false);
    try {
      // This is a size probe; a zero need means the call failed, and the error is thrown.
      uint need; GetPrinter(h,level,IntPtr.Zero,0,out need);
      if(need==0) throw new Win32Exception(Marshal.GetLastWin32Error());
      nint buf=Marshal.AllocHGlobal((int)need);
      // The first pointer in the returned buffer is taken as the DEVMODE, so the level must name a
      // structure that begins with it. The bytes are copied before the buffer holding them is
      // freed.
      try { Check(GetPrinter(h,level,buf,need,out need)); return CopyMode(Marshal.ReadIntPtr(buf)); }
      finally { Marshal.FreeHGlobal(buf); }
    } finally { ClosePrinter(h); }
  }
  public static void SetMode(string name,byte[] mode,uint level) {
    // Administrative access is requested only for level 8. The one-pointer buffer carries either a
    // copy of the bytes or a null pointer when mode is null.
    nint h=Open(name,level==8); nint devmode=IntPtr.Zero,buf=Marshal.AllocHGlobal(IntPtr.Size);
    try {
      if(mode!=null) { devmode=Marshal.AllocHGlobal(mode.Length); Marshal.Copy(mode,0,devmode,mode.Length); }
      Marshal.WriteIntPtr(buf,devmode);
      Check(SetPrinter(h,level,buf,0));
    } finally { if(devmode!=IntPtr.Zero)Marshal.FreeHGlobal(devmode);Marshal.FreeHGlobal(buf);ClosePrinter(h); }
  }
  // Offsets are those of the Unicode DEVMODE: fields, orientation, paper
  // size, length, width, scale, copies and form name.
  public static void PatchMode(byte[] mode) {
    if(mode==null || mode.Length < 166) throw new SetupError("invalid_devmode");
    // Existing field flags are kept, and the bits for the fields written below are OR-ed in.
    uint fields=BitConverter.ToUInt32(mode,72)
      |0x00010000|0x00000001|0x00000002|0x00000004|0x00000008|0x00000010|0x00000100;
    Array.Copy(BitConverter.GetBytes(fields),0,mode,72,4);
    // Length 190 and width 320 are in tenths of a millimetre, giving 19 mm by 32 mm. Paper size 0
    // leaves the choice to the named form.
    WriteShort(mode,76,1); WriteShort(mode,78,0); WriteShort(mode,80,190); WriteShort(mode,82,320);
    WriteShort(mode,84,100); WriteShort(mode,86,1);
    // The 64-byte form name field is cleared first. The 17-character name takes 34 UTF-16 bytes,
    // so the rest stays as null terminator.
    Array.Clear(mode,102,64);
    byte[] name=System.Text.Encoding.Unicode.GetBytes(LabelProfile.FormName);
    Array.Copy(name,0,mode,102,name.Length);
  }
  private static void WriteShort(byte[] b,int offset,short n) { Array.Copy(BitConverter.GetBytes(n),0,b,offset,2); }
  public static bool Matches(byte[] mode) {
    // Allows a difference of one tenth of a millimetre, since the driver may round. For example, a
    // width of 319 still matches.
    return mode!=null && mode.Length>=166 && Math.Abs(BitConverter.ToInt16(mode,82)-320)<=1
      && Math.Abs(BitConverter.ToInt16(mode,80)-190)<=1 && BitConverter.ToInt16(mode,76)==1;
  }
  // Read the driver's current DEVMODE, patch the label fields and let the
  // driver validate the result.
  public static byte[] NormalizedLabelMode(string name) {
    nint h=Open(name,false), buf=IntPtr.Zero;
    try {
      // This first call only reports the buffer size the driver needs. That size bounds the buffer
      // that the following calls fill and rewrite.
      int size=DocumentProperties(IntPtr.Zero,h,name,IntPtr.Zero,IntPtr.Zero,0);
      if(size<166 || size>1048576) throw new SetupError("driver_mode_size");
      buf=Marshal.AllocHGlobal(size);
      if(DocumentProperties(IntPtr.Zero,h,name,buf,IntPtr.Zero,2)!=1)
        throw new SetupError("driver_mode_read");
      byte[] mode=CopyMode(buf);
      PatchMode(mode);
      Marshal.Copy(mode,0,buf,mode.Length);
      // The patched bytes go in as input, and the driver rewrites the same buffer with the
      // settings it accepts.
      if(DocumentProperties(IntPtr.Zero,h,name,buf,buf,10)!=1)
        throw new SetupError("driver_mode_rejected");
      mode=CopyMode(buf);
      // The driver may drop the size without failing the call, so the result is checked again
      // after it is copied back.
      if(!Matches(mode)) throw new SetupError("driver_size_rejected");
      return mode;
    } finally { if(buf!=IntPtr.Zero)Marshal.FreeHGlobal(buf); ClosePrinter(h); }
  }
  public static void EnsureForm() {
    nint h=Open(LabelProfile.QueueName,true);
    try {
      // The printable area equals the full 32000 by 19000 sheet in thousandths of a millimetre, so
      // no margins are set.
      FormInfo form=new FormInfo{Flags=2,Name=LabelProfile.FormName,Size=new SizeL{W=32000,H=19000},Area=new RectL{L=0,T=0,R=32000,B=19000}};
      bool added=AddForm(h,1,ref form);
      int addError=Marshal.GetLastWin32Error();
      // Error 80 (file exists) is let through, so an existing form with this name goes on to the
      // size check below.
      if(!added && addError!=80)
        throw new Win32Exception(addError);
      uint need;
      GetForm(h,LabelProfile.FormName,1,IntPtr.Zero,0,out need);
      if(need==0) throw new SetupError("form_not_found");
      nint p=Marshal.AllocHGlobal((int)need);
      try {
        Check(GetForm(h,LabelProfile.FormName,1,p,need,out need));
        var actual=(FormInfo)Marshal.PtrToStructure(p,typeof(FormInfo));
        // A form that already exists under this name but has other dimensions is reported as a
        // conflict, not overwritten.
        if(actual.Size.W!=32000 || actual.Size.H!=19000)
          throw new SetupError("form_name_conflict");
      } finally { Marshal.FreeHGlobal(p); }
    } finally { ClosePrinter(h); }
  }
  public static void Create(InstallPlan plan) {
    // The queue always gets the fixed name, the RAW datatype and the winprint processor. The
    // driver and port come from the plan.
    var info=new PrinterInfo{Name=LabelProfile.QueueName,Driver=plan.Driver,Port=plan.Port,Processor="winprint",Datatype="RAW",Attributes=0x40,Priority=1,DefaultPriority=1};
    nint h=AddPrinter(null,2,ref info);
    if(h==IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
    // The handle is only used to confirm the queue was created; it is closed at once.
    ClosePrinter(h);
  }
  public static void Port(string port) {
    nint h=Open(LabelProfile.QueueName,true);
    try {
      uint need; GetPrinter(h,5,IntPtr.Zero,0,out need); nint buf=Marshal.AllocHGlobal((int)need);
      try {
        Check(GetPrinter(h,5,buf,need,out need));
        // Only the port changes. The other strings still point into buf, so SetPrinter runs before
        // buf is freed.
        var p=(PrinterInfo5)Marshal.PtrToStructure(buf,typeof(PrinterInfo5)); p.Port=port;
        nint next=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PrinterInfo5)));
        try { Marshal.StructureToPtr(p,next,false); Check(SetPrinter(h,5,next,0)); }
        finally { Marshal.DestroyStructure(next,typeof(PrinterInfo5)); Marshal.FreeHGlobal(next); }
      } finally { Marshal.FreeHGlobal(buf); }
    } finally { ClosePrinter(h); }
  }
  public static void RemoveOwnedCreatedQueue() {
    nint h=Open(LabelProfile.QueueName,true);
    // Deleting needs the administrative handle. The handle is still closed after the delete.
    try { Check(DeletePrinter(h)); } finally { ClosePrinter(h); }
  }
  public static int Raw(byte[] bytes,string title) {
    nint h=Open(LabelProfile.QueueName,false); uint job=0;
    bool started=false;
    try {
      DocInfo doc=new DocInfo{Name=title,Datatype="RAW"};
      // A job id of zero means the document did not start, so the id is also zero in the error
      // code when this step fails.
      job=StartDocPrinter(h,1,ref doc); if(job==0) throw new Win32Exception(Marshal.GetLastWin32Error());
      started=true;
      Check(StartPagePrinter(h)); uint written; Check(WritePrinter(h,bytes,(uint)bytes.Length,out written));
      // A short write throws here and is then rewrapped below, for example as
      // print_result_uncertain_job_12_SetupError.
      if(written!=bytes.Length) throw new SetupError("print_result_uncertain");
      Check(EndPagePrinter(h)); Check(EndDocPrinter(h)); started=false;
      return (int)job;
    } catch(Exception error) {
      // Every failure, including a partial write, becomes one code carrying the job id and the
      // exception type name. The original exception is not kept.
      throw new SetupError("print_result_uncertain_job_"+job+"_"+error.GetType().Name);
    } finally {
      // started is still true only when a step after StartDocPrinter failed, so the open document
      // is ended before the handle closes.
      if(started) EndDocPrinter(h);
      ClosePrinter(h);
    }
  }
  public static void EnsureSpooler() {
    using var controller=new ServiceController("Spooler");
    // Nothing is done when the spooler is already running. Otherwise it waits up to 30 seconds,
    // and WaitForStatus throws if that time runs out.
    if(controller.Status!=ServiceControllerStatus.Running) { controller.Start(); controller.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(30)); }
  }
}
}
