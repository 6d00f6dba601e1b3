/*
 * Writes abnormal card payment and refund orders into a local SQLite table. The model carries one
 * row's values, the BLL class forwards to the DAL, and the DAL opens a fresh connection on each
 * Add, creates the table if it is missing, then inserts the row with named parameters. Add reports
 * success when exactly one row was inserted.
 */
using System;
using System.IO;
using Mono.Data.Sqlite;

namespace Maticsoft.Model
{
    /// <summary>
    /// One abnormal card payment or refund order, a row of the table DBCCBCORDER_BEAN.
    /// </summary>
    public class DBCCBCORDER_BEANMODEL
    {
        public string ORDERID { get; set; }
        /// <summary>
        /// The tests expect milliseconds since 1970 UTC here.
        /// </summary>
        public Int64 CREATE_TIME { get; set; }
        public Int64 SYN_TIME { get; set; }
        public string CREATE_URL_IP { get; set; }
        /// <summary>
        /// Holds the code passed as the last argument to the save helpers, for example -3.
        /// </summary>
        public int STATUS { get; set; }
        public string ORDERTITLE { get; set; }
        public string CUSTOMERPHONE { get; set; }
        public decimal CASHPAYAMT { get; set; }
        public decimal CCBCPAYAMT { get; set; }
        /// <summary>
        /// The tests expect 1 for a payment row and -1 for a refund row.
        /// </summary>
        public int ORDERTYPE { get; set; }
        public string ORDERJSON { get; set; }
    }
}

namespace Maticsoft.BLL
{
    public class DBCCBCORDER_BEANBLL
    {
        /// <summary>
        /// The DAL keeps no state beyond constants, so one instance per BLL is enough.
        /// </summary>
        private readonly Maticsoft.DAL.DBCCBCORDER_BEAN dal = new Maticsoft.DAL.DBCCBCORDER_BEAN();

        public bool Add(Maticsoft.Model.DBCCBCORDER_BEANMODEL model)
        {
            return dal.Add(model);
        }
    }
}

namespace Maticsoft.DAL
{
    /// <summary>
    /// The table DBCCBCORDER_BEAN in the client's SQLite database file beside the program.
    /// </summary>
    public class DBCCBCORDER_BEAN
    {
        /// <summary>
        /// Resolved once when the type first loads; the example and the tests read this path to
        /// find the rows.
        /// </summary>
        public static readonly string DbFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelleLio.db");

        /// <summary>
        /// IF NOT EXISTS makes the statement harmless on every call, so Add needs no separate setup
        /// step. ORDERID is not unique, so the autoincrement ID is the only way to tell which row
        /// is newest.
        /// </summary>
        private const string Schema = @"CREATE TABLE IF NOT EXISTS DBCCBCORDER_BEAN (
            ID INTEGER PRIMARY KEY AUTOINCREMENT,
            ORDERID TEXT,
            CREATE_TIME INTEGER,
            SYN_TIME INTEGER,
            CREATE_URL_IP TEXT,
            STATUS INTEGER,
            ORDERTITLE TEXT,
            CUSTOMERPHONE TEXT,
            CASHPAYAMT NUMERIC,
            CCBCPAYAMT NUMERIC,
            ORDERTYPE INTEGER,
            ORDERJSON TEXT)";

        private const string Insert = @"INSERT INTO DBCCBCORDER_BEAN (ORDERID, CREATE_TIME, SYN_TIME, CREATE_URL_IP, STATUS, ORDERTITLE,
            CUSTOMERPHONE, CASHPAYAMT, CCBCPAYAMT, ORDERTYPE, ORDERJSON) VALUES (@ORDERID, @CREATE_TIME, @SYN_TIME, @CREATE_URL_IP,
            @STATUS, @ORDERTITLE, @CUSTOMERPHONE, @CASHPAYAMT, @CCBCPAYAMT, @ORDERTYPE, @ORDERJSON)";

        public bool Add(Maticsoft.Model.DBCCBCORDER_BEANMODEL model)
        {
            // Each call opens and disposes its own connection, so no connection is shared between
            // calls.
            using (var conn = new SqliteConnection("Data Source=" + DbFile))
            {
                conn.Open();
                // One command runs the schema first; its text is then swapped for the insert, and
                // parameters are added only after that.
                using (var cmd = new SqliteCommand(Schema, conn))
                {
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = Insert;
                    cmd.Parameters.AddWithValue("@ORDERID", model.ORDERID);
                    cmd.Parameters.AddWithValue("@CREATE_TIME", model.CREATE_TIME);
                    cmd.Parameters.AddWithValue("@SYN_TIME", model.SYN_TIME);
                    cmd.Parameters.AddWithValue("@CREATE_URL_IP", model.CREATE_URL_IP);
                    cmd.Parameters.AddWithValue("@STATUS", model.STATUS);
                    cmd.Parameters.AddWithValue("@ORDERTITLE", model.ORDERTITLE);
                    cmd.Parameters.AddWithValue("@CUSTOMERPHONE", model.CUSTOMERPHONE);
                    // Decimals go into NUMERIC columns, and the tests convert them back with
                    // Convert.ToDecimal.
                    cmd.Parameters.AddWithValue("@CASHPAYAMT", model.CASHPAYAMT);
                    cmd.Parameters.AddWithValue("@CCBCPAYAMT", model.CCBCPAYAMT);
                    cmd.Parameters.AddWithValue("@ORDERTYPE", model.ORDERTYPE);
                    cmd.Parameters.AddWithValue("@ORDERJSON", model.ORDERJSON);
                    // Any failure to open the file or run SQL throws out of Add instead of
                    // returning false.
                    return cmd.ExecuteNonQuery() == 1;
                }
            }
        }
    }
}
