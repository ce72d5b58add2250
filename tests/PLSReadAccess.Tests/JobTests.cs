using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace PLSReadAccess.Tests
{
    [Collection("stand-ins")]
    public class JobTests
    {
        readonly StandIns standIns;

        /// <summary>
        /// xUnit builds a new instance for every test, so Reset runs before each one and no test
        /// sees rows left by another.
        /// </summary>
        public JobTests(StandIns standIns)
        {
            this.standIns = standIns;
            standIns.Reset();
        }

        /// <summary>
        /// The school database name is SCHOOL followed by the session text with its
        /// non-alphanumeric characters removed, as getConShort builds it.
        /// </summary>
        static string School(string sql) { return StandIns.Scalar("SCHOOL20262027", sql); }

        static string Reglog(string sql) { return StandIns.Scalar("REGLOG", sql); }

        /// <summary>
        /// Reads entry &lt;name&gt;.xml from &lt;name&gt;.zip in the W1 folder under Uploads; a
        /// missing zip or entry throws, which fails the test.
        /// </summary>
        internal static string Uploaded(string name)
        {
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(StandIns.Uploads, "W1", name + ".zip")))
            using (StreamReader reader = new StreamReader(zip.GetEntry(name + ".xml").Open()))
                return reader.ReadToEnd();
        }

        [Fact]
        public void FeesSync_NormalRecord_BecomesBill()
        {
            // The paid 550 must split into 500 of installment detail and a fine of 50, as the
            // assertions further down check.
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,550,13/12/2026");

            string log = StandIns.Run();

            Assert.Contains("Normal....", log);
            Assert.Equal("SCH11000", School("SELECT BillNo FROM unFeesCollection WHERE AdmissionNo = 101"));
            Assert.Equal("1000", School("SELECT BillNoSeries FROM unFeesCollection"));
            // The day-first date text of the payment comes back as ISO text at midnight.
            Assert.Equal("2026-12-13 00:00:00", School("SELECT ColDate FROM unFeesCollection"));
            Assert.Equal("50", School("SELECT Fine FROM unFeesCollection"));
            Assert.Equal("500", School("SELECT SUM(Amount) FROM unFeesCollectionDet WHERE InstallmentId = 1"));
            Assert.Equal("SCH11000", School("SELECT BillNo FROM unFeesBillNo"));
            Assert.Equal("Y", Reglog("SELECT ConnectStatus FROM School"));
            Assert.Equal("101", Reglog("SELECT AdmissionNo FROM TMPFeesSync"));
        }

        [Fact]
        public void FeesSync_BBPSRecord_RecordsGateway()
        {
            // The two trailing fields mark the record as BBPS and name its gateway, which becomes
            // gateway id 1 in the school database.
            standIns.Pay("fees", "1,102,1,A102,Ravi,I,Term 1,500,13/12/2026,1,BILLDESK");

            string log = StandIns.Run();

            Assert.Contains("BBPS....", log);
            Assert.Equal("BILLDESK", Reglog("SELECT BBPSGateway FROM TMPFeesSync"));
            Assert.Equal("1", School("SELECT IsBBPS FROM unFeesCollection WHERE AdmissionNo = 102"));
            Assert.Equal("1", School("SELECT BBPSGatewayId FROM unFeesCollection"));
        }

        [Fact]
        public void BusFeesSync_NormalRecord_BecomesBusBill()
        {
            // The 320 paid for bus month 6 must split into 300 of detail and a fine of 20.
            standIns.Pay("busfees", "1,101,6,A101,Asha,I,June,320,13/12/2026");

            StandIns.Run();

            Assert.Equal("BSCH15000", School("SELECT BillNo FROM unBusFeesCollection WHERE AdmissionNo = 101"));
            Assert.Equal("5000", School("SELECT BillNoSeries FROM unBusFeesCollection"));
            Assert.Equal("20", School("SELECT Fine FROM unBusFeesCollection"));
            Assert.Equal("300", School("SELECT Amount FROM unBusFeesCollectionDet WHERE MonthId = 6"));
            Assert.Equal("BSCH15000", School("SELECT BillNo FROM unBusFeesBillNo"));
        }

        [Fact]
        public void BusFeesSync_BBPSRecord_RecordsGateway()
        {
            standIns.Pay("busfees", "1,101,7,A101,Asha,I,July,300,13/12/2026,1,BILLDESK");

            StandIns.Run();

            Assert.Equal("1", School("SELECT IsBBPS FROM unBusFeesCollection"));
            Assert.Equal("1", School("SELECT BBPSGatewayId FROM unBusFeesCollection"));
            Assert.Equal("300", School("SELECT Amount FROM unBusFeesCollectionDet WHERE MonthId = 7"));
        }

        [Fact]
        public void FeesSync_NormalAndBBPSInOneDownload_KeepEachKind()
        {
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,500,13/12/2026");
            standIns.Pay("fees", "1,102,1,A102,Ravi,I,Term 1,500,13/12/2026,1,BILLDESK");
            standIns.Pay("busfees", "1,101,6,A101,Asha,I,June,300,13/12/2026");
            standIns.Pay("busfees", "1,101,7,A101,Asha,I,July,300,13/12/2026,1,BILLDESK");

            StandIns.Run();

            // In one download, the normal record leaves IsBBPS empty while the BBPS record gets 1,
            // so the two kinds are not mixed.
            Assert.Equal("", School("SELECT IsBBPS FROM unFeesCollection WHERE AdmissionNo = 101"));
            Assert.Equal("1", School("SELECT IsBBPS FROM unFeesCollection WHERE AdmissionNo = 102"));
            // The join finds the collection row that paid bus month 7, the BBPS one, and checks
            // that only it carries the gateway.
            Assert.Equal("1", School("SELECT BBPSGatewayId FROM unBusFeesCollection c INNER JOIN unBusFeesCollectionDet d ON c.BillNoId = d.BillNoId WHERE MonthId = 7"));
        }

        [Fact]
        public void FeesSync_SaveFails_LastSyncDateStays()
        {
            // Without the bill-number table the save fails inside the run, so the run must leave
            // LastSyncDate unchanged.
            StandIns.Execute("SCHOOL20262027", "DROP TABLE unFeesBillNo");
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,500,13/12/2026");

            string log = StandIns.Run();

            Assert.Contains("Error While Saving : ", log);
            Assert.Equal("2026-12-01 00:00:00", Reglog("SELECT LastSyncDate FROM School"));
        }

        [Fact]
        public void PartialFeesSync_FineByDayFirstDate_AndCountedOverSeveralBills()
        {
            // These rows add a fine setting of 80, a Deposit fee of 60 in a new group, and its
            // schedule entry.
            StandIns.Execute("SCHOOL20262027", "INSERT INTO unFineSettingDet VALUES (1, '2026-11-01 00:00:00', 80); INSERT INTO unGroupMaster VALUES (2, 'S', 'SS', 700); INSERT INTO unFeesMaster VALUES (3, 'Deposit', 2, 3); INSERT INTO unFeesSchedule VALUES (1, 1, 3, 1, 60, 'Deposit');");
            standIns.Pay("partialfees", "1,102,7001,A102,Ravi,I,,640,10/12/2026");

            StandIns.Run();

            // Across the two collection rows the payment makes, the fine totals 80, the amount of
            // the inserted fine row, and it is not charged once per bill.
            Assert.Equal("80", School("SELECT SUM(Fine) FROM unFeesCollection"));
            Assert.Equal("2", School("SELECT COUNT(*) FROM unFeesCollection"));
            Assert.Equal("640", School("SELECT Amount FROM unImportPartialPayment"));
        }

        [Fact]
        public void PartialFeesSync_ImportsEachPaymentOnce()
        {
            standIns.Pay("partialfees", "1,102,7001,A102,Ravi,I,,200,13/12/2026");

            StandIns.Run();
            // Setting LastSyncDate back makes the second run download the same payment again.
            StandIns.Execute("REGLOG", "UPDATE School SET LastSyncDate = '2026-12-01 00:00:00'");
            StandIns.Run();

            // Even after the second download, the payment id is imported only once.
            Assert.Equal("1", School("SELECT COUNT(*) FROM unImportPartialPayment WHERE PartialPaymentId = 7001"));
            Assert.Equal("200", School("SELECT Amount FROM unImportPartialPayment"));
            // The 200 paid splits into a fine of 50 and 150 of detail.
            Assert.Equal("50", School("SELECT Fine FROM unFeesCollection WHERE ImportId = 1"));
            Assert.Equal("150", School("SELECT SUM(Amount) FROM unFeesCollectionDet"));
        }

        [Fact]
        public void PartialBusFeesSync_ImportsEachPaymentOnce()
        {
            standIns.Pay("partialbusfees", "1,101,8001,A101,Asha,I,,150,13/12/2026");

            StandIns.Run();
            StandIns.Execute("REGLOG", "UPDATE School SET LastSyncDate = '2026-12-01 00:00:00'");
            StandIns.Run();

            Assert.Equal("1", School("SELECT COUNT(*) FROM unImportBusPartialPayment WHERE PartialPaymentId = 8001"));
            Assert.Equal("150", School("SELECT Amount FROM unImportBusPartialPayment"));
            // The 150 paid splits into a fine of 20 and 130 of month 6 detail.
            Assert.Equal("20", School("SELECT Fine FROM unBusFeesCollection WHERE ImportId = 1"));
            Assert.Equal("130", School("SELECT Amount FROM unBusFeesCollectionDet WHERE MonthId = 6"));
        }

        [Fact]
        public void PartialBusFeesSync_PaysWhatIsStillDue()
        {
            // The first record pays month 6 in full (300 plus a fine of 20), so the partial 300
            // has to go to month 7.
            standIns.Pay("busfees", "1,101,6,A101,Asha,I,June,320,13/12/2026");
            standIns.Pay("partialbusfees", "1,101,8001,A101,Asha,I,,300,13/12/2026");

            StandIns.Run();

            // Month 6 still sums to 300, so none of the partial payment went to a month already
            // paid.
            Assert.Equal("300", School("SELECT SUM(Amount) FROM unBusFeesCollectionDet WHERE MonthId = 6"));
            Assert.Equal("300", School("SELECT SUM(Amount) FROM unBusFeesCollectionDet WHERE MonthId = 7"));
        }

        [Fact]
        public void PartialBusFeesSync_ExactlyCoveringAMonth_AddsNoEmptyMonth()
        {
            // Here 320 covers month 6's 300 plus its fine of 20 exactly, leaving nothing for month
            // 7.
            standIns.Pay("partialbusfees", "1,101,8001,A101,Asha,I,,320,13/12/2026");

            StandIns.Run();

            // An exact payment must not add a detail row with nothing in it.
            Assert.Equal("1", School("SELECT COUNT(*) FROM unBusFeesCollectionDet"));
        }

        [Fact]
        public void PartialBusFeesSync_SaveFails_IsLoggedAndLastSyncDateStays()
        {
            StandIns.Execute("SCHOOL20262027", "DROP TABLE unBusFeesBillNo");
            standIns.Pay("partialbusfees", "1,101,8001,A101,Asha,I,,150,13/12/2026");

            string log = StandIns.Run();

            Assert.Contains("Error While Saving : ", log);
            Assert.Equal("2026-12-01 00:00:00", Reglog("SELECT LastSyncDate FROM School"));
        }

        [Fact]
        public void LastSyncDate_BecomesTodayAndNextRunAsksFromThere()
        {
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,500,10/12/2026");

            StandIns.Run();
            StandIns.Run();

            // The first run moves LastSyncDate to today at midnight. The second run then asks only
            // from today, so the payment dated earlier is not taken twice.
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd 00:00:00"), Reglog("SELECT LastSyncDate FROM School"));
            Assert.Equal("1", School("SELECT COUNT(*) FROM unFeesCollection"));
        }

        [Fact]
        public void FeesUpload_PostsEachStudentsDues()
        {
            // Only the general fees upload is switched on, so the bus fees zip must be absent.
            StandIns.Execute("REGLOG", "UPDATE FeesSyncSettings SET FeesAutoUpload = 'Y', BusFeesUpload = 'N'");

            string log = StandIns.Run();

            Assert.Contains("Fees collection uploading completed....", log);
            string xml = Uploaded("onlinefeespayment");
            Assert.Contains("<Student Id= \"102\" SectionId = \"1\" >", xml);
            // The Replace gives the expected text the platform's newline. The 550.00 is Term 1's
            // 500 plus its fine, shown by the "(with fine)" name.
            Assert.Contains("<InstallmentName>Term 1 (with fine)</InstallmentName>\r\n\t\t\t\t\t<InstallmentOrder>1</InstallmentOrder>\r\n\t\t\t\t\t<Amount>550.00</Amount>".Replace("\r\n", Environment.NewLine), xml);
            Assert.Contains("<InstallmentName>Term 2</InstallmentName>\r\n\t\t\t\t\t<InstallmentOrder>2</InstallmentOrder>\r\n\t\t\t\t\t<Amount>500.00</Amount>".Replace("\r\n", Environment.NewLine), xml);
            Assert.False(File.Exists(Path.Combine(StandIns.Uploads, "W1", "onlinebusfeespayment.zip")));
        }

        [Fact]
        public void BusFeesUpload_PostsEachStudentsBusDues()
        {
            // Only the bus fees upload is switched on, so the general fees zip must be absent.
            StandIns.Execute("REGLOG", "UPDATE FeesSyncSettings SET FeesAutoUpload = 'Y', GenaralFeesUpload = 'N'");

            StandIns.Run();

            string xml = Uploaded("onlinebusfeespayment");
            Assert.Contains("<admissionno>A101</admissionno>", xml);
            Assert.Contains("<InstallmentName>June(with fine)</InstallmentName>\r\n\t\t\t\t\t<InstallmentOrder>1</InstallmentOrder>\r\n\t\t\t\t\t<Amount>320.00</Amount>".Replace("\r\n", Environment.NewLine), xml);
            Assert.Contains("<InstallmentName>July</InstallmentName>\r\n\t\t\t\t\t<InstallmentOrder>2</InstallmentOrder>\r\n\t\t\t\t\t<Amount>300.00</Amount>".Replace("\r\n", Environment.NewLine), xml);
            Assert.False(File.Exists(Path.Combine(StandIns.Uploads, "W1", "onlinefeespayment.zip")));
        }

        [Fact]
        public void Upload_OutsideItsWindow_DoesNotRun()
        {
            // Midnight sync times put this run outside the upload window, so not even the Uploads
            // folder is created.
            StandIns.Execute("REGLOG", "UPDATE FeesSyncSettings SET FeesAutoUpload = 'Y', SyncTime1 = '12:00 AM', SyncTime2 = '12:00 AM'");

            string log = StandIns.Run();

            Assert.DoesNotContain("uploading Started", log);
            Assert.False(Directory.Exists(StandIns.Uploads));
        }

        [Fact]
        public void Sync_SettingOtherThanY_DoesNotRun()
        {
            // A lowercase y does not switch the sync on, because the setting is compared
            // case-sensitively.
            StandIns.Execute("REGLOG", "UPDATE FeesSyncSettings SET FeesAutoSync = 'y'");
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,500,13/12/2026");

            string log = StandIns.Run();

            Assert.DoesNotContain("Fees Collection Sync Started", log);
            Assert.Equal("0", School("SELECT COUNT(*) FROM unFeesCollection"));
        }

        [Fact]
        public void Sync_SchoolFolderMissing_LogsConnectError()
        {
            // The school's database folder does not exist, so connecting to the school database
            // fails before any save.
            StandIns.Execute("REGLOG", "UPDATE School SET DBLocation = '" + StandIns.Data + "/missing'");
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,500,13/12/2026");

            string log = StandIns.Run();

            Assert.Contains("Error While Connect DataBase : ", log);
            // After a failed connect, ConnectStatus stays empty, where a run that succeeds sets it
            // to Y.
            Assert.Equal("", Reglog("SELECT ConnectStatus FROM School"));
        }

        [Fact]
        public void Stop_LogsStopped()
        {
            // OnStop is not public, so it is called through reflection. Its message goes to
            // StandIns.StartLog, not to the log that Run returns.
            typeof(Service1).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Service1(), null);

            Assert.Contains("Parent Login Read Service stopped....", File.ReadAllText(StandIns.StartLog));
        }
    }
}
