/*
 * Points the shared registry helper at the services preferences key and adds the heartbeat
 * settings. These are a DNS label for emails, the polling interval in minutes (default 10) and the
 * maximum file age in minutes (default 5). The timestamp methods are overridden to use one
 * HeartBeatEmailStamp value, which the folder scans use to space out alert emails.
 */
using System;
using Microsoft.Win32;

namespace TorreLor
{
    public class HeartBeatRegistry : Common.RegistryData
    {
        /// <summary>
        /// The base class keeps its Telephony regBasePath private; the overrides below use this
        /// HBSServices key.
        /// </summary>
        string regBasePath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\EvvaVex\\HBS\\Preferences\\HBSServices";

        /// <summary>
        /// Makes readReg and writeReg use the services key, so status values are stored beside the
        /// settings.
        /// </summary>
        public HeartBeatRegistry()
        {
            // Set public variables for the interface class.
            regPath = regBasePath;
        }
        public string HeartBeat
        {
            get
            {
                lock (thisLock)
                {
                    return (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\EvvaVex\\HBS\\Preferences\\HBSServices\\", "HeartBeat", "(HeartBeat DNS Value Missing)");
                }
            }
        }

        public string HeartBeatTimer
        {
            get
            {
                lock (thisLock)
                {
                    return (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\EvvaVex\\HBS\\Preferences\\HBSServices\\", "HeartBeatTimer", "10");
                }
            }
        }
        public string HeartBeatMaxFileAge
        {
            get
            {
                lock (thisLock)
                {
                    return (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\EvvaVex\\HBS\\Preferences\\HBSServices\\", "HeartBeatMaxFileAge", "5");
                }
            }
        }
        /// <summary>
        /// A missing or empty stamp gives a time far in the past, so the first check can send.
        /// </summary>
        public override DateTime getTimeStamp()
        {
            lock (thisLock)
            {
                string readString = (string)Registry.GetValue(regBasePath, "HeartBeatEmailStamp", "1840-01-01 00:00:00");
                if (string.IsNullOrEmpty(readString))
                {
                    readString = "1840-01-01 00:00:00";
                }
                return DateTime.Parse(readString);
            }
        }
        /// <summary>
        /// Writes the current local time in a zero-padded form that getTimeStamp can parse back.
        /// </summary>
        public override void updateTimeStamp()
        {
            DateTime dtNow = DateTime.Now;
            lock (thisLock)
            {
                string readString = string.Format("{0}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}",
                                dtNow.Year,
                                dtNow.Month,
                                dtNow.Day,
                                dtNow.Hour,
                                dtNow.Minute,
                                dtNow.Second);
                Registry.SetValue(regBasePath, "HeartBeatEmailStamp", readString);
            }
        }
    }
}
