using Microsoft.Win32;
using System;
using System.Linq;

namespace BRIVAZA
{
    /// <summary>
    /// Provides facilities for determining and for setting whether a device uses the full SN.
    /// </summary>
    class FullSNUtil
    {
        // points to path where devices are stored/cached from dispatch, would be updated upon receiving and msg from dispatch.
        private static string _deviceKeyPath;

        /// <summary>
        /// HKLM + "_deviceKeyPath"
        /// </summary>
        static FullSNUtil()
        {
            // The static constructor runs once, so every instance shares this HKLM-relative path;
            // the result of set64BitPath is inserted between "Software\" and the vendor key.
            _deviceKeyPath = @"Software\" + Utilities.set64BitPath() + @"IXVEVO\HPActiveSupport\Devices";
            // When either flag is set, the alternate Devices key replaces the default path
            // entirely.
            if (Utilities.isHPSA7 || Utilities.isHPSA6)
                _deviceKeyPath =
                @"Software\" + Utilities.set64BitPath() + @"IXVEVO\HPWarrantyChecker\Devices";
        }


        /// <summary>
        /// Determines whether the device has a full serial number registered that differs from its serial number.
        /// </summary>
        /// <param name="fullSN"></param>
        /// <returns></returns>
        public bool UseFullSN(out string fullSN)
        {
            fullSN = string.Empty;
            // Only 10-character serials are looked up. Null or any other length means no full
            // serial, and fullSN stays empty.
            if (_sn == null || _sn.Length != 10)
                return false;

            RegistryKey deviceKey = null;
            try
            {
                // Remote devices are read from the current user's hive and all others from the
                // machine-wide key. The choice is fixed when the object is constructed.
                if (_isRemoteDevice)
                {
                    deviceKey = Registry.CurrentUser.OpenSubKey(@"Software\IXVEVO\HPSF\Devices\");
                }
                else
                {
                    deviceKey = Registry.LocalMachine.OpenSubKey(_deviceKeyPath);
                }
                // A missing key, or one with no device subkeys, means there is no full serial to
                // use.
                if (deviceKey == null || deviceKey.SubKeyCount == 0)
                {
                    return false;
                }
                string sn = string.Empty;

                // The name match ignores case. Registry key names are case-insensitive, so opening
                // with _sn as given finds the same subkey.
                if (deviceKey.GetSubKeyNames().Contains(_sn, StringComparer.OrdinalIgnoreCase))
                    sn = _sn;
                if (sn != string.Empty)
                {
                    RegistryKey subKey = deviceKey.OpenSubKey(sn);
                    string type = (subKey.GetValue("ProductType", "")).ToString();
                    // A missing or empty ProductType is handled the same as "1".
                    if (string.IsNullOrEmpty(type) || type.Equals("1"))
                    {
                        string fullSerial = (subKey.GetValue("FullSerialNumber", "")).ToString();
                        // The comparison is exact and case-sensitive, so a stored value differing
                        // from _sn only in case is still returned as the full serial.
                        if (!string.IsNullOrEmpty(fullSerial) && !fullSerial.Equals(_sn))
                        {
                            fullSN = fullSerial;
                            return true;
                        }
                    }
                    subKey.Close();
                }
            }
            catch (Exception ex)
            {
                // Any registry failure is only logged, and the method falls through to return
                // false.
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Exception in UseFullSN: " + ex.Message,
                        IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                }
            }
            finally
            {
                if (deviceKey != null)
                    deviceKey.Close();
            }
            return false;
        }

        private readonly string _sn;
        private bool _isRemoteDevice;

        public FullSNUtil(string sn)
        {
            _sn = sn;
            // Remoteness is decided once here; later registry changes are not seen by this
            // instance.
            _isRemoteDevice = IsRemoteDevice();
        }

        /// <summary>
        /// Provides the ability to set whether a device uses the full SN.  This is currently intended for developer use only
        /// </summary>
        /// <param name="useFullSerial"></param>
        /// <returns></returns>
        public bool SetUseFullSerial(bool useFullSerial, bool regWriteAbleCheck = false)
        {
            RegistryKey deviceKey = null;

            try
            {
                if (_isRemoteDevice)
                {
                    deviceKey = Registry.CurrentUser.OpenSubKey(@"Software\IXVEVO\HPSF\Devices\" + _sn, true);
                }
                else
                {
                    deviceKey = Registry.LocalMachine.OpenSubKey(_deviceKeyPath + @"\" + _sn, true);
                }

                // With regWriteAbleCheck set, nothing is written. The result only reports whether
                // the device key could be opened for writing.
                if (!regWriteAbleCheck)
                {
                    // Stored as the string "true" or "false", not as a numeric value.
                    deviceKey.SetValue("UseFullSerial", useFullSerial ? "true" : "false");

                    // For remote devices the value is also mirrored into the machine-wide key, but
                    // only when that key exists.
                    if (_isRemoteDevice)
                    {
                        RegistryKey hklmKey = Registry.LocalMachine.OpenSubKey(_deviceKeyPath + @"\" + _sn, true);
                        if (hklmKey != null)
                        {
                            hklmKey.SetValue("UseFullSerial", useFullSerial ? "true" : "false");
                            hklmKey.Close();
                        }
                    }
                }
                return deviceKey != null;
            }
            catch
            {
                // Any failure, including lack of write access or a missing key, yields false.
                return false;
            }
            finally
            {
                if (deviceKey != null)
                    deviceKey.Close();
            }
        }

        /// <summary>
        /// Determines whether the serial number is a remote device as defined by the SoftPaq
        /// Download Manager and DPF
        /// </summary>
        /// <returns>true if the device is remote and false otherwise.</returns>
        private bool IsRemoteDevice()
        {
            try
            {
                // A device is remote when a subkey named after its serial exists under the current
                // user's Devices key. Any error counts as not remote.
                string keyPath = @"Software\IXVEVO\HPSF\Devices\" + _sn;

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
                {
                    return key != null;
                }
            }
            catch
            {
            }

            return false;
        }

    }
}
