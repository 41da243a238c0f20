/*
 * Finds every agency database that has settings under a given Sys_System description prefix, keeps
 * an open connection for each, and creates tables on demand. findAgencies needs sysValue set
 * first. It reads the agency list from the main database named in the registry, resolves each
 * agency's server through RegistryData.CurrentDbConn, connects with SQLConnect and collects the
 * matching description/text pairs into an HBSSystem. SQLConnect makes up to ten attempts, a minute
 * apart. The cmd and rdr fields are shared by all methods, so one instance runs one query at a
 * time, and validateTable uses the main connection that findAgencies opened.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;

namespace Common
{
    public class HBSDataBase
    {
        /// <summary>
        /// Milliseconds per second and per minute; SQLConnect sleeps MINUTE between retries.
        /// </summary>
        public const int SECOND = 1000;
        public const int MINUTE = 60000;
        /// <summary>
        /// Main database connection, opened by findAgencies and reused by validateTable.
        /// </summary>
        public SqlConnection sqlDbConnection;
        /// <summary>
        /// Working connection for the agency being examined; it is handed to an HBSSystem when that
        /// agency is kept.
        /// </summary>
        public SqlConnection agencySqlDbConn = null;
        private SqlCommand cmd = null;
        private SqlDataReader rdr = null;
        /// <summary>
        /// Set only by validateTable, when the create statement throws.
        /// </summary>
        public string errorMsg { get; private set; }
        /// <summary>
        /// Description prefix to match in Sys_System; when null or empty, findAgencies reads the
        /// agency list but checks no agency.
        /// </summary>
        public string sysValue { get; set; }

        /// <summary>
        /// Appends to the caller's list and returns its total count, which includes any entries it
        /// held before the call. Any failure surfaces as one exception carrying the inner message,
        /// including a repeated key in either table.
        /// </summary>
        public int findAgencies(ref Collection<HBSSystem> aryAgencyList)
        {
            string query;
            string text;
            // The collection of Datanames, and DataSources.
            Hashtable agencyHash = new Hashtable();

            RegistryData regData = new RegistryData();
            try
            {
                // Connect to the software database.
                SQLConnect(ref sqlDbConnection, regData.DbConnection, regData.DataBase);
                try
                {
                    // Load a list of Datanames, and DataSources.
                    query = "select * from Sys_Company";
                    cmd = new SqlCommand(query, sqlDbConnection);
                    rdr = cmd.ExecuteReader();
                    // Column 3 is the agency's database name (the key) and column 2 is the name
                    // looked up under ODBC.INI; a repeated database name makes Hashtable.Add
                    // throw.
                    while (rdr.Read())
                    {
                        // put the results into the Hashtable.
                        agencyHash.Add(rdr.GetString(3).Trim(), rdr.GetString(2).Trim());
                    }
                }
                catch (Exception e)
                {
                    Utility.CleanupDataAccess(rdr, cmd);
                    // The outer catch catches this and wraps it again, so the message carries both
                    // prefixes.
                    throw new Exception("findAgencies: " + e.ToString());
                }
                finally
                {
                    Utility.CleanupDataAccess(rdr, cmd);
                }

                // For each agency find the sClinicalFolder path.
                foreach (string agencyName in agencyHash.Keys)
                {
                    text = string.Empty;
                    // With no prefix set the loop ends at once and the list stays as it was.
                    if (string.IsNullOrEmpty(sysValue)) break;
                    // An empty result means there is no ODBC entry or Server value for this
                    // agency, which skips it.
                    string dataSource = regData.CurrentDbConn(agencyHash[agencyName].ToString());

                    // Here we want to check to see that this agency has a valid data source to query
                    if (!string.IsNullOrEmpty(dataSource))
                    {
                        SQLConnect(ref agencySqlDbConn, dataSource, agencyName);
                        // The database name is bracket-quoted with any ']' doubled, so a name like
                        // a]b becomes [a]]b]; the prefix is a parameter, and LIKE matches
                        // descriptions that start with it.
                        query = string.Format("use [{0}] select description, text from Sys_System where Description like @sysValue + '%' ", agencyName.Replace("]", "]]"));
                        cmd = new SqlCommand(query, agencySqlDbConn);
                        cmd.Parameters.AddWithValue("@sysValue", sysValue);
                        rdr = cmd.ExecuteReader();

                        // Add the sClinicalFolder path to the agencyHash for matching DatabaseNames.
                        if (rdr.HasRows)
                        {
                            HBSSystem hbsSystem = new HBSSystem();
                            while (rdr.Read())
                            {
                                // Check that we actually have a sClinicalFolder string.
                                text = (rdr["text"] as String ?? "NULL").Trim();
                                // An empty text ends the read, and text stays empty, so the
                                // agency is left out.
                                if(string.IsNullOrEmpty(text)) break;
                                // A null description or text becomes the word NULL; a repeated
                                // description makes the dictionary Add throw, which fails the
                                // whole search.
                                hbsSystem.systemList.Add((rdr["description"] as String ?? "NULL").Trim(), text);
                            }
                            // text holds the last row read, so the agency is kept only when every
                            // row had non-empty text.
                            if (!string.IsNullOrEmpty(text))
                            {
                                // The agency keeps this connection; agencySqlDbConn is let go
                                // so that SQLConnect does not dispose it for the next agency.
                                hbsSystem.sqlDbConnection = agencySqlDbConn;
                                hbsSystem.dbConnect = dataSource;
                                hbsSystem.dbName = agencyName;
                                aryAgencyList.Add(hbsSystem);
                                agencySqlDbConn = null;
                            }
                        }
                        // Closes this agency's reader and command. When the agency is not kept,
                        // its connection stays in agencySqlDbConn until the next SQLConnect call
                        // on that field disposes it.
                        Utility.CleanupDataAccess(rdr, cmd);
                    }
                }
            }
            catch (Exception e)
            {
                Utility.CleanupDataAccess(rdr, cmd);
                throw new Exception("findAgencies failed" + e);
            }
            finally
            {
                Utility.CleanupDataAccess(rdr, cmd);
            }
            return aryAgencyList.Count;
        }

        /// <summary>
        /// Disposes any connection already in dbConn, then opens a new one with the database name
        /// appended as the initial catalog; dbConnection must end with ';', as RegistryData's
        /// strings do. The first attempt runs at once and each later one after a one-minute sleep.
        /// The tenth failure throws, so an unreachable server blocks the caller for about nine
        /// minutes.
        /// </summary>
        public void SQLConnect(ref SqlConnection dbConn, String dbConnection, String dbName)
        {
            int iSqlRetry = 0;
            // Close up our SQLConnection
            if (dbConn != null)
                dbConn.Dispose();

            // A failed Open leaves a disposed, closed connection in dbConn, so the loop tries
            // again.
            while (!(dbConn != null && dbConn.State == ConnectionState.Open))
            {
                if (iSqlRetry != 0)
                {
                    Thread.Sleep(MINUTE);
                }
                iSqlRetry++;

                dbConn = new SqlConnection(dbConnection + "initial catalog=" + dbName);
                try
                {
                    dbConn.Open();
                }
                catch (Exception e)
                {
                    if (dbConn != null)
                        dbConn.Dispose();
                    if (iSqlRetry > 9)
                        throw new Exception("SQL Connection did not open: " + e.Message);
                }
            }
        }
        /// <summary>
        /// Returns true when the table already exists or createString ran, and false with errorMsg
        /// set when creating failed. Needs sqlDbConnection open; a failing lookup query throws to
        /// the caller.
        /// </summary>
        public Boolean validateTable(string dbname, string tableName, string createString)
        {
            string query;
            Boolean written = true;
            query = string.Format("use [{0}] select name from sys.tables where name = @tableName ", (dbname ?? string.Empty).Replace("]", "]]"));
            cmd = new SqlCommand(query, sqlDbConnection);
            cmd.Parameters.AddWithValue("@tableName", (object)tableName ?? DBNull.Value);
            rdr = cmd.ExecuteReader();

            // Table does not exist so lets add it.
            if (!rdr.HasRows)
            {
                //Create the table.
                cmd = new SqlCommand(createString, sqlDbConnection);
                // The create runs while the lookup reader is still open, which the
                // MultipleActiveResultSets setting in the connection string permits.
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    written = false;
                    errorMsg = string.Format("HBSDataBase:validateTable, {0}", e.Message);
                }
            }
            Utility.CleanupDataAccess(rdr, cmd);

            return written;
        }
        /// <summary>
        /// Returns true without reading either argument.
        /// </summary>
        public Boolean updateTelephonyTable(string dbname, string tableName)
        {
            return true;
        }

    }
}
