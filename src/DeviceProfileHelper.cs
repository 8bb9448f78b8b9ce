/*
 * Builds a DeviceProfile for the local Windows machine from the user's nation geo ID, WMI queries,
 * the current UI culture and a registry timestamp. GetProfile drives everything. It fills the geo
 * ID first, then runs four WMI retry loops in a fixed order: computer system, BIOS serial, product
 * identifying number, then operating system. Each loop throws WmiException after repeated empty
 * results, and the profile ends with the language and the OOBE end date. That date comes from
 * GetOobeCompleteDate, which reads a binary registry value through GetValue and GetKeyFromKeyName
 * and unpacks it as a native SYSTEMTIME. The registry helpers open keys with RegOpenKeyEx so that
 * a specific 32-bit or 64-bit view can be requested.
 */
namespace Torritix.Pla.P1.MessageClient
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Microsoft.Win32;
    using Microsoft.Win32.SafeHandles;
    using Torritix.Pla.P1.MessageClient.Exceptions;

    /// <summary>
    /// Helper class for Device profile related operations.
    /// </summary>
    internal class DeviceProfileHelper
    {
        private const int GEOCLASS_NATION = 0x0010;
        /// <summary>
        /// Number of retries allowed after failed attempts, so each WMI loop makes at most four
        /// attempts: failures push retryCount to 1, 2, 3 and 4, and only 4 &gt; 3 throws.
        /// </summary>
        private const int MaxRetryCount = 3;

        [DllImport("kernel32.dll")]
        private static extern int GetUserGeoID(int geoId);

        /// <summary>
        /// Combined bitwise in GetKeyFromKeyName: one of KeyRead or KeyWrite plus one flag choosing
        /// the 64-bit or 32-bit registry view.
        /// </summary>
        [Flags]
        private enum KeyAccess : uint
        {
            KeyRead = 131097,
            KeyWrite = 131078,
            KeyWow6464Key = 0x0100,
            KeyWow6432Key = 0x0200
        }

        /// <summary>
        /// This private enum is separate from Microsoft.Win32.RegistryView; it only decides which
        /// WOW64 flag is ORed into the access mask.
        /// </summary>
        private enum RegistryView
        {
            Registry64 = 0,
            Registry32 = 1,
        }

        /// <summary>
        /// Native date and time layout as stored in the registry.
        /// </summary>
        private struct SYSTEMTIME
        {
            /// <summary>
            /// Eight 16-bit fields laid out in sequence, so Marshal.SizeOf gives 16 bytes, the
            /// amount copied from the registry byte array; PtrToStructure maps bytes by position,
            /// so the field order must stay as it is.
            /// </summary>
            [MarshalAs(UnmanagedType.U2)]
            internal short Year;
            [MarshalAs(UnmanagedType.U2)]
            internal short Month;
            [MarshalAs(UnmanagedType.U2)]
            internal short DayOfWeek;
            [MarshalAs(UnmanagedType.U2)]
            internal short Day;
            [MarshalAs(UnmanagedType.U2)]
            internal short Hour;
            [MarshalAs(UnmanagedType.U2)]
            internal short Minute;
            [MarshalAs(UnmanagedType.U2)]
            internal short Second;
            [MarshalAs(UnmanagedType.U2)]
            internal short Milliseconds;
        }

        /// <summary>
        /// Called directly so the view flag can be passed in the access mask; it returns 0 on
        /// success and fills phkResult with the opened handle.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern int RegOpenKeyEx(UIntPtr hkey, string lpSubKey, uint ulOptions, KeyAccess samDesired, ref IntPtr phkResult);

        /// <summary>
        ///  Retrieves registry details based on key name.
        /// </summary>
        /// <param name="keyName">The key name.</param>
        /// <param name="view">Represents registry view.</param>
        /// <param name="isWritable">True if registry is writeable else false</param>
        /// <returns>RegistryKey type.</returns>
        private static RegistryKey GetKeyFromKeyName(string keyName, RegistryView view, bool isWritable)
        {
            if (keyName == null)
            {
                return null;
            }

            // Splits "HIVE\sub\path" at the first backslash; the part before it, upper-cased
            // invariantly, picks the root handle, e.g. "hkey_local_machine\SOFTWARE\X" gives top
            // "HKEY_LOCAL_MACHINE" and subkey "SOFTWARE\X".
            var idx = keyName.IndexOf('\\');
            var top = idx != -1 ? keyName.Substring(0, idx).ToUpper(CultureInfo.InvariantCulture) : keyName.ToUpper(CultureInfo.InvariantCulture);

            var hkey = UIntPtr.Zero;
            switch (top)
            {
                case "HKEY_CURRENT_USER":
                    hkey = new UIntPtr(0x80000001u);
                    break;
                case "HKEY_LOCAL_MACHINE":
                    hkey = new UIntPtr(0x80000002u);
                    break;
                case "HKEY_CLASSES_ROOT":
                    hkey = new UIntPtr(0x80000000u);
                    break;
                case "HKEY_USERS":
                    hkey = new UIntPtr(0x80000003u);
                    break;
                case "HKEY_PERFORMANCE_DATA":
                    hkey = new UIntPtr(0x80000004u);
                    break;
                case "HKEY_CURRENT_CONFIG":
                    hkey = new UIntPtr(0x80000005u);
                    break;
                case "HKEY_DYN_DATA":
                    hkey = new UIntPtr(0x80000006u);
                    break;
                default:
                    break;
            }

            // An unrecognized hive name leaves hkey at zero, so the method returns null without
            // calling the native API.
            if (hkey == UIntPtr.Zero)
            {
                return null;
            }

            // A bare hive name with no backslash yields null; this method never returns a root key
            // by itself.
            if (idx == -1 || idx == keyName.Length)
            {
                return null;
            }

            string subkey = keyName.Substring(idx + 1, keyName.Length - idx - 1);

            // For example, a read in the 32-bit view asks for KeyRead | KeyWow6432Key.
            KeyAccess access = (isWritable ? KeyAccess.KeyWrite : KeyAccess.KeyRead)
                                | (view == RegistryView.Registry32 ? KeyAccess.KeyWow6432Key : KeyAccess.KeyWow6464Key);

            IntPtr pHkey = IntPtr.Zero;

            if (RegOpenKeyEx(hkey, subkey, 0, access, ref pHkey) == 0)
            {
                // The SafeRegistryHandle is created with ownsHandle true, so disposing the
                // returned RegistryKey closes the native handle; callers must dispose it, as
                // GetValue does with using.
                return RegistryKey.FromHandle(new SafeRegistryHandle(pHkey, true));
            }

            return null;
        }

        /// <summary>
        /// Retrieves the value for the specified key and value name.
        /// </summary>
        /// <param name="key">The key of the registry.</param>
        /// <param name="valueName">Name of the value to retrieve.</param>
        /// <returns> Returns the value of the requested key</returns>
        private static object GetValue(string key, string valueName)
        {
            try
            {
                // Tries the 64-bit view first and falls back to the 32-bit view only when that
                // open returns null; the value is then read from whichever key opened.
                using (RegistryKey reg = GetKeyFromKeyName(key, RegistryView.Registry64, false) ?? GetKeyFromKeyName(key, RegistryView.Registry32, false))
                {
                    if (reg != null)
                    {
                        return reg.GetValue(valueName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every registry error is logged and turned into a null result, so callers cannot
                // tell a missing value from a failed read.
                Trace.TraceError("Error retrieving registry value: " + ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Retrieves the device/client OOBE complete date in UTC.
        /// </summary>
        /// <returns>Device/client OOBE complete date in string format.</returns>
        private static string GetOobeCompleteDate()
        {
            string claimDate = null;

            try
            {
                // The cast throws if the value is stored as a non-binary type; the surrounding
                // catch logs it and the method returns null.
                byte[] endTimeStamp = (byte[])GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\OOBE\Stats", "EndTimeStamp");
                        
                if (endTimeStamp != null)
                {
                SYSTEMTIME st = new SYSTEMTIME();
                   
                    // Copies the first 16 bytes into unmanaged memory and marshals them into
                    // SYSTEMTIME; an array shorter than 16 bytes makes Marshal.Copy throw, which
                    // the catch handles.
                    int size = Marshal.SizeOf(st);
                    IntPtr ptr = Marshal.AllocHGlobal(size);
                    Marshal.Copy(endTimeStamp, 0, ptr, size);
                    st = (SYSTEMTIME)Marshal.PtrToStructure(ptr, st.GetType());
                    Marshal.FreeHGlobal(ptr);
                    // DayOfWeek is not used; out-of-range parts such as a zero month make the
                    // DateTime constructor throw, leaving claimDate null.
                    DateTime dt = new DateTime(st.Year, st.Month, st.Day, st.Hour, st.Minute, st.Second, st.Milliseconds);
                    // The DateTime has Unspecified kind, which ToUniversalTime treats as local
                    // time before converting; the result keeps milliseconds in the fixed
                    // "yyyy-MM-dd HH:mm:ss.fff" layout.
                    claimDate = dt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff");
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error getting OOBE Complete date: " + ex.ToString());
            }

            return claimDate;
        }

        /// <summary>
        /// Gets the device profile. 
        /// </summary>
        /// <returns>
        /// Device Profile details.
        /// </returns>
        public static DeviceProfile GetProfile()
        {
            // These two variables are reused by all four loops and reset before each one.
            bool isValidResponse = false;
            int retryCount = 0;    
            DeviceProfile deviceProfile = new DeviceProfile();
            deviceProfile.OsProfile = new OsProfile();
            try
            {
                // Asks Windows for the current user's geo ID in the nation class; any failure is
                // logged and GeoId stays null.
                deviceProfile.OsProfile.GeoId = GetUserGeoID(GEOCLASS_NATION).ToString();
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Getting GeoId: {ex}");
            }
          
            // Each query is built once and reused by every attempt of its loop.
            SelectQuery deviceProfileQuery = new SelectQuery("SELECT * FROM Win32_ComputerSystem");
            SelectQuery serialNumberQuery = new SelectQuery("SELECT SerialNumber FROM Win32_BIOS");
            SelectQuery serviceTagQuery = new SelectQuery("SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct");
            SelectQuery osProfileQuery = new SelectQuery("SELECT * FROM Win32_OperatingSystem");

            // GetDeviceDetails
            while (!isValidResponse)
            {
                try
                {
                    using (ManagementObjectSearcher deviceSearch = new ManagementObjectSearcher(deviceProfileQuery))
                    {
                        // When several objects are returned, each one overwrites the fields, so
                        // the last one wins; item.Get() loads the object's properties before they
                        // are read.
                        foreach (ManagementObject item in deviceSearch.Get())
                        {
                            item.Get();
                            // A null WMI property makes ToString throw; the catch logs it and the
                            // empty check below counts the attempt as failed.
                            deviceProfile.Manufacturer = item["Manufacturer"].ToString();
                            deviceProfile.Model = item["Model"].ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("{0}|{1}|{2}", deviceProfile.Manufacturer, deviceProfile.Model, ex);
                }

                // Both manufacturer and model must be non-empty for this step to succeed.
                if (string.IsNullOrEmpty(deviceProfile.Manufacturer) || string.IsNullOrEmpty(deviceProfile.Model))
                {
                    isValidResponse = false;
                    retryCount = retryCount + 1;
                }
                else
                {
                    isValidResponse = true;
                }

                // Attempts follow each other with no delay; the exception leaves GetProfile, so
                // the later steps never run.
                if (!isValidResponse && retryCount > MaxRetryCount)
                {
                    throw new WmiException("Failed to retrieve device profile details. Manufacturer detail is null");
                }
            }

            // Get Serial Number
            isValidResponse = false;
            // Reset so that each loop gets its own attempt budget.
            retryCount = 0;
            while (!isValidResponse)
            {
                try
                {
                    using (ManagementObjectSearcher serialNumberSearch = new ManagementObjectSearcher(serialNumberQuery))
                    {
                        foreach (ManagementObject item in serialNumberSearch.Get())
                        {
                            deviceProfile.SerialNumber = item["SerialNumber"].ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                }

                if (string.IsNullOrEmpty(deviceProfile.SerialNumber))
                {
                    isValidResponse = false;
                    retryCount = retryCount + 1;
                }
                else
                {
                    isValidResponse = true;
                }

                if (!isValidResponse && retryCount > MaxRetryCount)
                {
                    throw new WmiException("Failed to retrieve device profile detail. Device Serial number is null");
                }
            }

            // Get ServiceTag
            isValidResponse = false;
            retryCount = 0;
            while (!isValidResponse)
            {
                try
                {
                    using (ManagementObjectSearcher serviceTagSearch = new ManagementObjectSearcher(serviceTagQuery))
                    {
                        foreach (ManagementObject item in serviceTagSearch.Get())
                        {
                            // Uses a cast instead of ToString, so a null IdentifyingNumber stays
                            // null and fails the check rather than throwing.
                            deviceProfile.ServiceTag = (string)item["IdentifyingNumber"];
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                }

                if (string.IsNullOrEmpty(deviceProfile.ServiceTag))
                {
                    isValidResponse = false;
                    retryCount = retryCount + 1;
                }
                else
                {
                    isValidResponse = true;
                }

                if (!isValidResponse && retryCount > MaxRetryCount)
                {
                    throw new WmiException("Failed to retrieve device profile details. Device service tag is null");
                }
            }

            // GetOsDetails
            isValidResponse = false;
            retryCount = 0;
            while (!isValidResponse)
            {
                try
                {
                    using (ManagementObjectSearcher osProfileSearch = new ManagementObjectSearcher(osProfileQuery))
                    {
                        foreach (ManagementObject item in osProfileSearch.Get())
                        {
                            item.Get();
                            deviceProfile.OsProfile.OsVersion = item["Version"].ToString();
                            deviceProfile.OsProfile.OSSKU = item["OperatingSystemSKU"].ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("{0}|{1}|{2}", deviceProfile.OsProfile.OsVersion, deviceProfile.OsProfile.OSSKU, ex);
                }

                // Unlike the first loop, this check uses &&, so either a version or a SKU is
                // enough for success.
                if (string.IsNullOrEmpty(deviceProfile.OsProfile.OsVersion) && string.IsNullOrEmpty(deviceProfile.OsProfile.OSSKU))
                {
                    isValidResponse = false;
                    retryCount = retryCount + 1;
                }
                else
                {
                    isValidResponse = true;
                }

                if (!isValidResponse && retryCount > MaxRetryCount)
                {
                    throw new WmiException("Failed to retrieve device profile derails. Device OS detail is null");
                }
            }

            try
            {
                // Records the UI culture name of the calling thread, such as "en-US".
                deviceProfile.OsProfile.OsLanguage = Thread.CurrentThread.CurrentUICulture.Name;
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }

            try
            {
                // GetOobeCompleteDate catches its own errors and returns null, so OobeDate is null
                // when the registry value is missing or unreadable.
                deviceProfile.OsProfile.OobeDate = GetOobeCompleteDate();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Oobe date exception : {0}", ex);
            }

            return deviceProfile;
        }
    }
}
