/*
 * One agency from findAgencies: open connection, connection string, database name and matched
 * Sys_System description/text pairs.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Common
{
    public class HBSSystem
    {
        public SqlConnection sqlDbConnection;
        public string dbConnect = null;
        public string dbName = null;
        public Dictionary<string, string> systemList = new Dictionary<string, string>();

    }
}
