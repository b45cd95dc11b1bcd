/*
 * Queries a warranty service for one or more devices and stores each device's warranty dates under
 * its serial number, while keeping a "born on date" in step across the firmware (CASL), the
 * registry and a Windows-supplied value. The constructors fill the product list, skip serials that
 * getLastCheck reports as already checked, and queue a paired full serial right after its short
 * serial when FullSNUtil enables one. run() takes a named mutex, loads and repairs the born-on
 * dates when working on the local machine, and calls the service in batches if opt-in is "1".
 * HandleOSReply saves each reply as XML and writes registry values. The static fields (regWSD,
 * warrantyStartDate, warrantyEndDate, lastCheck, the BoD strings) are shared by every instance and
 * written by several methods.
 */
using System;
using System.Management;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;
using Microsoft.Win32;
using OSInteraction;
using static OSInteraction.OSInteraction;
using IXVEVO.SupportFramework.Common.Utilities;

namespace BRIVAZA
{
    class WSD
    {
        private static string appdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Folder that receives one "&lt;serial&gt;.xml" file per reply; HandleOSReply creates it
        /// when it is absent.
        /// </summary>
        private static string path = appdata + @"\HP\HP Support Framework\Obligations\";
        /// <summary>
        /// Born-on dates are kept as yyyyMMdd strings; getAllBoDs stores "00000000" when the
        /// firmware has no value, and getMinBoD treats that value as absent.
        /// </summary>
        private static string biosBoD;
        private static string regBoD;
        private static string win8BoD;
        private static string regWSD;
        /// <summary>
        /// Gate for setBiosBoD: the firmware date is written only while this is true. reset,
        /// initializeBoD and resetBODs set it, and because it is static it stays set for later
        /// calls in the same process.
        /// </summary>
        private static bool updateBiosBoD = false;
        public static string warrantyStartDate;
        public static string warrantyEndDate;
        /// <summary>
        /// Status code: "4" when no query was made or after reset, "3" when a reply carried a valid
        /// start date, "2" when it did not.
        /// </summary>
        public static string lastCheck;

        /// <summary>
        /// Devices queued for the query, sent in batches of ten by callEntitlementService; a full
        /// serial, when present, directly follows its short serial.
        /// </summary>
        private List<ProductInfo> products = new List<ProductInfo>();
        /// <summary>
        /// initialize() sets this so run() does not call InitializeRegistry a second time.
        /// </summary>
        private static bool regInitialized = false; //True if the registry object has been initialized

        // Creates a new mutex. The creating thread does not own the mutex.
        private static Mutex mut = new Mutex(false, "MutexWSD");
        // This is a dictionary to note the combination of fullSN and shortSN
        private static SortedList<string, string> ShortSNToFullSN = new SortedList<string, string>();

        /// <summary>
        /// Local-machine constructor: the system information is read only when it is not already
        /// loaded and no external serial is in use. When getLastCheck returns 0 for this machine,
        /// nothing is queued and a log record ending in "1" is posted instead.
        /// </summary>
        public WSD()
        {
            if (!Utilities.isExternalSN && string.IsNullOrEmpty(Utilities.PCSerialNumber))
            {
                Utilities.getSysInformation();
            }
            string country = Utilities.GetCountryBySN();

            // If the client has been checked today before, then don't add it here.
            if (!esAlreadyAccessed())
            {
                products.Add(new ProductInfo(Utilities.PCSerialNumber, Utilities.PCProductNumber, country));
            }
            else { IISLog.PostIISLog(Utilities.PCSerialNumber, Utilities.PCProductNumber, country, "", "", "0", "1");  }

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage(Utilities.PCSerialNumber + " " + Utilities.PCProductNumber + " " + country + " " + Utilities.getUser());
        }

        /// <summary>
        /// Single-device constructor. Setting isExternalSN makes run() skip all born-on-date and
        /// registry setup. The device is considered only if the serial has at most 14 characters
        /// and both values hold only letters, digits or '#'; for example, "ABC#123" passes and
        /// "ABC-123" is dropped with no log. The pattern uses '*', so an empty value also passes.
        /// </summary>
        public WSD(string serialNum, string productNum)
        {
            Utilities.isExternalSN = true;

            Regex regex = new Regex("^[a-zA-Z0-9#]*$");
            if (serialNum.Length <=14 && regex.IsMatch(serialNum) && regex.IsMatch(productNum))
            {
                string country = Utilities.GetCountryBySN(serialNum);

                // If the client has been checked today before, then don't add it here.
                if (!esAlreadyAccessed(serialNum))
                {
                    products.Add(new ProductInfo(serialNum, productNum, country));

                    //Create full SN if fullSN is enabled. If it returns false, its full SN VA is disabled
                    FullSNUtil fsUtil = new FullSNUtil(serialNum);
                    string fullSerial;
                    if (fsUtil.UseFullSN(out fullSerial) &&
                        fsUtil.SetUseFullSerial(false, true))
                    {
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Add full SN to product list: " + fullSerial);
                        products.Add(new ProductInfo(fullSerial, productNum, country));
                        ShortSNToFullSN.Add(serialNum, fullSerial);
                    }
                }
                else { IISLog.PostIISLog(serialNum, productNum, country, "", "", "0", "1"); }

                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage(serialNum + " " + productNum + " " + country + " " + Utilities.getUser());
            }    
        }

        /// <summary>
        /// Batch constructor: each entry is "serial product" split on single spaces, and tokens
        /// after the second are ignored. An entry with fewer than two tokens is skipped. More than
        /// ten entries switches off IIS log posting for the run.
        /// </summary>
        public WSD(System.Collections.ArrayList testSNs)
        {
            Utilities.isExternalSN = true;

            if (testSNs.Count > 10) { IISLog.DisableIISLog = true; }

            for (int i = 0; i < testSNs.Count; i++)
            {
                string[] SNs = ((string)testSNs[i]).Split(' ');
                if (SNs != null && SNs.Length > 1)
                {
                    string serialNum = SNs[0];
                    string productNum = SNs[1];
                    if (serialNum.EndsWith("_root"))
                    { 
                        // Strips the five-character "_root" suffix and makes that serial the
                        // machine's own; for example, "ABC123_root" becomes "ABC123".
                        serialNum = serialNum.Substring(0, serialNum.Length - 5);
                        Utilities.PCSerialNumber = serialNum;
                    }

                    Regex regex = new Regex("^[a-zA-Z0-9#]*$");
                    if (serialNum.Length <= 14 && regex.IsMatch(serialNum) && regex.IsMatch(productNum))
                    {
                        string country = Utilities.GetCountryBySN(serialNum);
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage(serialNum + " " + productNum + " " + country + " " + Utilities.getUser());
                        // If the client has been checked today before, then don't add it here.
                        if (!esAlreadyAccessed(serialNum))
                        {
                            
                            // Skips a serial/product pair already queued by an earlier entry, so
                            // the same device is not sent twice; the skipped duplicate posts no
                            // log.
                            bool bFound = false;
                            foreach (ProductInfo tmpInfo in products)
                            {
                                if (tmpInfo.SerialNumber.Equals(serialNum) && tmpInfo.ProductNumber.Equals(productNum))
                                {
                                    bFound = true;
                                    break;
                                }
                            }
                            if (!bFound)
                            {
                                products.Add(new ProductInfo(serialNum, productNum, country));
                                FullSNUtil fsUtil = new FullSNUtil(serialNum);
                                string fullSerial;
                                if (fsUtil.UseFullSN(out fullSerial) &&
                                    fsUtil.SetUseFullSerial(false, true))
                                {
                                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Add full SN to product list: " + fullSerial);
                                    products.Add(new ProductInfo(fullSerial, productNum, country));
                                    ShortSNToFullSN.Add(serialNum, fullSerial);
                                }
                            }
                        }
                        else { IISLog.PostIISLog(serialNum, productNum, country, "", "", "0", "1"); }

                    }                       
                }
            }  
        }

        /// <summary>
        /// Steps run in a fixed order: the mutex is taken, the born-on dates are loaded before they
        /// are validated, and the dates are compared only after the query. Exceptions are logged
        /// and swallowed, and finally always releases the mutex.
        /// </summary>
        public void run()
        {
            try
            {
                // The mutex is named, so this call blocks while another process holding the same
                // name is inside run().
                mut.WaitOne();
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Process: " + Process.GetCurrentProcess().Id.ToString() + " has entered the mutex.");
                    DebugLog.LogDebugMessage("Devices count ready for query: " + products.Count);
                }

                //Registry hasn't been initialized in initialize()
                if (!Utilities.isExternalSN && !regInitialized) { Utilities.InitializeRegistry(); }
                
                //get various boot on dates
                if (!Utilities.isExternalSN) getAllBoDs();

                //get WSD registry value
                regWSD = Utilities.getRegWSD();

                //check that bios boot on date is valid
                if (!Utilities.isExternalSN)
                {
                    // If isValidDate rejects biosBoD (for example, the "00000000" placeholder),
                    // initializeBoD rebuilds it from the earliest of today, win8BoD and regBoD.
                    if (!isBiosBoDValid())
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Bios BOD is invalid: should initialize BODs.");
                        initializeBoD(); //initialize boot on dates
                    }
                    
                    else { if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Bios BOD is valid.");}
                }

                
                //Query OS service. optin must be '1'
                bool optin = canSendInfo();
                // esResult is only logged. isQuerySucessful becomes true once the service has been
                // called, whatever the call returned, so lastCheck falls back to "4" only when
                // opt-in is off or the list is empty.
                bool esResult = true;
                bool isQuerySucessful = false;

                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("optin = " + optin);
                if (optin)
                {
                    if (products.Count > 0)
                    {
                        esResult = callEntitlementService();
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("esResult = " + esResult);
                        isQuerySucessful = true;
                    }
                    else if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Device list is empty, no need to ping OS service");
                        
                }

                // After the query, if the firmware and registry dates differ or regBoD is later
                // than win8BoD, resetBODs rewrites both to the earliest of the three.
                if (!Utilities.isExternalSN && !compareBoDs())
                {
                    resetBODs();
                }

                if (!isQuerySucessful) { lastCheck = "4"; }


                // Only in local mode: a missing or blank registry start date ("", null, "00000000"
                // or " ") is replaced by regBoD, both in the registry and in memory.
                if (!Utilities.isExternalSN)
                {
                    //If WSD reg value doesn't exist, set to reg boot on date without source.
                    if (regWSD == "" || regWSD == null || regWSD == "00000000" || regWSD == " ")
                    {
                        setRegWSD(regBoD);
                        regWSD = regBoD;
                    }
                }

                // HandleOSReply updates regWSD through setRegWSD, so when several devices return
                // valid dates, the value published here comes from the last one handled.
                warrantyStartDate = regWSD;

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Process: " + Process.GetCurrentProcess().Id.ToString() + " is releasing the mutex.");
                // The return still runs the finally block, so the mutex is released on this path
                // too.
                return;

            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Run: " + e.Message + "\r\n" + e.StackTrace);

            }

            finally { mut.ReleaseMutex(); }

        }

        /// <summary>
        /// The firmware date is forced to "20000101" and the obligations folder is deleted only
        /// when the reset file's checksum matches. warrantyStartDate and lastCheck "4" are set
        /// whether or not the file exists.
        /// </summary>
        public void reset()
        {
            //set BIOS BOD to 20000101 and delete the warranty folder
            try
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Entered reset method");

                // The flag must be set before setBiosBoD, or that call would do nothing.
                if (resetFileExists())
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Reset file exists");
                    updateBiosBoD = true;
                    setBiosBoD("20000101");
                    Utilities.deleteWarrantyFolder(); //delete files in the obligations folder
                }
                else if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Reset file does not exist");

                warrantyStartDate = regWSD;
                lastCheck = "4";
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Reset: " + e.Message);
            }
        }

        /// <summary>
        /// Sets up the registry, marks it so run() will not repeat the step, then loads the born-on
        /// dates and rebuilds the firmware date if it is invalid. Failures are only logged.
        /// </summary>
        public void initialize()
        {
            // Performs the initial setup of the registry and boot on dates
            try
            {
                Utilities.InitializeRegistry();
                regInitialized = true;
                getAllBoDs();

                if (!isBiosBoDValid())
                {
                    initializeBoD();
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Initialize: " + e.Message);
            }
        }

        /// <summary>
        /// Takes the earliest of the three dates, with "00000000" ignored, and writes it to the
        /// registry and, when allowed, the firmware. For example, if regBoD is earliest, the
        /// minimum differs from biosBoD, the flag is set and both stores get regBoD.
        /// </summary>
        public void resetBODs()
        {
            try
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("resetting BoDs...");
                string minBoD = getMinBoD(biosBoD, regBoD);
                minBoD = getMinBoD(minBoD, win8BoD);
                
                // When the minimum already equals biosBoD, the flag is left as it is, so the
                // firmware is rewritten only if an earlier call had already set it.
                if(minBoD != biosBoD)
                {
                    updateBiosBoD = true;
                }
   
                setRegBoD(minBoD);
                setBiosBoD(minBoD);
                
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("ResetBODs: " + e.Message);
            }
        }

        /// <summary>
        /// Compares the checksum of the file to a fixed hex string by exact, case-sensitive string
        /// equality.
        /// </summary>
        private bool resetFileExists()
        {
            //checks if reset file exists
            string checksum = Utilities.GetChecksum("warrantyResetTest.txt"); //hash of the reseting file
            if (checksum == "9B579C3C1560CF4437BDA329A29BCDCF57167D9D4C3F4DA2CC06B782DB6F163F") { return true; } //if reset file was found, return true
            return false;
        }

        private bool isBiosBoDValid()
        {
            if (Utilities.isValidDate(biosBoD)) { return true; }
            return false;
        }

        private void initializeBoD()
        {
            // The en-US culture keeps the yyyyMMdd text Gregorian and in ASCII digits whatever the
            // user's culture is.
            string todaysDate = DateTime.Now.ToString("yyyyMMdd", new CultureInfo("en-US"));
            
            if(DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Today's date: "+todaysDate);

            // For example, with win8BoD earlier than today and regBoD "00000000", the result is
            // win8BoD.
            string minBoD = getMinBoD(todaysDate, win8BoD);

            minBoD = getMinBoD(minBoD, regBoD);

            if(DebugLog.IsDebug)
                DebugLog.LogDebugMessage("bod after getMin: " + minBoD);

            // Always forces the firmware write, unlike resetBODs.
            updateBiosBoD = true;

            setRegBoD(minBoD);
            setBiosBoD(minBoD);
        }

        /// <summary>
        /// Only the exact string "1" counts as opt-in; any other value, including null, blocks the
        /// query.
        /// </summary>
        private bool canSendInfo()
        {
            if (Utilities.getOptin() == "1") { return true; }
            return false;
        }

        /// <summary>
        /// The default "" checks the local machine. A result of 0 from getLastCheck is what marks
        /// the device as already checked.
        /// </summary>
        private bool esAlreadyAccessed(string sn="")
        {
            if (Utilities.getLastCheck(sn) == 0) { return true; }
            return false;
        }

        /// <summary>
        /// Sends the products in batches and hands each reply to HandleOSReply. A short/full pair
        /// held in ShortSNToFullSN is handled once both of its replies are known. Returns false if
        /// any batch gets no reply or any exception occurs.
        /// </summary>
        private bool callEntitlementService()
        {
            Stopwatch stopWatch = Stopwatch.StartNew();
            bool isQuerySucessful = true;

            List<ProductInfo> piList = null;
            OSInteraction.OSInteraction osInteract = null;
            string sElapsedTime = string.Empty;
            try
            {                
                osInteract = new OSInteraction.OSInteraction(Utilities.getUser());
                int count = products.Count;
                // Number of batches, rounded up: 23 products give (22/10)+1 = 3 batches of 10, 10
                // and 3.
                int listCnt = (count - 1) / 10 + 1;
                for (int i = 0; i < listCnt; i++)
                {
                    piList = new List<ProductInfo>();
                    for (int j = 0; j < 10; j++)
                    {
                        // Stops the last, partial batch at the end of the list.
                        if (i * 10 + j == count) break;
                        if (!piList.Contains(products[i * 10 + j]))
                            piList.Add(products[i * 10 + j]);
                        // If the item after the tenth slot is a full serial, it joins this batch
                        // so it is sent with its short serial, and the batch grows to 11.
                        if (j == 9 && i * 10 + j + 1 < count && ShortSNToFullSN.Values.Contains(products[i * 10 + j + 1].SerialNumber))
                        {
                            piList.Add(products[i * 10 + j + 1]);
                        }
                    }
                    if (piList.Count == 0)
                        continue;
                    List<OSReply> osReplies = osInteract.QueryOS(piList); 
                    stopWatch.Stop();
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Time taken for OSQuery: " + stopWatch.Elapsed.ToString());
                    // Whole seconds, truncated; 2.7 s becomes "2".
                    sElapsedTime = ((int)stopWatch.Elapsed.TotalSeconds).ToString();
                    if (!string.IsNullOrEmpty(osInteract.ErrorText) && DebugLog.IsDebug)
                        DebugLog.LogDebugMessage(string.Format("Error text in OSInteraction: {0}", osInteract.ErrorText));

                    #region Handle replys
                    // A missing or empty reply marks the call failed, logs "-1" against the
                    // machine's own serial, writes MsgCodes "-1" for every serial in the batch,
                    // and moves on, so later batches are still queried.
                    if (null == osReplies || osReplies.Count == 0)
                    {
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage(@"No OSReply");
                        isQuerySucessful = false;
                        Utilities.getSysInformation();
                        IISLog.PostIISLog(Utilities.PCSerialNumber, Utilities.PCProductNumber, Utilities.GetCountryBySN(), "-1", osInteract.ErrorText, sElapsedTime, "0");
                        foreach (var pinfo in piList)
                        {
                            Utilities.writeHPSF_Registry("MsgCodes", "-1", pinfo.SerialNumber);
                        }
                        continue;
                    }
                    // Replies for paired serials are held back here, keyed by serial; a second
                    // reply with the same serial would make Dictionary.Add throw, which ends in
                    // the catch below.
                    Dictionary<string, OSReply> osReplyDict = new Dictionary<string, OSReply>();
                    foreach (OSReply reply in osReplies) // Xml node for 1 device
                    {
                        if (ShortSNToFullSN.Keys.Contains(reply.SerialNumber) || ShortSNToFullSN.Values.Contains(reply.SerialNumber))
                        {
                            osReplyDict.Add(reply.SerialNumber, reply);
                        }
                        else
                            HandleOSReply(sElapsedTime, reply);                       
                    }
                    //handle the SNs which use full SN VA
                    foreach (var kvp in ShortSNToFullSN)
			        {
                        // When both replies of a pair arrived, SelectFirst picks one. The chosen
                        // reply is handled first, and SetUseFullSerial records the choice for
                        // later runs.
                        if (osReplyDict.ContainsKey(kvp.Key) && osReplyDict.ContainsKey(kvp.Value)) //Both short SN and full SN exists in OS reply
                        {
                            OSReply os10SN = osReplyDict[kvp.Key], osFullSN = osReplyDict[kvp.Value];
                            FullSNUtil fsUtil = new FullSNUtil(kvp.Key);
                            // The full-serial data goes first, so true selects the full serial.
                            if (WarrantyData.SelectFirst(new WarrantyData() { MsgCodes = osFullSN.MessageCodesCSV, WarrantyEndDate = osFullSN.WED, ContractEndDate = osFullSN.HED }, new WarrantyData() { MsgCodes = os10SN.MessageCodesCSV, WarrantyEndDate = os10SN.WED, ContractEndDate = os10SN.HED }))
                            {
                                //Select full SN
                                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Select full SN: " + kvp.Value);
                                HandleOSReply(sElapsedTime, osFullSN);
                                HandleOSReply(sElapsedTime, os10SN);
                                fsUtil.SetUseFullSerial(true, false);
                            }
                            else
                            {
                                //Select short SN
                                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Select short SN: " + kvp.Key);
                                HandleOSReply(sElapsedTime, os10SN);
                                HandleOSReply(sElapsedTime, osFullSN);
                                fsUtil.SetUseFullSerial(false, false);
                            }
                        }
                        else if (osReplyDict.ContainsKey(kvp.Key)) //only short SN in OS reply
                        {
                            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Only short SN exist in OS reply: " + kvp.Key);
                            HandleOSReply(sElapsedTime, osReplyDict[kvp.Key]);
                        }
                        else if (osReplyDict.ContainsKey(kvp.Value)) //only full SN exist in OS reply
                        {
                            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Only full SN exist in OS reply: " + kvp.Value);
                            HandleOSReply(sElapsedTime, osReplyDict[kvp.Value]);
                        }
			        } 
                    #endregion
                }

            }
            catch (Exception ex)
            {
                // An exception in any batch ends the loop, so the remaining batches are not
                // queried.
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Exception in performOSQuery(): " + ex.Message);
                isQuerySucessful = false;
                Utilities.getSysInformation();
                IISLog.PostIISLog(Utilities.PCSerialNumber, Utilities.PCProductNumber, Utilities.GetCountryBySN(), "", ex.Message, sElapsedTime, "0");
            }

            if (!isQuerySucessful) 
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Fail to perform OS query"); 
                return false; 
            }
            return true; //no errors occurred
        }

        /// <summary>
        /// Saves the reply XML as "&lt;serial&gt;.xml", replacing any earlier file; with
        /// XmlResolver set to null, no external resources are fetched while loading. Warranty dates
        /// are written only when the start date is valid and the message codes hold no error.
        /// MsgCodes, the user check date and the log record are written in every case.
        /// </summary>
        private void HandleOSReply(string elapsedTime, OSReply osReply)
        {
            string sn = osReply.SerialNumber;
            string pn = osReply.ProductNumber;
            if (!string.IsNullOrEmpty(osReply.ErrorText) && DebugLog.IsDebug)
                DebugLog.LogDebugMessage(string.Format("Error text for device {0}: {1}", sn, osReply.ErrorText));

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(osReply.OSReplyXml.OuterXml);
            DateTime wsd = osReply.WSD;

            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Write reg keys for device: " + sn);
            string strWSD = string.Empty;
            // DateTime.MinValue means no date was returned; the empty string then fails
            // isValidDate.
            if(wsd != DateTime.MinValue)
                strWSD = wsd.ToString("yyyyMMdd", new CultureInfo("en-US"));
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("esWSD = " + strWSD);

            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            xmlDoc.Save(path + sn + ".xml");


            if ((Utilities.isValidDate(strWSD)))
            {
                lastCheck = "3";
                // HasNoError is false for any code in the severe or recheck lists. lastCheck still
                // becomes "3", but no dates are written.
                if ((new WarrantyData() { MsgCodes = osReply.MessageCodesCSV }).HasNoError)
                {
                    Utilities.writeHPSF_Registry("HPEWS_Status", "1", sn);
                    Utilities.writeHPSF_Registry("WSD_Check", Utilities.getCurrentDate(), sn);
                    Utilities.writeHPSF_Registry("WSD_Source", "3", sn);
                    setRegWSD(strWSD, sn);
                    setRegDate("CED", osReply.HED, sn);
                    setRegDate("WED", osReply.WED, sn);
                    setRegDate("HSD", osReply.HSD, sn);
                    setRegDate("SSD", osReply.SSD, sn);
                    setRegDate("SED", osReply.SED, sn);
                    setRegDate("HED", osReply.HED, sn);
                    Utilities.writeHPSF_Registry("Countries", osReply.CountriesCSV, sn);
                }
            }
            else
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Invalid WSD: " + strWSD);
                lastCheck = "2";
                Utilities.writeHPSF_Registry("HPEWS_Status", "0", sn);
                Utilities.writeHPSF_Registry("WSD_Source", "0", sn);
            }
            Utilities.writeHPSF_Registry("MsgCodes", osReply.MessageCodesCSV, sn);
            Utilities.writeHPSF_Registry("User_Check_Date", Utilities.getCurrentDate(), sn);
            IISLog.PostIISLog(sn, pn, Utilities.GetCountryBySN(sn), osReply.MessageCodesCSV, osReply.ErrorText, elapsedTime, "0");
        }

        /// <summary>
        /// DateTime.MinValue is stored as an empty string, so a missing date clears the value. The
        /// name is matched to "WED" case-insensitively to also update warrantyEndDate.
        /// </summary>
        public void setRegDate(string regName, DateTime dateTime, string sn = "")
        {
            string strDate = string.Empty;
            if (dateTime != DateTime.MinValue)
            {
                strDate = dateTime.ToString("yyyyMMdd", new CultureInfo("en-US"));
            }
            Utilities.writeHPSF_Registry(regName, strDate, sn);
            if (String.Compare(regName, "WED", true) == 0) { warrantyEndDate = strDate; }
        }

        /// <summary>
        /// Keeps the registry value and both static copies equal, which run() depends on when it
        /// publishes warrantyStartDate.
        /// </summary>
        public void setRegWSD(string date, string sn = "")
        {
            Utilities.writeHPSF_Registry("WSD", date, sn);
            warrantyStartDate = date;
            regWSD = date;
        }

        /// <summary>
        /// The in-memory value is updated even in external mode, so the later comparisons see it.
        /// </summary>
        private void setRegBoD(string date)
        {
            // Don't write registry in external SN mode.
            if (!Utilities.isExternalSN) { Utilities.writeHPSF_Registry("Born_On_Date", date); }
            regBoD = date;
        }

        /// <summary>
        /// Does nothing unless updateBiosBoD is set; otherwise the yyyyMMdd string is converted to
        /// a date, written to the firmware, and mirrored in biosBoD.
        /// </summary>
        private void setBiosBoD(string BoD)
        {
            if (updateBiosBoD)
            {
                Utilities.setCASLdate(Utilities.convertToDate(BoD));
                biosBoD = BoD;
            }
        }

        /// <summary>
        /// Must run before isBiosBoDValid, compareBoDs or getMinBoD use the three fields; a null
        /// firmware value becomes the "00000000" placeholder.
        /// </summary>
        private void getAllBoDs()
        {
            //get bios boot on date and write to string
            HPSFDate casl = Utilities.getCASLdate();
            if (casl == null) { biosBoD = "00000000"; }
            else              { biosBoD = casl.ToString(); }
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("biosBoD = " + biosBoD);

            //get hpsf registry boot on date
            regBoD = Utilities.getRegBoD();
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("RegBoD = " + regBoD);

            //get win8 boot on date
            win8BoD = Utilities.getWin8BoD();
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Win8BoD = " + win8BoD);
        }

        /// <summary>
        /// Plain string equality, so both dates must be in the same yyyyMMdd form to match.
        /// </summary>
        private bool compareBoDs()
        {
            /*
             * Returns true if...
                 - bios boot on date matches registry boot on date
                 - win 8 boot on date is later than registry boot on date
             */
            if (biosBoD == regBoD && regLessThanWin8()) { return true; }
            return false;
        }

        /// <summary>
        /// True when regBoD is earlier than or equal to win8BoD, and also when win8BoD is
        /// "00000000" while regBoD is set. It is false when only regBoD is "00000000", because the
        /// minimum is then win8BoD.
        /// </summary>
        private bool regLessThanWin8()
        {
            if (regBoD == getMinBoD(regBoD, win8BoD)) { return true; }
            return false;
        }

        /// <summary>
        /// A "00000000" value on one side returns the other side unchanged. Otherwise both are
        /// parsed, the earlier is returned, and a tie returns date2; the result is re-rendered as
        /// yyyyMMdd.
        /// </summary>
        private string getMinBoD(string date1, string date2)
        {
            //handle invalid BODs
            if (date1 == "00000000" && date2 != "00000000") { return date2; }
            if (date2 == "00000000" && date1 != "00000000") { return date1; }

            //convert both back to date objects
            DateTime d1 = Utilities.convertToDate(date1);
            DateTime d2 = Utilities.convertToDate(date2);

            if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Date1: " + d1.ToString()); }
            if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Date2: " + d2.ToString()); }

            //compares the dates and returns the minimum one
            if (d1.CompareTo(d2) == -1)
            {
                return d1.ToString("yyyyMMdd", new CultureInfo("en-US"));
            }

            return d2.ToString("yyyyMMdd", new CultureInfo("en-US"));
        }
    }
}
