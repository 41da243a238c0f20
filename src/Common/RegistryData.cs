/*
 * Reads connection settings and per-database timestamps from HKEY_LOCAL_MACHINE and writes
 * timestamped status messages there. The main connection string is built in steps: the default
 * data source name is read, its Server value is looked up under ODBC.INI, and that server goes
 * into an integrated-security string ending in ';' so SQLConnect can append the catalog. Every
 * registry read and write holds thisLock, which orders calls on one instance but not between
 * instances. Registry.GetValue returns the given default when the value is missing and null when
 * the key is missing.
 */
using System;
using Microsoft.Win32;

namespace Common
{
    public class RegistryData
    {
        /// <summary>
        /// Protected so subclass properties share the same lock; C# locks are re-entrant, so
        /// DbConnection can read DataSource and DefaultDataSource while holding it.
        /// </summary>
        protected object thisLock = new Object();
        /// <summary>
        /// Value name, under the regAppKey subkey, that holds this database's 'time|day' string.
        /// </summary>
        public string dataBaseName { get; set; }
        public string regAppKey { get; set; }
        /// <summary>
        /// Key path used by readReg and writeReg; it stays null until a caller or subclass sets it.
        /// </summary>
        public string regPath { get; set; }
        string regBasePath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\EvvaVex\\HBS\\Telephony\\";

        public string DefaultDataSource
        {
            get
            {
                lock (thisLock)
                {
                    return (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\EvvaVex\\HBS\\CurrentConfig\\", "DefaultDataSource", "No match Found - DefaultDataSource");
                }
            }
        }
        public string DataBase
        {
            get
            {
                lock (thisLock)
                {
                    return (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\EvvaVex\\HBS\\CurrentConfig\\", "DefaultDatabase", "No match Found - DefaultDatabase");
                }
            }
        }
        public string DataSource
        {
            get
            {
                lock (thisLock)
                {
                    return (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\ODBC\\ODBC.INI\\" + DefaultDataSource, "Server", "No match Found - Server");
                }
            }
        }
        public string DbConnection
        {
            get
            {
                lock (thisLock)
                {
                    return "MultipleActiveResultSets=True;integrated security=SSPI;data source=" + DataSource + ";persist security info=False;";
                }
            }
        }
        /// <summary>
        /// Returns an empty string when the DSN's key or its Server value is missing; callers use
        /// that to skip the agency.
        /// </summary>
        public string CurrentDbConn(string dataSource)
        {
            lock (thisLock)
            {
                string source = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\ODBC\\ODBC.INI\\" + dataSource, "Server", "No match Found - Server");
                // GetValue gives null when the key itself is missing.
                if (source != null && source != "No match Found - Server")
                {
                    return "MultipleActiveResultSets=True;integrated security=SSPI;data source=" + source + ";persist security info=False;";
                }
                return "";
            }
        }
        /// <summary>
        /// Reads a value under regPath and gives an empty string when it is missing.
        /// </summary>
        public string readReg(string regKey)
        {
            lock (thisLock)
            {
                return (string)Registry.GetValue(regPath, regKey, "");
            }
        }
        /// <summary>
        /// Returns the part before '|' of the stored value. A missing value yields a default far in
        /// the past, so elapsed-time checks against it pass at once; an empty value gets a default
        /// that has a day part.
        /// </summary>
        public virtual DateTime getTimeStamp()
        {
            lock (thisLock)
            {
                string readString = (string)Registry.GetValue(regBasePath + regAppKey, dataBaseName, "1840-01-01 00:00:00");
                if (string.IsNullOrEmpty(readString))
                {
                    readString = "1840-01-01 00:00:00|1840-01-01";
                }
                string[] splitString = readString.Split('|');
                readString = splitString[0];
                return DateTime.Parse(readString);
            }
        }
        /// <summary>
        /// Returns the day part after '|', parsed with the current culture, which matches how
        /// updateTimeStamp writes it with Date.ToString().
        /// </summary>
        public DateTime getDay()
        {
            lock (thisLock)
            {
                string readString = (string)Registry.GetValue(regBasePath + regAppKey, dataBaseName, "1840-01-01 00:00:00|1840-01-01");
                if (string.IsNullOrEmpty(readString))
                {
                    readString = "1840-01-01 00:00:00|1840-01-01";
                }
                string[] splitString = readString.Split('|');
                readString = splitString[1];
                return DateTime.Parse(readString);
            }
        }
        /// <summary>
        /// Rewrites the value as the current time, zero-padded as year-month-day
        /// hour:minute:second, then '|' and today's date; the day part ends up as today's date
        /// whether or not it changed.
        /// </summary>
        public virtual void updateTimeStamp()
        {
            DateTime dtNow = DateTime.Now;
            lock (thisLock)
            {
                string readString = (string)Registry.GetValue(regBasePath + regAppKey, dataBaseName, "1840-01-01 00:00:00|1840-01-01");
                if (string.IsNullOrEmpty(readString))
                {
                    readString = "1840-01-01 00:00:00|1840-01-01";
                }
                string[] splitString = readString.Split('|');
                if (splitString[1] != dtNow.Date.ToString())
                {
                    splitString[1] = dtNow.Date.ToString();
                }
                readString = string.Format("{0}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}|{6}",
                                dtNow.Year,
                                dtNow.Month,
                                dtNow.Day,
                                dtNow.Hour,
                                dtNow.Minute,
                                dtNow.Second,
                                splitString[1]);
                Registry.SetValue(regBasePath + regAppKey, dataBaseName, readString);
            }
        }
        /// <summary>
        /// Overwrites the regKey value under regPath with the message, prefixed by the current time
        /// and a tab, so only the latest message per key is kept.
        /// </summary>
        public void writeReg(string msg, string regKey)
        {
            lock (thisLock)
            {
                DateTime dtNow = DateTime.Now;
                msg = String.Format("{0}-{1:00}-{2:00}-{3:00}:{4:00}:{5:00}\t {6}",
                                dtNow.Year,
                                dtNow.Month,
                                dtNow.Day,
                                dtNow.Hour,
                                dtNow.Minute,
                                dtNow.Second,
                                msg);
                Registry.SetValue(regPath, regKey, msg);
            }
        }
    }
}
