/*
 * End-to-end tests of the service's jobs against the shared StandIns fixture. Each test starts
 * from a reset fixture, queues portal records or edits settings, runs the service once and asserts
 * on the school database, the REGLOG database, the log text or the zipped upload. Download tests
 * cover each record shape of the fees, bus fees and partial feeds, and how the service handles
 * repeat downloads, save failures and LastSyncDate. Upload tests cover which dues are posted, how
 * fines and split accounts are handled, and the time window in which uploads run.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace PLSReadSql.Tests
{
    /// <summary>
    /// Tests in one xUnit collection share one fixture instance and run one at a time, which they
    /// need because they all use the same database files and payments file.
    /// </summary>
    [Collection("stand-ins")]
    public class JobTests
    {
        readonly StandIns standIns;

        /// <summary>
        /// Runs before every test, since xUnit creates a new class instance for each one.
        /// </summary>
        public JobTests(StandIns standIns)
        {
            this.standIns = standIns;
            standIns.Reset();
        }

        /// <summary>
        /// Reads one value from the school year database as text.
        /// </summary>
        static string School(string sql) { return StandIns.Scalar("SCHOOL20262027", sql); }

        /// <summary>
        /// Opens the zip posted to the W1 folder under Uploads and returns the text of its
        /// same-named XML entry. A missing zip or entry throws, which fails the test.
        /// </summary>
        static string Uploaded(string name)
        {
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(StandIns.Uploads, "W1", name + ".zip")))
            using (StreamReader reader = new StreamReader(zip.GetEntry(name + ".xml").Open()))
                return reader.ReadToEnd();
        }

        [Fact]
        public void FeesSync_NormalRecord_BecomesBill()
        {
            // A nine-field record is the normal shape. Its day-first date 10/12/2026 must come
            // back as ColDate 2026-12-10.
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,500,10/12/2026");

            string log = StandIns.Run();

            Assert.Contains("Normal....", log);
            // The first bill of an empty series takes series 1000, so its number is SCH11000.
            Assert.Equal("SCH11000", School("SELECT BillNo FROM unFeesCollection WHERE AdmissionNo = 101"));
            Assert.Equal("1000", School("SELECT BillNoSeries FROM unFeesCollection"));
            Assert.Equal("2026-12-10 00:00:00", School("SELECT ColDate FROM unFeesCollection"));
            Assert.Equal("500", School("SELECT SUM(Amount) FROM unFeesCollectionDet WHERE InstallmentId = 1"));
            Assert.Equal("SCH11000", School("SELECT BillNo FROM unFeesBillNo"));
            // A successful run marks the school as connected and keeps the synced admission in
            // TMPFeesSync.
            Assert.Equal("Y", StandIns.Scalar("REGLOG", "SELECT ConnectStatus FROM School"));
            Assert.Equal("101", StandIns.Scalar("REGLOG", "SELECT AdmissionNo FROM TMPFeesSync"));
        }

        [Fact]
        public void FeesSync_DueAndConcessionRecord_KeepsDueOnEachFee()
        {
            // An eleven-field record carries due and concession amounts and is logged as
            // DueandConcession.
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,500,0,500,10/12/2026");

            string log = StandIns.Run();

            Assert.Contains("DueandConcession....", log);
            Assert.Equal("2", School("SELECT COUNT(*) FROM unFeesCollectionDet WHERE DueAmt IS NOT NULL"));
            Assert.Equal("400", School("SELECT DueAmt FROM unFeesCollectionDet WHERE FeesId = 1"));
        }

        [Fact]
        public void FeesSync_BBPSRecord_RecordsGateway()
        {
            // A thirteen-field record adds a gateway id and name. The bill still takes the normal
            // SCH series.
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,500,0,500,10/12/2026,1,BILLDESK");

            string log = StandIns.Run();

            Assert.Contains("DueandConcessionBBPS....", log);
            Assert.Equal("1", School("SELECT IsBBPS FROM unFeesCollection"));
            Assert.Equal("1", School("SELECT BBPSGatewayId FROM unFeesCollection"));
            Assert.Equal("SCH11000", School("SELECT BillNo FROM unFeesCollection"));
        }

        [Fact]
        public void FeesSync_EachKindInOneDownload_KeepsItsOwnFields()
        {
            // Both shapes come in one download, so the normal record must come out with IsBBPS
            // empty while the BBPS record has 1. This shows that values from one kind of record do
            // not carry over into the other.
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,500,10/12/2026");
            standIns.Pay("fees", "1,102,1,A102,Ravi,I,Term 1,500,0,500,10/12/2026,1,BILLDESK");

            StandIns.Run();

            Assert.Equal("", School("SELECT IsBBPS FROM unFeesCollection WHERE AdmissionNo = 101"));
            Assert.Equal("1", School("SELECT IsBBPS FROM unFeesCollection WHERE AdmissionNo = 102"));
        }

        [Fact]
        public void FeesSync_ConcessionNotYetExpired_IsApplied()
        {
            // The concession setting gives 10 percent until 2026-12-31. A payment dated 10/12/2026
            // falls before that, so the 10 percent lands on FeesId 1.
            StandIns.Execute("REGISTER", "UPDATE Parameters SET ParamValue = 'TRUE' WHERE ParamName = 'CONCESSION_SETTINGS'");
            StandIns.Execute("SCHOOL20262027", "INSERT INTO unConcessionSetting VALUES (1, 1, 1, 1); INSERT INTO unConcessionSettingDet VALUES (1, 10, 0, '2026-12-31 00:00:00'); INSERT INTO unConcessionSettingFees VALUES (1, 1);");
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,500,40,460,10/12/2026");

            StandIns.Run();

            Assert.Equal("10", School("SELECT ConcessionPer FROM unFeesCollectionDet WHERE FeesId = 1"));
        }

        [Fact]
        public void BusFeesSync_NormalAndBBPS_BecomeBusBills()
        {
            // The first bus bill takes BSCH15000, and the BBPS bus bill on the next run takes
            // BSCH15001 from the same series.
            standIns.Pay("busfees", "1,101,6,A101,Asha,I,June,300,10/12/2026");
            Assert.Contains("Normal BUS....", StandIns.Run());
            // The next run asks the portal from the day of the last run on.
            standIns.Pay("busfees", "1,101,7,A101,Asha,I,July,300," + DateTime.Now.ToString("dd/MM/yyyy") + ",1,BILLDESK", DateTime.Now.ToString("yyyy-MM-dd"));
            Assert.Contains("BBPS BUS....", StandIns.Run());

            Assert.Equal("BSCH15000", School("SELECT BillNo FROM unBusFeesCollection WHERE BillNoId = 1"));
            Assert.Equal("BSCH15001", School("SELECT BillNo FROM unBusFeesCollection WHERE BillNoId = 2"));
            Assert.Equal("1", School("SELECT IsBBPS FROM unBusFeesCollection WHERE BillNoId = 2"));
            Assert.Equal("1", School("SELECT BBPSGatewayId FROM unBusFeesCollection WHERE BillNoId = 2"));
            Assert.Equal("300", School("SELECT Amount FROM unBusFeesCollectionDet WHERE MonthId = 7"));
            Assert.Equal("2", School("SELECT COUNT(*) FROM unBusFeesBillNo"));
        }

        [Fact]
        public void PartialFeesSync_ImportsEachPaymentOnce()
        {
            // The second run goes back to 2026-12-01, so the portal serves payment 7001 again. It
            // must still be stored once, with one bill.
            standIns.Pay("partialfees", "1,102,7001,A102,Ravi,I,,200,10/12/2026");

            StandIns.Run();
            StandIns.Execute("REGLOG", "UPDATE School SET LastSyncDate = '2026-12-01 00:00:00'");
            StandIns.Run();

            Assert.Equal("1", School("SELECT COUNT(*) FROM unImportPartialPayment WHERE PartialPaymentId = 7001"));
            Assert.Equal("1", School("SELECT COUNT(*) FROM unFeesCollection WHERE AdmissionNo = 102"));
            // The first installment is past its fine date: the fine comes out of the payment first.
            Assert.Equal("50", School("SELECT Fine FROM unFeesCollection"));
            // Of the 200 paid, the 50 fine comes out first, which leaves 150 spread over the fees.
            Assert.Equal("150", School("SELECT SUM(Amount) FROM unFeesCollectionDet"));
        }

        [Fact]
        public void PartialBusFeesSync_ImportsEachPaymentOnce()
        {
            // As with fees, the repeated download of payment 8001 must not add a second import row
            // or bus bill.
            standIns.Pay("partialbusfees", "1,101,8001,A101,Asha,I,,100,10/12/2026");

            StandIns.Run();
            StandIns.Execute("REGLOG", "UPDATE School SET LastSyncDate = '2026-12-01 00:00:00'");
            StandIns.Run();

            Assert.Equal("1", School("SELECT COUNT(*) FROM unImportBusPartialPayment WHERE PartialPaymentId = 8001"));
            Assert.Equal("1", School("SELECT COUNT(*) FROM unBusFeesCollection"));
            Assert.Equal("80", School("SELECT Amount FROM unBusFeesCollectionDet WHERE MonthId = 6"));
        }

        [Fact]
        public void PartialFeesSync_OverSeveralBills_ImportsTheFineToo()
        {
            // This adds a second fee group with a 60 deposit, so a payment of 610 reaches past the
            // first group and produces two bills. The import row keeps the whole 610.
            StandIns.Execute("SCHOOL20262027", "INSERT INTO unGroupMaster VALUES (2, 'S', 'SS', 700); INSERT INTO unFeesMaster VALUES (3, 'Deposit', 2, 3); INSERT INTO unFeesSchedule VALUES (1, 1, 3, 1, 60, 'Deposit');");
            standIns.Pay("partialfees", "1,102,7001,A102,Ravi,I,,610,10/12/2026");

            StandIns.Run();

            Assert.Equal("2", School("SELECT COUNT(*) FROM unFeesCollection"));
            Assert.Equal("610", School("SELECT Amount FROM unImportPartialPayment"));
        }

        [Fact]
        public void Sync_SaveFails_IsLoggedAndLastSyncDateStays()
        {
            // Dropping unFeesBillNo makes the fees save fail. LastSyncDate must stay at its seed
            // value of 2026-12-01, so the next run asks for the same payments again.
            StandIns.Execute("SCHOOL20262027", "DROP TABLE unFeesBillNo");
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,500,10/12/2026");

            StandIns.Run();
            Assert.Equal("2026-12-01 00:00:00", StandIns.Scalar("REGLOG", "SELECT LastSyncDate FROM School"));

            // Emptying the payments file means each later run downloads only the one feed queued
            // after it.
            File.WriteAllText(StandIns.Payments, "");
            standIns.Pay("partialfees", "1,102,7001,A102,Ravi,I,,200,10/12/2026");

            Assert.Contains("Error While Saving : ", StandIns.Run());
            Assert.Equal("2026-12-01 00:00:00", StandIns.Scalar("REGLOG", "SELECT LastSyncDate FROM School"));

            // Recreating unFeesBillNo and dropping unBusFeesBillNo moves the failure to the bus
            // partial save, which must also be logged and leave the date alone.
            StandIns.Execute("SCHOOL20262027", "CREATE TABLE unFeesBillNo (BillNo VARCHAR(50)); DROP TABLE unBusFeesBillNo");
            File.WriteAllText(StandIns.Payments, "");
            standIns.Pay("partialbusfees", "1,101,8001,A101,Asha,I,,100,10/12/2026");

            Assert.Contains("Error While Saving : ", StandIns.Run());
            Assert.Equal("2026-12-01 00:00:00", StandIns.Scalar("REGLOG", "SELECT LastSyncDate FROM School"));
        }

        [Fact]
        public void PartialBusFeesSync_PaysWhatIsStillDue_AndAddsNoEmptyMonth()
        {
            // Adds August with a 300 schedule. The partial payment is used up before August, so
            // only June and July get rows, and August gets no zero-amount row.
            StandIns.Execute("SCHOOL20262027", "INSERT INTO unBusMonths VALUES (8, 'August', 3, '2026-08-10 00:00:00', '2026-08-01 00:00:00'); INSERT INTO unBusSchedule VALUES (1, 8, 1, 300);");
            standIns.Pay("busfees", "1,101,6,A101,Asha,I,June,320,10/12/2026");
            standIns.Pay("partialbusfees", "1,101,8001,A101,Asha,I,,300,10/12/2026");

            StandIns.Run();

            Assert.Equal("300", School("SELECT SUM(Amount) FROM unBusFeesCollectionDet WHERE MonthId = 6"));
            Assert.Equal("300", School("SELECT SUM(Amount) FROM unBusFeesCollectionDet WHERE MonthId = 7"));
            Assert.Equal("2", School("SELECT COUNT(*) FROM unBusFeesCollectionDet"));
        }

        [Fact]
        public void LastSyncDate_BecomesServerDate_AndBoundsTheNextDownload()
        {
            // This payment is dated 2026-11-30, before the 2026-12-01 LastSyncDate, so it is not
            // downloaded. The date then moves to today at midnight.
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,500,30/11/2026", "2026-11-30");

            StandIns.Run();

            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd") + " 00:00:00", StandIns.Scalar("REGLOG", "SELECT LastSyncDate FROM School"));
            Assert.Equal("0", School("SELECT COUNT(*) FROM unFeesCollection"));
        }

        [Fact]
        public void FeesUpload_PostsDuesOfEachStudent()
        {
            // Only the general fees upload runs: sync is off and bus upload is off.
            StandIns.Execute("REGLOG", "UPDATE FeesSyncSettings SET FeesAutoSync = 'N', FeesAutoUpload = 'Y', BusFeesUpload = 'N'");

            string log = StandIns.Run();

            Assert.Contains("Fees collection uploading completed....", log);
            string xml = Uploaded("onlinefeespayment");
            Assert.Contains("<Student Id= \"102\" SectionId = \"1\" >", xml);
            Assert.Contains("<InstallmentName>Term 1 (with fine)</InstallmentName>", xml);
            Assert.Contains("<installmentdue>500</installmentdue>", xml);
            // Student 102's due of 500 plus the fine of 50 gives the uploaded 550.00, and the
            // installment name is marked with fine.
            Assert.Contains("<Amount>550.00</Amount>", xml);
        }

        [Fact]
        public void BusFeesUpload_PostsBusDues()
        {
            // Only the bus upload runs, so no general fees zip may appear.
            StandIns.Execute("REGLOG", "UPDATE FeesSyncSettings SET FeesAutoSync = 'N', FeesAutoUpload = 'Y', GenaralFeesUpload = 'N'");

            string log = StandIns.Run();

            Assert.Contains("Bus Fees collection uploading completed....", log);
            Assert.False(File.Exists(Path.Combine(StandIns.Uploads, "W1", "onlinefeespayment.zip")));
            string xml = Uploaded("onlinebusfeespayment");
            Assert.Contains("<InstallmentName>July</InstallmentName>", xml);
            Assert.Contains("<Amount>300.00</Amount>", xml);
        }

        [Fact]
        public void SplitUpload_FineGoesToTheFeesAccountThatTakesIt()
        {
            // With split payment on, the account amounts include the fine, 550 for fees and 320
            // for bus.
            StandIns.Execute("REGISTER", "UPDATE Parameters SET ParamValue = 'TRUE' WHERE ParamName = 'FEESONLINE_SPLIT_PAYMENT'");
            StandIns.Execute("REGLOG", "UPDATE FeesSyncSettings SET FeesAutoSync = 'N', FeesAutoUpload = 'Y'");

            StandIns.Run();

            Assert.Contains("<accountamount>550</accountamount>", Uploaded("onlinefeespayment"));
            Assert.Contains("<accountamount>320</accountamount>", Uploaded("onlinebusfeespayment"));
        }

        [Fact]
        public void BusUpload_LastYearDueMonth_TakesTheFirstMonthsDates()
        {
            // Month -999 has no dates of its own, but it must still be uploaded under its name.
            StandIns.Execute("SCHOOL20262027", "INSERT INTO unBusMonths VALUES (-999, 'Last Year', 0, NULL, NULL); INSERT INTO unBusSchedule VALUES (1, -999, 1, 100);");
            StandIns.Execute("REGLOG", "UPDATE FeesSyncSettings SET FeesAutoSync = 'N', FeesAutoUpload = 'Y', GenaralFeesUpload = 'N'");

            StandIns.Run();

            Assert.Contains("<InstallmentName>Last Year</InstallmentName>", Uploaded("onlinebusfeespayment"));
        }

        [Fact]
        public void SettingsOtherThanY_RunNoStep()
        {
            // A lowercase 'y' does not count as enabled, so no sync runs and the queued payment is
            // not saved.
            StandIns.Execute("REGLOG", "UPDATE FeesSyncSettings SET FeesAutoSync = 'y', FeesAutoUpload = 'N'");
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,500,10/12/2026");

            string log = StandIns.Run();

            Assert.DoesNotContain("Sync Started", log);
            Assert.DoesNotContain("uploading", log);
            Assert.Equal("0", School("SELECT COUNT(*) FROM unFeesCollection"));
        }

        [Fact]
        public void UploadWindow_IncludesFirstTimeAndExcludesSecond()
        {
            string now = DateTime.Now.ToString("h:mm tt");
            // The window includes its start and excludes its end. When the end is the current
            // minute, nothing uploads. When the start is the current minute, the upload runs.
            StandIns.Execute("REGLOG", "UPDATE FeesSyncSettings SET FeesAutoSync = 'N', FeesAutoUpload = 'Y', SyncTime1 = '12:00 AM', SyncTime2 = '" + now + "'");
            Assert.DoesNotContain("uploading Started", StandIns.Run());

            StandIns.Execute("REGLOG", "UPDATE FeesSyncSettings SET SyncTime1 = '" + now + "', SyncTime2 = '11:59 PM'");
            Assert.Contains("uploading Started", StandIns.Run());
        }

        [Fact]
        public void UnreachableSchoolDatabase_LogsAndMarksSchool()
        {
            // Port 1 on the loopback gives a failed connection, which must be logged and set
            // ConnectStatus to N.
            StandIns.Execute("REGLOG", "UPDATE School SET DBLocation = '127.0.0.1,1'");
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,500,10/12/2026");

            string log = StandIns.Run();

            Assert.Contains("Error While Connect DataBase", log);
            Assert.Equal("N", StandIns.Scalar("REGLOG", "SELECT ConnectStatus FROM School"));
        }

        [Fact]
        public void SchoolWithoutAcademicYear_GetsNoPaymentsOfTheSchoolBefore()
        {
            string data = Path.Combine(StandIns.Work, "second");
            Directory.CreateDirectory(data);
            // Deletes any REGISTER.db left by an earlier run, so the script builds it fresh with
            // AcademicYear emptied.
            File.Delete(Path.Combine(data, "REGISTER.db"));
            using (var con = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(data, "REGISTER.db")))
            {
                con.Open();
                new Mono.Data.Sqlite.SqliteCommand(File.ReadAllText(StandIns.Root + "/database/register.sql") + File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "register.seed.sql")) + "DELETE FROM AcademicYear;", con).ExecuteNonQuery();
            }
            // Serves the second school's files as a SQL server on port 11434, and the School row
            // added next points to that address.
            System.Diagnostics.Process second = StandIns.Start(StandIns.Root + "/stubs/sqlserver/tds_sqlite.py --port 11434 --data " + data, 11434);
            StandIns.Execute("REGLOG", "INSERT INTO School VALUES (2, 'ORG1', 2, 'Second', '127.0.0.1,11434', 'Y', '2026-12-01 00:00:00', NULL)");
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,500,10/12/2026");
            // The first field picks the school. The second school's payment must not be written
            // into the first school's database, and the first school's payment must still be
            // saved.
            standIns.Pay("fees", "2,102,1,A102,Ravi,I,Term 1,500,10/12/2026");

            StandIns.Run();
            second.Kill();

            Assert.Equal("1", School("SELECT COUNT(*) FROM unFeesCollection WHERE AdmissionNo = 101"));
            Assert.Equal("0", School("SELECT COUNT(*) FROM unFeesCollection WHERE AdmissionNo = 102"));
            Assert.Equal("N", StandIns.Scalar("REGLOG", "SELECT ConnectStatus FROM School WHERE SchoolId = 2"));
        }

        [Fact]
        public void Stop_IsLogged()
        {
            // OnStop is protected, so reflection calls it directly. It only has to log that the
            // service stopped.
            typeof(Service1).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Service1(), null);

            Assert.Contains("Parent Login Read Service stopped....", File.ReadAllText(StandIns.Log));
        }
    }
}
