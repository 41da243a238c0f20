/*
 * Static helpers for an export process: file and folder handling, a timestamped log writer, XML
 * file readers, parsing and reformatting of digit-based date strings, mapping a Y/N flag string to
 * care type codes, a date-range overlap check and small string transforms. The only shared state
 * is the log writer with its lock, used solely by writeLog, and xmlFileName, which ReadXmlFromFile
 * overwrites each time it finds its file. Folder arguments are joined by plain concatenation, so
 * callers pass them with a trailing separator. Both XML readers log failures through writeLog into
 * ExportLog.txt beside the file being read.
 */
namespace Common
{
    using System;
    using System.Security.Cryptography;
    using System.IO;
    using System.Text;
    using System.Collections.Generic;
    using System.ServiceProcess;
    using System.Threading;
    using System.Xml;
    using System.Data;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Net.Mail;
	
    /// <summary>
    /// All members are static, so the class holds no per-instance state.
    /// </summary>
    public class Utility
    {
		/// <summary>
		/// Name of the Xml File That is Processed.
		/// </summary>
        public static string xmlFileName;

		/// <summary>
		/// Stream writer reference for files.
		/// </summary>
        private static StreamWriter sw;

		/// <summary>
		/// Lock guarding access to the log file.
		/// </summary>
        private static object thisLock = new object();

		/// <summary>
		/// Create the directory and if necessary create the file
		/// </summary>
		/// <param name="path">where to create the directory</param>
        public static void createDir(string path)
        {
            // Any failure, such as a bad path or a missing permission, is rethrown as a plain
            // Exception carrying the original exception's text, so callers no longer see the
            // original exception type.
            try
            {
                if (!Directory.Exists(path))
                {
                    // CreateDirectory also creates any missing parent folders along the path.
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Create Directory failed: "+e.ToString());
            }
        }

        /// <summary>
        /// Moves XML file From Working Directory To Debug Directory.
        /// </summary>
        /// <param name="filePath">Path of the file</param>
        /// <param name="fileName">name of the file</param>
        public static void moveToDebugFolder(string filePath, string folderPath, string fileName)
        {
            // folderPath is concatenated directly and must end with a separator; for folderPath
            // "X\" and fileName "a.xml" the destination is "X\Debug XML\a.xml".
            string destFile = string.Format("{0}Debug XML\\{1}", folderPath, fileName);

            // if the destination file already exists under Debug folder, just delete it
            if (File.Exists(destFile))
            {
                // File.Move throws when the destination exists, so the earlier copy is removed to
                // let the newer file take its place.
                File.Delete(destFile);
            }

            // The first attempt assumes the Debug XML folder exists; any failure, not only a
            // missing folder, leads to creating the folder and trying once more.
            try
            {
                File.Move(filePath, destFile);
            }
            catch (Exception)
            {
                try
                {
                    createDir(string.Format("{0}Debug XML", folderPath));
                    File.Move(filePath, destFile);

                }
                catch (Exception e)
                {
                    // A failure of the second attempt goes to the caller.
                    throw e;
                }
            }
        }

		/// <summary>
		/// Write Data In The Log Files.
		/// </summary>
		/// <param name="path">Path where the log should go</param>
		/// <param name="fileName">file name of the log</param>
		/// <param name="msg">msg to write in the log</param>
		/// <param name="appendData">how to write the log, appending or overwritting</param>
        public static void writeLog(string path, string fileName, string msg, bool bAppendData = true)
        {
			// Make Sure Each Thread Gets Access Of The File
            lock (thisLock)
            {
                // path and fileName are concatenated directly, so path needs a trailing separator;
                // with bAppendData false the log is emptied before this message is written.
                try
                {
                    sw = new StreamWriter(path+fileName, bAppendData);
                }
                catch (DirectoryNotFoundException)
                {
                    // Only a missing folder is handled: it is created and the open is retried
                    // once, while other open failures propagate and the lock statement releases
                    // the lock.
                    createDir(path);
                    sw = new StreamWriter(path + fileName, bAppendData);
                }

                DateTime dt = DateTime.Now;
				// Each line starts with the local time as year-month-day-hour:minute:second, every
				// part but the year padded to two digits, then a tab and a space before the
				// message.
				msg = string.Format("{0}-{1:00}-{2:00}-{3:00}:{4:00}:{5:00}\t {6}", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, msg);
                sw.WriteLine(msg);
                sw.Flush();
                // Closing after every message leaves the file free between calls, at the cost of
                // reopening it on each call.
                sw.Close();
            }
        }

		/// <summary>
		/// Read List Of Files From Supplied Directory And Supplied Text Extension.
		/// </summary>
		/// <param name="dirName">Directory Name To Read From</param>
		/// <param name="fileType ">File Type To Search</param>
		/// <returns>list of files from the directory</returns>
        public static FileInfo[] listDirFiles(string dirName, string fileType)
        {
            // fileType is a search pattern such as "*.xml"; GetFiles looks only in the top folder
            // and throws when dirName does not exist.
            DirectoryInfo dir = new DirectoryInfo(dirName);
            return dir.GetFiles(fileType);
        }

		/// <summary>
		/// Read And Delete Xml Content
		/// </summary>
		/// <param name="path">path of the file to read</param>
		/// <param name="xmlData">returns the data from the file</param>
        public static void ReadAndDeleteXml(string path, out string xmlData)
        {
            // The out value stays empty when the file does not exist.
            xmlData = string.Empty;
            if (File.Exists(path))
            {
                try
                {
                    // Read the file
                    using (StreamReader sr = new StreamReader(path))
                    {
                        string line;
                        // ReadLine drops line breaks, so the result is the file's lines joined
                        // with nothing between them.
                        while ((line = sr.ReadLine()) != null)
                        {
                            xmlData += line;
                        }
                    }
                    // Deleted only once it is read, so a failed read loses nothing.
                    File.Delete(path);
                }
                catch (Exception e)
                {
                    // GetDirectoryName returns the folder without a trailing separator, so one is
                    // appended before writeLog concatenates the file name; the exception is logged
                    // and not rethrown.
                    Utility.writeLog(Path.GetDirectoryName(path) + Path.DirectorySeparatorChar, "ExportLog.txt", "ReadXmlFromFile: " + e.Message);
                }
            }
        }

		/// <summary>
		/// Reads xml the contents of the palm files and returns the xml document.
		/// </summary>
		/// <param name="path">path of the file</param>
		/// <param name="doc">contents of the xml file</param>
		/// <returns>true if the file exists, false otherwise</returns>
        public static bool ReadXmlFromFile(string path, ref XmlDocument doc)
        {
            bool fileExist = false;
            string xmlData = string.Empty;

            if (File.Exists(path))
            {
                // Set before the read is attempted, so the name is updated even if the read below
                // fails.
                xmlFileName = Path.GetFileNameWithoutExtension(path);

                try
                {
                    // Same line-joining read as ReadAndDeleteXml, but the file is left in place.
                    using (StreamReader sr = new StreamReader(path))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            xmlData += line;
                        }
                    }
                }
                catch (Exception e)
                {
                    Utility.writeLog(Path.GetDirectoryName(path) + Path.DirectorySeparatorChar, "ExportLog.txt", "ReadXmlFromFile: " + e.Message);
                }

                // doc must be an instance supplied by the caller; LoadXml replaces its content
                // with the joined text.
                doc.LoadXml(xmlData);
                // The result reports only that the file existed, since a parse failure in LoadXml
                // throws instead of returning false.
                fileExist = true;
            }

            return fileExist;
        }

		/// <summary>
		/// determines the care types of the bitmake field
		/// </summary>
		/// <param name="disciplineMap">the discipline bitmap</param>
		/// <returns>the careTypes</returns>
        public static List<string> getCareType(string disciplineMap)
        {
            List<string> careTypes = new List<string>();

            // An empty map is treated as all twelve flags set, so every care type is returned.
            if (disciplineMap == "")
            {
                disciplineMap = "YYYYYYYYYYYY";
            }

            // Each pass finds the next 'Y' at or after start and resumes one position past it; for
            // "YNY" it finds 0 and then 2, giving RN and SP.
            for (int id = 0, start = 0; start < disciplineMap.Length && id > -1; start = id + 1)
            {
                id = disciplineMap.IndexOf('Y', start);
                if (id == -1)
                {
                    break;
                }

                // The position of the 'Y', not a count, selects the code; a 'Y' at position 12 or
                // later matches no case and is skipped.
                switch (id)
                {
                    case 0: careTypes.Add("RN"); break;
                    case 1: careTypes.Add("PT"); break;
                    case 2: careTypes.Add("SP"); break;
                    case 3: careTypes.Add("OT"); break;
                    case 4: careTypes.Add("MSS"); break;
                    case 5: careTypes.Add("HHA"); break;
                    case 6: careTypes.Add("RT"); break;
                    case 7: careTypes.Add("NTR"); break;
                    case 8: careTypes.Add("PCA"); break;
                    case 9: careTypes.Add("LPN"); break;
                    case 10: careTypes.Add("CC"); break;
                    case 11: careTypes.Add("HKP"); break;
                }
            }

            return careTypes;
        }

		/// <summary>
		/// cleans up the data access dependencies to avoid locking
		/// </summary>
		/// <param name="dataReader">the data reader</param>
		/// <param name="dbCommand">the database command</param>
        public static void CleanupDataAccess(IDataReader dataReader, IDbCommand dbCommand)
        {
            // The reader is disposed before the command that produced it, and null arguments are
            // ignored.
            if (dataReader != null)
                dataReader.Dispose();
            if (dbCommand != null)
                dbCommand.Dispose();
        }

		/// <summary>
		/// cleans up the data access dependencies to avoid locking
		/// </summary>
		/// <param name="dbCommand">the database command</param>
        public static void CleanupDataAccess(IDbCommand dbCommand)
        {
            if (dbCommand != null)
                dbCommand.Dispose();
        }

		/// <summary>
		/// changes a date into an int
		/// </summary>
		/// <param name="theDate">the date to convert</param>
		/// <returns>the int of the date</returns>
        public static int DateTimeToInt(DateTime theDate)
        {
            // Only the date part counts, so the time of day is dropped; 1 January 1900 gives 0
            // days plus 2, which is 2, and each later day adds 1.
            return (int)(theDate.Date - new DateTime(1900, 1, 1)).TotalDays + 2;
        }

		/// <summary>
		/// converts an incomming date into the correct date
		/// </summary>
		/// <param name="MMDDYYYY">the incoming date</param>
		/// <param name="tempDate">the return date</param>
		/// <returns>whether the date is valid</returns>
		public static bool convertPelbeNorDate(string MMDDYYYY, out DateTime tempDate)
		{
			bool retVal = false;
			// The out value starts at the minimum DateTime, and a failed TryParse below also
			// leaves it at the default DateTime.
			tempDate = DateTime.Parse("01/01/0001");
			
			if (!string.IsNullOrEmpty(MMDDYYYY))
			{
                // Removing separators makes MM-DD-YYYY, MM/DD/YYYY and MMDDYYYY yield the same
                // digits; only the first eight are used.
                string cleanMMDDYYYY = Regex.Replace(MMDDYYYY, @"[^0-9]", "");
                if (cleanMMDDYYYY.Length < 8)
                    return retVal;
				cleanMMDDYYYY = string.Format("{0}/{1}/{2}", cleanMMDDYYYY.Substring(0, 2), cleanMMDDYYYY.Substring(2, 2), cleanMMDDYYYY.Substring(4, 4));
							
				// TryParse uses the current culture, so the rebuilt string is read as
				// month/day/year only under a culture with that order.
				if (DateTime.TryParse(cleanMMDDYYYY, out tempDate))
				{
					retVal = true;
				}
			}
			
			return retVal;
		}

		/// <summary>
		/// determines the format of a date string
		/// </summary>
		/// <param name="MMDDYYYY">the date in MDDYYYY format</param>
		/// <returns>whether it was a valid date</returns>
		public static bool FormatDate(ref string MMDDYYYY)
        {
            string tempDate = Regex.Replace(MMDDYYYY, @"[^0-9]", "");
			
			// IsDateValid expects the year first; for eight digits MMDDYYYY, Substring(4) is YYYY
			// and Substring(0, 4) is MMDD, so the check sees YYYYMMDD.
			if (tempDate.Length >= 8 && IsDateValid(tempDate.Substring(4) + tempDate.Substring(0, 4)))
            {
                if (tempDate.Length == 0)
                {
                    tempDate = "00/00/0000";
                }

                // The digits are read as a number and laid out by the custom pattern, whose zero
                // placeholders restore leading zeros, so eight digits MMDDYYYY become MM/DD/YYYY;
                // the reference is replaced only on success.
                tempDate = string.Format("{0:00/00/0000}", Convert.ToInt64(tempDate));
                MMDDYYYY = tempDate;
				return true;
            }
			return false;
        }

		/// <summary>
		/// determines the format of a date string
		/// </summary>
		/// <param name="YYYYMMDD">the date in YYYYMMDD format</param>
		/// <returns>whether it was a valid date</returns>
		public static bool FormatDate2(ref string YYYYMMDD)
        {
            string tempDate = Regex.Replace(YYYYMMDD, @"[^0-9]", "");

            // The digits are already year-first, so they go straight to IsDateValid without being
            // rearranged.
            if (IsDateValid(tempDate))
            {
                if (tempDate.Length == 0)
                {
                    tempDate = "0000/00/00";
                }

                // Eight digits YYYYMMDD become YYYY/MM/DD; a short or invalid input leaves the
                // reference unchanged and returns false.
                tempDate = string.Format("{0:0000/00/00}", Convert.ToInt64(tempDate));
                YYYYMMDD = tempDate;
                return true;
            }

            return false;
        }

		/// <summary>
		/// determines whether a date is valid or not
		/// </summary>
		/// <param name="MMDDYYYY">the date as a string</param>
		/// <returns>if the date is valid or not</returns>
		public static bool IsDateValid(string MMDDYYYY)
        {
			DateTime convertTime;
            if (MMDDYYYY.Length < 8)
                return false;
            // Despite the parameter name, the first four characters are read as the year, then two
            // for the month and two for the day, giving YYYY/MM/DD; characters after the eighth
            // are ignored.
            string testDate = string.Format("{0}/{1}/{2}", MMDDYYYY.Substring(0, 4), MMDDYYYY.Substring(4, 2), MMDDYYYY.Substring(6, 2));

            if (!DateTime.TryParse(testDate, out convertTime))
            {
                return false;
            }

            return true;
        }

        public static DateTime TryDateParse(string dateString)
        {
            DateTime result;
            if (!DateTime.TryParse(dateString, out result))
            {
                // Any input that does not parse, null included, maps to this fixed value instead
                // of throwing.
                return DateTime.Parse("1899-12-31");
            }

            return result;
        }

		/// <summary>
		/// determines if the string contains any lower case character
		/// </summary>
		/// <param name="str">the string to evaluate</param>
		/// <returns>true if the string contains a lower case character, false otherwise</returns>
		public static bool IsLowerCase(string str)
		{
			bool tempHasChar = false;
			if (string.IsNullOrEmpty(str))
			{
				return tempHasChar;
			}

			for (int i = 0; i < str.Length; i++)
			{
				// Stops at the first lowercase letter, so a string with no lowercase letters, such
				// as digits only, gives false.
				if (Char.IsLower(str[i]))
				{
					tempHasChar = true;
					break;
				}
			}

			return tempHasChar;
		}

		/// <summary>
		/// strips out any characters that are not displayable
		/// </summary>
		/// <param name="str">the strain to strip</param>
		/// <returns>the strain with no non displayable characters</returns>
		public static string StripHighAscii(string str)
		{
			StringBuilder tempStrBuilder = new StringBuilder();
			// str must be non-null; only codes 32 to 126 are kept, which drops tabs, line breaks
			// and every character above that range.
			foreach (char tempChar in str)
			{
				if ((tempChar >= 32) && (tempChar <= 126))
				{ tempStrBuilder.Append(tempChar); }
			}

			return tempStrBuilder.ToString();
		}

		/// <summary>
		/// encodes or decodes a string by combining it with a fixed key
		/// </summary>
		/// <param name="str">the string to encode or decode</param>
		/// <returns>the encoded or decoded string</returns>
		public static string EncodeDecode(string str)
		{
			// Code page 1252 maps each character to one byte, so the output has the same length as
			// the input.
			Encoding enc = Encoding.GetEncoding(1252);
			var key = enc.GetBytes(@"PLACEHOLDER_ENCODING_KEY");
			var source = enc.GetBytes(str);
			var output = new byte[source.Length];

			for (int i = 0; i < source.Length; i++)
			{
				// Each byte is XORed with the bitwise complement of a key byte, starting at the
				// key's second byte and wrapping round; because XOR undoes itself, calling the
				// method on its own output gives back the original text when every character fits
				// code page 1252.
				output[i] = (byte)(source[i] ^ ~key[(i + 1) % key.Length]);
			}
			return enc.GetString(output);
		}

        public static bool ValidateStartEndDates(SortedDictionary<DateTime, DateTime> datesList, 
            DateTime inStartDate, DateTime inEndDate, out bool rowAdded, out DateTime lastEndDate)
        {
            bool firstRow = true;
            bool okToSave = true;
            DateTime prevStart = DateTime.Parse("1/1/0001 12:00:00");
            DateTime prevEnd = DateTime.Parse("1/1/0001 12:00:00");

            // Taken before the new pair is stored: the end date paired with the latest start
            // already in the list, or the minimum DateTime when the list is empty.
            if (datesList.Values.Count != 0)
                lastEndDate = datesList.Values.Last();
            else
                lastEndDate = prevEnd;

            // rowAdded is true when the start date is new; a repeated start date has its end date
            // replaced instead.
            if (!datesList.ContainsKey(inStartDate))
                rowAdded = true;
            else
                rowAdded = false;

            // The list is changed here, before validation, and the pair stays in it even when
            // false is returned.
            datesList[inStartDate] = inEndDate;

            // Entries arrive in ascending start order; the first sets the baseline, and each later
            // entry must start after the previous end and end after its own start. With ranges day
            // 1 to 10 and day 5 to 20, day 5 is not after day 10, so the result is false, and a
            // start equal to the previous end fails as well.
            foreach (KeyValuePair<DateTime, DateTime> pairs in datesList)
            {
                if (firstRow)
                {
                    firstRow = false;
                    prevStart = pairs.Key;
                    prevEnd = pairs.Value;
                }
                else if(pairs.Key > prevStart && pairs.Key < pairs.Value && pairs.Value > prevEnd && pairs.Key > prevEnd)
                {
                    prevStart = pairs.Key;
                    prevEnd = pairs.Value;
                }
                else
                {
                    okToSave = false;
                    break;
                }
            }

            return okToSave;
        }

        public static string SafeDBString(string inputValue)
        {
            // Doubles every single quote so the value can sit inside a single-quoted SQL literal;
            // inputValue must be non-null.
            return inputValue.Replace("'", "''");
        }
    }
}
