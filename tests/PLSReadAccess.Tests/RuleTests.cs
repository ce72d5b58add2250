/*
 * Each test changes a setting or a seed row with StandIns.Execute, queues portal records with Pay,
 * runs the service once through StandIns.Run and then reads back bills, sums or the log. The tests
 * check the rules around that: which bill number series a payment takes, whether a fine is added
 * to uploaded dues, and which record shapes are accepted.
 */
using Xunit;

namespace PLSReadAccess.Tests
{
    /// <summary>The rules the Access jobs rest on: bill number series, fines and record shapes.</summary>
    [Collection("stand-ins")]
    public class RuleTests
    {
        readonly StandIns standIns;

        /// <summary>
        /// xUnit builds a new instance for every test, so calling Reset here gives each test fresh
        /// databases, an empty payments file and no logs, even though the fixture itself is shared.
        /// </summary>
        public RuleTests(StandIns standIns)
        {
            this.standIns = standIns;
            standIns.Reset();
        }

        /// <summary>
        /// Reads one value from the school year database as text.
        /// </summary>
        static string School(string sql) { return StandIns.Scalar("SCHOOL20262027", sql); }

        [Fact]
        public void BillNo_PaymentGatewaySeries_PrefixesEachGroupsSeries()
        {
            // With the payment gateway series on, a 560 payment splits by fee group. The 500 of
            // the default group goes under PG1000. The 60 deposit of the group inserted next,
            // whose series is SS and 700, goes under PGSS700.
            StandIns.Execute("REGISTER", "UPDATE Parameters SET ParamValue = 'TRUE' WHERE ParamName = 'PAYMENT_GATEWAY_DIFF_SERIES'");
            StandIns.Execute("SCHOOL20262027", "INSERT INTO unGroupMaster VALUES (2, 'S', 'SS', 700); INSERT INTO unFeesMaster VALUES (3, 'Deposit', 2, 3); INSERT INTO unFeesSchedule VALUES (1, 1, 3, 1, 60, 'Deposit');");
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,560,13/12/2026");

            StandIns.Run();

            Assert.Equal("500", School("SELECT SUM(Amount) FROM unFeesCollectionDet d INNER JOIN unFeesCollection c ON c.BillNoId = d.BillNoId WHERE BillNo = 'PG1000'"));
            Assert.Equal("60", School("SELECT SUM(Amount) FROM unFeesCollectionDet d INNER JOIN unFeesCollection c ON c.BillNoId = d.BillNoId WHERE BillNo = 'PGSS700'"));
        }

        [Fact]
        public void BillNo_BusSharingTheFeesSeries_FollowsTheFeesBill()
        {
            // With DIFFERENTBUSBILLNO off, the bus bill takes the next number after the fees bill
            // (SCH11000, then SCH11001), and both numbers land in unFeesBillNo.
            StandIns.Execute("REGISTER", "UPDATE Parameters SET ParamValue = 'FALSE' WHERE ParamName = 'DIFFERENTBUSBILLNO'");
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,500,13/12/2026");
            standIns.Pay("busfees", "1,101,6,A101,Asha,I,June,300,13/12/2026");

            StandIns.Run();

            Assert.Equal("SCH11001", School("SELECT BillNo FROM unBusFeesCollection"));
            Assert.Equal("2", School("SELECT COUNT(*) FROM unFeesBillNo"));
        }

        [Fact]
        public void FeesUpload_FineOff_UploadsDueAlone()
        {
            // FeesFine 'N' leaves the 500 due as it is, with no fine added and no "(with fine)"
            // label.
            StandIns.Execute("REGLOG", "UPDATE FeesSyncSettings SET FeesAutoUpload = 'Y', BusFeesUpload = 'N', FeesFine = 'N'");

            StandIns.Run();

            string xml = JobTests.Uploaded("onlinefeespayment");
            Assert.DoesNotContain("with fine", xml);
            Assert.Contains("<Amount>500.00</Amount>", xml);
        }

        [Fact]
        public void FeesSync_RecordOfOtherShape_IsLoggedAndSkipped()
        {
            // A trailing Y makes this a ten-field record, which matches no known shape. It is
            // logged and no bill is written.
            standIns.Pay("fees", "1,101,1,A101,Asha,I,Term 1,500,13/12/2026,Y");

            string log = StandIns.Run();

            Assert.Contains("error in No.of fields....", log);
            Assert.Equal("0", School("SELECT COUNT(*) FROM unFeesCollection"));
        }
    }
}
