/*
 * Runs single screening passes, plus the service's start and stop, then checks what reached
 * user_master, User_Blocked_AML, SystemIDs and Modules_Logs. Each test empties the shared
 * database, writes a sanctions XML file and customers, runs HostedService.Tick and reads the
 * tables back. The stored list ID in SystemIDs decides the outcome: one that differs from the
 * file's makes the pass check entities, and an equal one leaves everything alone.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static CheckAml.Tests.TestDatabase;

namespace CheckAml.Tests
{
    /// <summary>Starting, stopping and screening ticks of the service, against the stand-in.</summary>
    public class ServiceTests
    {
        /// <summary>
        /// Customer 101 in several tests matches this entity by name and by the DOB 05031980.
        /// </summary>
        static readonly string[] SeanONeil = { "1003", "Cyprus", "Sean", "O'Neil", "CY-77001", "March 05, 1980" };

        public ServiceTests()
        {
            Reset();
        }

        [Fact]
        public void StartAndStopAreLogged()
        {
            var service = new HostedService();
            service.Start();
            service.Stop();

            string logs = Logs();
            // Logs() writes each row as FunctionName: Description, so CheckAML is the function
            // name here.
            Assert.Contains("CheckAML: CheckAML Service Started", logs);
            Assert.Contains("CheckAML: CheckAML Service Stoped", logs);
        }

        [Fact]
        public void TickWithoutConfigurationScreensNothing()
        {
            AddService("AML1", "ON", DateTime.Now, 1);
            // SystemIDs and a service row exist but AML_Config is empty, so only the configuration
            // check can stop the pass.
            Execute("INSERT INTO SystemIDs (LastAMLID) VALUES (0)");
            AddCustomer(101, "CY-90001", "Sean", "O'Neil", "05031980");

            HostedService.Tick();

            Assert.Contains("Couldnt get AML configuration-Didnt Run The Service", Logs());
            Assert.Equal("ACTIVE", Scalar("SELECT Status FROM user_master WHERE UserID = 101"));
            // Convert.ToInt64 keeps the check independent of the integer type that COUNT(*) comes
            // back as.
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM User_Blocked_AML")));
        }

        [Fact]
        public void FailingTickLogsItsError()
        {
            // No SystemIDs row: the stored list ID cannot be read, and the catch logs why.
            Execute("INSERT INTO AML_Config (srv_minutesToNotifyMaintenance, srv_MsTimeDelay, XMLPath) VALUES (5, 60000, @p0)", WriteSanctions(SeanONeil));
            AddService("AML1", "ON", DateTime.Now, 1);

            HostedService.Tick();

            // This is the InvalidOperationException text that LINQ gives for an empty sequence.
            Assert.Contains("Error Log CheckAMLProcess: Sequence contains no elements", Logs());
        }

        [Fact]
        public void ChangedListBlocksNewMatchesOnly()
        {
            Configure(WriteSanctions(
                SeanONeil,
                new[] { "1002", "Cyprus", "Andreas", "Petrou", "CY-55120", "1975" },
                new[] { "1001", "Greece", "Maria", "Ioannou", "GR-10001", "July 14, 1990" },
                new[] { "1004", "Cyprus", "Nikos", "Georgiou", "CY-1", "1960" },
                new[] { "1005", "Cyprus", "Eleni", "Kosta", "CY-2", "1970" },
                new[] { "1006", "Cyprus", "Petros", "Nodob", "CY-3", "1965" }), lastAMLID: 1000);
            AddCustomer(101, "CY-90001", "Sean", "O'Neil", "05031980");   // name and full DOB
            // A second, older User_Lite row with another DOB; 101 is still blocked.
            Execute("INSERT INTO User_Lite (UserID, DOB, DateAdded) VALUES (101, '01011999', '20100101120000')");
            // Pieris differs from Petrou, so 102 links to entity 1002 only through CY-55120 and
            // the year 1975 taken from 21111975.
            AddCustomer(102, "CY-55120", "Andreas", "Pieris", "21111975"); // NationalID and year
            AddCustomer(103, "GR-10001", "Maria", "Ioannou", "14071990");  // not a Cyprus entity
            AddCustomer(104, "CY-3", "Petros", "Nodob", null);             // no DOB: skipped
            AddCustomer(105, "CY-1", "Nikos", "Georgiou", "01011960");     // recorded, Inactive
            AddCustomer(106, "CY-2", "Eleni", "Kosta", "01011970");        // recorded, Active
            Execute("INSERT INTO User_Blocked_AML (UserID, EntityID, Status) VALUES (105, 1004, 'Inactive')");
            Execute("INSERT INTO User_Blocked_AML (UserID, EntityID, Status) VALUES (106, 1005, 'Active')");

            HostedService.Tick();

            var blocks = Rows("SELECT UserID, EntityID, Status, Datecreated FROM User_Blocked_AML ORDER BY UserID")
                .Select(r => r[0] + "/" + r[1] + "/" + r[2] + "/" + (r[3] is DBNull ? "" : "dated")).ToArray();
            Assert.Equal(new[] { "101/1003/Active/dated", "102/1002/Active/dated", "105/1004/Inactive/", "106/1005/Active/" }, blocks);
            var customers = Rows("SELECT UserID, Status, Lname FROM user_master ORDER BY UserID").Select(r => r[0] + " " + r[1] + " " + r[2]).ToArray();
            Assert.Equal(new[] { "101 BLOCKED O'Neil", "102 BLOCKED Pieris", "103 ACTIVE Ioannou", "104 ACTIVE Nodob", "105 ACTIVE Georgiou", "106 ACTIVE Kosta" }, customers);
            string logs = Logs();
            Assert.Contains("AML Found and Inactive for User 105", logs);
            Assert.Contains("AML Found and already blocked for User 106", logs);
            // 1003 is the Ent_ID of the first entity in the file.
            Assert.Equal(1003, Scalar("SELECT LastAMLID FROM SystemIDs"));
        }

        [Fact]
        public void FullDateOfBirthMatchesUnderAGreekCulture()
        {
            Configure(WriteSanctions(SeanONeil), lastAMLID: 1000);
            AddCustomer(101, "CY-90001", "Sean", "O'Neil", "05031980");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The full-DOB match has to hold while Greek month names and date formats are the
            // current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("el-GR");
            try
            {
                HostedService.Tick();
            }
            finally
            {
                // Restored in finally, so a failing tick cannot leave later tests on this thread
                // under el-GR.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            Assert.Equal("BLOCKED", Scalar("SELECT Status FROM user_master WHERE UserID = 101"));
        }

        [Fact]
        public async Task SlowTickIsNotOverlappedByTheNext()
        {
            // The list is served from here: the pass waits for it while later ticks fall due.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Configure("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/", lastAMLID: 1003);
            // With a 200 ms delay, about five ticks fall due during the one-second wait below.
            Execute("UPDATE AML_Config SET srv_MsTimeDelay = 200");
            var service = new HostedService();
            service.Start();
            int ticks;

            // The pass runs on a pool thread, and AcceptTcpClient returns once it requests the
            // list.
            Task tick = Task.Run(() => service.CheckAMLProcess(null, EventArgs.Empty));
            using (TcpClient client = listener.AcceptTcpClient())
            using (var reader = new StreamReader(client.GetStream()))
            {
                Thread.Sleep(1000);
                // Counted while the pass still waits for the list, so only the held pass should
                // have logged.
                ticks = Regex.Matches(Logs(), "IN CURRENT TICK").Count;
                while (reader.ReadLine() != "")
                {
                }
                byte[] list = File.ReadAllBytes(WriteSanctions(SeanONeil));
                // A minimal HTTP/1.0 response with Content-Length, then the XML; leaving the using
                // block closes the connection.
                byte[] head = System.Text.Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + list.Length + "\r\n\r\n");
                client.GetStream().Write(head, 0, head.Length);
                client.GetStream().Write(list, 0, list.Length);
            }
            listener.Stop();
            await tick;
            service.Stop();

            Assert.Equal(1, ticks);
        }

        [Fact]
        public void UnchangedListScreensNothing()
        {
            Configure(WriteSanctions(SeanONeil), lastAMLID: 1003);
            AddCustomer(101, "CY-90001", "Sean", "O'Neil", "05031980");

            HostedService.Tick();

            // The file's ID 1003 equals the stored one, so the pass logs no change and blocks no
            // one.
            Assert.DoesNotContain("XML Modified Check New Entities", Logs());
            Assert.Equal("ACTIVE", Scalar("SELECT Status FROM user_master WHERE UserID = 101"));
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM User_Blocked_AML")));
        }
    }
}
