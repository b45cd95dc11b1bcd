/*
 * Gathers machine identity and warranty settings for the app, with small helpers around them.
 * getSysInformation fills the shared static PCSerialNumber and PCProductNumber from WMI. The
 * registry helpers compare a requested device serial against PCSerialNumber: the local PC is read
 * from and written to the Warranty key itself, and other devices use a subkey named by their
 * serial. Country lookups try the stored Countries value first, then the Windows Geo setting, and
 * default to US. Date helpers convert between yyyyMMdd strings, DateTime values, a binary
 * timestamp and week numbers encoded in the serial, and most methods catch their own exceptions
 * and return a fixed fallback.
 */
using System;
using System.IO;
using System.Management;
using Microsoft.Win32;
using CommonUtilities = IXVEVO.SupportFramework.Common.Utilities;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;

/*
 * Desc:	Provides various utility functions used throughout this app.
 */
namespace BRIVAZA
{
    /*
     * This class provides utility functions.
     */
    internal class Utilities
    {
        //Flag to determine if scanning for multiple devices
        public static bool isExternalSN = false;

        /// <summary>
        /// Only checked by getUser: the exact lowercase value hpwc selects HPWC, and every other
        /// value, including this default, yields HPSF.
        /// </summary>
        public static string user = "hpsf";

        //service manager dll and interface class strings
        public static string HPSupportFrameworkServiceManagerDll = "HP.SupportFramework.ServiceManager";
        public static string ServiceInterfaceClass = "HP.SupportFramework.ServiceManager.Interfaces.ServiceInterface";

        //service manager dll and interface class strings for HPSA 6
        public static string HPSupportFrameworkServiceManagerDll_6 = "HP.SupportAssistant.ServiceManager";
        public static string ServiceInterfaceClass_6 = "HP.SupportAssistant.ServiceManager.Interfaces.ServiceInterface";

        // PC serial number
        public static string PCSerialNumber;

        /// <summary>
        /// Filled from the SystemSKU property by getSysInformation; stays null until that method
        /// has run.
        /// </summary>
        public static string PCProductNumber;

        public static bool CASLDoesNotExist = false;
        private static object syncRoot = new Object();
        // Current location. This is retrieved once and then kept in a private variable.
        private static string _currentLocation = string.Empty;

        /// <summary>
        /// Eight zeros, the same width as a yyyyMMdd string. getRegWSD, getRegBoD, getWin8BoD and
        /// getSNManufactureDate return it as their fallback, and GetWarrantyDateString turns a
        /// stored value equal to it into an empty string.
        /// </summary>
        private const string defaultNonWarrantyDate = "00000000";

        /// <summary>
        /// Reads UserLocation again on every get, overwrites _currentLocation with the result and
        /// logs it when debug logging is on.
        /// </summary>
        private static string CurrentLocation
        {
            get
            {
                _currentLocation = UserLocation;
                if (CommonUtilities.DebugLog.IsDebug)
                {
                    CommonUtilities.DebugLog.LogDebugMessage("CurrentLocation: " + _currentLocation, CommonUtilities.DebugLog.IndentType.None);
                }
                return _currentLocation;
            }
        }
        /// <summary>
        /// Maps the numeric Nation id stored for the current user to a two-letter country code
        /// through a fixed table, so each call costs one registry read.
        /// </summary>
        private static string UserLocation
        {
            get
            {
                try
                {
                    // If the Geo key is missing, OpenSubKey returns null and the next line throws;
                    // the catch below turns that into US.
                    RegistryKey locationKey = Registry.CurrentUser.OpenSubKey(@"Control Panel\International\Geo");
                    // The value is stored as a string, so the switch compares text such as "244",
                    // not integers. A missing value gives null, and a null string falls through to
                    // the default case.
                    string nationId = (string)locationKey.GetValue("Nation");

                    switch (nationId)
                    {
                        case "3":
                            return "AF";
                        case "6":
                            return "AL";
                        case "8":
                            return "AD";
                        case "9":
                            return "AO";
                        case "10":
                            return "AS";
                        case "10028789":
                            return "AX";
                        case "4":
                            return "DZ";
                        case "15":
                            return "AI";
                        case "2":
                            return "AG";
                        case "11":
                            return "AR";
                        case "7":
                            return "AM";
                        case "1":
                            return "AW";
                        case "12":
                            return "AU";
                        case "14":
                            return "AT";
                        case "5":
                            return "AZ";
                        case "19":
                            return "BW";
                        case "22":
                            return "BS";
                        case "17":
                            return "BH";
                        case "23":
                            return "BD";
                        case "18":
                            return "BB";
                        case "28":
                            return "BJ";
                        case "161832258":
                            return "BQ";
                        case "29":
                            return "BY";
                        case "21":
                            return "BE";
                        case "24":
                            return "BZ";
                        case "20":
                            return "BM";
                        case "26":
                            return "BO";
                        case "27":
                            return "MM";
                        case "25":
                            return "BA";
                        case "32":
                            return "BR";
                        case "34":
                            return "BT";
                        case "35":
                            return "BG";
                        case "37":
                            return "BN";
                        case "38":
                            return "BI";
                        case "40":
                            return "KH";
                        case "39":
                            return "CA";
                        case "41":
                            return "TD";
                        case "43":
                            return "CG";
                        case "44":
                            return "CD";
                        case "47":
                            return "KY";
                        case "46":
                            return "CL";
                        case "45":
                            return "CN";
                        case "49":
                            return "CM";
                        case "273":
                            return "CW";
                        case "50":
                            return "KM";
                        case "135":
                            return "CX";
                        case "48":
                            return "CC";
                        case "51":
                            return "CO";
                        case "58":
                            return "CK";
                        case "54":
                            return "CR";
                        case "55":
                            return "CF";
                        case "56":
                            return "CU";
                        case "57":
                            return "CV";
                        case "108":
                            return "HR";
                        case "59":
                            return "CY";
                        case "75":
                            return "CZ";
                        case "61":
                            return "DK";
                        case "62":
                            return "DJ";
                        case "63":
                            return "DM";
                        case "65":
                            return "DO";
                        case "66":
                            return "EC";
                        case "67":
                            return "EG";
                        case "69":
                            return "GQ";
                        case "71":
                            return "ER";
                        case "72":
                            return "SV";
                        case "73":
                            return "ET";
                        case "70":
                            return "EE";
                        case "78":
                            return "FJ";
                        case "77":
                            return "FI";
                        case "80":
                            return "FM";
                        case "81":
                            return "FO";
                        case "84":
                            return "FR";
                        case "76":
                            return "GF";
                        case "86":
                            return "GM";
                        case "87":
                            return "GA";
                        case "88":
                            return "GE";
                        case "94":
                            return "DE";
                        case "89":
                            return "GH";
                        case "98":
                            return "GR";
                        case "90":
                            return "GI";
                        case "91":
                            return "GD";
                        case "93":
                            return "GL";
                        case "96":
                            return "GP";
                        case "99":
                            return "GT";
                        case "100":
                            return "GN";
                        case "101":
                            return "GY";
                        case "103":
                            return "HT";
                        case "106":
                            return "HN";
                        case "104":
                            return "HK";
                        case "109":
                            return "HU";
                        case "110":
                            return "IS";
                        case "113":
                            return "IN";
                        case "114":
                            return "IO";
                        case "111":
                            return "ID";
                        case "116":
                            return "IR";
                        case "119":
                            return "CI";
                        case "121":
                            return "IQ";
                        case "68":
                            return "IE";
                        case "117":
                            return "IL";
                        case "118":
                            return "IT";
                        case "124":
                            return "JM";
                        case "122":
                            return "JP";
                        case "126":
                            return "JO";
                        case "137":
                            return "KZ";
                        case "129":
                            return "KE";
                        case "131":
                            return "KP";
                        case "133":
                            return "KI";
                        case "134":
                            return "KR";
                        case "136":
                            return "KW";
                        case "130":
                            return "KG";
                        case "138":
                            return "LA";
                        case "140":
                            return "LV";
                        case "139":
                            return "LB";
                        case "141":
                            return "LT";
                        case "142":
                            return "LR";
                        case "145":
                            return "LI";
                        case "146":
                            return "LS";
                        case "147":
                            return "LU";
                        case "148":
                            return "LY";
                        case "199":
                            return "MH";
                        case "151":
                            return "MO";
                        case "149":
                            return "MG";
                        case "167":
                            return "MY";
                        case "160":
                            return "MU";
                        case "165":
                            return "MV";
                        case "166":
                            return "MX";
                        case "152":
                            return "MD";
                        case "156":
                            return "MW";
                        case "158":
                            return "MC";
                        case "154":
                            return "MN";
                        case "155":
                            return "MS";
                        case "157":
                            return "ML";
                        case "159":
                            return "MA";
                        case "162":
                            return "MR";
                        case "163":
                            return "MT";
                        case "176":
                            return "NL";
                        case "168":
                            return "MZ";
                        case "169":
                            return "AN";
                        case "170":
                            return "NC";
                        case "178":
                            return "NP";
                        case "180":
                            return "NR";
                        case "183":
                            return "NZ";
                        case "182":
                            return "NI";
                        case "173":
                            return "NE";
                        case "175":
                            return "NG";
                        case "52":
                            return "MP";
                        case "177":
                            return "NO";
                        case "164":
                            return "OM";
                        case "190":
                            return "PK";
                        case "161498099":
                            return "PS";
                        case "192":
                            return "PA";
                        case "194":
                            return "PG";
                        case "185":
                            return "PY";
                        case "187":
                            return "PE";
                        case "195":
                            return "PW";
                        case "196":
                            return "GW";
                        case "201":
                            return "PH";
                        case "191":
                            return "PL";
                        case "193":
                            return "PT";
                        case "202":
                            return "PR";
                        case "197":
                            return "QA";
                        case "198":
                            return "RE";
                        case "200":
                            return "RO";
                        case "203":
                            return "RU";
                        case "204":
                            return "RW";
                        case "207":
                            return "KN";
                        case "208":
                            return "SC";
                        case "210":
                            return "SN";
                        case "214":
                            return "SM";
                        case "276":
                            return "SS";
                        case "30967":
                            return "SX";
                        case "218":
                            return "LC";
                        case "248":
                            return "VC";
                        case "259":
                            return "WS";
                        case "205":
                            return "SA";
                        case "215":
                            return "SG";
                        case "143":
                            return "SK";
                        case "212":
                            return "SI";
                        case "213":
                            return "SL";
                        case "30":
                            return "SB";
                        case "209":
                            return "ZA";
                        case "216":
                            return "SO";
                        case "217":
                            return "ES";
                        case "219":
                            return "SD";
                        case "42":
                            return "LK";
                        case "181":
                            return "SR";
                        case "220":
                            return "SJ";
                        case "221":
                            return "SE";
                        case "222":
                            return "SY";
                        case "223":
                            return "CH";
                        case "232":
                            return "TG";
                        case "237":
                            return "TW";
                        case "228":
                            return "TJ";
                        case "227":
                            return "TH";
                        case "7299303":
                            return "TL";
                        case "225":
                            return "TT";
                        case "231":
                            return "TO";
                        case "233":
                            return "ST";
                        case "234":
                            return "TN";
                        case "235":
                            return "TR";
                        case "236":
                            return "TV";
                        case "238":
                            return "TM";
                        case "239":
                            return "TZ";
                        case "229":
                            return "TC";
                        case "240":
                            return "UG";
                        case "241":
                            return "UA";
                        case "224":
                            return "AE";
                        case "242":
                            return "GB";
                        case "244":
                            return "US";
                        case "245":
                            return "BF";
                        case "246":
                            return "UY";
                        case "247":
                            return "UZ";
                        case "174":
                            return "VU";
                        case "206":
                            return "PM";
                        case "249":
                            return "VE";
                        case "251":
                            return "VN";
                        case "250":
                            return "VG";
                        case "252":
                            return "VI";
                        case "253":
                            return "VA";
                        case "254":
                            return "NA";
                        case "257":
                            return "EH";
                        case "260":
                            return "SZ";
                        case "261":
                            return "YE";
                        case "263":
                            return "ZM";
                        case "264":
                            return "ZW";
                        case "270":
                            return "ME";
                        case "271":
                            return "RS";
                        case "301":
                            return "AQ";
                        case "306":
                            return "BV";
                        case "315":
                            return "FK";
                        case "318":
                            return "PF";
                        case "319":
                            return "TF";
                        case "322":
                            return "GU";
                        case "324":
                            return "GG";
                        case "325":
                            return "HM";
                        case "328":
                            return "JE";
                        case "330":
                            return "MQ";
                        case "331":
                            return "YT";
                        case "335":
                            return "NU";
                        case "336":
                            return "NF";
                        case "339":
                            return "PN";
                        case "342":
                            return "GS";
                        case "343":
                            return "SH";
                        case "347":
                            return "TK";
                        case "352":
                            return "WF";
                        case "15126":
                            return "IM";
                        case "19618":
                            return "MK";
                        case "31706":
                            return "MF";
                        case "161832015":
                            return "BL";
                        case "161832256":
                            return "UM";
                        // Any id not listed above ends here, so an unknown or missing region still
                        // yields a usable code rather than an empty string.
                        default:
                            return "US";
                    }
                }
                catch (Exception)
                {
                    // return default no matter what happen
                    return "US";
                }
            }
        }

        /// <summary>
        /// Return it from base setting(SA folder:RegKey) based on the serial number, if no such information or not there, return current location.
        /// </summary>
        internal static string GetCountryBySN(string deviceSN = null)
        {
            // The local machine's data is stored directly in the Warranty key, so passing the PC's
            // own serial is treated like passing nothing, which avoids looking for a subkey named
            // after it.
            if (deviceSN != null && deviceSN == Utilities.PCSerialNumber) //never use deviceSN for local PC
            {
                deviceSN = null;
            }

            // Filled by GetBaseCountryCode. It can come back empty even on success, so it is
            // checked for emptiness before use.
            string countryCode;
            // Order of preference: the first code in the stored Countries value, then the Windows
            // region. A false return or an empty code both fall through to CurrentLocation.
            if (GetBaseCountryCode(deviceSN, out countryCode))
            {
                if (!String.IsNullOrEmpty(countryCode))
                {
                    return countryCode;
                }
            }

            //else by default return the user's location
            return CurrentLocation;
        }

        /// <summary>
        /// Get the base setting getBaseCountryCode and returns true if successful other wise return false.
        /// </summary>
        internal static bool GetBaseCountryCode(string deviceSN, out string countryCode)
        {
            // Opened inside the try so that the finally block can close it on every path,
            // including the early false return.
            RegistryKey reg = null;
            // Set before anything can fail so the out parameter is always assigned. Callers see an
            // empty string whenever no code could be read.
            countryCode = "";
            try
            {
                
                // get reg. value specific to the device
                reg = string.IsNullOrEmpty(deviceSN) ? Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + set64BitPath() + "HP\\HPActiveSupport\\HPSF\\Warranty") : Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + set64BitPath() + "HP\\HPActiveSupport\\HPSF\\Warranty\\" + deviceSN);
                // A missing key, whether the root Warranty key or a device subkey, skips to the
                // final return false, so GetCountryBySN falls back to the region setting.
                if (reg != null)
                {
                    // GetValue returns null when the Countries value is absent; any stored type is
                    // accepted here because ToString is applied afterwards.
                    var data = reg.GetValue("Countries");
                    if (data == null) //indicate there is no such value
                    {
                        return false;
                    }
                    // Example: a value that begins with "GB,GB,N" yields GB, because only the
                    // first two characters are taken. No check is made that they form a real code.
                    string countries = data.ToString(); //format like: "US,US,Y,20150122181000|GB,GB,N,20150122180955|BE,BE,NS,TH,RU"
                                                        //first 2 of first code is our country code
                    if (countries.Length >= 2)
                    {
                        // A value shorter than two characters leaves countryCode empty but still
                        // returns true; GetCountryBySN then ignores the empty code and uses
                        // CurrentLocation.
                        countryCode = countries.Substring(0, 2);
                    }
                    return true;
                }
            }
            catch { }
            finally
            {
                // Runs after both the return true and the return false paths, so the handle is
                // released whether or not a code was found.
                if (reg != null) reg.Close();
            }

            // Reached when the key is missing or when opening or reading throws, since the empty
            // catch swallows every exception.
            return false;
        }
        #region Serial Number Methods
        /// <summary>
        /// Number of days added to the week-based date in getSNManufactureDate; it starts at 0
        /// through its backing field snDays.
        /// </summary>
        public static int SNDays
        {
            get { return snDays; }
            set { snDays = value; }
        }
        #endregion

        /// <summary>
        /// Must run before the serial comparisons in GetCountryBySN, getLastCheck and
        /// writeHPSF_Registry mean anything, since they compare against the PCSerialNumber set
        /// here. It terminates the process if the data cannot be read.
        /// </summary>
        public static void getSysInformation()
        {
            if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("++++++++++++Getting system information+++++++++++", CommonUtilities.DebugLog.IndentType.None);
            
            try
            {
                // Queries the root\wmi namespace. If several objects are returned, each one
                // overwrites the fields, so the last one wins.
                foreach (ManagementObject wmi_HW in wmiCall("wmi", "Select * from MS_SystemInformation"))
                {
                    // The indexer yields null for an empty property, and ToString on it throws;
                    // that exception reaches the catch below and ends the process.
                    PCProductNumber = wmi_HW["SystemSKU"].ToString();
                    if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("product: " + PCProductNumber, CommonUtilities.DebugLog.IndentType.None);
                    systemFamily = wmi_HW["SystemFamily"].ToString();
                    // Keeps at most 11 characters; for example, a 15-character family name is cut
                    // to its first 11, and shorter names are kept as they are.
                    if (systemFamily.Length > 11) systemFamily = systemFamily.Substring(0, 11);
                    if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("SystemFamily: " + systemFamily, CommonUtilities.DebugLog.IndentType.None);
                }
                // The serial number comes from the BIOS class in root\cimv2, a different namespace
                // from the SKU query above.
                foreach (ManagementBaseObject wmi_HW in wmiCall("cimv2", "Select * from Win32_BIOS"))
                {
                    PCSerialNumber = wmi_HW["SerialNumber"].ToString();
                    if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("serial: " + PCSerialNumber, CommonUtilities.DebugLog.IndentType.None);
                }
            }
            catch
            {
                if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("Serial number or Product number do not exist in Bios...exiting", CommonUtilities.DebugLog.IndentType.None);
                // Any failure in either query, including a null collection from wmiCall, which
                // makes the foreach throw, ends the whole process with exit code 0 rather than
                // returning to the caller.
                Environment.Exit(0);
            }
        }

        // Function that performs WMI calls
        private static ManagementObjectCollection wmiCall(string nSpace, string query)
        {
            try
            {
                // The namespace name is appended to the local root path, so "wmi" targets
                // \\localhost\root\wmi.
                System.Management.ManagementScope oMs = new System.Management.ManagementScope(@"\\localhost\root\" + nSpace);

                System.Management.ObjectQuery oQuery = new System.Management.ObjectQuery(query);
                ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(oMs, oQuery);
                // Returns the searcher's result collection; a failure while building the scope,
                // query or searcher is caught and turned into null instead.
                return searcher.Get();
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Always returns false.
        /// </summary>
        public static bool isHPSA7
        {
            get { return false; }
        }


        /// <summary>
        /// Always returns false.
        /// </summary>
        public static bool isHPSA6
        {
            get { return false; }
        }


        /// <summary>
        /// Stores a date under the name "Diags.Warranty" by loading an interop assembly from disk
        /// and calling its Set method through reflection. Every failure is logged and swallowed, so
        /// the caller cannot tell whether the date was stored.
        /// </summary>
        public static void setCASLdate(DateTime setDate)
        {
            if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("++++++++++setCASLdate()++++++++++", CommonUtilities.DebugLog.IndentType.None);

            if (CommonUtilities.DebugLog.IsDebug) 
                CommonUtilities.DebugLog.LogDebugMessage("Setting CASL Date: " + setDate.ToString(), CommonUtilities.DebugLog.IndentType.None);
            
            try
            {
                string cp = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                // On a 64-bit system the assembly is expected under Program Files (x86) on the
                // system drive, whichever Program Files folder this process reports.
                if (Is64BitSystem)
                {
                    cp = Path.GetPathRoot(System.Environment.SystemDirectory) + "Program Files (x86)";
                }
                // Two install folders are tried in a fixed order, and the first one holding the
                // assembly wins; if neither has it, the method logs and returns without storing
                // anything.
                if (File.Exists(cp + "\\HP\\Shared\\Net4.5\\Interop.hputilsLib.dll"))
                {
                    cp += "\\HP\\Shared\\Net4.5\\Interop.hputilsLib.dll";
                }
                else if (File.Exists(cp + "\\MellaDor\\Shared\\Net4.5\\Interop.hputilsLib.dll"))
                {
                    cp += "\\MellaDor\\Shared\\Net4.5\\Interop.hputilsLib.dll";
                }
                else
                {
                    if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("CASL not found!", CommonUtilities.DebugLog.IndentType.None);
                    return;
                }

                Assembly DLLAssembly = Assembly.LoadFrom(cp);
                // Passing false makes GetType return null instead of throwing when the type is
                // missing; CreateInstance then throws, and that lands in the catch below.
                Type MyType = DLLAssembly.GetType("hputilsLib.CaslCommandClass", false);

                object Instance = Activator.CreateInstance(MyType);

                MethodInfo theMethod = MyType.GetMethod("Set");

                // The Set method is called with two arguments: the setting name, then the DateTime
                // value.
                Object[] parameters = new Object[2];
                parameters[0] = "Diags.Warranty";
                parameters[1] = setDate;
                theMethod.Invoke(Instance, parameters);
            }
            catch (Exception e)
            {
                if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage(e.Message, CommonUtilities.DebugLog.IndentType.None);
            }
        }


        /// <summary>
        /// Reads the date stored under "Diags.Warranty" through the same reflection path as
        /// setCASLdate. A missing assembly, any exception or a null result all return a default
        /// HPSFDate.
        /// </summary>
        public static HPSFDate getCASLdate()
        {
            if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("++++++++++getCASLdate()++++++++++", CommonUtilities.DebugLog.IndentType.None);
            // Seeds the second argument with a default DateTime so the invoked method receives a
            // value of the right type in that slot.
            Object MyReturnResult = new DateTime();
            try
            {
                string cp = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                if (Is64BitSystem)
                {
                    cp = Path.GetPathRoot(System.Environment.SystemDirectory) + "Program Files (x86)";
                }
                // Same folder search as setCASLdate, in the same order, so both methods resolve to
                // the same assembly.
                if (File.Exists(cp + "\\HP\\Shared\\Net4.5\\Interop.hputilsLib.dll"))
                {
                    cp += "\\HP\\Shared\\Net4.5\\Interop.hputilsLib.dll";
                }
                else if (File.Exists(cp + "\\MellaDor\\Shared\\Net4.5\\Interop.hputilsLib.dll"))
                {
                    cp += "\\MellaDor\\Shared\\Net4.5\\Interop.hputilsLib.dll";
                }
                else
                {
                    if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("CASL not found!", CommonUtilities.DebugLog.IndentType.None);
                    return new HPSFDate();
                }

                Assembly DLLAssembly = System.Reflection.Assembly.LoadFrom(cp);
                Object[] parameters = null;
                try
                {
                    Type MyType = DLLAssembly.GetType("hputilsLib.CaslCommandClass", false);

                    Object Instance = System.Activator.CreateInstance(MyType);
                    MethodInfo Method = MyType.GetMethod("Get");

                    parameters = new Object[2];
                    parameters[0] = "Diags.Warranty";
                    parameters[1] = MyReturnResult;
                    // When a parameter is passed by reference, MethodInfo.Invoke copies its new
                    // value back into the arguments array, which is why the result is read from
                    // parameters[1] and not from the return value.
                    Method.Invoke(Instance, parameters);

                    MyReturnResult = parameters[1];
                    if (MyReturnResult != null)
                    {
                        if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("Get CASL returned data = " + MyReturnResult.ToString(), CommonUtilities.DebugLog.IndentType.None);
                        // The unboxing cast throws if the method wrote back anything other than a
                        // DateTime; that exception is logged by the outer catch, which returns a
                        // default HPSFDate.
                        return new HPSFDate((DateTime)MyReturnResult);
                    }
                    if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("Get CASL returned data is empty", CommonUtilities.DebugLog.IndentType.None);
                }
                finally
                {
                    // Runs after the returns inside the try, but it only clears local references
                    // and does not change the value already being returned.
                    parameters = null;
                    MyReturnResult = null;
                }
            }
            catch (Exception e)
            {
                if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("Exception in getCASLdate():" + e.Message, CommonUtilities.DebugLog.IndentType.None);

                return new HPSFDate();
            }
            // Reached when the method wrote back null, after the inner finally has run.
            return new HPSFDate();
        }


        /**
         * This function checks sum the file that is supplied to this function
         * 
         * Precondition: Assumes the file path is relative to the root of the system drive
         * Post condition: Returns a string of the checksum
         */
        public static string GetChecksum(string file)
        {
            // Returns the SHA-256 of the file as 64 uppercase hex characters. Any failure, such as
            // a missing file or denied access, returns an empty string instead.
            try
            {
                //Find the root of the system drive
                string driveroot = System.IO.Path.GetPathRoot(System.Environment.SystemDirectory + System.IO.Path.DirectorySeparatorChar);
                // The system drive root (for example C:\ from the system directory) is prepended,
                // so file must be given without a drive or leading separator.
                using (FileStream stream = File.OpenRead(driveroot + file))
                {
                    if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("Found reset file", CommonUtilities.DebugLog.IndentType.None);
                    var sha = new SHA256Managed();
                    byte[] checksum = sha.ComputeHash(stream);
                    // BitConverter writes uppercase pairs separated by dashes, such as "AB-CD";
                    // removing the dashes leaves a plain hex string twice the hash length.
                    return BitConverter.ToString(checksum).Replace("-", string.Empty);
                }
            }
            catch (Exception e)
            {
                if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("Exception in CheckSum: " + e.Message, CommonUtilities.DebugLog.IndentType.None);
                return "";
            }

        }


        /// <summary>
        /// Returns the stored Optin string, or "0" when the key or value is missing or cannot be
        /// read as a string.
        /// </summary>
        public static string getOptin()
        {
            try
            {
                    // A missing key makes OpenSubKey return null, so the next line throws and the
                    // catch returns "0".
                    RegistryKey regKey = Registry.LocalMachine.OpenSubKey(getHPActiveSupportRegPath()+"\\HPSF\\Warranty\\");
                    object data = regKey.GetValue("Optin");

                    if (data == null) //indicate there is no such value
                    {
                        return "0";
                    }
                    else
                    {
                        // A value stored as a non-string type fails this cast; the catch then
                        // returns "0" as well.
                        return (string)data;
                    }
            }
            catch
            {
                return "0";
            }
           
        }
        

        /// <summary>
        /// A missing key or value and an empty stored string all end up as the eight-zero default,
        /// so callers always receive an eight-character string or the stored text.
        /// </summary>
        public static string getRegWSD()
        {
            // readRegistryValueHKLM returns null both when the key is missing and when the value
            // is absent, which is the case handled by the else branch.
            string s = readRegistryValueHKLM(getHPActiveSupportRegPath()+"\\HPSF\\Warranty", "WSD");
            if (s != null)
            {
                if (s == "")
                {
                    s = defaultNonWarrantyDate;
                }
                return s;
            }
            else
            {
                return defaultNonWarrantyDate;
            }
        }

        /// <summary>
        /// Same pattern as getRegWSD, reading the Born_On_Date value: null or empty gives the
        /// eight-zero default.
        /// </summary>
        public static string getRegBoD()
        {
            string s = readRegistryValueHKLM(getHPActiveSupportRegPath()+"\\HPSF\\Warranty", "Born_On_Date");
            if (s != null)
            {
                if (s == "")
                {
                    s = defaultNonWarrantyDate;
                }
                return s;
            }
            else
            {
                return defaultNonWarrantyDate;
            }
        }

        /// <summary>
        /// Builds a yyyyMMdd string from the binary EndTimeStamp value, which is read in SYSTEMTIME
        /// layout: year in bytes 0-1, month in 2-3, day of week in 4-5 (skipped) and day in 6-7.
        /// </summary>
        public static string getWin8BoD()
        {
            string data = defaultNonWarrantyDate; //set it to default result
            try
            {
                string value = null;
                // A missing key or value, or a non-binary value, throws here; the catch logs it
                // and the method returns the default set above.
                byte[] bytes = (byte[])Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\OOBE\Stats", false).GetValue("EndTimeStamp");
                // Each two-byte pair is decoded by BitConverter in the machine's byte order, which
                // matches the layout on little-endian Windows.
                byte[] value1 = { bytes[0], bytes[1] };
                byte[] value2 = { bytes[2], bytes[3] };
                byte[] value4 = { bytes[6], bytes[7] };

                ushort day = BitConverter.ToUInt16(value4, 0);
                ushort month = BitConverter.ToUInt16(value2, 0);

                // Month and day are padded to two digits with D2 and the year is not padded; for
                // example, month 3 becomes "03", giving a four-digit year followed by "03" and a
                // two-digit day.
                value = BitConverter.ToUInt16(value1, 0).ToString() + month.ToString("D2") + day.ToString("D2");

                if (value != null)
                {
                    data = value;
                    if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("Win8BoD from Common = " + data, CommonUtilities.DebugLog.IndentType.None);
                    // HPSFDate.isValidDate decides whether the built string counts as a proper
                    // date before it is returned from inside the try.
                    if (data != "" &&
                        new HPSFDate().isValidDate(data))
                    {
                        return data;
                    }
                }
            }
            catch (Exception e)
            {
                if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("Exception in getWin8BoD: " + e.Message, CommonUtilities.DebugLog.IndentType.None);
            }
            return data;
        }

        /// <summary>
        /// Decodes the same SYSTEMTIME byte layout as getWin8BoD but returns a DateTime. It throws
        /// for arrays shorter than 8 bytes or for impossible month or day values, since nothing
        /// here catches exceptions.
        /// </summary>
        public static DateTime SystemTimeToDateTime(byte[] sysTime)
        {
            byte[] value1 = { sysTime[0], sysTime[1] };
            byte[] value2 = { sysTime[2], sysTime[3] };
            byte[] value4 = { sysTime[6], sysTime[7] };

            ushort day = BitConverter.ToUInt16(value4, 0);
            ushort month = BitConverter.ToUInt16(value2, 0);
            int year = BitConverter.ToUInt16(value1, 0);
            // Built with the en-US calendar from normDate, so the numbers are read as Gregorian
            // whatever the current culture is.
            DateTime date = new DateTime(year, month, day, normDate.Calendar);

            return date;
        }

        /// <summary>
        /// Expects at least 8 characters in yyyyMMdd form. Shorter input throws
        /// ArgumentOutOfRangeException from Substring, and non-numeric or out-of-range parts throw
        /// from Convert or the DateTime constructor; none of these are caught here.
        /// </summary>
        public static DateTime convertToDate(string dateStr)
        {
            // Fixed positions: characters 0-3 are the year, 4-5 the month and 6-7 the day, so
            // separators such as dashes are not supported.
            string year = dateStr.Substring(0, 4);
            string month = dateStr.Substring(4, 2);
            string day = dateStr.Substring(6, 2);
            if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("Year: "+year+" Month: "+month+" Day: "+day, CommonUtilities.DebugLog.IndentType.None);
            return new DateTime(Convert.ToInt32(year), Convert.ToInt32(month), Convert.ToInt32(day),normDate.Calendar);
        }

        // Generic function to write text on a file
        public static void write(string fileLocation, string text)
        {
            // Declared outside the try so the finally block can close it even if Write throws.
            StreamWriter sw = null;
            try
            {

                // This StreamWriter constructor creates the file or overwrites an existing one; it
                // does not append.
                sw = new StreamWriter(fileLocation);
                sw.Write(text);
                sw.Close();
                //Checks if we have created the file that we want to otherwise wait until we have 
                DateTime prestart = DateTime.Now;
                // Busy-waits without sleeping until the file is visible, giving up once the
                // elapsed seconds component passes 5.
                while (!File.Exists(fileLocation))
                {
                    if (DateTime.Now.Subtract(prestart).Seconds > 5)
                    {
                        break;
                    }
                }
                return;
            }
            catch (Exception e)
            {
                if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("Exceptoion in Write(): " + e.Message, CommonUtilities.DebugLog.IndentType.None);
            }
            finally
            {
                // Closing an already closed StreamWriter has no effect, so this is harmless after
                // the Close inside the try.
                if (sw != null) sw.Close();
            }

        }

        /// <summary>
        /// Returns how many whole days have passed since the stored User_Check_Date of the local PC
        /// or of another device. A missing date gives 10000 so that callers treat the last check as
        /// very old.
        /// </summary>
        public static int getLastCheck(string serialRegKey)
        {
            // The local serial, and also a null argument while PCSerialNumber is still null,
            // selects the root Warranty key; any other non-empty serial becomes a subkey name.
            if (Utilities.PCSerialNumber == serialRegKey)   //never use deviceSN for local PC
            {
                serialRegKey = "";
            }
            else if (!String.IsNullOrEmpty(serialRegKey))
            {
                // Example: serial X12 becomes "\X12", so the read goes to the Warranty key's X12
                // subkey.
                serialRegKey = "\\" + serialRegKey;
            }

            string s = readRegistryValueHKLM(getHPActiveSupportRegPath()+"\\HPSF\\Warranty" + serialRegKey, "User_Check_Date");
            if (s != null)
            {
                // Determines number of days since the last check.
                HPSFDate h = new HPSFDate();
                h.setDate(s);
                // TimeSpan.Days drops the fraction, so a check made 30 hours ago counts as 1 day.
                return DateTime.Now.Subtract(h.getDate()).Days;
            }
            else
            {
                // Used whenever the key or value is missing, so an unknown last check always looks
                // old enough to trigger a new one.
                return 10000;
            }
        }

        // Creates and initializes registry. This can also be used to check the values that are in the registry (understanding the checks are 
        //  very simplistic - probably don't exist or they don't have a value)
        public static void InitializeRegistry()
        {
            // Adds each expected value as an empty string when it is missing, and never overwrites
            // existing values. Nothing is created when the Warranty key itself is absent.
            try
            {
                RegistryKey reg = Registry.LocalMachine.OpenSubKey(getHPActiveSupportRegPath()+"\\HPSF\\Warranty");
                if (reg == null)
                {
                    // A missing key stops initialization here; nothing below runs, even though
                    // writeHPSF_Registry could create the key.
                    return;
                }

                //check to make sure the key is there
                if (reg.GetValue("User_Check_Date") == null)
                {
                    // writeHPSF_Registry is called without a serial, so these defaults always go
                    // to the local PC's key.
                    writeHPSF_Registry("User_Check_Date", "");
                }
                if (reg.GetValue("WSD") == null)
                {
                    writeHPSF_Registry("WSD", "");
                }
                if (reg.GetValue("WSD_Source") == null)
                {
                    writeHPSF_Registry("WSD_Source", "");
                }
                if (reg.GetValue("WSD_Check") == null)
                {
                    writeHPSF_Registry("WSD_Check", "");
                }
                if (reg.GetValue("HPEWS_Status") == null)
                {
                    writeHPSF_Registry("HPEWS_Status", "");
                }
                if (reg.GetValue("Born_On_Date") == null)
                {
                    writeHPSF_Registry("Born_On_Date", "");
                }
                if (reg.GetValue("WED") == null)
                {
                    writeHPSF_Registry("WED", "");
                }
                if (reg.GetValue("CED") == null)
                {
                    writeHPSF_Registry("CED", "");
                }
            }
            catch (Exception e)
            {
                if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("Exception in InitializeRegistry(): " + e.Message + "\r\n" + e.StackTrace, CommonUtilities.DebugLog.IndentType.None);
            }
        }
        // This function writes a given string to the registry in the HKLM\SOFTWARE\HP\HPActiveSupport\HPSF\Warranty branch.
        public static void writeHPSF_Registry(string name, string value, string serialRegKey = "")
        {
            // The serial is ignored unless scanning for several devices is enabled, and the PC's
            // own serial is also ignored. In both cases the value goes to the root Warranty key.
            if (!isExternalSN || (!String.IsNullOrEmpty(PCSerialNumber) && PCSerialNumber == serialRegKey))   //never use deviceSN for local PC
            {
                serialRegKey = "";
            }
            if (!String.IsNullOrEmpty(serialRegKey))
            {
                // Example: with isExternalSN true and a serial other than the PC's, such as X12,
                // the write targets the Warranty key's X12 subkey.
                serialRegKey = "\\" + serialRegKey;
            }
            
            try
            {
                // Write to registry
                RegistryKey reg = Registry.LocalMachine.CreateSubKey(getHPActiveSupportRegPath()+"\\HPSF\\Warranty"+serialRegKey);
                // The value is always written as a string. Failures such as missing write rights
                // are only logged, so callers cannot detect a lost write.
                reg.SetValue(name, value);
            }
            catch (Exception e)
            {
                if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("Exception in writeHPSF_Registry(): " + e.Message, CommonUtilities.DebugLog.IndentType.None);
            }

        }
        // This function wipes out all of the warranty data (this is primarily used when reading registry entries into the queue, and if older
        //  warranty entries are found, they are deleted from the registry)
        public static void deleteWarrantyFolder()
        {
            try
            {
                // Delete registry tree
                Registry.LocalMachine.DeleteSubKeyTree(getHPActiveSupportRegPath()+"\\HPSF\\Warranty");
            }
            catch (Exception e)
            {
                if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("Exception deleting warranty regkey: " + e.Message, CommonUtilities.DebugLog.IndentType.None);
            }
        }
        /// <summary>
        /// Returns the value as text, or null when the key is missing, the value is absent or
        /// reading fails.
        /// </summary>
        public static string readRegistryValueHKLM(string key, string value)
        {
            try
            {
                RegistryKey reg = Registry.LocalMachine.OpenSubKey(key);
                if (reg != null)
                {
                    // GetValue returns null for an absent value, and calling ToString on it
                    // throws; the catch turns that into null, so callers get the same null as for
                    // a missing key.
                    return reg.GetValue(value).ToString();
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                if (CommonUtilities.DebugLog.IsDebug) CommonUtilities.DebugLog.LogDebugMessage("Exception in readRegistryValueHKLM: " + e.Message, CommonUtilities.DebugLog.IndentType.None);
                return null;
            }
        }

        /// <summary>
        /// Creates the key if needed and writes value as a string. Any exception is swallowed with
        /// no logging, unlike writeHPSF_Registry.
        /// </summary>
        public static void writeRegistryValueHKLM(string subkey, string key, string value)
        {
            try
            {
                RegistryKey reg = Registry.LocalMachine.CreateSubKey(subkey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                reg.SetValue(key, value);
            }
            catch
            {

            }
        }

        internal static string getUser()
        {
            if (user == "hpwc")
                return "HPWC";
            else
                return "HPSF";
        }

        //determine if the series of number provided is in the format of YYYYMMDD
        public static bool isValidDate(string text)
        {
            // Delegates to HPSFDate.isValidDate, so both share one definition of a valid YYYYMMDD
            // string.
            return new HPSFDate().isValidDate(text);
        }

        // Serial number parsing
        public static string getSNManufactureDate()
        {
            // Computes a manufacture date from the PC serial (year digit plus week number), moves
            // it by SNDays and returns HPSFDate's string form; a null serial or any parse failure
            // gives the eight-zero default.
            try
            {
                if (PCSerialNumber != null)
                {
                    int year = extractYear(PCSerialNumber);
                    int weeks = extractWeeks(PCSerialNumber);

                    HPSFDate d = new HPSFDate();
                    d.setDate(HPSFDate.weeksToDate(year, weeks));
                    // SNDays is 0 unless set, in which case the week-based date is used unchanged.
                    d.addDays(SNDays);

                    return d.ToString();
                }
            }
            catch
            {
                // Marks the failure in the shared exitCode before the default date is returned
                // below.
                exitCode = 1;
            }
            return defaultNonWarrantyDate;
        }

        /// <summary>
        /// Reads a single digit at index 3 as the last digit of a year from 2003 to 2012. For
        /// example, digit 5 gives 2005, and digit 1 gives 2001, which is below 2003 and so becomes
        /// 2011.
        /// </summary>
        public static int extractYear(string sn)
        {
            string serialYear = sn.Substring(3, 1);
            // A non-digit character here throws FormatException, and a serial shorter than 4
            // characters throws in Substring; getSNManufactureDate catches both.
            int yearint = Convert.ToInt32(serialYear);
            int usableYear = yearint + 2000;
            if (usableYear < 2003)
            {
                // Shifts the earliest years forward a decade: digits 0, 1 and 2 map to 2010, 2011
                // and 2012.
                usableYear += 10;
            }
            return usableYear;
        }

        public static int extractWeeks(string sn)
        {
            // Characters 4 and 5 are read as a week number, for example "07" gives 7. The value is
            // not range-checked here, and a serial shorter than 6 characters throws.
            string serialWeeks = sn.Substring(4, 2);
            return Convert.ToInt32(serialWeeks);
        }

        /// <summary>
        /// Set to 1 by getSNManufactureDate when serial parsing fails; otherwise stays 0.
        /// </summary>
        public static int exitCode = 0;
        private static string systemFamily;
        private static int snDays;

        /// <summary>
        /// Used by most registry helpers here; on a 64-bit system the path goes through the
        /// Wow6432Node branch.
        /// </summary>
        internal static string getHPActiveSupportRegPath()
        {
            return "Software\\"+set64BitPath()+"HP\\HPActiveSupport";
        }

        internal static string set64BitPath()
        {
            // Returns a prefix with a trailing backslash so callers can join it straight in front
            // of the next path part.
            if(Is64BitSystem)
            {
                return "Wow6432Node\\";
            }
            return string.Empty;
        }

        #region FrameworkPath       
        /// <summary>
        /// Check if the system is a 64 Bit System
        /// </summary>
        internal static Boolean Is64BitSystem
        {
            get
            {
                // Decides 64-bit by whether notepad.exe exists in the windows\syswow64 folder on
                // the system drive root, and checks the file system again on every access.
                return (File.Exists(Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar) + "\\windows\\syswow64\\notepad.exe"));
            }
        }

        public static string FrameworkPath
        {
            get
            {
                string programFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                // Adds " (x86)" only when it is not already there, so a 32-bit process on a 64-bit
                // system, whose path already ends in "(x86)", keeps its path unchanged.
                if (Is64BitSystem && !programFilePath.EndsWith("(x86)"))
                {
                    programFilePath += " (x86)";
                }

                programFilePath += "\\HP\\HP Support Framework\\";
                return programFilePath;
            }
        }
        #endregion


        public static string getCurrentDate()
        {
            // Formats with the en-US culture so the digits and order stay yyyyMMdd whatever the
            // user's regional settings are.
            return DateTime.Now.ToString("yyyyMMdd", new System.Globalization.CultureInfo("en-US"));
        }

        /// <summary>
        /// Shared en-US format info whose calendar is used by SystemTimeToDateTime and
        /// convertToDate to build dates the same way on every machine.
        /// </summary>
        public static DateTimeFormatInfo normDate = new System.Globalization.CultureInfo("en-US").DateTimeFormat;


        /// <summary>
        /// return the specified category date strings from registry for the given device, or local PC if not specified.
        /// </summary>
        /// <param name="category"></param>
        /// <param name="deviceSN"></param>
        /// <returns></returns>
        public static string GetWarrantyDateString(WarrantyCategory category, string deviceSN = null)
        {
            string categoryName = string.Empty;

            // Maps each category to the name of its registry value; most use their own name, while
            // BOD reads Born_On_Date and LastCheck reads User_Check_Date.
            switch(category)
            {
                case WarrantyCategory.WSD:
                    categoryName = "WSD";
                    break;

                case WarrantyCategory.WED:
                    categoryName = "WED";
                    break;

                case WarrantyCategory.CED:
                    categoryName = "CED";
                    break;

                case WarrantyCategory.BOD:
                    categoryName = "Born_On_Date";
                    break;

                case WarrantyCategory.HSD:
                    categoryName = "HSD";
                    break;

                case WarrantyCategory.HED:
                    categoryName = "HED";
                    break;

                case WarrantyCategory.SSD:
                    categoryName = "SSD";
                    break;

                case WarrantyCategory.SED:
                    categoryName = "SED";
                    break;

                case WarrantyCategory.LastCheck:
                    categoryName = "User_Check_Date";
                    break;

                case WarrantyCategory.HPEWS_Status:
                    categoryName = "HPEWS_Status";
                    break;

                case WarrantyCategory.WSD_Check:
                    categoryName = "WSD_Check";
                    break;

                case WarrantyCategory.WSD_Source:
                    categoryName = "WSD_Source";
                    break;
            }

            try
            {
                DateTimeFormatInfo format = new System.Globalization.CultureInfo("en-US").DateTimeFormat;
                // An empty or null serial reads the root Warranty key; any other serial reads that
                // device's subkey. Unlike GetCountryBySN, the PC's own serial is not redirected to
                // the root key here.
                RegistryKey reg = string.IsNullOrEmpty(deviceSN) ? Registry.LocalMachine.OpenSubKey("SOFTWARE\\"+set64BitPath()+"HP\\HPActiveSupport\\HPSF\\Warranty") : Registry.LocalMachine.OpenSubKey("SOFTWARE\\"+set64BitPath()+"HP\\HPActiveSupport\\HPSF\\Warranty\\" + deviceSN);

                if (reg != null)
                {
                    // The cast throws for a value stored as a non-string type, and the catch then
                    // returns an empty string.
                    string result = (string)reg.GetValue(categoryName);
                    if (!String.IsNullOrEmpty(result))
                    {
                        // If the result is an empty list, this usually means no warranty info
                        if (result.ToLower() == defaultNonWarrantyDate)
                        {
                            return String.Empty;
                        }
                        else
                        {
                            return result;  //format should be like 20151212
                        }
                    }
                }

                return String.Empty;
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// get the difference between the provided date and today, days past expiration date, negative value means not expire yet
        /// </summary>
        /// <param name="expiration"></param>
        /// <returns></returns>
        public static int getDaysPastExpiration(string expiration)
        {
            // A null expiration counts as 0 days past. Other malformed input makes convertToDate
            // throw, and that exception is not caught here.
            if (expiration == null) return 0;

            DateTime date = convertToDate(expiration);
            // Compares the current time with midnight of the given day and truncates toward zero,
            // so any difference under 24 hours in either direction yields 0. A positive number
            // means that many whole days since the date.
            return DateTime.Now.Subtract(date).Days;
        }

    }

}
