/*
 * Command-line entry point that prepares the warranty data folder, deletes leftover files and
 * hands work to a WSD worker chosen by the first argument. /r resets, /i initializes once Windows
 * setup has finished and seeds the stored dates, /f runs over serials read from a file, /s runs
 * for one serial/product value with a name, and /u or no argument runs for the local machine when
 * its serial and product numbers are readable. Logging must be initialized before anything is
 * logged, and an unhandled exception is logged and then ends the process with exit code 0.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.IO;
using System.Security.Principal;
using System.Web.Script.Serialization;

namespace BRIVAZA
{
    static class Program
    {
        /// <summary>
        /// Per-user local application data folder; path built from it ends with a backslash so file
        /// names can be appended directly.
        /// </summary>
        static string appdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private static string path = appdata + "\\IXVEVO\\IXVEVO Support Framework\\Warranty\\";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Registered first so that even failures in the startup steps below are logged before
            // the process exits.
            AppDomain.CurrentDomain.UnhandledException += new
                    UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // NEED TO CALL init BEFORE LOGGING ANYTHING
            IXVEVO.SupportFramework.Common.Utilities.DebugLog.Init(System.Windows.Forms.Application.ProductName, false, false);
            if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
            {
                IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("============Begin " + System.Windows.Forms.Application.ProductName + " v" + System.Windows.Forms.Application.ProductVersion + "============",
                IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
            }
            // clean up files
            try
            {
                // Folder creation and all deletions share one try: a failure is logged, startup
                // carries on, and the files after the failing step stay in place.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                if (File.Exists(path + "HP_WSD.dat"))
                    File.Delete(path + "HP_WSD.dat");
                if (File.Exists(path + "HPCASL.dat"))
                    File.Delete(path + "HPCASL.dat");
                if (File.Exists(path + "WSLog.xml"))
                    File.Delete(path + "WSLog.xml");

                // This log sits one level above the Warranty folder, so its path is built from the
                // app data folder directly.
                if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\IXVEVO\\IXVEVO Support Framework\\warLog.xml"))
                    File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\IXVEVO\\IXVEVO Support Framework\\warLog.xml");

            }
            catch (Exception e)
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Exception creating Warranty folder: " + e.Message,
                        IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                }
            }

            // The first argument is the mode switch, accepted with / or - and in any letter case.
            if (args.Length != 0)
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Argument = " + args[0],
                        IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                }

                // The raw mode argument is stored on IISLog before any branch runs.
                IISLog.Param = args[0];
                // With three or more arguments, a third argument of /u or -u followed by the one
                // accepted fourth value sets Utilities.user to that value in lower case, whatever
                // the mode.
                if (args.Length > 2)
                {
                    if (args[2].ToLower() == "/u" || args[2].ToLower() == "-u")
                    {
                        if (args.Length > 3 && args[3].ToLower() == "hpwc")
                        {
                            Utilities.user = args[3].ToLower();
                        }

                    }
                }

                if (args[0].ToLower() == "/r" || args[0].ToLower() == "-r")
                {
                    WSD worker = new WSD();
                    worker.reset();
                }
                else if (args[0].ToLower() == "/i" || args[0].ToLower() == "-i")
                {
                    // Initialization only runs once the image state reports setup complete; during
                    // setup the process exits with code 0 before any worker is created.
                    if (IsPreinstall())
                    {
                        if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                        {
                            IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Machine still in setup(oobe)...exiting.",
                            IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                        }
                        Environment.Exit(0);
                    }

                    WSD worker = new WSD();
                    worker.initialize();

                    worker.resetBODs();

                    // need it here to avoid cases that simply have maintenance and no
                    // run then the seed date is not set for post install users
                    worker.setRegWSD(Utilities.getRegBoD(), "");

                    // Sets WSD's static lastCheck and reads the stored start date and end date
                    // string back into WSD's static fields after the registry writes above.
                    WSD.lastCheck = "4";
                    WSD.warrantyStartDate = Utilities.getRegWSD();
                    WSD.warrantyEndDate = Utilities.GetWarrantyDateString(WarrantyCategory.WED, null);
                }
                else if (args[0].ToLower() == "/f" || args[0].ToLower() == "-f")
                {
                    // args[1] is read without a length check; a missing file makes readTestSNs end
                    // the process, and a file with no non-blank lines returns here without
                    // running.
                    ArrayList serials = readTestSNs(args[1]);
                    if (serials == null || serials.Count == 0)
                    {
                        if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                        {
                            IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Test SNs is empty from the file",
                            IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                        }
                        return;
                    }
                    WSD worker = new WSD(serials);
                    worker.run();
                }
                else if (args[0].ToLower() == "/s" || args[0].ToLower() == "-s")
                {
                    // The serial/product number and the name are passed separated by ':'
                    string[] split = args[1].Split(':');
                    // args[1] is split on ':'; text before the first colon is the serial/product
                    // value and the text after it, up to any further colon, is the name, so a
                    // value without a colon makes split[1] throw.
                    string snPn = split[0];
                    string name = split[1];
                    WSD worker = new WSD(snPn, name);
                    worker.run();
                }
                else if (args[0].ToLower() == "/u" || args[0].ToLower() == "-u")
                {
                    // /u alone runs for this machine; a second argument equal to the accepted
                    // value also sets Utilities.user.
                    if (args.Length > 1 && args[1].ToLower() == "hpwc")
                    {
                        Utilities.user = args[1].ToLower();
                    }
                    // The worker is constructed before the serial/product check, so its
                    // construction runs even when the process then exits.
                    WSD worker = new WSD();
                    // If PC Number or Serial Number is null don't let this instance of WSD run it is futile as BIOS calls will fail
                    // fail gracefullly
                    if (Utilities.PCProductNumber == null || Utilities.PCSerialNumber == null || Utilities.PCProductNumber == " " || Utilities.PCSerialNumber == " ")
                    {
                        if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                        {
                            IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Serial number or Product number do not exist in Bios...exiting", IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                        }
                        Environment.Exit(0);
                    }
                    worker.run();

                }
            }
            else
            {
                // Without arguments the flow matches /u: exit with code 0 when either BIOS value
                // is null or a single space, otherwise run for this machine.
                WSD worker = new WSD();
                //catch in case this gets invoked directly without enough priviledge
                if (Utilities.PCProductNumber == null || Utilities.PCSerialNumber == null || Utilities.PCProductNumber == " " || Utilities.PCSerialNumber == " ")
                {
                    if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                    {
                        IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Serial number or Product number do not exist in Bios...exiting", IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                    }
                    Environment.Exit(0);
                }
                worker.run();
            }
            // Reached only when no branch called Environment.Exit; those exits skip the end marker
            // and the flush.
            if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
            {
                IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("============End session============\r\n",
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
            }
            if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
            {
                IXVEVO.SupportFramework.Common.Utilities.DebugLog.Flush(true);
            }
        }

        /// <summary>
        /// Logs the message and stack trace of the exception and of one level of inner exception,
        /// flushes, then exits with code 0, so a crash returns the same code as a normal run. An
        /// exception object that is not an Exception returns without logging or exiting.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender,
           UnhandledExceptionEventArgs args)
        {
            Exception e = args.ExceptionObject as Exception;
            if (e == null)
            {
                return;
            }
            if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
            {
                IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage(
                    e.Message, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
            }
            if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
            {
                IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage(
                    e.StackTrace, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
            }
            if (e.InnerException != null)
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage(
                        e.InnerException.Message, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                }
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage(
                         e.InnerException.StackTrace, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                }
            }
            if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
            {
                IXVEVO.SupportFramework.Common.Utilities.DebugLog.Flush(true);
            }
            Environment.Exit(0);
        }

        /// <summary>
        /// Returns false only when the setup state key exists and ImageState equals
        /// IMAGE_STATE_COMPLETE; a missing key, a missing or different value, or a registry error
        /// all count as still in setup.
        /// </summary>
        static bool IsPreinstall()
        {
            try
            {
                if (Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Setup\State") != null)
                {
                    string ImageState = (string)Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Setup\State").GetValue("ImageState", "");

                    if (ImageState != null && ImageState != "" && ImageState == "IMAGE_STATE_COMPLETE")
                    {
                        return false;
                    }
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Absolute number of days between now and the stored BoD, so a BoD ten days in the past or
        /// ten days ahead both give 10; the all-zero value is replaced by a fixed fallback date
        /// first.
        /// </summary>
        private static int absWin8Today()
        {
            string win8bod = Utilities.getWin8BoD();
            if (win8bod == "00000000")
                win8bod = "20121215";
            DateTime bod = Utilities.convertToDate(win8bod);
            return Math.Abs((DateTime.Now - bod).Days);
        }

        //      BRIVAZA.exe /f serials.txt

        public static ArrayList readTestSNs(string filename)
        {
            // Returns the non-blank lines in file order; a missing file is logged and ends the
            // process with exit code 0 instead of returning.
            ArrayList serials = new ArrayList();

            if (File.Exists(filename))
            {
                TextReader tr = new StreamReader(filename);

                string line = "";
                while ((line = tr.ReadLine()) != null)
                {
                    if (!String.IsNullOrEmpty(line.Trim()))
                    {
                        // The line is kept as read, surrounding spaces included, although
                        // blankness is tested on the trimmed text.
                        serials.Add(line);
                    }
                }
                tr.Close();
            }
            else
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Test File does not exist, exiting",
                        IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                }
                Environment.Exit(0);
            }
            return serials;
        }
    }
}
