/*
 * Gives every test one shared database and small helpers to fill and read it. The static
 * constructor starts the server once per run on the port from the DataContext connection string,
 * with a new file built from Schema.sql, and Reset empties the tables before each test. Execute,
 * Rows and Scalar each open their own connection through Command, which binds values by position
 * as @p0, @p1 and so on. HostedService lets tests call the service's start, stop and tick
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CheckAml.Tests
{
    /// <summary>
    /// The database the service uses: the SQL Server stand-in, started once on the port that
    /// App.config names, on a new file made from the schema. Each test empties the tables and
    /// writes its own rows.
    /// </summary>
    static class TestDatabase
    {
        static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["DataContext"].ConnectionString;

        static TestDatabase()
        {
            // DataSource must be in host,port form, because index 1 is taken as the port and a
            // value without a comma throws here.
            string port = new SqlConnectionStringBuilder(ConnectionString).DataSource.Split(',')[1];
            // A GUID in the file name gives each run a fresh file, so nothing carries over from an
            // earlier run.
            string file = Path.Combine(Path.GetTempPath(), "checkaml-tests-" + Guid.NewGuid().ToString("N") + ".db");
            SqlServer.Server.Start(int.Parse(port), file, new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql") });
        }

        public static void Reset()
        {
            // Deletes the rows of each table the tests write or read, while the tables themselves
            // stay.
            foreach (string table in new[] { "Modules_Logs", "Modules_Notifications", "AML_Config", "SystemIDs", "User_Blocked_AML", "User_Lite", "user_master", "AML_SrvDetails" })
            {
                Execute("DELETE FROM " + table);
            }
        }

        /// <summary>Runs SQL whose values are given as @p0, @p1, ...</summary>
        public static int Execute(string sql, params object[] values)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = Command(connection, sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        public static List<object[]> Rows(string sql, params object[] values)
        {
            var rows = new List<object[]>();
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = Command(connection, sql, values))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    // GetValues fills the array in column order, with SQL NULL as DBNull.
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            return rows;
        }

        public static object Scalar(string sql, params object[] values)
        {
            // Returns the first column of the first row; a query with no rows throws
            // ArgumentOutOfRangeException from the list indexer.
            return Rows(sql, values)[0][0];
        }

        public static string Logs()
        {
            var text = new System.Text.StringBuilder();
            // Ordered by Id, and each line is written as FunctionName: Description, which the
            // tests' Contains checks match.
            foreach (object[] row in Rows("SELECT FunctionName, Description FROM Modules_Logs ORDER BY Id"))
            {
                text.AppendLine(row[0] + ": " + row[1]);
            }
            return text.ToString();
        }

        /// <summary>The configuration row, SystemIDs and this instance's AML_SrvDetails row.</summary>
        public static void Configure(string xmlPath, int lastAMLID, string status = "ON", int priority = 1, bool autoSwitch = false)
        {
            // Fixed values: LastIDRead 0, srv_minutesToNotifyMaintenance 5 and a 60000 ms delay,
            // which tests change with UPDATE where they need to.
            Execute("INSERT INTO AML_Config (Datecreated, LastIDRead, srv_minutesToNotifyMaintenance, srv_MsTimeDelay, XMLPath, srv_autoSwitch) VALUES (@p0, 0, 5, 60000, @p1, @p2)", "20261201000000", xmlPath, autoSwitch);
            Execute("INSERT INTO SystemIDs (LastAMLID) VALUES (@p0)", lastAMLID);
            // This instance's row is named from App.config's srvName, with a heartbeat of now.
            AddService(ConfigurationManager.AppSettings["srvName"], status, DateTime.Now, priority);
        }

        public static void AddService(string name, string status, DateTime processed, int priority)
        {
            // @p2 fills both srv_dateCreated and srv_dateProcessed with local time as 17 digits,
            // from year down to milliseconds.
            Execute("INSERT INTO AML_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, priority) VALUES (@p0, @p1, @p2, @p2, @p3)", name, status, processed.ToString("yyyyMMddHHmmssfff"), priority);
        }

        /// <summary>A customer in user_master with a User_Lite row carrying dob (ddMMyyyy), or none when dob is null.</summary>
        public static void AddCustomer(int userID, string rimNo, string fname, string lname, string dob)
        {
            Execute("INSERT INTO user_master (UserID, RimNo, Fname, Lname, Status) VALUES (@p0, @p1, @p2, @p3, 'ACTIVE')", userID, rimNo, fname, lname);
            if (dob != null)
            {
                Execute("INSERT INTO User_Lite (UserID, Fname, Lname, DOB, DateAdded) VALUES (@p0, @p1, @p2, @p3, '20200101120000')", userID, fname, lname, dob);
            }
        }

        /// <summary>Writes a sanctions list; each entity is Ent_ID, Country, FirstName, LastName, NationalID, DOB.</summary>
        public static string WriteSanctions(params string[][] entities)
        {
            var xml = new System.Xml.Linq.XElement("SanctionsList");
            // Each entity needs at least six strings, in the order the summary gives, and any
            // extra ones are ignored.
            foreach (string[] e in entities)
            {
                xml.Add(new System.Xml.Linq.XElement("Entities",
                    new System.Xml.Linq.XElement("Ent_ID", e[0]), new System.Xml.Linq.XElement("Country", e[1]),
                    new System.Xml.Linq.XElement("FirstName", e[2]), new System.Xml.Linq.XElement("LastName", e[3]),
                    new System.Xml.Linq.XElement("NationalID", e[4]), new System.Xml.Linq.XElement("DOB", e[5])));
            }
            // A fresh temporary file for each call, whose path is returned for use as
            // AML_Config.XMLPath.
            string path = Path.Combine(Path.GetTempPath(), "checkaml-sanctions-" + Guid.NewGuid().ToString("N") + ".xml");
            xml.Save(path);
            return path;
        }

        private static SqlCommand Command(SqlConnection connection, string sql, object[] values)
        {
            connection.Open();
            var command = new SqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                // Null becomes DBNull.Value, so the parameter is sent as SQL NULL; AddWithValue
                // infers each type from the value.
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            return command;
        }
    }

    /// <summary>The service as the Service Control Manager drives it: started, ticked and stopped.</summary>
    class HostedService : ixriRio_AML
    {
        public void Start()
        {
            OnStart(new string[0]);
        }

        public void Stop()
        {
            OnStop();
        }

        /// <summary>One timer tick; stopping afterwards keeps the re-enabled timer from ticking again.</summary>
        public static void Tick()
        {
            var service = new HostedService();
            // Calls the tick handler directly with a null sender, without Start.
            service.CheckAMLProcess(null, EventArgs.Empty);
            service.Stop();
        }
    }
}
