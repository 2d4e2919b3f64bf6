/*
 * Reinstalls and restarts a Windows service whose name contains "ibtsiva", but only when a
 * Bluetooth-class device with matching hardware IDs appears in the device list and the service
 * exists yet is not running. Main first exits if another copy of the process is running. It then
 * calls GetBluetoothDevice, which walks the SetupAPI device list and reads each Bluetooth-class
 * device's hardware IDs through GetStringPropertyForDevice. CheckError turns a nonzero Win32 error
 * into an ApplicationException for both helpers. After a match, Main waits up to five minutes for
 * the service, runs ibtsiva.exe with -remove and then -install, and asks sc.exe to start the
 * service.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Linq;
using System.ServiceProcess;
using System.Diagnostics;
using System.Windows.Forms;

namespace BTFix
{
  static class Program
  {
    private const uint DIGCF_DEFAULT = 0x00000001;
    private const uint DIGCF_PRESENT = 0x00000002;
    private const uint DIGCF_ALLCLASSES = 0x00000004;
    private const uint DIGCF_PROFILE = 0x00000008;
    private const uint DIGCF_DEVICEINTERFACE = 0x00000010;

    /// <summary>
    /// SetupDiGetDeviceRegistryPropertyW reports this code when a device has no value for the
    /// property, and GetStringPropertyForDevice returns null for it instead of throwing.
    /// </summary>
    private const UInt32 ERROR_INVALID_DATA = 13;
    /// <summary>
    /// SetupDiEnumDeviceInfo reports this once memberIndex passes the last device, which ends the
    /// scan in GetBluetoothDevice.
    /// </summary>
    private const UInt32 ERROR_NO_MORE_ITEMS = 259;
    private const uint ERROR_ELEMENT_NOT_FOUND = 1168;

    private const uint DIF_PROPERTYCHANGE = 0x00000012;

    private const uint SPDRP_HARDWAREID = 0x00000001;

    /// <summary>
    /// CheckError also compares Win32 last errors against this, since both conventions use zero for
    /// success.
    /// </summary>
    private const Int32 CR_SUCCESS = 0;

    private const int DeviceFailed = 0;
    private const int DeviceDisabled = 1;
    private const int DeviceStopping = 2;
    private const int DeviceRunning = 3;
    private const int DeviceProblem = 4;

    /// <summary>
    /// These are GetBluetoothDevice's results: 1 means a matching device was found and 99 means the
    /// whole list was scanned without a match; Main continues only on 1.
    /// </summary>
    private const int DeviceWasRemoved = 1;
    private const int DeviceNotFound = 99;

    private const int DN_HAS_PROBLEM = 0x00000400;  // OS NT: set if (Driver/Device) problem
    private const int CM_PROB_DISABLED = 22;

    private const int DN_PRIVATE_PROBLEM = 0x00008000;  // OS NT: set if CM_PROB_NEED_RESTART set
    private const int DN_STARTED = 0x00000008;  // is currently configured

    internal enum Scopes
    {
      Global = 0x00000001,
      ConfigSpecific = 0x00000002,
      ConfigGeneral = 0x00000004
    }

    internal enum StateChangeAction
    {
      Enable = 1,
      Disable,
      PropChange,
      Start,
      Stop
    }

    /// <summary>
    /// Each enumerated device's classGuid is compared with this, so only devices of this class have
    /// their hardware IDs read.
    /// </summary>
    private static Guid Bluetooth = new Guid("{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}");

    struct SP_CLASSINSTALL_HEADER
    {
      public UInt32 cbSize;
      public UInt32 InstallFunction;
    }
    /// <summary>
    /// cbSize must equal Marshal.SizeOf of this struct, which differs between 32-bit and 64-bit
    /// processes because of the IntPtr field.
    /// </summary>
    struct SP_DEVINFO_DATA
    {
      public uint cbSize;
      public Guid classGuid;
      public uint devInst;
      public IntPtr reserved;
    };
    struct SP_PROPCHANGE_PARAMS
    {
      public SP_CLASSINSTALL_HEADER ClassInstallHeader;
      public UInt32 StateChange;
      public UInt32 Scope;
      public UInt32 HwProfile;
    }

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, out SP_DEVINFO_DATA deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr handle);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet, [In] ref SP_DEVINFO_DATA deviceInfoData, [In] ref SP_PROPCHANGE_PARAMS classInstallParams, UInt32 ClassInstallParamsSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    static extern IntPtr SetupDiGetClassDevsW([In] ref Guid ClassGuid, [MarshalAs(UnmanagedType.LPWStr)] String Enumerator, IntPtr parent, UInt32 flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiChangeState(IntPtr deviceInfoSet, [In] ref SP_DEVINFO_DATA deviceInfoData);

    /// <summary>
    /// The call writes the property's full byte length to RequiredSize even when PropertyBuffer is
    /// too small to hold it.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr DeviceInfoSet, [In] ref SP_DEVINFO_DATA DeviceInfoData, UInt32 Property, out UInt32 PropertyRegDataType, IntPtr PropertyBuffer, UInt32 PropertyBufferSize, [In, Out] ref UInt32 RequiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern int CM_Get_DevNode_Status(ref int pulStatus, ref int pulProblemNumber, UInt32 dnDevInst, Int32 ulFlags);

    [STAThread]
    static void Main()
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);

      string runningProcess = Process.GetCurrentProcess().ProcessName;
      var check = Process.GetProcessesByName(runningProcess);
      // The array includes this process, so an upper bound above zero means two or more instances;
      // a single instance gives length 1 and bound 0, and the run continues.
      if (check.GetUpperBound(0) > 0) return;

      var bt = GetBluetoothDevice();
      // Any other result, including DeviceNotFound, ends the program without touching the service.
      if (bt != DeviceWasRemoved) return;
      Stopwatch timer = new Stopwatch();
      timer.Start();
      bool loop = false;

      // The loop polls every 500 ms and ends by break once the service exists, or by return when
      // it is already running or after five minutes without it appearing.
      while (!loop)
      {
        var controllers = ServiceController.GetServices();
        var trusteer = controllers.FirstOrDefault(s => s.ServiceName.ToLower().Contains("ibtsiva"));
        if (trusteer != null)
        {
          if (trusteer.Status == ServiceControllerStatus.Running) return;
          loop = true;
          break;
        }
        else
        {
          // Elapsed.Minutes is the whole-minute component, so this becomes true after five full
          // minutes.
          if (timer.Elapsed.Minutes >= 5)
          {
            timer.Stop();
            return;
          }
          System.Threading.Thread.Sleep(500);
        }
      }
      timer.Stop();

      // The service is looked up again because its status may have changed since the loop; if it
      // is running by now, nothing more is done.
      var sc = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.ToLower().Contains("ibtsiva"));
      if (sc.Status == ServiceControllerStatus.Running) return;
      var p = new Process();
      var pInfo = new ProcessStartInfo();
      pInfo.WindowStyle = ProcessWindowStyle.Hidden;
      // The process is started by bare file name, so ibtsiva.exe is resolved from the working
      // directory or PATH, with no window shown.
      pInfo.FileName = "ibtsiva.exe";
      pInfo.Arguments = "-remove";
      p.StartInfo = pInfo;
      // The remove is awaited, then the install follows after a three-second pause.
      p.Start();
      p.WaitForExit();
      p.Close();
      System.Threading.Thread.Sleep(3000);
      var p2 = new Process();
      var p2Info = new ProcessStartInfo();
      p2Info.WindowStyle = ProcessWindowStyle.Hidden;
      p2Info.FileName = "ibtsiva.exe";
      p2Info.Arguments = "-install";
      p2.StartInfo = p2Info;
      p2.Start();
      // The install is awaited, so the service is there again when sc.exe starts it.
      p2.WaitForExit();
      p2.Close();
      // sc.exe is launched but not awaited; Close only releases the Process object, and the
      // program ends while the start request may still be running.
      var p3 = new Process();
      var p3Info = new ProcessStartInfo();
      p3Info.WindowStyle = ProcessWindowStyle.Hidden;
      p3Info.FileName = "sc.exe";
      p3Info.Arguments = "start ibtsiva";
      p3.StartInfo = p3Info;
      p3.Start();
      p3.Close();
      return;
    }

    static int GetBluetoothDevice()
    {
      Guid gClass = Guid.Empty;
      IntPtr Info = IntPtr.Zero;
      SP_DEVINFO_DATA data;
      uint iMember;

      try
      {
        // An empty class GUID together with DIGCF_ALLCLASSES lists devices of all classes,
        // including ones not currently present. It returns INVALID_HANDLE_VALUE (-1) when it fails.
        Info = SetupDiGetClassDevsW(ref gClass, null, IntPtr.Zero, DIGCF_ALLCLASSES);
        if (Info == new IntPtr(-1)) CheckError("SetupDiGetClassDevs");

        data = new SP_DEVINFO_DATA();
        data.cbSize = (uint)Marshal.SizeOf(data);

        // Each index from 0 upward fills data with the next device until ERROR_NO_MORE_ITEMS.
        iMember = 0;
        while (true)
        {
          bool worked = SetupDiEnumDeviceInfo(Info, iMember, out data);
          // When the call fails, ERROR_NO_MORE_ITEMS ends the loop and any other last error makes
          // CheckError throw.
          if (!worked && Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
          {
            // End of the device list
            return DeviceNotFound;
          }
          if (!worked) CheckError("SetupDiEnumDeviceInfo");
          if (data.classGuid == Bluetooth)
          {
            // Have we found the device?
            string hardwareIds = GetStringPropertyForDevice(Info, data, SPDRP_HARDWAREID);
            // The hardware ID string holds all IDs separated by nulls, so all three substrings
            // must appear but may come from different IDs in the list.
            if (hardwareIds != null && hardwareIds.Contains("USB") && hardwareIds.Contains("8087") && hardwareIds.Contains("0A2A")) return DeviceWasRemoved;
          }

          iMember++;
        }
      }
      finally
      {
        // Cleanup the device list
        if (Info != IntPtr.Zero)
        {
          SetupDiDestroyDeviceInfoList(Info);
        }
      }
    }

    /// <summary>
    /// Passing lasterror lets a caller check a code it captured earlier, since later calls can
    /// overwrite the thread's last error; -1 means the error is read now.
    /// </summary>
    static void CheckError(string message, int lasterror = -1)
    {
      int hr = lasterror == -1 ? Marshal.GetLastWin32Error() : lasterror;
      if (hr != CR_SUCCESS)
      {
        // For example, a last error of 5 from the enumeration gives "Error disabling hardware
        // device (Code 5): SetupDiEnumDeviceInfo".
        throw new ApplicationException(string.Format("Error disabling hardware device (Code {0}): {1}", hr, message));
      }
    }

    static string GetStringPropertyForDevice(IntPtr info, SP_DEVINFO_DATA devdata, uint propId)
    {
      uint cbBuf, propertyRegDataType;
      var strPtr = IntPtr.Zero;

      try
      {
        // A 512-byte buffer holds up to 256 UTF-16 characters; a longer property makes the call
        // fail with a nonzero error, and CheckError then throws.
        uint bufferSize = 512;
        strPtr = Marshal.AllocHGlobal((int)bufferSize);
        cbBuf = 0;
        bool read = SetupDiGetDeviceRegistryPropertyW(info, ref devdata, propId, out propertyRegDataType, strPtr, bufferSize, ref cbBuf);

        // convert to string
        var bufStr = new byte[cbBuf];
        // Only the cbBuf bytes reported by the call, and no more than the buffer holds, are copied.
        // For a multi-string property, those bytes include the null separators between the IDs.
        Marshal.Copy(strPtr, bufStr, 0, (int)Math.Min(cbBuf, bufferSize));

        // A successful read counts as CR_SUCCESS; otherwise the last error is captured before any
        // other call can replace it.
        var errVal = read ? CR_SUCCESS : Marshal.GetLastWin32Error();
        if (errVal == ERROR_INVALID_DATA)
        {
          // No data for this property
          return null;
        }
        CheckError("SetupDiGetDeviceProperty", errVal);

        // Encoding.Unicode decodes UTF-16LE at two bytes per character, so a cbBuf of 40 yields 20
        // characters, embedded nulls included.
        return Encoding.Unicode.GetString(bufStr);
      }
      finally
      {
        // The unmanaged buffer is freed in finally, so it is released on the null return and when
        // CheckError throws.
        if (strPtr != IntPtr.Zero) Marshal.FreeHGlobal(strPtr);
      }
    }
  }
}
