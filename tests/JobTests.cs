using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using SPMS2CRS;
using Xunit;
using Service = WEB2APIHostelWorldSend.WEB2APIHostelWorldSend;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WEB2APIHostelWorldSend.Tests {
    /// <summary>
    /// Each test runs on a new spms.db (src/App.config) beside the service, with the HostelWorld API
    /// stand-in on loopback as the ServiceURL of VenueID -1; venue 7 has the user and password it accepts.
    /// </summary>
    public class JobTests {
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        static readonly StringWriter ApiOutput = new StringWriter();
        static readonly string ApiURL = StartApi();
        /// <summary>
        /// Adds 8 minus the weekday number, which always gives a Monday 2 to 8 days ahead and never
        /// today, so every seeded rate passes RateDate &gt;= Today. For example, on a Wednesday (3)
        /// it adds 5, and on a Sunday (0) it adds 8.
        /// </summary>
        static readonly DateTime Monday = DateTime.Today.AddDays(8 - (int)DateTime.Today.DayOfWeek);

        static string StartApi() {
            TcpListener vFree = new TcpListener(IPAddress.Loopback, 0);
            vFree.Start();
            string vURL = "http://127.0.0.1:" + ((IPEndPoint)vFree.LocalEndpoint).Port;
            vFree.Stop();
            Console.SetOut(TextWriter.Synchronized(ApiOutput));
            new Thread(() => HostelWorldApi.Program.Main(new[] { vURL, "hw-user", "hw-pass" })) { IsBackground = true }.Start();
            Wait(() => ApiOutput.ToString().Contains("listening"));
            return vURL;
        }

        public JobTests() {
            // Makes the relative names spms.db and Schema.sql resolve beside the test binaries.
            Environment.CurrentDirectory = Folder;
            // File.Delete does not throw when the file is missing, so the first test starts the
            // same way as later ones.
            File.Delete("spms.db");
            SdlDB.Execute(File.ReadAllText("Schema.sql"));
            // The values are positional and map to VenueID -1, SyncType 512 (HostelWorldApi),
            // ServiceURL and CurrencyCode. getChannelValue falls back to this row for every venue.
            SdlDB.Execute("INSERT INTO SdChannels VALUES (-1, 512, @URL, 'EUR')", "@URL", ApiURL);
            AddVenue(7, "hw-pass", "HW1", 11, 12);
            ApiOutput.GetStringBuilder().Clear();
        }

        /// <summary>
        /// The third room-type value, 3, is the room count: bundleAvailability's expected counts
        /// start from 3. MaxPax is 2 for even product IDs and 4 for odd ones.
        /// </summary>
        static void AddVenue(int pVenueID, string pPassword, string pHotelCode, params int[] pProductTypeIDs) {
            SdlDB.Execute("INSERT INTO SdVenues VALUES (@VenueID, 'hw-user', @Password)", "@VenueID", pVenueID, "@Password", pPassword);
            foreach (int vProductTypeID in pProductTypeIDs)
                SdlDB.Execute("INSERT INTO SdRoomTypes VALUES (@ID, @VenueID, 3, @MaxPax, @Hotel, @Room)",
                    "@ID", vProductTypeID, "@VenueID", pVenueID, "@MaxPax", vProductTypeID % 2 == 0 ? 2 : 4, "@Hotel", pHotelCode, "@Room", "R" + vProductTypeID);
        }

        /// <summary>
        /// Two weeks from next Monday: pWeekday on Monday to Friday, pWeekend on Saturday and Sunday.
        /// </summary>
        static void AddRates(int pVenueID, int pProductTypeID, int pRateNameID, string pRateCode, SdhRate.RateType pRateType, decimal pWeekday, decimal pWeekend) {
            // The literal 512 is the bit of SyncType.HostelWorldApi.
            SdlDB.Execute("INSERT INTO SdRateCodes VALUES (@VenueID, @ProductTypeID, @RateNameID, 512, @RateCode)",
                "@VenueID", pVenueID, "@ProductTypeID", pProductTypeID, "@RateNameID", pRateNameID, "@RateCode", pRateCode);
            for (int i = 0; i < 14; i++) {
                // i % 7 < 5 marks days 0–4 and 7–11 (Monday to Friday) as weekdays.
                decimal vPrice = i % 7 < 5 ? pWeekday : pWeekend;
                SdlDB.Execute("INSERT INTO SdRates (VenueID, ProductTypeID, RateNameID, RateDate, RateType, Unit, Adultpp) VALUES (@VenueID, @ProductTypeID, @RateNameID, @RateDate, @RateType, @Unit, @Adultpp)",
                    "@VenueID", pVenueID, "@ProductTypeID", pProductTypeID, "@RateNameID", pRateNameID, "@RateDate", Monday.AddDays(i), "@RateType", (int)pRateType,
                    "@Unit", pRateType == SdhRate.RateType.RoomOnly ? vPrice : 0, "@Adultpp", pRateType == SdhRate.RateType.RoomAndBreakfast ? vPrice : 0);
            }
        }

        /// <summary>
        /// The last value, 0, leaves WebUpdated clear, so the reservation is pending. A negative
        /// pChangedMinutesAgo sets Changed in the future.
        /// </summary>
        static void AddReservation(int pReservationID, int pVenueID, int pProductTypeID, int pFromDay, int pToDay, int pRooms, bool pCancelled = false, int pChangedMinutesAgo = 10) {
            SdlDB.Execute("INSERT INTO SdReservations VALUES (@ID, @VenueID, @ProductTypeID, @Arrival, @Departure, @Rooms, @Cancelled, @Changed, 0)",
                "@ID", pReservationID, "@VenueID", pVenueID, "@ProductTypeID", pProductTypeID, "@Arrival", Monday.AddDays(pFromDay), "@Departure", Monday.AddDays(pToDay),
                "@Rooms", pRooms, "@Cancelled", pCancelled, "@Changed", DateTime.Now.AddMinutes(-pChangedMinutesAgo));
        }

        static int Count(string pSQL) {
            return SdlDB.Select(pSQL, vReader => Convert.ToInt32(vReader[0]))[0];
        }

        static void Wait(Func<bool> pDone) {
            // Polls up to 300 times at 100 ms, about 30 seconds. The check after the loop turns a
            // timeout into a failed assertion.
            for (int i = 0; i < 300 && !pDone(); i++) Thread.Sleep(100);
            Assert.True(pDone(), "timed out");
        }

        /// <summary>
        /// One tick of the service's timer, which starts a thread for each mapped venue, until those threads end.
        /// </summary>
        static void Tick() {
            // Calls the private timer handler with a null sender and null event arguments.
            typeof(Service).GetMethod("Timer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Service(), new object[] { null, null });
            // Reads the service's private static map of venue threads and waits until none of them
            // is alive.
            Wait(() => ((Dictionary<int, Thread>)typeof(Service).GetField("mThreads", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Values.All(vThread => !vThread.IsAlive));
        }

        static string Day(int pDay) {
            return Monday.AddDays(pDay).ToString("yyyy-MM-dd");
        }

        static string[] ApiLines() {
            return ApiOutput.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).OrderBy(vLine => vLine).ToArray();
        }

        static string Run(string pFileName, string pArguments) {
            using (Process vProcess = Process.Start(new ProcessStartInfo(pFileName, pArguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Folder })) {
                // Reads all output before WaitForExit, so a full output pipe cannot block the
                // child while the test waits for it.
                string vOutput = vProcess.StandardOutput.ReadToEnd();
                vProcess.WaitForExit();
                Assert.True(vProcess.ExitCode == 0, pFileName + " " + pArguments + ": " + vOutput);
                return vOutput;
            }
        }

        [Fact]
        public void ServiceLogsItsStartAndStopUnderMonoService() {
            string vLock = Path.Combine(Folder, "service.lock");
            Run("mono-service", "-l:" + vLock + " -d:" + Folder + " WEB2APIHostelWorldSend.exe");
            Wait(() => Count("SELECT COUNT(*) FROM SdAPILog WHERE Message LIKE '%Service Started (HostelWorld Send)%'") == 1);
            Wait(() => File.Exists(vLock));
            // mono-service sets up its signal handlers after OnStart; a kill before that ends it without OnStop.
            Thread.Sleep(2000);
            // kill sends SIGTERM to the process ID that mono-service wrote into the lock file.
            Run("kill", File.ReadAllText(vLock).Trim());
            Wait(() => Count("SELECT COUNT(*) FROM SdAPILog WHERE Message LIKE '%Service Stopped (HostelWorld Send)%'") == 1);
        }

        [Fact]
        public void InstallUtilRunsProjectInstaller() {
            // Passes only if installutil's output contains "OnCommitted".
            Assert.Contains("OnCommitted", Run("mono", "/usr/lib/mono/4.5/installutil.exe WEB2APIHostelWorldSend.exe"));
        }

        [Fact]
        public void TickSendsPendingRatesAndMarksThem() {
            AddRates(7, 11, 1, "RO", SdhRate.RateType.RoomOnly, 40m, 50.5m);
            AddRates(7, 12, 2, "BB", SdhRate.RateType.RoomAndBreakfast, 20m, 25m);
            // Under a culture whose decimal separator is a comma, as the venue threads inherit it.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try {
                Tick();
            } finally {
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
            // 28 is 2 rate codes × 14 days, all marked with the channel bit.
            Assert.Equal(28, Count("SELECT COUNT(*) FROM SdRates WHERE WebUpdated = 512"));

            string vSpan = Day(0) + ".." + Day(13);
            // Each code's prices repeat per weekday over all 14 days, so one span covers days 0–13
            // with a weekday group and a weekend group. The prices use a dot even under de-DE.
            Assert.Equal(new[] {
                "setrates hotel HW1 room R11 rateplan RO " + vSpan + " days 1,2,3,4,5 EUR 40.00",
                "setrates hotel HW1 room R11 rateplan RO " + vSpan + " days 6,7 EUR 50.50",
                "setrates hotel HW1 room R12 rateplan BB " + vSpan + " days 1,2,3,4,5 EUR 20.00",
                "setrates hotel HW1 room R12 rateplan BB " + vSpan + " days 6,7 EUR 25.00"
            }, ApiLines());
        }

        [Fact]
        public void RatesStayPendingWhenARateCodeIsEmptyOrTheReplyIsAnError() {
            AddRates(7, 11, 1, "", SdhRate.RateType.RoomOnly, 40m, 50m);
            AddRates(7, 12, 2, "BB", SdhRate.RateType.RoomAndBreakfast, 20m, 25m);
            AddVenue(8, "wrong", "HW2", 21);
            AddRates(8, 21, 1, "RO", SdhRate.RateType.RoomOnly, 40m, 50m);
            AddReservation(1, 7, 11, 0, 1, 1);
            AddReservation(2, 8, 21, 0, 1, 1);
            Tick();
            Assert.Equal(2, Count("SELECT COUNT(*) FROM SdAPILog WHERE Message LIKE '%<availability>%'"));

            Assert.Equal(0, Count("SELECT COUNT(*) FROM SdRates WHERE WebUpdated <> 0"));
            Assert.Contains("rateplan BB", ApiOutput.ToString());
            Assert.DoesNotContain("room R11 rateplan", ApiOutput.ToString());
            Assert.Contains("refused: wrong consumer_key or consumer_signature", ApiOutput.ToString());
        }

        [Fact]
        public void BundleRatesSplitsAtGapsAndChangedWeekdaysAndGroupsEqualPrices() {
            SdhRate.BundleMessage vBundle = new SdhRate.BundleMessage();
            // Only RateDate and Unit are set. Day 8 is a Tuesday priced 45, unlike day 1's 40. Day
            // 7 is a Monday priced 40 like day 0, so it stays in the first message.
            foreach (int vDay in new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 10, 11 })
                vBundle.Values.Add(new SdhRate.RateValues { RateDate = Monday.AddDays(vDay), Unit = vDay == 8 ? 45 : vDay % 7 < 5 ? 40 : 50 });

            List<SdhRate.BundleMessage> vGrouped = SdhRate.bundleRates(vBundle, SdlReservation.SyncType.HostelWorldApi, true);
            // Days 0 to 7 hold one price for each weekday; day 8, a Tuesday, has another; day 9 is missing.
            Assert.Equal(new[] { "0-7", "8-8", "10-11" }, vGrouped.Select(vMessage => (vMessage.StartDate - Monday).Days + "-" + (vMessage.EndDate - Monday).Days));
            Assert.Equal(new[] { "Monday Tuesday Wednesday Thursday Friday:40", "Saturday Sunday:50" },
                vGrouped[0].WeekDayRates.Select(vRate => string.Join(" ", vRate.DayOfWeeks) + ":" + vRate.Unit));

            // Without grouping, each of the seven weekdays in days 0–7 gets its own WeekDayRates.
            Assert.Equal(7, SdhRate.bundleRates(vBundle, SdlReservation.SyncType.HostelWorldApi, false)[0].WeekDayRates.Count);
        }

        [Fact]
        public void TickSendsFreeBedsAndMarksTheReservations() {
            AddReservation(1, 7, 11, 0, 2, 1);
            AddReservation(2, 7, 11, 1, 3, 1);
            AddReservation(3, 7, 12, 0, 2, 2);
            Tick();
            Assert.Equal(3, Count("SELECT COUNT(*) FROM SdReservations WHERE WebUpdated = 512"));

            // Product 11 has 3 rooms and MaxPax 4: one room booked on days 0 and 2 gives (3−1)×4 =
            // 8, and two rooms on day 1 give 4. Product 12 has MaxPax 2, with two of its 3 rooms
            // booked on days 0–1, which gives 1×2 = 2.
            Assert.Equal(new[] {
                "setbeds hotel HW1 room R11 " + Day(0) + ".." + Day(0) + " beds 8",
                "setbeds hotel HW1 room R11 " + Day(1) + ".." + Day(1) + " beds 4",
                "setbeds hotel HW1 room R11 " + Day(2) + ".." + Day(2) + " beds 8",
                "setbeds hotel HW1 room R12 " + Day(0) + ".." + Day(1) + " beds 2"
            }, ApiLines());
        }

        [Fact]
        public void BundleAvailabilityLeavesOutCancelledStaysStopsAtZeroAndJoinsEqualNights() {
            AddReservation(1, 7, 11, 0, 2, 2);
            AddReservation(2, 7, 11, 0, 5, 3, pCancelled: true);
            AddReservation(3, 7, 11, 1, 3, 2);

            List<SdlReservation.BundleMessage> vMessages = SdlReservation.bundleAvailability(new SdlReservation.availStruct { ProductTypeID = 11, StartDate = Monday, EndDate = Monday.AddDays(5) }, SdlReservation.SyncType.HostelWorldApi, 0);
            // The cancelled stay is ignored. Night 0 is 3−2 = 1, night 1 is 3−2−2 = −1, raised to
            // 0, and night 2 is 3−2 = 1. Nights 3 and 4 have no stays, so they join as one message
            // with 3.
            Assert.Equal(new[] { "0-0:1", "1-1:0", "2-2:1", "3-4:3" }, vMessages.Select(vMessage => (vMessage.StartDate - Monday).Days + "-" + (vMessage.EndDate - Monday).Days + ":" + vMessage.TypeCount));
        }

        [Fact]
        public void ReservationsStayPendingWhenChangedAfterTheSyncStartsOrTheUploadFails() {
            AddReservation(1, 7, 11, 0, 2, 1, pChangedMinutesAgo: 10);
            AddReservation(2, 7, 11, 0, 2, 1, pChangedMinutesAgo: -10);
            // DateTime.Now is the sync start. Reservation 1 was changed before it and is marked;
            // reservation 2 is changed ten minutes after it and stays pending.
            SdlReservation.setWebUpdated2(SdlReservation.getReservations2(7, SdlReservation.SyncType.HostelWorldApi), SdlReservation.SyncType.HostelWorldApi, 7, DateTime.Now);
            Assert.Equal(1, Count("SELECT COUNT(*) FROM SdReservations WHERE WebUpdated = 512 AND ReservationID = 1"));
            Assert.Equal(1, Count("SELECT COUNT(*) FROM SdReservations WHERE WebUpdated = 0"));

            SdlDB.Execute("UPDATE SdVenues SET HostelWorldPassword = 'wrong'");
            AddReservation(3, 7, 12, 0, 2, 1);
            // Calls the private per-venue availability send directly, with the venue loaded by its
            // WHERE condition.
            typeof(Service).GetMethod("sendHostelWorldAvailability", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { SdlVenues.loadAPIVenues("WHERE VenueID = 7")[0] });
            Assert.Contains("refused", ApiOutput.ToString());
            Assert.Equal(2, Count("SELECT COUNT(*) FROM SdReservations WHERE WebUpdated = 0"));
        }
    }
}
