/*
 * Builds a GET address from the IISLogUrl app setting, with getUser's value, Param and the device
 * and run details as escaped query values, and requests it once so that the server's log records
 * them. DisableIISLog turns this off, and any failure is only written to the debug log.
 */
using System;
using System.Configuration;
using System.Net;
using IXVEVO.SupportFramework.Common.Utilities;

namespace BRIVAZA
{
    /*
     * Usage log: one request a device to the IIS log server, whose log keeps the query.
     */
    internal static class IISLog
    {
        // The client's first argument, as it was started
        public static string Param = string.Empty;
        public static bool DisableIISLog = false;

        public static void PostIISLog(string sn, string pn, string country, string msgCodes, string errorText, string elapsedSeconds, string cached)
        {
            if (DisableIISLog)
            {
                return;
            }
            try
            {
                // A null argument is sent as an empty value, so every key still appears in the
                // query.
                string url = ConfigurationManager.AppSettings["IISLogUrl"] + "?client=" + Uri.EscapeDataString(Utilities.getUser()) +
                    "&param=" + Uri.EscapeDataString(Param ?? "") + "&sn=" + Uri.EscapeDataString(sn ?? "") + "&pn=" + Uri.EscapeDataString(pn ?? "") +
                    "&cc=" + Uri.EscapeDataString(country ?? "") + "&msg=" + Uri.EscapeDataString(msgCodes ?? "") +
                    "&err=" + Uri.EscapeDataString(errorText ?? "") + "&time=" + Uri.EscapeDataString(elapsedSeconds ?? "") +
                    "&cached=" + Uri.EscapeDataString(cached ?? "");
                using (WebClient client = new WebClient())
                {
                    // The reply body is discarded, because only the request itself matters.
                    client.DownloadString(url);
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Exception in PostIISLog(): " + e.Message);
            }
        }
    }
}
