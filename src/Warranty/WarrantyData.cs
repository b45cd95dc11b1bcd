using System;
using IXVEVO.SupportFramework.Common.Utilities;

namespace BRIVAZA
{
    internal class WarrantyData
    {
        private string _msgCodes = string.Empty;

        public string MsgCodes
        {
            get
            {
                return _msgCodes;
            }
            set
            {
                _msgCodes = value;
            }
        }
        public DateTime WarrantyEndDate { get; set; }
        public DateTime ContractEndDate { get; set; }
        public DateTime OverallWarrantyEndDate { get { return ContractEndDate > WarrantyEndDate ? ContractEndDate : WarrantyEndDate; } }
        public bool HasNoError
        {
            get
            {
                return ESReplyState == ESErrorType.Success;
            }
        }
        public ESErrorType ESReplyState
        {
            get
            {
                string[] severeErrors = { "200", "201", "301", "302", "305", "319", "401", "403", "404", "405", "452", "454", "457", "620", "621", "622", "623", "624", "625", "630", "631", "632", "633", "634", "635", "640", "641", "642", "643", "644", "645", "650", "651", "652","653", "654", "655", "660","661", "662", "663", "664", "665", "666", "670", "671","672", "673", "682", "683" };
                string[] recheckErrors = { "-1", "1", "500", "501", "503", "504", "505" };

                string MsgCodes = this.MsgCodes.Trim();
                if (string.IsNullOrEmpty(MsgCodes)) { return ESErrorType.Success; }
                string[] codeArray = MsgCodes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string code in codeArray)
                {
                    foreach (string errorCode in severeErrors)
                        if (IsNumeric(code) && Convert.ToInt32(code) == Convert.ToInt32(errorCode)) { return ESErrorType.Severe; }

                    foreach (string errorCode in recheckErrors)
                        if (IsNumeric(code) && Convert.ToInt32(code) == Convert.ToInt32(errorCode)) { return ESErrorType.Recheck; }
                }

                return ESErrorType.Success;
            }
        }


        internal bool IsNumeric(string input)
        {
            int test;
            return int.TryParse(input, out test);
        }

        /// <summary>
        /// Determines whether DataFull or Data10 should be selected based on OS error codes present in the data returned and the respective warranty end dates.
        /// </summary>
        /// <param name="DataFull">The warranty data for the device using the full serial number</param>
        /// <param name="Data10">The warranty data for the device using the 10 digit serial number</param>
        /// <returns>True if the full serial number should be used and false if the 10 digit serial number should be used.</returns>
        public static bool SelectFirst(WarrantyData DataFull, WarrantyData Data10)
        {
            if (Data10.HasNoError && !DataFull.HasNoError)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Full serial OS errors"); }
                return false;
            }

            if (!Data10.HasNoError && DataFull.HasNoError)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Partial serial OS errors"); }
                return true;
            }

            //else if OS reply received with no error code, WED of full SN > WED of short SN 
            else return Data10.HasNoError && DataFull.HasNoError && DataFull.OverallWarrantyEndDate > Data10.OverallWarrantyEndDate;
        }

        public enum ESErrorType { Success = 0, Recheck, Severe };
    }
}
