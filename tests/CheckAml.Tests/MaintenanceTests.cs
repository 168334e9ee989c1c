/*
 * Checks the heartbeat, takeover of an expired peer and the maintenance notice, with several
 * AML_SrvDetails rows in one database. Each test writes rows through TestDatabase, runs one
 * HostedService.Tick, then reads statuses, notifications, logs and customer 101 back. Screenable
 * and Screened work as a pair: 101 matches entity 1003 and SystemIDs starts at 0, so a tick that
 * screens at all blocks 101.
 */
using System;
using System.Globalization;
using System.Linq;
using Xunit;
using static CheckAml.Tests.TestDatabase;

namespace CheckAml.Tests
{
    /// <summary>Heartbeat, failover and maintenance notifications between instances sharing one database.</summary>
    public class MaintenanceTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test starts from empty tables.
        /// </summary>
        public MaintenanceTests()
        {
            Reset();
        }

        /// <summary>A list whose ID differs from SystemIDs, with one customer it matches.</summary>
        static string Screenable()
        {
            AddCustomer(101, "CY-90001", "Sean", "O'Neil", "05031980");
            return WriteSanctions(new[] { "1003", "Cyprus", "Sean", "O'Neil", "CY-77001", "March 05, 1980" });
        }

        static bool Screened()
        {
            return "BLOCKED".Equals(Scalar("SELECT Status FROM user_master WHERE UserID = 101"));
        }

        static string Statuses()
        {
            // Name=status pairs in priority order, e.g. "AML1=OFF DOWN=ON", so a whole set of
            // statuses compares as one string.
            return string.Join(" ", Rows("SELECT srv_name, srv_status FROM AML_SrvDetails ORDER BY priority").Select(r => r[0] + "=" + r[1]));
        }

        [Fact]
        public void HeartbeatIsWrittenAndOnlyAnInstanceThatIsOnScreens()
        {
            Configure(Screenable(), lastAMLID: 0, status: "OFF");
            // An old heartbeat, so the check below shows that the tick rewrote it while this
            // instance is OFF.
            Execute("UPDATE AML_SrvDetails SET srv_dateProcessed = '20200101000000000'");

            HostedService.Tick();

            var heartbeat = DateTime.ParseExact((string)Scalar("SELECT srv_dateProcessed FROM AML_SrvDetails"), "yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            // The new heartbeat must lie between zero and one minute before now, so one in the
            // future also fails.
            Assert.InRange(DateTime.Now - heartbeat, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            Assert.False(Screened());

            // With the same data and the status now ON, the tick blocks 101.
            Execute("UPDATE AML_SrvDetails SET srv_status = 'ON'");
            HostedService.Tick();

            Assert.True(Screened());
        }

        [Theory]
        [InlineData(1, 2, 0, true)]  // priority 1 takes over an expired peer
        [InlineData(2, 1, 0, true)]  // priority 2 takes over when priority 1 has expired
        [InlineData(2, 3, 1, false)] // priority 1 is alive, so priority 2 takes nothing over
        [InlineData(0, 2, 0, false)] // priority 0 is invalid
        public void ExpiredPeerIsTakenOverByThePriorityInstance(int ownPriority, int expiredPriority, int alivePriority, bool takesOver)
        {
            Configure(Screenable(), lastAMLID: 0, status: "OFF", priority: ownPriority, autoSwitch: true);
            // This heartbeat is an hour old, past the 5 minutes that Configure puts in
            // srv_minutesToNotifyMaintenance, while ALIVE's heartbeat is fresh.
            AddService("DOWN", "ON", DateTime.Now.AddHours(-1), expiredPriority);
            if (alivePriority > 0)
            {
                AddService("ALIVE", "ON", DateTime.Now, alivePriority);
            }
            string before = Statuses();

            HostedService.Tick();

            Assert.Equal(takesOver, Screened());
            var notifications = Rows("SELECT id, module_name, priority, isNotificationPopUp, isRead FROM Modules_Notifications");
            if (takesOver)
            {
                // AML1 is this instance, named by App.config's srvName; it goes ON and the expired
                // peer goes OFF.
                Assert.Contains("AML1=ON", Statuses());
                Assert.Contains("DOWN=OFF", Statuses());
                var notification = Assert.Single(notifications);
                // Skip(1) drops the generated id, which the log must report.
                Assert.Equal(new object[] { "AML", 1, true, false }, notification.Skip(1).ToArray());
                Assert.Contains("GeneratedID : " + notification[0], Logs());
            }
            else
            {
                Assert.Equal(before, Statuses());
                Assert.Empty(notifications);
            }
            if (ownPriority == 0)
            {
                Assert.Contains("ERROR Invalid Priority 0 for current service srvname = AML1", Logs());
            }
        }

        [Fact]
        public void WithoutAutoSwitchAnExpiredPeerIsOnlyNotified()
        {
            Configure(Screenable(), lastAMLID: 0, status: "OFF");
            AddService("DOWN", "ON", DateTime.Now.AddHours(-1), 2);

            HostedService.Tick();

            // Without srv_autoSwitch no status changes and only a Service Maintenance notice is
            // written.
            Assert.Equal("AML1=OFF DOWN=ON", Statuses());
            Assert.Equal("Service Maintenance", Scalar("SELECT subject FROM Modules_Notifications"));
            Assert.False(Screened());
        }
    }
}
