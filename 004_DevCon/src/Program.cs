/*
 * Installs, updates or removes a Plug and Play driver for one hardware ID through SetupAPI and
 * newdev.dll. Main checks for four arguments and sends all console output to the log file named by
 * the fourth. It then calls UninstallDriver, or, for install, tries UpdateDriver first and falls
 * back to InstallDriver, which creates and registers a new devnode carrying the hardware ID before
 * pointing it at the INF. Failures are reported through HandleWin32Error, which reads the last
 * Win32 error left by the preceding native call, so it must run right after that call. The exit
 * code carries the outcome: zero, a negative status, a Win32 error code or an exception HResult.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.ComponentModel;

namespace DevCon
{
    class Program
    {

        #region P/Invoke structs, enums and methods

        /// <summary>
        /// Managed mirror of SetupAPI's device-information element. Being a class, it is passed to
        /// native code by reference, so the functions fill this same instance and later calls read
        /// what they wrote.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class SP_DEVINFO_DATA
        {
            /// <summary>
            /// SetupAPI checks this size against its own struct size, so it must be set before the
            /// first call that takes the instance.
            /// </summary>
            internal int cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
            internal Guid classGuid = Guid.Empty;
            /// <summary>
            /// Filled in by native code; stays zero until a SetupDi call writes it.
            /// </summary>
            internal int devInst = 0;
            internal IntPtr reserved = IntPtr.Zero;
        }

        /// <summary>
        /// Capacity of the class-name buffer in characters; the same value is passed as the buffer
        /// size.
        /// </summary>
        private const int MAX_CLASS_NAME_LEN = 32;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        /// <summary>
        /// Property index for the hardware-ID multi-string, used both when writing it and when
        /// matching devices.
        /// </summary>
        private const int SPDRP_HARDWAREID = 1;
        /// <summary>
        /// Asks SetupAPI to treat the given name as a base and generate a unique device instance ID
        /// from it.
        /// </summary>
        private const int DICD_GENERATE_ID = 0x00000001;

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetINFClass(
            string infName,
            ref Guid ClassGuid,
            StringBuilder ClassName,
            int ClassNameSize,
            int RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern IntPtr SetupDiCreateDeviceInfoList(
            ref Guid ClassGuid,
            IntPtr hwndParent);

        [DllImport("Setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiCreateDeviceInfo(
            IntPtr DeviceInfoSet,
            string DeviceName,
            ref Guid ClassGuid,
            string DeviceDescription,
            IntPtr hwndParent,
            int CreationFlags,
            SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiSetDeviceRegistryProperty(
            IntPtr DeviceInfoSet,
            SP_DEVINFO_DATA DeviceInfoData,
            int Property,
            string PropertyBuffer,
            int PropertyBufferSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryProperty(
            IntPtr DeviceInfoSet,
            SP_DEVINFO_DATA DeviceInfoData,
            int Property,
            out int PropertyType,
            IntPtr PropertyBuffer,
            int PropertyBufferSize,
            out int RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(
            IntPtr DeviceInfoSet);

        /// <summary>
        /// Install-function codes for SetupDiCallClassInstaller: one registers a created element as
        /// a devnode, the other removes a device.
        /// </summary>
        private const int DIF_REGISTERDEVICE = 0x00000019;
        private const int DIF_REMOVE = 0x00000005;

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(
            int InstallFunction,
            IntPtr DeviceInfoSet,
            SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// Makes UpdateDriverForPlugAndPlayDevices install from the given INF even when the current
        /// driver is a better match.
        /// </summary>
        const int FLAG_FORCE = 0x1;
        [DllImport("newdev.dll", SetLastError = true)]
        private static extern bool UpdateDriverForPlugAndPlayDevices(
            IntPtr hwndParent,
            byte[] HardwareId,
            byte[] FullInfPath,
            int InstallFlags,
            ref bool bRebootRequired);

        /// <summary>
        /// Limits SetupDiGetClassDevs to devices currently present.
        /// </summary>
        const int DIGCF_PRESENT = 0x2;
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(
            ref Guid ClassGuid,
            IntPtr Enumerator,
            IntPtr hwndParent,
            int Flags
        );

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(
            IntPtr DeviceInfoSet,
            int DeviceIndex,
            SP_DEVINFO_DATA DeviceInfoData
        );

        #endregion P/Invoke structs, enums and methods

        #region helper functions

        /// <summary>
        /// Returns the last Win32 error code of the most recent SetLastError P/Invoke and logs it
        /// only when non-zero. Callers treat a zero result as "failed without a Win32 error" and
        /// pick their own status code.
        /// </summary>
        private static int HandleWin32Error(string functionName)
        {
            Win32Exception lastError = new Win32Exception(Marshal.GetLastWin32Error());
            if (lastError.NativeErrorCode != 0)
            {
                Console.WriteLine(string.Format("DevCon: {0} failed, Win32Error={1} ({2})",
                    functionName,
                    lastError.NativeErrorCode,
                    lastError.Message));
            }
            return lastError.NativeErrorCode;
        }

        #endregion helper functions

        #region complex P/Invoke using functions

        /// <summary>
        /// Creates a new device element for the INF's class, gives it the hardware ID, registers it
        /// as a devnode and then installs the INF's driver on it. The attribute lets the catch
        /// block see AccessViolationException from native code instead of the process ending,
        /// turning it into a false result.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private static bool InstallDriver(string inf, string hwID, ref bool rebootRequired)
        {
            // Get GUID from inf file
            StringBuilder ClassName = new StringBuilder(MAX_CLASS_NAME_LEN);
            Guid ClassGUID = Guid.Empty;
            // First check if inffile is valid
            try
            {
                // Reads the class GUID and class name from the INF; the GUID becomes the class of
                // the list and of the new element.
                if (!SetupDiGetINFClass(inf, ref ClassGUID, ClassName, MAX_CLASS_NAME_LEN, 0))
                {
                    HandleWin32Error("SetupDiGetINFClass");
                    return false;
                }

                // Create the container for the to-be-created Device Information Element.
                IntPtr devInfo = SetupDiCreateDeviceInfoList(ref ClassGUID, IntPtr.Zero);
                // SetupAPI signals failure here with INVALID_HANDLE_VALUE, not a null handle.
                if (devInfo == INVALID_HANDLE_VALUE)
                {
                    HandleWin32Error("SetupDiCreateDeviceInfoList");
                    return false;
                }

                // Now create the element.
                // Use the Class GUID and Name from the INF file.
                SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA();
                // The class name is passed as the device name; with DICD_GENERATE_ID it only seeds
                // the generated instance ID.
                if (!SetupDiCreateDeviceInfo(devInfo,
                       ClassName.ToString(),
                       ref ClassGUID,
                       null,
                       IntPtr.Zero,
                       DICD_GENERATE_ID,
                       devInfoData))
                {
                    SetupDiDestroyDeviceInfoList(devInfo);
                    HandleWin32Error("SetupDiCreateDeviceInfo");
                    return false;
                }

                // Add the HardwareID to the Device's HardwareID property, a multi-string: the ID,
                // its NUL and the NUL that ends the list (the marshaller adds the last).
                if (!SetupDiSetDeviceRegistryProperty(devInfo,
                    devInfoData,
                    SPDRP_HARDWAREID,
                    hwID + "\0",
                    hwID.Length + 2))
                {
                    // The byte count passed above is hwID.Length + 2 because the string is
                    // marshalled as ANSI, one byte per character: a 7-character ID gives 9 bytes,
                    // seven characters and two NULs.
                    SetupDiDestroyDeviceInfoList(devInfo);
                    HandleWin32Error("SetupDiSetDeviceRegistryProperty");
                    return false;
                }

                // Transform the registry element into an actual devnode
                // in the PnP HW tree.
                if (!SetupDiCallClassInstaller(DIF_REGISTERDEVICE,
                   devInfo,
                   devInfoData))
                {
                    SetupDiDestroyDeviceInfoList(devInfo);
                    HandleWin32Error("SetupDiCallClassInstaller");
                    return false;
                }

                // ok now we can finally do the actual work:
                // UpdateDriverForPlugAndPlayDevices uses the hardware id in ascii
                ASCIIEncoding encoding = new ASCIIEncoding();

                // Both strings go in as NUL-terminated ASCII byte arrays. The call sets
                // rebootRequired when the system needs a restart.
                if (!UpdateDriverForPlugAndPlayDevices(
                           IntPtr.Zero,
                           encoding.GetBytes(hwID + "\0"),
                           encoding.GetBytes(inf + "\0"),
                           FLAG_FORCE,
                           ref rebootRequired))
                {
                    // Removes the devnode registered just above so no driverless device stays
                    // behind after the driver install fails.
                    SetupDiCallClassInstaller(DIF_REMOVE, devInfo, devInfoData);
                    return false;
                }

                SetupDiDestroyDeviceInfoList(devInfo);

                return true;
            }
            catch (AccessViolationException avex)
            {
                Console.WriteLine(string.Format("DevCon: {0} {1}",
                    "InstallDriver",
                    avex));

                return false;
            }
        }

        /// <summary>
        /// Updates the driver of devices already carrying the hardware ID. When none exists the
        /// call fails, and Main then falls back to InstallDriver.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private static bool UpdateDriver(string inf, string hwID, ref bool rebootRequired)
        {
            try
            {
                ASCIIEncoding encoding = new ASCIIEncoding();
                return UpdateDriverForPlugAndPlayDevices(
                   IntPtr.Zero,
                   encoding.GetBytes(hwID + "\0"),
                   encoding.GetBytes(inf + "\0"),
                   FLAG_FORCE,
                   ref rebootRequired);
            }
            catch (AccessViolationException avex)
            {
                Console.WriteLine(string.Format("DevCon: {0} {1}",
                    "UpdateDriver",
                    avex));

                return false;
            }
        }

        /// <summary>
        /// Removes every present device of the INF's class whose hardware ID starts with hwID. The
        /// INF is used only for its class GUID. Returns true even when no device matched.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private static bool UninstallDriver(string inf, string hwID)
        {
            // Get GUID from inf file
            StringBuilder ClassName = new StringBuilder(MAX_CLASS_NAME_LEN);
            Guid ClassGUID = Guid.Empty;
            // First check if inffile is valid

            try
            {
                if (!SetupDiGetINFClass(inf, ref ClassGUID, ClassName, MAX_CLASS_NAME_LEN, 0))
                {
                    HandleWin32Error("SetupDiGetINFClass");
                    return false;
                }

                // Get the list of currently installed devices of this particular class.
                IntPtr devInfo = SetupDiGetClassDevs(ref ClassGUID,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    DIGCF_PRESENT);
                if (devInfo == INVALID_HANDLE_VALUE)
                {
                    HandleWin32Error("SetupDiGetClassDevs");
                    return false;
                }

                SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA();
                string readHardwareID = string.Empty;
                // The same devInfoData instance is refilled at each index. The loop ends when
                // SetupDiEnumDeviceInfo returns false past the last device.
                for (int deviceIndex = 0; SetupDiEnumDeviceInfo(devInfo, deviceIndex, devInfoData); ++deviceIndex)
                {
                    readHardwareID = GetStringProperty(devInfo, devInfoData, SPDRP_HARDWAREID);
                    // The read string holds the whole multi-string, so StartsWith tests only the
                    // first hardware ID. It is a prefix match: hwID "ROOT\A" also matches
                    // "ROOT\AB".
                    if (!string.IsNullOrEmpty(readHardwareID) && readHardwareID.StartsWith(hwID))
                    {
                        // Transform the found device into a non-present device.
                        // That is where the actual removal occurs.
                        if (!SetupDiCallClassInstaller(DIF_REMOVE,
                               devInfo,
                               devInfoData))
                        {
                            SetupDiDestroyDeviceInfoList(devInfo);
                            HandleWin32Error("SetupDiCallClassInstaller");
                            return false;
                        }
                    }
                }

                // We're done here; cleanup.
                SetupDiDestroyDeviceInfoList(devInfo);

                return true;
            }
            catch (AccessViolationException avex)
            {
                Console.WriteLine(string.Format("DevCon: {0} {1}",
                    "UninstallDriver",
                    avex));

                return false;
            }
        }

        /// <summary>
        /// Reads a device registry property in two calls: the first, with no buffer, only reports
        /// the size; the second fills a buffer of that size. Returns null when the size is zero or
        /// the second call fails.
        /// </summary>
        private static string GetStringProperty(IntPtr hdevinfo, SP_DEVINFO_DATA data, int property)
        {
            int propertyType;
            int requiredSize;

            // determine required length
            SetupDiGetDeviceRegistryProperty(
                hdevinfo,
                data,
                property,
                out propertyType,
                IntPtr.Zero,
                0,
                out requiredSize);

            // A zero size means the property is absent or unreadable, so no buffer is allocated.
            if (requiredSize == 0)
                return null;

            // now prepare buffer
            IntPtr propertyBuffer = Marshal.AllocCoTaskMem(requiredSize);
            try
            {
                if (!SetupDiGetDeviceRegistryProperty(
                    hdevinfo,
                    data,
                    property,
                    out propertyType,
                    propertyBuffer,
                    requiredSize,
                    out requiredSize))
                {
                    HandleWin32Error("SetupDiGetDeviceRegistryProperty");
                    return null;
                }

                // The length is the byte count SetupAPI reported, so embedded NULs are kept: a
                // buffer "ID\0\0" yields a 4-character string.
                return Marshal.PtrToStringAnsi(propertyBuffer, requiredSize);
            }
            finally
            {
                // Frees the buffer on every path, including the early null return.
                Marshal.FreeCoTaskMem(propertyBuffer);
            }
        }

        #endregion complex P/Invoke using functions

        /// <summary>
        /// Exit codes: 0 success, -1 too few arguments, -2 INF not found, -3 install failed without
        /// a Win32 error, -4 success but reboot required, -5 uninstall failed without a Win32
        /// error, -6 unknown action. Otherwise a Win32 error code or an exception HResult.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("DevCon: Usage: devcon.exe " +
                    "<action, e.g. install or uninstall> " +
                    "<path-to-inf-file> " +
                    "<hardware-id-to-be-installed> " +
                    "<path-to-log-file>");
                return -1;
            }

            try
            {
                // FileMode.Create truncates an existing log, so each run starts a fresh one.
                using (FileStream fs = new FileStream(args[3], FileMode.Create))
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    // From here on every Console.WriteLine, including those in the helpers, goes
                    // to the log file.
                    Console.SetOut(sw);
                    Console.WriteLine("DevCon: Action     : " + args[0]);
                    Console.WriteLine("DevCon: Path to INF: " + args[1]);
                    Console.WriteLine("DevCon: Hardware ID: " + args[2]);
                    Console.WriteLine("DevCon: Path to log: " + args[3]);

                    // A full path is needed because the INF path is handed to native functions as
                    // the INF's full path.
                    string infFilename = Path.GetFullPath(args[1]);

                    if (!File.Exists(infFilename))
                    {
                        Console.WriteLine("DevCon: File " + infFilename + " not found!");
                        return -2;
                    }

                    string hardwareID = args[2];

                    switch (args[0])
                    {
                        // Install breaks out to the shared update-then-install code below the
                        // switch.
                        case "install":
                            break;

                        case "uninstall":
                            if (UninstallDriver(infFilename, hardwareID))
                            {
                                Console.WriteLine("DevCon: Driver uninstalled successfully");
                                return 0;
                            }
                            else
                            {
                                // Reads the error left by the last native call made inside
                                // UninstallDriver.
                                int win32Error = HandleWin32Error("UninstallDriver");
                                if (win32Error != 0)
                                {
                                    return win32Error;
                                }
                                else
                                {
                                    Console.WriteLine("DevCon: No error occurred but uninstalling driver failed!");
                                    return -5;
                                }
                            }

                        default:
                            Console.WriteLine("DevCon: Unknown action '" + args[0] + "'");
                            return -6;
                    }

                    // Shared by UpdateDriver and InstallDriver, so either one can request the
                    // reboot.
                    bool rebootRequired = false;
                    if (!UpdateDriver(infFilename, hardwareID, ref rebootRequired))
                    {
                        int win32Error = HandleWin32Error("UpdateDriver");
                        if (win32Error == 0)
                        {
                            // there were no errors but update must have failed
                            Console.WriteLine("DevCon: Updating driver failed! Probably not installed?");
                        }

                        // maybe the task is to install a driver
                        if (!InstallDriver(infFilename, hardwareID, ref rebootRequired))
                        {
                            // Reads the error left by the last native call made inside
                            // InstallDriver.
                            win32Error = HandleWin32Error("InstallDriver");
                            if (win32Error != 0)
                            {
                                return win32Error;
                            }
                            else
                            {
                                Console.WriteLine("DevCon: No error occurred but installing driver failed!");
                                return -3;
                            }
                        }
                        else
                        {
                            Console.WriteLine("DevCon: Driver installed successfully");
                        }
                    }
                    else
                    {
                        Console.WriteLine("DevCon: Driver updated successfully");
                    }

                    // A required reboot overrides the success code so the caller can schedule a
                    // restart.
                    if (rebootRequired)
                    {
                        return -4;
                    }
                    return 0;
                }
            }
            catch (Exception ex)
            {
                // we are potentially in trouble, re-create the console and print the result to the console
                StreamWriter sw = new StreamWriter(Console.OpenStandardOutput());
                // The log writer was already disposed by the using blocks when the exception left
                // them, so a fresh writer on standard output with AutoFlush is set up to show the
                // message.
                sw.AutoFlush = true;
                Console.SetOut(sw);
                Console.WriteLine("DevCon: Execution failed because of unexpected exception!");
                Console.WriteLine(ex.ToString());
                // The exception's HResult becomes the exit code.
                return ex.HResult;
            }
        }
    }
}
