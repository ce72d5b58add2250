/*
 * Synchronises school fee payments between an online parent portal and per-school Access
 * databases. getOnlineCollection downloads delimited payment records for each auto-connect
 * installation into staging tables of the registration log database. The load methods then open
 * that school's register and current-year databases, spread each payment over due fee lines or bus
 * months, and write the bills in one transaction per payment. uploadFees goes the other way: it
 * writes each school's outstanding dues to XML, zips them and posts them to the school's website.
 * Connections, bill-series settings, payment flags and the transaction are static fields, so
 * makeConnection and initSectionParameters must run before any bill is built.
 */
namespace PLSReadAccess.Class
{
    using System;
    using System.Data;
    using System.Data.OleDb;
    using Microsoft.VisualBasic;
    using System.IO;
    using System.Data.SqlClient;
    using ParentLoginSync.Class;
    using System.Net;
    using System.IO.Compression;
    /// <summary>
    /// Every member is static, so the connections, bill-series settings, BBPS flags and transaction
    /// below are shared by all callers. They carry over from one installation to the next until
    /// makeConnection and initSectionParameters replace them.
    /// </summary>
    class clsAccessRead
    {
        /// <summary>
        /// Connection to the selected school's REGISTER.MDB, opened by makeConnection.
        /// initSectionParameters and toWeb read parameters through it, and uploadFees tests its
        /// state to decide whether a school can be handled.
        /// </summary>
        public static OleDbConnection conReg;
        /// <summary>
        /// Connection to the current academic year's SCHOOL database. Every student, fee, bill and
        /// series query in the class runs on it, so makeConnection must open it before any load,
        /// save, series or XML method runs.
        /// </summary>
        public static OleDbConnection conSchool;
        /// <summary>
        /// Set in initSectionParameters, and true only when SEPATE-SERIES-FOR-BANK-FEES-COLLECTION
        /// is exactly "TRUE".
        /// </summary>
        public static bool isBankSepSeries;
        /// <summary>
        /// Set from PAYMENT_GATEWAY_DIFF_SERIES. When true, series numbers are counted only over
        /// bills whose ByCheque is 'P', and bill numbers start with gPaymentGatewayPrefix.
        /// </summary>
        public static bool isPaymentGatewaySepSeries;
        /// <summary>
        /// Compared with "TRUE" in setNextBillNo. When it matches, normal-group fee lines get a new
        /// bill number each time the installment changes; otherwise all normal lines of one payment
        /// share a single bill number.
        /// </summary>
        public static string saveSeparateBill;
        /// <summary>
        /// SCHOOLID parameter of the current register, used as the bill-number prefix: series 345
        /// with school id "12" gives bill "12345". It is a different value from the numeric
        /// schoolId parameters of the load methods, which are keys of the registration log's School
        /// table.
        /// </summary>
        public static string schoolId;
        /// <summary>
        /// True from BeginTransaction until Commit in the save methods. The catch blocks roll back
        /// only while it is true, so a failure after commit does not try to roll back a finished
        /// transaction.
        /// </summary>
        public static bool transObStatus;
        /// <summary>
        /// Last transaction begun on conSchool by a save method. It stays here after commit and is
        /// passed to the existence checks run for later rows.
        /// </summary>
        public static OleDbTransaction transObj;
        /// <summary>
        /// Admission type given to students with no unStudentAdmissionType row; getAdmissionTypeId
        /// falls back to the same value 1.
        /// </summary>
        public const long gCnstGeneralStudentId = 1L;
        public const long gCnstLastYearDueId = -999L;
        public const string gCnstGeneralStudent = "General";
        /// <summary>
        /// Group type codes from unGroupMaster.GroupType. setNextBillNo gives N rows the shared
        /// bill number, B rows one new number each, S rows the group's own series, and no number to
        /// any other type; C rows are turned into N before that.
        /// </summary>
        public const string gCnstMiscellaneousGroup = "M";
        public const string gCnstNormalGroup = "N";
        public const string gCnstSeparateSeriesGroup = "S";
        public const string gCnstSeparateBillGroup = "B";
        public const string gCnstCautionDepositGroup = "C";
        /// <summary>
        /// Bill-number settings loaded by initSectionParameters. The starting numbers are used only
        /// while a series has no bills yet.
        /// </summary>
        public static long gFeesBillStartingNo;
        public static long gBusBillStartingNo;
        /// <summary>
        /// Upper-cased DIFFERENTBUSBILLNO and DIFFERENTMISCBILLNO. Only the exact value "FALSE"
        /// merges bus or miscellaneous numbers into the general series in getBillNoSeries, and only
        /// "TRUE" applies their own starting numbers.
        /// </summary>
        public static string gDiffBusSeries;
        public static string gDiffMiscSeries;
        public static long gMiscBillStartingNo;
        public static string gBankPrefix;
        public static string gPaymentGatewayPrefix;
        /// <summary>
        /// Payment-kind flags. The download loop sets them while parsing, but the load methods set
        /// them again for every staged row from whether its BBPS column is null. saveFeesCollection
        /// picks its INSERT from them, so exactly one must be true when it runs.
        /// </summary>
        public static bool gCnstisNormal;
        public static bool gCnstisBBPS;
        /// <summary>
        /// Display names of payment modes; the one-letter codes stored in the ByCheque column
        /// follow.
        /// </summary>
        public const string gPaymentModeCash = "Cash";
        public const string gPaymentModeBank = "Bank";
        public const string gPaymentModeCheque = "Cheque";
        public const string gPaymentModePaymentGateway = "Payment Gateway";
        public const string gPaymentModeAll = "All";
        /// <summary>
        /// ByCheque codes. Every bill written by this class uses 'P', the payment-gateway code, and
        /// the series methods filter on the same code when isPaymentGatewaySepSeries is on.
        /// </summary>
        public const string gPaymentModeCashShort = "N";
        public const string gPaymentModeBankShort = "B";
        public const string gPaymentModeChequeShort = "Y";
        public const string gPaymentModePaymentgatewayShort = "P";
        /// <summary>
        /// PassengerTypeId values in unBusSchedule. busFeesToPay reads schedules for
        /// studentPassenger only.
        /// </summary>
        public const long studentPassenger = 1;
        public const long staffPassenger = 2;

        /// <summary>
        /// Log file used by AppendLine. AppendAllText creates the file if needed, but the folder
        /// must already exist.
        /// </summary>
        public const string filePath = "C:\\SCPRN\\ParentLoginSync\\PLSReadlog.txt";

        /// <summary>
        ///   Retrieve data from online app
        /// </summary>
        public static void getOnlineCollection()
        {
            string url;
            string res;
            string res1;

            // Read once for all installations. Every download below uses the first OrgId in the
            // School table, not the OrgId of the row being processed.
            string orgId = getOrgId();
            string dateTo;

            // Today's date from clsGeneral.getAccessServerDate, cut to its date part. When the
            // trimmed text contains a space, Left takes everything up to and including the first
            // space and Trim removes that space. Slashes then become dashes, so "dd/mm/yyyy
            // hh:mm:ss" turns into "dd-mm-yyyy".
            if (Strings.InStr(1, Strings.Trim(clsGeneral.getAccessServerDate()), " ", CompareMethod.Binary)  > 0)
            {
                dateTo = Strings.Replace(Strings.Trim(Strings.Left(Strings.Trim(clsGeneral.getAccessServerDate()), Strings.InStr(1, Strings.Trim(clsGeneral.getAccessServerDate()), " ", CompareMethod.Binary))), "/", "-", 1, -1, CompareMethod.Binary);
            }
            else
            {
                // No time part was found, so only the slashes are replaced.
                dateTo = Strings.Replace(clsGeneral.getAccessServerDate(), "/", "-", 1, -1, CompareMethod.Binary);
            }

            // Only installations with AutoConnect 'Y' are synced. Access formats LastSyncDate as
            // dd/MMM/yyyy so that, once its slashes become dashes, it can be sent as the datefrom
            // query value.
            OleDbDataAdapter da = new OleDbDataAdapter(new OleDbCommand("SELECT SchoolId, OrgId, InstallationId, InstallationName, DBLocation, AutoConnect,Format(LastSyncDate,\"dd/MMM/yyyy\") AS LastSyncDate FROM School WHERE AutoConnect ='Y'", clsConnection.conAccessRegLog));
            string installationDate;
            DataSet dsInstallation = new DataSet();
            da.Fill(dsInstallation);
            da.Dispose();

            if (dsInstallation.Tables[0].Rows.Count > 0)
            {
                // Installations are handled one at a time. All four downloads, their loads and the
                // LastSyncDate update for one installation finish before the next starts.
                for (int i = 0; i < dsInstallation.Tables[0].Rows.Count; i++)
                {
                    // A null LastSyncDate turns into an empty string, so the request is sent with
                    // an empty datefrom value.
                    installationDate = dsInstallation.Tables[0].Rows[i]["LastSyncDate"].ToString();
                    installationDate = Strings.Replace(installationDate, "/", "-", 1, -1, CompareMethod.Binary);
                    // Full-installment fee payments endpoint, queried for the span from this
                    // installation's last sync to today.
                    url = "http://parentportal.example/parentlogin/jsondownloadfees.php?ORGID=" + orgId + "&datefrom=" + installationDate + "&dateto=" + dateTo;
                    WebClient client = new WebClient();
                    // DownloadString blocks until the reply arrives and throws on HTTP or network
                    // errors. Nothing in this method catches them, so one failed request ends the
                    // run for this and every later installation, and LastSyncDate stays unchanged.
                    res = client.DownloadString(url);

                    // The body is a list of records, each ended by '|', with fields separated by
                    // ','. An empty body means there is nothing to import, and the staging table
                    // keeps its previous contents.
                    if (res != "")
                    {
                        AppendLine(filePath, "Fees Collection Downloading....");
                        // The staging table is emptied before each non-empty batch, so it holds
                        // only the latest download. TMPFeesSync is reused later for partial
                        // payments.
                        new OleDbCommand("DELETE FROM TMPFeesSync", clsConnection.conAccessRegLog).ExecuteNonQuery();
                        string[] arrString = res.Split('|');
                        if (arrString != null || arrString.Length != 0)
                        {
                            // The loop stops one short of the split length, so the text after the
                            // last '|' is never read. For "a|b|" the split gives three parts, and
                            // only "a" and "b" are processed.
                            for (int j = 0; j < arrString.Length - 1; j++)
                            {
                                string[] arrstr = arrString[j].Split(',');
                                if (arrstr != null || arrstr.Length != 0)
                                {
                                    // The field count selects the record layout. Nine fields are
                                    // InstallationId, AdmissionNo, InstallmentId,
                                    // AdmissionNoActual, Name, Standard, InstallmentName, Amount
                                    // and ColDate. Eleven fields add the BBPS value and the
                                    // gateway name. Any other count is only logged, and the record
                                    // is dropped.
                                    if (arrstr.Length == 9)//Normal Series
                                    {
                                        gCnstisNormal = true;
                                        AppendLine(filePath, "Normal....");
                                        // The date field must match dd/MM/yyyy exactly. Otherwise
                                        // ParseExact throws FormatException, which is not caught
                                        // and ends the whole sync.
                                        DateTime dt = DateTime.ParseExact(arrstr[8], "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

                                        OleDbCommand cmdFees = new OleDbCommand(" INSERT INTO TMPFeesSync(InstallationId,AdmissionNo,InstallmentId,AdmissionNoActual,Name,Standard,InstallmentName,Amount,ColDate) VALUES ( ?,?,?,?,?,?,?,?,?)", clsConnection.conAccessRegLog);
                                        cmdFees.Parameters.AddWithValue("@InstallationId", arrstr[0]);
                                        cmdFees.Parameters.AddWithValue("@AdmissionNo", arrstr[1]);
                                        cmdFees.Parameters.AddWithValue("@InstallmentId", arrstr[2]);
                                        cmdFees.Parameters.AddWithValue("@AdmissionNoActual", arrstr[3]);
                                        cmdFees.Parameters.AddWithValue("@Name", arrstr[4]);
                                        cmdFees.Parameters.AddWithValue("@Standard", arrstr[5]);
                                        cmdFees.Parameters.AddWithValue("@InstallmentName", arrstr[6]);
                                        // The amount is parsed with the invariant culture, so
                                        // "1500.50" reads as 1500.5 whatever the machine's decimal
                                        // separator is.
                                        cmdFees.Parameters.AddWithValue("@Amount", Convert.ToDouble(arrstr[7], System.Globalization.CultureInfo.InvariantCulture));
                                        // ColDate is bound as an OLE DB Date rather than as text,
                                        // so the staging column holds a real date value.
                                        cmdFees.Parameters.Add("@ColDate", OleDbType.Date).Value = dt;
                                        cmdFees.ExecuteNonQuery();
                                    }
                                    else if (arrstr.Length == 11)//BBPS
                                    {
                                        AppendLine(filePath, "BBPS....");
                                        gCnstisBBPS = true;
                                        DateTime dt = DateTime.ParseExact(arrstr[8], "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

                                        OleDbCommand cmdFees = new OleDbCommand(" INSERT INTO TMPFeesSync(InstallationId,AdmissionNo,InstallmentId,AdmissionNoActual,Name,Standard,InstallmentName,Amount,ColDate,BBPS,BBPSGateway) VALUES ( ?,?,?,?,?,?,?,?,?,?,?)", clsConnection.conAccessRegLog);
                                        cmdFees.Parameters.AddWithValue("@InstallationId", arrstr[0]);
                                        cmdFees.Parameters.AddWithValue("@AdmissionNo", arrstr[1]);
                                        cmdFees.Parameters.AddWithValue("@InstallmentId", arrstr[2]);
                                        cmdFees.Parameters.AddWithValue("@AdmissionNoActual", arrstr[3]);
                                        cmdFees.Parameters.AddWithValue("@Name", arrstr[4]);
                                        cmdFees.Parameters.AddWithValue("@Standard", arrstr[5]);
                                        cmdFees.Parameters.AddWithValue("@InstallmentName", arrstr[6]);
                                        cmdFees.Parameters.AddWithValue("@Amount", Convert.ToDouble(arrstr[7], System.Globalization.CultureInfo.InvariantCulture));
                                        cmdFees.Parameters.Add("@ColDate", OleDbType.Date).Value = dt;
                                        // BBPS is stored as received. loadFeesFromSections later
                                        // converts it with Convert.ToInt32, so the portal must
                                        // send a whole number here.
                                        cmdFees.Parameters.AddWithValue("@BBPS", arrstr[9]);
                                        cmdFees.Parameters.AddWithValue("@BBPSGateway", arrstr[10]);
                                        cmdFees.ExecuteNonQuery();
                                    }
                                    else
                                    {
                                        AppendLine(filePath, "error in No.of fields....");
                                    }
                                }
                            }
                            // Moves this installation's staged rows into the school's own
                            // database. Selection is by InstallationId, so staged rows that carry
                            // another installation id stay unprocessed until the next batch clears
                            // them.
                            loadFeesFromSections(Convert.ToInt32(dsInstallation.Tables[0].Rows[i]["SchoolId"]), Convert.ToInt32(dsInstallation.Tables[0].Rows[i]["InstallationId"]), dsInstallation.Tables[0].Rows[i]["DBLocation"].ToString());
                        }
                    }
                    else
                    {
                        AppendLine(filePath, "No Fees Collection to Downloading....");
                    }

                    // Bus fees go through the same download, parse and stage cycle, using
                    // TMPBusFeesSync.
                    url = "http://parentportal.example/parentlogin/jsondownloadbusfees.php?ORGID=" + orgId + "&datefrom=" + installationDate + "&dateto=" + dateTo;
                    WebClient clientBus = new WebClient();
                    res1 = clientBus.DownloadString(url);
                    // Both flags are cleared before the bus batch is parsed; loadBusFromSections
                    // sets them again for each row.
                    gCnstisNormal = false;
                    gCnstisBBPS = false;
                    if (res1 != "")
                    {
                        new OleDbCommand("DELETE FROM TMPBusFeesSync", clsConnection.conAccessRegLog).ExecuteNonQuery();
                        string[] arrString = res1.Split('|');
                        if (arrString != null || arrString.Length != 0)
                        {
                            for (int j = 0; j < arrString.Length - 1; j++)
                            {
                                string[] arrstr = arrString[j].Split(',');
                                if (arrstr != null || arrstr.Length != 0)
                                {
                                    if (arrstr.Length == 9)//Normal Series
                                    {
                                        gCnstisNormal = true;
                                        AppendLine(filePath, "Normal....");
                                        DateTime dt = DateTime.ParseExact(arrstr[8], "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

                                        OleDbCommand cmdBusFees = new OleDbCommand(" INSERT INTO TMPBusFeesSync(InstallationId,AdmissionNo,InstallmentId,AdmissionNoActual,Name,Standard,InstallmentName,Amount,ColDate) VALUES ( ?,?,?,?,?,?,?,?,?)", clsConnection.conAccessRegLog);
                                        cmdBusFees.Parameters.AddWithValue("@InstallationId", arrstr[0]);
                                        cmdBusFees.Parameters.AddWithValue("@AdmissionNo", arrstr[1]);
                                        cmdBusFees.Parameters.AddWithValue("@InstallmentId", arrstr[2]);
                                        cmdBusFees.Parameters.AddWithValue("@AdmissionNoActual", arrstr[3]);
                                        cmdBusFees.Parameters.AddWithValue("@Name", arrstr[4]);
                                        cmdBusFees.Parameters.AddWithValue("@Standard", arrstr[5]);
                                        cmdBusFees.Parameters.AddWithValue("@InstallmentName", arrstr[6]);
                                        cmdBusFees.Parameters.AddWithValue("@Amount", Convert.ToDouble(arrstr[7], System.Globalization.CultureInfo.InvariantCulture));
                                        cmdBusFees.Parameters.Add("@ColDate", OleDbType.Date).Value = dt;
                                        cmdBusFees.ExecuteNonQuery();
                                    }
                                    else if (arrstr.Length == 11)//BBPS
                                    {
                                        gCnstisBBPS = true;
                                        AppendLine(filePath, "BBPS....");
                                        DateTime dt = DateTime.ParseExact(arrstr[8], "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

                                        OleDbCommand cmdBusFees = new OleDbCommand(" INSERT INTO TMPBusFeesSync(InstallationId,AdmissionNo,InstallmentId,AdmissionNoActual,Name,Standard,InstallmentName,Amount,ColDate,BBPS,BBPSGateway) VALUES ( ?,?,?,?,?,?,?,?,?,?,?)", clsConnection.conAccessRegLog);
                                        cmdBusFees.Parameters.AddWithValue("@InstallationId", arrstr[0]);
                                        cmdBusFees.Parameters.AddWithValue("@AdmissionNo", arrstr[1]);
                                        cmdBusFees.Parameters.AddWithValue("@InstallmentId", arrstr[2]);
                                        cmdBusFees.Parameters.AddWithValue("@AdmissionNoActual", arrstr[3]);
                                        cmdBusFees.Parameters.AddWithValue("@Name", arrstr[4]);
                                        cmdBusFees.Parameters.AddWithValue("@Standard", arrstr[5]);
                                        cmdBusFees.Parameters.AddWithValue("@InstallmentName", arrstr[6]);
                                        cmdBusFees.Parameters.AddWithValue("@Amount", Convert.ToDouble(arrstr[7], System.Globalization.CultureInfo.InvariantCulture));
                                        cmdBusFees.Parameters.Add("@ColDate", OleDbType.Date).Value = dt;
                                        cmdBusFees.Parameters.AddWithValue("@BBPS", arrstr[9]);
                                        cmdBusFees.Parameters.AddWithValue("@BBPSGateway", arrstr[10]);
                                        cmdBusFees.ExecuteNonQuery();
                                    }
                                    else
                                    {
                                        AppendLine(filePath, "error in No.of fields....");
                                    }
                                }
                            }
                        }
                        // Bus rows are loaded only when the bus download returned something.
                        loadBusFromSections(Convert.ToInt32(dsInstallation.Tables[0].Rows[i]["SchoolId"]),Convert.ToInt32(dsInstallation.Tables[0].Rows[i]["InstallationId"]), dsInstallation.Tables[0].Rows[i]["DBLocation"].ToString());
                    }
                    // Partial payments endpoint. The field count is not checked here, so each
                    // record needs at least nine fields because indexes 7 and 8 are read. Field 2
                    // is stored as PartialPaymentId and field 6 is not stored.
                    url = "http://parentportal.example/parentlogin/jsondownloadpartialfees.php?ORGID=" + orgId + "&datefrom=" + installationDate + "&dateto=" + dateTo;                    
                    WebClient clientPart = new WebClient();
                    res = clientPart.DownloadString(url);
                    
                    if (res != "")
                    {
                        AppendLine(filePath, "Fees Collection Downloading....");
                        // This clears the rows staged by the full-fee batch, so those rows must
                        // already have been saved by loadFeesFromSections above. That is why the
                        // full-fee load runs before the partial download.
                        new OleDbCommand("DELETE FROM TMPFeesSync", clsConnection.conAccessRegLog).ExecuteNonQuery();
                        string[] arrString = res.Split('|');
                        if (arrString != null || arrString.Length != 0)
                        {
                            for (int j = 0; j < arrString.Length - 1; j++)
                            {
                                string[] arrstr = arrString[j].Split(',');
                                if (arrstr != null || arrstr.Length != 0)
                                {
                                    // Same strict dd/MM/yyyy date rule as the full-fee records.
                                    DateTime dt = DateTime.ParseExact(arrstr[8], "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

                                    OleDbCommand cmdFees = new OleDbCommand(" INSERT INTO TMPFeesSync(InstallationId,AdmissionNo,PartialPaymentId,AdmissionNoActual,Name,Standard,Amount,ColDate) VALUES ( ?,?,?,?,?,?,?,?)", clsConnection.conAccessRegLog);
                                    cmdFees.Parameters.AddWithValue("@InstallationId", arrstr[0]);
                                    cmdFees.Parameters.AddWithValue("@AdmissionNo", arrstr[1]);
                                    cmdFees.Parameters.AddWithValue("@PartialPaymentId", arrstr[2]);
                                    cmdFees.Parameters.AddWithValue("@AdmissionNoActual", arrstr[3]);
                                    cmdFees.Parameters.AddWithValue("@Name", arrstr[4]);
                                    cmdFees.Parameters.AddWithValue("@Standard", arrstr[5]);
                                    cmdFees.Parameters.AddWithValue("@Amount", Convert.ToDouble(arrstr[7], System.Globalization.CultureInfo.InvariantCulture));
                                    cmdFees.Parameters.Add("@ColDate", OleDbType.Date).Value = dt;
                                    cmdFees.ExecuteNonQuery();
                                }
                            }
                            // Partial rows are saved in date order. A row is skipped when its
                            // PartialPaymentId is already recorded in the school's import table.
                            loadFeesFromSectionsPartial(Convert.ToInt32(dsInstallation.Tables[0].Rows[i]["SchoolId"]), Convert.ToInt32(dsInstallation.Tables[0].Rows[i]["InstallationId"]), dsInstallation.Tables[0].Rows[i]["DBLocation"].ToString());
                        }
                    }
                    else
                    {
                        AppendLine(filePath, "No Fees Collection to Downloading....");
                    }

                    // Partial bus payments, staged in TMPBusFeesSync with the same layout as
                    // partial fees.
                    url = "http://parentportal.example/parentlogin/jsondownloadpartialbusfees.php?ORGID=" + orgId + "&datefrom=" + installationDate + "&dateto=" + dateTo;
                    WebClient clientPartBus = new WebClient();
                    res1 = clientPartBus.DownloadString(url);

                    if (res1 != "")
                    {
                        // Clears the full bus batch staged above, which loadBusFromSections has
                        // already saved.
                        new OleDbCommand("DELETE FROM TMPBusFeesSync", clsConnection.conAccessRegLog).ExecuteNonQuery();
                        string[] arrString = res1.Split('|');
                        if (arrString != null || arrString.Length != 0)
                        {
                            for (int j = 0; j < arrString.Length - 1; j++)
                            {
                                string[] arrstr = arrString[j].Split(',');
                                if (arrstr != null || arrstr.Length != 0)
                                {
                                    DateTime dt = DateTime.ParseExact(arrstr[8], "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

                                    OleDbCommand cmdBusFees = new OleDbCommand(" INSERT INTO TMPBusFeesSync(InstallationId,AdmissionNo,PartialPaymentId,AdmissionNoActual,Name,Standard,Amount,ColDate) VALUES ( ?,?,?,?,?,?,?,?)", clsConnection.conAccessRegLog);
                                    cmdBusFees.Parameters.AddWithValue("@InstallationId", arrstr[0]);
                                    cmdBusFees.Parameters.AddWithValue("@AdmissionNo", arrstr[1]);
                                    cmdBusFees.Parameters.AddWithValue("@PartialPaymentId", arrstr[2]);
                                    cmdBusFees.Parameters.AddWithValue("@AdmissionNoActual", arrstr[3]);
                                    cmdBusFees.Parameters.AddWithValue("@Name", arrstr[4]);
                                    cmdBusFees.Parameters.AddWithValue("@Standard", arrstr[5]);
                                    cmdBusFees.Parameters.AddWithValue("@Amount", Convert.ToDouble(arrstr[7], System.Globalization.CultureInfo.InvariantCulture));
                                    cmdBusFees.Parameters.Add("@ColDate", OleDbType.Date).Value = dt;
                                    cmdBusFees.ExecuteNonQuery();
                                }
                            }
                        }
                        loadBusFromSectionsPartial(Convert.ToInt32(dsInstallation.Tables[0].Rows[i]["SchoolId"]), Convert.ToInt32(dsInstallation.Tables[0].Rows[i]["InstallationId"]), dsInstallation.Tables[0].Rows[i]["DBLocation"].ToString());
                    }

                    // LastSyncDate moves forward only after all four downloads for this
                    // installation finish without an exception. The next run then asks the portal
                    // for data from this date onward.
                    updateLastsyncDate(Convert.ToInt32(dsInstallation.Tables[0].Rows[i]["InstallationId"]));
                }
            }
        }

        /// <summary>
        ///   Retrieve Orgid from ParentLoginSync
        /// </summary>
        public static string getOrgId()
        {
            // An empty School table makes ExecuteScalar return null, and the ToString call below
            // then throws NullReferenceException.
            OleDbCommand lCmd = new OleDbCommand("SELECT TOP 1 OrgId FROM School", clsConnection.conAccessRegLog);

            return lCmd.ExecuteScalar().ToString();
        }

        /// <summary>
        ///   Load data from school database
        /// </summary>
        public static void loadFeesFromSections(long schoolId, long installationId, string dbLocation)
        {
            // Reads back the staged full-fee rows of one installation. The BBPS columns are null
            // for nine-field records, and that null is what marks a row as a normal payment.
            OleDbDataAdapter da = new OleDbDataAdapter(new OleDbCommand(" SELECT InstallationId, AdmissionNo, InstallmentId, AdmissionNoActual, Name, Standard, InstallmentName, Amount, ColDate,BBPS,BBPSGateway FROM TMPFeesSync  WHERE InstallationId = " + installationId, clsConnection.conAccessRegLog));
            DataSet dsFees = new DataSet();
            da.Fill(dsFees);
            da.Dispose();

            // The school databases are opened only when there is something to save. They are
            // reopened on every call, even for the same school.
            if (dsFees.Tables[0].Rows.Count > 0)
            {
                // Order matters here. makeConnection opens conReg and conSchool, and
                // initSectionParameters reads the bill-number settings through conReg. Every
                // allocation, numbering and save below depends on both.
                makeConnection(schoolId, dbLocation);
                initSectionParameters();
                AppendLine(filePath, "Fees Collection Saving........");
                for (int i = 0; i < dsFees.Tables[0].Rows.Count; i++)
                {
                    // A non-null BBPS value marks the row as BBPS, which leaves exactly one flag
                    // true. saveFeesCollection needs that to choose its INSERT statement.
                    gCnstisBBPS = !Convert.IsDBNull(dsFees.Tables[0].Rows[i]["BBPS"]);
                    gCnstisNormal = !gCnstisBBPS;
                    if (gCnstisNormal == true)
                    {
                        // ColDate is passed as the DataRow value's ToString, so its text follows
                        // the current culture's date format before it is written into the bill's
                        // SQL.
                        getCourseIdandAdmissiontypeId(Convert.ToInt32(dsFees.Tables[0].Rows[i]["AdmissionNo"]), dsFees.Tables[0].Rows[i]["ColDate"].ToString(), Convert.ToInt32(dsFees.Tables[0].Rows[i]["InstallmentId"]), Convert.ToDouble(dsFees.Tables[0].Rows[i]["Amount"]),0,null);
                    }
                    else if (gCnstisBBPS == true)
                    {
                        getCourseIdandAdmissiontypeId(Convert.ToInt32(dsFees.Tables[0].Rows[i]["AdmissionNo"]), dsFees.Tables[0].Rows[i]["ColDate"].ToString(), Convert.ToInt32(dsFees.Tables[0].Rows[i]["InstallmentId"]), Convert.ToDouble(dsFees.Tables[0].Rows[i]["Amount"]), Convert.ToInt32(dsFees.Tables[0].Rows[i]["BBPS"]), Convert.ToString(dsFees.Tables[0].Rows[i]["BBPSGateway"]));
                    }

                }
            }
            else
            {
                AppendLine(filePath, "No data in installation : " + installationId); 
            }
        }

        /// <summary>
        ///   Load data from school database Partial payment
        /// </summary>
        public static void loadFeesFromSectionsPartial(long schoolId, long installationId, string dbLocation)
        {
            // Sorted by collection date and then admission number, so a student's earlier partial
            // payments are allocated before later ones and settle the oldest dues first.
            OleDbDataAdapter da = new OleDbDataAdapter(new OleDbCommand(" SELECT InstallationId, AdmissionNo, InstallmentId, AdmissionNoActual, Name, Standard, InstallmentName, Amount, ColDate,PartialPaymentId FROM TMPFeesSync  WHERE InstallationId = " + installationId+ " ORDER BY InstallationId, ColDate, AdmissionNo", clsConnection.conAccessRegLog));
            DataSet dsFees = new DataSet();
            da.Fill(dsFees);
            da.Dispose();

            if (dsFees.Tables[0].Rows.Count > 0)
            {
                makeConnection(schoolId, dbLocation);
                initSectionParameters();
                AppendLine(filePath, "Fees Collection Saving........");
                for (int i = 0; i < dsFees.Tables[0].Rows.Count; i++)
                {
                    // Duplicate guard. saveFeesCollectionPartial records every saved
                    // PartialPaymentId in unImportPartialPayment, so downloading the same span
                    // again does not bill a payment twice.
                    if (!isExistPartialPayment(Convert.ToInt32(dsFees.Tables[0].Rows[i]["PartialPaymentId"]), transObj))
                    {
                        getCourseIdandAdmissiontypeIdPartial(Convert.ToInt32(dsFees.Tables[0].Rows[i]["AdmissionNo"]), dsFees.Tables[0].Rows[i]["ColDate"].ToString(), Convert.ToDouble(dsFees.Tables[0].Rows[i]["Amount"]), Convert.ToInt32(dsFees.Tables[0].Rows[i]["PartialPaymentId"]));
                    }
                }
            }
            else
            {
                AppendLine(filePath, "No data in installation : " + installationId); 
            }
        }

        /// <summary>
        ///   Connect to school database
        /// </summary>
        private static void makeConnection(long schoolId, string dataPath)
        {
            try
            {
                
                bool connectionStatus = false;
                // Register connection string for REGISTER.MDB in the installation's folder. The
                // password is the result of clsGeneral.decrypt on a fixed string.
                string regFile = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + dataPath + "\\REGISTER.MDB;Persist Security Info=False;Jet OLEDB:Database Password=" + clsGeneral.decrypt(@"§ši");
                
                // Connections from the previous installation are closed first. conSchool is also
                // set to null, so a failure below does not leave the previous school's year
                // database under that field.
                if (conReg != null && conReg.State == ConnectionState.Open)
                {
                    conReg.Close();
                }
                if (conSchool != null)
                {
                    conSchool.Close();
                    conSchool = null;
                }
                conReg = new OleDbConnection(regFile);
                conReg.Open();
                AppendLine(filePath, "Connecting to Register....");
                // The latest academic year is the one with the highest AcademicYearID. Its
                // description, shortened by clsGeneral.getConShort, forms the year database's file
                // name SCHOOL<short>.MDB in the same folder.
                OleDbCommand lCmd = new OleDbCommand("SELECT TOP 1 Description FROM AcademicYear ORDER BY AcademicYearID DESC", conReg);
                OleDbDataReader readAcademic = lCmd.ExecuteReader();

                if (readAcademic.Read())
                {
                    string schoolFilePath = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + dataPath + "\\SCHOOL" + clsGeneral.getConShort(Convert.ToString(readAcademic.GetValue(0))) + ".MDB; Persist Security Info=False;Jet OLEDB:Database Password=" + clsGeneral.decrypt(@"§šj");
                    if (conSchool != null &&conSchool.State == ConnectionState.Open)
                    {
                        conSchool.Close();
                    }
                    conSchool = new OleDbConnection(schoolFilePath);
                    conSchool.Open();
                    readAcademic.Close();
                    // The school counts as connected only after the year database has opened.
                    connectionStatus = true;
                    AppendLine(filePath, "Connecting to current academic year....");
                }
                readAcademic.Close();

                // ConnectStatus in the registration log records the outcome for each School row.
                // It is 'Y' when both databases opened and 'N' when the register has no academic
                // year row.
                if (connectionStatus)
                {
                    new OleDbCommand("UPDATE School SET ConnectStatus = 'Y' WHERE SchoolId = " + schoolId, clsConnection.conAccessRegLog).ExecuteNonQuery();
                }
                else
                {
                    new OleDbCommand("UPDATE School SET ConnectStatus = 'N' WHERE SchoolId = " + schoolId, clsConnection.conAccessRegLog).ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Errors opening either database are logged and swallowed. The caller carries on
                // with whatever conReg and conSchool now hold, and ConnectStatus is not updated
                // for that school.
                AppendLine(filePath,"Error While Connect DataBase : " + ex.Message);
            }
        }

        /// <summary>
        ///   Initiate school section parameters
        /// </summary>
        public static void initSectionParameters()
        {
            //Load Fees parameters
            AppendLine(filePath, "Parameter initializing.......");

            //2 DIFFERENTMISCBILLNO
            gDiffMiscSeries = clsGeneral.getAccessParams("DIFFERENTMISCBILLNO", conReg).ToUpper();

            //3 FEESBILLSTARTINGNO
            gFeesBillStartingNo = Convert.ToInt32(clsGeneral.getAccessParams("FEESBILLSTARTINGNO", conReg));

            //4 DIFFERENTBUSBILLNO
            gDiffBusSeries = clsGeneral.getAccessParams("DIFFERENTBUSBILLNO", conReg).ToUpper();

            //5 BUSBILLSTARTINGNO
            gBusBillStartingNo = Convert.ToInt32(clsGeneral.getAccessParams("BUSBILLSTARTINGNO", conReg));

            //6 MISCBILLSTARTINGNO
            gMiscBillStartingNo = Convert.ToInt32(clsGeneral.getAccessParams("MISCBILLSTARTINGNO", conReg));

            // FEES-BANK-PREFIX, PAYMENT_GATEWAY_PREFIX
            gBankPrefix = clsGeneral.getAccessParams("FEES-BANK-PREFIX", conReg).ToUpper();
            // The gateway prefix is upper-cased like the bank prefix, so a stored "pg" becomes
            // "PG".
            gPaymentGatewayPrefix = clsGeneral.getAccessParams("PAYMENT_GATEWAY_PREFIX", conReg).ToUpper();

            // Replaces the static schoolId used as the bill-number prefix with the register's
            // SCHOOLID text.
            schoolId = clsGeneral.getAccessParams("SCHOOLID", conReg);

            // An unset payment-gateway prefix falls back to "PG".
            if (gPaymentGatewayPrefix == "")
            gPaymentGatewayPrefix = "PG";

            //7 SEPATE-SERIES-FOR-BANK-FEES-COLLECTION
            if (clsGeneral.getAccessParams("SEPATE-SERIES-FOR-BANK-FEES-COLLECTION", conReg) == "TRUE")
            {
                isBankSepSeries=true;
            }
            else
            {
                isBankSepSeries=false;
            }
            //7 PAYMENT_GATEWAY_DIFF_SERIES
            if (clsGeneral.getAccessParams("PAYMENT_GATEWAY_DIFF_SERIES", conReg) == "TRUE")
            {
                isPaymentGatewaySepSeries = true;
            }
            else
            {
                isPaymentGatewaySepSeries = false;
            }
        }

        /// <summary>
        ///   Retrieve Course Id and Admission Type Id of each student
        /// </summary>
        public static void getCourseIdandAdmissiontypeId(long adminNo, string remitDate, long installmentId, double remitAmount, int BBPS = 0, string BBPSGateway = null)
        {
            // LEFT JOIN keeps students who have no admission-type row; for them AdmissionTypeId
            // comes back null.
            string courseIdAdmId = " SELECT CourseId, AdmissionTypeId FROM Students LEFT JOIN  unStudentAdmissionType ON unStudentAdmissionType.AdmissionNo =  Students.AdmissionNo WHERE Students.AdmissionNo = " + adminNo;
            long courseId;
            long admTypeId;
            DataTable dtCourse = new DataTable();
            dtCourse = clsGeneral.getAccessDataTable(courseIdAdmId, conSchool);

            // An admission number that is not in Students returns no rows, and the payment is
            // skipped without a log entry.
            if (dtCourse.Rows.Count > 0)
            {
                courseId = Convert.ToInt32(dtCourse.Rows[0]["CourseId"]);

                // A null admission type maps to the general student type 1, so the standard
                // schedule for that type is used.
                if (string.IsNullOrEmpty(dtCourse.Rows[0]["AdmissionTypeId"].ToString()))
                {
                    admTypeId = gCnstGeneralStudentId;
                }
                else
                {
                    admTypeId = Convert.ToInt32(dtCourse.Rows[0]["AdmissionTypeId"]);
                }

                // BBPS and the gateway name pass through unchanged; they are 0 and null for normal
                // payments.
                fillOnlineFeesCollection(adminNo, courseId, admTypeId, installmentId, remitDate, remitAmount, BBPS, BBPSGateway);

            }
        }

        /// <summary>
        ///   Retrieve Course Id and Admission Type Id of each student partial fees
        /// </summary>
        public static void getCourseIdandAdmissiontypeIdPartial(long adminNo, string remitDate,double remitAmount, int PartialPaymentId)
        {
            string courseIdAdmId = " SELECT CourseId, AdmissionTypeId FROM Students LEFT JOIN  unStudentAdmissionType ON unStudentAdmissionType.AdmissionNo =  Students.AdmissionNo WHERE Students.AdmissionNo = " + adminNo;
            long courseId;
            long admTypeId;
            DataTable dtCourse = new DataTable();
            dtCourse = clsGeneral.getAccessDataTable(courseIdAdmId, conSchool);

            if (dtCourse.Rows.Count > 0)
            {
                courseId = Convert.ToInt32(dtCourse.Rows[0]["CourseId"]);

                if (string.IsNullOrEmpty(dtCourse.Rows[0]["AdmissionTypeId"].ToString()))
                {
                    admTypeId = gCnstGeneralStudentId;
                }
                else
                {
                    admTypeId = Convert.ToInt32(dtCourse.Rows[0]["AdmissionTypeId"]);
                }

                // Partial payments carry no installment id; the whole outstanding schedule is used
                // instead.
                fillOnlineFeesCollectionPartial(adminNo, courseId, admTypeId, remitDate, remitAmount, PartialPaymentId);

            }
        }

        /// <summary>
        ///   Retrieve Course Id of each student partial fees
        /// </summary>
        public static void getCourseIdPartialBus(long adminNo, string remitDate, double remitAmount, int PartialPaymentId)
        {
            // Only the course is needed for bus payments, because it selects the bus fine setting
            // in getBusFineSync. An unknown admission number skips the payment silently.
            string courseIdAdmId = " SELECT CourseId FROM Students LEFT JOIN  unStudentAdmissionType ON unStudentAdmissionType.AdmissionNo =  Students.AdmissionNo WHERE Students.AdmissionNo = " + adminNo;
            long courseId;
            DataTable dtCourse = new DataTable();
            dtCourse = clsGeneral.getAccessDataTable(courseIdAdmId, conSchool);

            if (dtCourse.Rows.Count > 0)
            {
                courseId = Convert.ToInt32(dtCourse.Rows[0]["CourseId"]);
                

                saveBusbillPartial(adminNo, courseId, remitDate, remitAmount, PartialPaymentId);

            }
        }

        /// <summary>
        ///   Add amount to unFeesCollection and unFeeCollectionDet
        /// </summary>
        public static void fillOnlineFeesCollection(long admNo, long courseId, long admTypeId, long installmentId, string remitDate, double remitAmount, int BBPS,string BBPSGateway)
        {
            string strGrpType;
            double fine = 0;
            DataTable dtFees = new DataTable();
            // Due fee lines of the paid installment only, built by getFeesToCollect. A fully paid
            // installment returns no rows, so the payment is dropped without a bill.
            dtFees = clsGeneral.getAccessDataTable(getFeesToCollect(courseId, admTypeId, admNo, installmentId), conSchool);

            // Re-sorted by GroupId, so the allocation below and the bill numbering after it go
            // through the lines group by group instead of in fees order.
            dtFees.DefaultView.Sort = "GroupId";
            dtFees = dtFees.DefaultView.ToTable();

            if (dtFees.Rows.Count > 0)
            {
                // Working table for setNextBillNo and saveFeesCollection. FeeBillNo and
                // FeeBillNoSeries stay empty here, and setNextBillNo fills them in.
                DataTable dtFeesCollection = new DataTable();

                dtFeesCollection.Columns.Add("FeeSlNo", typeof(int));
                dtFeesCollection.Columns.Add("FeeInstallmentId", typeof(int));
                dtFeesCollection.Columns.Add("FeeFeesId", typeof(int));
                dtFeesCollection.Columns.Add("FeesAmount", typeof(double));
                dtFeesCollection.Columns.Add("FeeGrpId", typeof(int));
                dtFeesCollection.Columns.Add("FeeGrpType", typeof(string));
                dtFeesCollection.Columns.Add("FeePrefix", typeof(string));
                dtFeesCollection.Columns.Add("FeeStartNo", typeof(long));
                dtFeesCollection.Columns.Add("FeeNarration", typeof(string));
                dtFeesCollection.Columns.Add("FeeBillNo", typeof(string));
                dtFeesCollection.Columns.Add("FeeBillNoSeries", typeof(string));


                // Allocation works like this. While money remains, a line whose due is less than
                // the remainder is taken in full. The first line the remainder does not exceed is
                // also recorded at its full due, and the loop ends. With dues 1000 and 500 and
                // 1600 paid, both lines are taken and 100 is left. With 1500 paid, the second line
                // brings the remainder to exactly 0.
                for (int i = 0; i <= dtFees.Rows.Count - 1; i++)
                {
                    if (remitAmount <= 0)
                    {
                        break;
                    }
                    // Caution-deposit lines are billed like normal-group lines.
                    if (dtFees.Rows[i]["GroupType"].ToString() == gCnstCautionDepositGroup)
                    {
                        strGrpType = gCnstNormalGroup;
                    }
                    else
                    {
                        strGrpType = dtFees.Rows[i]["GroupType"].ToString();
                    }

                    if (remitAmount > Convert.ToDouble(dtFees.Rows[i]["Amount"]))
                    {
                        // Values follow the Columns.Add order above. StartingBillNo is passed as
                        // the raw value, so a null stays DBNull in FeeStartNo, and setNextBillNo
                        // treats that as 0.
                        dtFeesCollection.Rows.Add(i + 1, Convert.ToInt16(dtFees.Rows[i]["InstallmentId"]), Convert.ToInt16(dtFees.Rows[i]["FeesId"]), Convert.ToDouble(dtFees.Rows[i]["Amount"]), Convert.ToInt16(dtFees.Rows[i]["GroupId"]), strGrpType, dtFees.Rows[i]["BillNoPrefix"].ToString(), dtFees.Rows[i]["StartingBillNo"], dtFees.Rows[i]["Narration"].ToString());

                        remitAmount = remitAmount - Convert.ToDouble(dtFees.Rows[i]["Amount"]);

                    }
                    else
                    {
                        dtFeesCollection.Rows.Add(i + 1, Convert.ToInt16(dtFees.Rows[i]["InstallmentId"]), Convert.ToInt16(dtFees.Rows[i]["FeesId"]), Math.Abs(Convert.ToDouble(dtFees.Rows[i]["Amount"])), Convert.ToInt16(dtFees.Rows[i]["GroupId"]), strGrpType, dtFees.Rows[i]["BillNoPrefix"].ToString(), dtFees.Rows[i]["StartingBillNo"], dtFees.Rows[i]["Narration"].ToString());

                        remitAmount = remitAmount - Convert.ToDouble(dtFees.Rows[i]["Amount"]);
                        break;
                    }

                }

                // Sorted by group again after allocation, so rows of one group sit together when
                // bill numbers are assigned.
                dtFeesCollection.DefaultView.Sort = "FeeGrpId";
                dtFeesCollection = dtFeesCollection.DefaultView.ToTable();

                setNextBillNo(dtFeesCollection);
                // Money left after every due line was covered becomes the bill fine, for example
                // the 100 left over in the 1600 example above.
                if (remitAmount > 0)
                {
                    fine = remitAmount;
                }
                saveFeesCollection(admNo, remitDate, fine, dtFeesCollection, BBPS, BBPSGateway);
            }
        }

        /// <summary>
        ///   Add partial amount to unFeesCollection and unFeeCollectionDet
        /// </summary>
        public static void fillOnlineFeesCollectionPartial(long admNo, long courseId, long admTypeId, string remitDate, double remitAmount, int PartialPaymentId)
        {
            string strGrpType;
            double fine = 0;
            double fineTotal = 0;
            DataTable dtFees = new DataTable();
            int instID = 0;

            // Partial payments are not tied to an installment. Every due line of the student is a
            // candidate, in installment order and then fees order, so the oldest dues are settled
            // first.
            dtFees = clsGeneral.getAccessDataTable(getFeesToCollectPartial(courseId, admTypeId, admNo), conSchool);
            if (dtFees.Rows.Count > 0)
            {
                DataTable dtFeesCollection = new DataTable();

                dtFeesCollection.Columns.Add("FeeSlNo", typeof(int));
                dtFeesCollection.Columns.Add("FeeInstallmentId", typeof(int));
                dtFeesCollection.Columns.Add("FeeFeesId", typeof(int));
                dtFeesCollection.Columns.Add("FeesAmount", typeof(double));
                dtFeesCollection.Columns.Add("FeeGrpId", typeof(int));
                dtFeesCollection.Columns.Add("FeeGrpType", typeof(string));
                dtFeesCollection.Columns.Add("FeePrefix", typeof(string));
                dtFeesCollection.Columns.Add("FeeStartNo", typeof(long));
                dtFeesCollection.Columns.Add("FeeNarration", typeof(string));
                dtFeesCollection.Columns.Add("FeeBillNo", typeof(string));
                dtFeesCollection.Columns.Add("FeeBillNoSeries", typeof(string));

                for (int i = 0; i <= dtFees.Rows.Count - 1; i++)
                {
                    if (remitAmount <= 0)
                    {
                        break;
                    }
                    if (dtFees.Rows[i]["GroupType"].ToString() == gCnstCautionDepositGroup)
                    {
                        strGrpType = gCnstNormalGroup;
                    }
                    else
                    {
                        strGrpType = dtFees.Rows[i]["GroupType"].ToString();
                    }

                    // The fine is looked up for every line by remittance date. It is deducted only
                    // when it is positive and the installment differs from the last one fined, so
                    // an installment with several fee lines is fined once.
                    fine = getFineSync(Convert.ToInt16(dtFees.Rows[i]["InstallmentId"]), courseId, remitDate);
                    if (fine > 0 && instID != Convert.ToInt16(dtFees.Rows[i]["InstallmentId"]))
                    {
                        remitAmount -= fine;
                        instID = Convert.ToInt16(dtFees.Rows[i]["InstallmentId"]);
                        fineTotal += fine;
                    }

                    // A line is taken in full when the remainder is at least its due. Otherwise
                    // the remainder itself is recorded as a part payment of that line, and
                    // allocation stops. Example: lines of 400 and 600 in one installment, a fine
                    // of 50 and 800 paid. That leaves 750 after the fine, 400 is taken, then 350
                    // is recorded against the 600 line.
                    if (remitAmount >= Convert.ToDouble(dtFees.Rows[i]["Amount"]))
                    {
                        // StartingBillNo is never null here, because getFeesToCollectPartial
                        // returns 0 in its place.
                        dtFeesCollection.Rows.Add(i + 1, Convert.ToInt16(dtFees.Rows[i]["InstallmentId"]), Convert.ToInt16(dtFees.Rows[i]["FeesId"]), Convert.ToDouble(dtFees.Rows[i]["Amount"]), Convert.ToInt16(dtFees.Rows[i]["GroupId"]), strGrpType, dtFees.Rows[i]["BillNoPrefix"].ToString(), Convert.ToInt32(dtFees.Rows[i]["StartingBillNo"]), dtFees.Rows[i]["Narration"].ToString());
                        remitAmount = remitAmount - Convert.ToDouble(dtFees.Rows[i]["Amount"]);
                    }
                    else
                    {
                        dtFeesCollection.Rows.Add(i + 1, Convert.ToInt16(dtFees.Rows[i]["InstallmentId"]), Convert.ToInt16(dtFees.Rows[i]["FeesId"]), remitAmount, Convert.ToInt16(dtFees.Rows[i]["GroupId"]), strGrpType, dtFees.Rows[i]["BillNoPrefix"].ToString(), Convert.ToInt32(dtFees.Rows[i]["StartingBillNo"]), dtFees.Rows[i]["Narration"].ToString());
                        break;
                    }

                }

                dtFeesCollection.DefaultView.Sort = "FeeGrpId";
                dtFeesCollection = dtFeesCollection.DefaultView.ToTable();

                setNextBillNo(dtFeesCollection);
                // The summed fines, not any money left unallocated, are passed on as the fine of
                // the first bill header written.
                saveFeesCollectionPartial(admNo, remitDate, fineTotal, dtFeesCollection, PartialPaymentId);
            }
        }

        /// <summary>
        ///   Generate, Retrieve fees query
        /// </summary>
        private static string getFeesToCollect(long courseId, long admTypeId, long admissionNo, long installmentId)
        {
            // Each string below is one Access subquery; they are nested into strD step by step.
            string strA = null;
            string strB = null;
            string strC = null;
            string strD = null;
            string strE = null;
            string strF = null;
            string strG = null;


            // strA is the standard schedule for the student's course and admission type, one row
            // per fee and installment.
            strA = " SELECT unFeesSchedule.FeesId, unFeesMaster.FeesName,GroupId, unFeesSchedule.Amount, unFeesSchedule.InstallmentId, unInstallmentMaster.InstallmentName,InstallmentOrder, FeesOrder,  unFeesSchedule.Narration FROM unInstallmentMaster INNER JOIN (unFeesMaster INNER JOIN unFeesSchedule ON  unFeesMaster.FeesId = unFeesSchedule.FeesId) ON unInstallmentMaster.InstallmentId  = unFeesSchedule.InstallmentId WHERE unFeesSchedule.CourseId=" + courseId + " AND unFeesSchedule.AdmissionTypeId=" + admTypeId;
            // strB holds fees scheduled for this student alone. It is appended later by UNION ALL
            // and gets no add-or-less adjustment.
            strB = " SELECT unStudentFeesSchedule.FeesId, unFeesMaster.FeesName,GroupId, unStudentFeesSchedule.Amount, unStudentFeesSchedule.InstallmentId, unInstallmentMaster.InstallmentName,InstallmentOrder, FeesOrder,  unStudentFeesSchedule.Narration FROM unInstallmentMaster INNER JOIN (unFeesMaster INNER JOIN unStudentFeesSchedule ON  unFeesMaster.FeesId = unStudentFeesSchedule.FeesId) ON unInstallmentMaster.InstallmentId =  unStudentFeesSchedule.InstallmentId WHERE unStudentFeesSchedule.AdmissionNo=" + admissionNo;
            // strC holds per-student add-or-less adjustments, matched to standard schedule lines
            // by fee and installment.
            strC = " SELECT FeesId, Amount AS aolAmt, InstallmentId, Narration  FROM unStudentFeesAddOrLess WHERE AdmissionNo=" + admissionNo;
            // strE holds amounts already collected for the student. Cancelled bills and bounced
            // cheques are left out.
            strE = " SELECT unFeesCollectionDet.FeesId, unFeesCollectionDet.InstallmentId, unFeesCollectionDet.Amount FROM unFeesCollection INNER JOIN unFeesCollectionDet ON unFeesCollection.BillNoId = unFeesCollectionDet.BillNoId WHERE unFeesCollection.AdmissionNo=" + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N' " ;
            strF = " SELECT unFeesCollectionDet.InstallmentId  FROM unFeesCollection INNER JOIN unFeesCollectionDet ON unFeesCollection.BillNoId = unFeesCollectionDet.BillNoId WHERE unFeesCollection.AdmissionNo=" + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N' AND Advance = 'Y'";
            // strG holds amounts settled against advances. Installments already collected as
            // advance (strF) are left out, so the same money is not deducted twice.
            strG = " SELECT unFeesAdvanceSettledDet.FeesId, unFeesAdvanceSettledDet.InstallmentId, unFeesAdvanceSettledDet.Amount FROM unFeesAdvanceSettled INNER JOIN unFeesAdvanceSettledDet ON unFeesAdvanceSettled.FeesSettledId = unFeesAdvanceSettledDet.FeesSettledId WHERE unFeesAdvanceSettled.AdmissionNo="+admissionNo+" AND unFeesAdvanceSettledDet.InstallmentId NOT IN ("+ strF +" ) ";

            // Amount paid per fee and installment: collections plus advance settlements.
            strE= "SELECT FeesId, InstallmentId, Sum(Amount) AS PAmount FROM (" +strE + " UNION ALL " + strG + ") AS Z1 GROUP BY  FeesId, InstallmentId";
            // Scheduled amount with adjustments, for example 1000 scheduled with a -100 adjustment
            // gives 900. A narration on the adjustment replaces the schedule's narration.
            strD = "SELECT Q1.FeesId, Q1.FeesName,Q1.GroupId,(Q1.Amount + iif(isnull(Q2.aolAmt),0,Q2.aolAmt))  AS Amount, Q1.InstallmentId, Q1.InstallmentName, Q1.InstallmentOrder, Q1.FeesOrder,  IIF (ISNULL (Q2.Narration), Q1.Narration, Q2.Narration) AS Narration FROM (" + strA + ") AS Q1 LEFT JOIN (" + strC + " ) AS Q2 ON (Q1.InstallmentId = Q2.InstallmentId) AND (Q1.FeesId = Q2.FeesId)";
            strD = strD + " UNION ALL " + strB;
            //Due
            strD = "SELECT Q1.FeesId, Q1.FeesName,Q1.GroupId, Q1.InstallmentId, Q1.InstallmentName, ( Q1.Amount-iif(isnull(Q2.PAmount),0,Q2.PAmount)) AS Amount, Q1.InstallmentOrder, Q1.FeesOrder, Q1.Narration FROM (" + strD + ") AS Q1 LEFT JOIN ( " + strE + ") AS Q2 ON (Q1.InstallmentId = Q2.InstallmentId) AND (Q1.FeesId = Q2.FeesId)";
            //Group, Due
            strD = "SELECT Q3.*,GroupType, BillNoPrefix, StartingBillNo FROM  unGroupMaster INNER JOIN (" + strD + ") AS Q3 ON  unGroupMaster.GroupId = Q3.GroupId WHERE  Amount <> 0  ";

            // Due is scheduled minus paid, so 900 scheduled with 300 paid leaves 600. Only
            // non-zero dues remain, including negative ones from overpayment. They are joined to
            // unGroupMaster for group type, prefix and starting number, then limited to the paid
            // installment and ordered by installment order and fees order.
            strD = strD + "   AND InstallmentId = " + installmentId;
            strD = strD + " ORDER BY Q3.InstallmentOrder, Q3.FeesOrder";

            return strD;
        }

        /// <summary>
        ///   Generate, Retrieve fees query Partial payment
        /// </summary>
        private static string getFeesToCollectPartial(long courseId, long admTypeId, long admissionNo)
        {
            // Builds the same due query as getFeesToCollect, with two differences: there is no
            // installment filter, and a null StartingBillNo is returned as 0.
            string strA = null;
            string strB = null;
            string strC = null;
            string strD = null;
            string strE = null;
            string strF = null;
            string strG = null;


            strA = " SELECT unFeesSchedule.FeesId, unFeesMaster.FeesName,GroupId, unFeesSchedule.Amount, unFeesSchedule.InstallmentId, unInstallmentMaster.InstallmentName,InstallmentOrder, FeesOrder,  unFeesSchedule.Narration FROM unInstallmentMaster INNER JOIN (unFeesMaster INNER JOIN unFeesSchedule ON  unFeesMaster.FeesId = unFeesSchedule.FeesId) ON unInstallmentMaster.InstallmentId  = unFeesSchedule.InstallmentId WHERE unFeesSchedule.CourseId=" + courseId + " AND unFeesSchedule.AdmissionTypeId=" + admTypeId;
            strB = " SELECT unStudentFeesSchedule.FeesId, unFeesMaster.FeesName,GroupId, unStudentFeesSchedule.Amount, unStudentFeesSchedule.InstallmentId, unInstallmentMaster.InstallmentName,InstallmentOrder, FeesOrder,  unStudentFeesSchedule.Narration FROM unInstallmentMaster INNER JOIN (unFeesMaster INNER JOIN unStudentFeesSchedule ON  unFeesMaster.FeesId = unStudentFeesSchedule.FeesId) ON unInstallmentMaster.InstallmentId =  unStudentFeesSchedule.InstallmentId WHERE unStudentFeesSchedule.AdmissionNo=" + admissionNo;
            strC = " SELECT FeesId, Amount AS aolAmt, InstallmentId, Narration  FROM unStudentFeesAddOrLess WHERE AdmissionNo=" + admissionNo;
            strE = " SELECT unFeesCollectionDet.FeesId, unFeesCollectionDet.InstallmentId, unFeesCollectionDet.Amount FROM unFeesCollection INNER JOIN unFeesCollectionDet ON unFeesCollection.BillNoId = unFeesCollectionDet.BillNoId WHERE unFeesCollection.AdmissionNo=" + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N' ";
            strF = " SELECT unFeesCollectionDet.InstallmentId  FROM unFeesCollection INNER JOIN unFeesCollectionDet ON unFeesCollection.BillNoId = unFeesCollectionDet.BillNoId WHERE unFeesCollection.AdmissionNo=" + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N' AND Advance = 'Y'";
            strG = " SELECT unFeesAdvanceSettledDet.FeesId, unFeesAdvanceSettledDet.InstallmentId, unFeesAdvanceSettledDet.Amount FROM unFeesAdvanceSettled INNER JOIN unFeesAdvanceSettledDet ON unFeesAdvanceSettled.FeesSettledId = unFeesAdvanceSettledDet.FeesSettledId WHERE unFeesAdvanceSettled.AdmissionNo=" + admissionNo + " AND unFeesAdvanceSettledDet.InstallmentId NOT IN (" + strF + " ) ";

            strE = "SELECT FeesId, InstallmentId, Sum(Amount) AS PAmount FROM (" + strE + " UNION ALL " + strG + ") AS Z1 GROUP BY  FeesId, InstallmentId";
            strD = "SELECT Q1.FeesId, Q1.FeesName,Q1.GroupId,(Q1.Amount + iif(isnull(Q2.aolAmt),0,Q2.aolAmt))  AS Amount, Q1.InstallmentId, Q1.InstallmentName, Q1.InstallmentOrder, Q1.FeesOrder,  IIF (ISNULL (Q2.Narration), Q1.Narration, Q2.Narration) AS Narration FROM (" + strA + ") AS Q1 LEFT JOIN (" + strC + " ) AS Q2 ON (Q1.InstallmentId = Q2.InstallmentId) AND (Q1.FeesId = Q2.FeesId)";
            strD = strD + " UNION ALL " + strB;
            //Due
            strD = "SELECT Q1.FeesId, Q1.FeesName,Q1.GroupId, Q1.InstallmentId, Q1.InstallmentName, ( Q1.Amount-iif(isnull(Q2.PAmount),0,Q2.PAmount)) AS Amount, Q1.InstallmentOrder, Q1.FeesOrder, Q1.Narration FROM (" + strD + ") AS Q1 LEFT JOIN ( " + strE + ") AS Q2 ON (Q1.InstallmentId = Q2.InstallmentId) AND (Q1.FeesId = Q2.FeesId)";
            //Group, Due
            strD = "SELECT Q3.*,GroupType, BillNoPrefix, iif(isnull(StartingBillNo),0,StartingBillNo) AS StartingBillNo FROM  unGroupMaster INNER JOIN (" + strD + ") AS Q3 ON  unGroupMaster.GroupId = Q3.GroupId WHERE  Amount <> 0  ";
            // Installment order, then fees order, gives the oldest-first allocation used by
            // fillOnlineFeesCollectionPartial.
            strD = strD + " ORDER BY Q3.InstallmentOrder, Q3.FeesOrder";

            return strD;
        }

        /// <summary>
        ///   Set Fees BillNo and Serieses for each Groups
        /// </summary>
        private static void setNextBillNo(DataTable dttableFees)
        {
            long serLastno;
            long serCurLastno = -1;
            long serCurLastno2;
            long grpoMinNo;
            long groupId;
            string strBillNo;
            string strFirstBillNo;
            string strGrpType;
            string strPrefix;
            int i;
            bool isSetSeries = false;

            // Next number of the shared general series. With a separate payment-gateway series,
            // only bills whose ByCheque is 'P' are counted.
            serLastno = 0;
            if (isPaymentGatewaySepSeries)
            {
                serLastno = getBillNoSeries(-1, gCnstNormalGroup, 1, clsGeneral.GENERAL, gPaymentModePaymentgatewayShort);
            }
            else
            {
                serLastno = getBillNoSeries(-1, gCnstNormalGroup, 1, clsGeneral.GENERAL);
            }
                       
            // Bill number for normal rows when numbers are not split by installment and no gateway
            // prefix is used. For example, school id "12" with next series 345 gives "12345".
            strFirstBillNo = schoolId + System.Convert.ToString(serLastno);
            // Stepped back one, so the first increment below gives the value just read again: 344
            // becomes 345.
            serLastno = serLastno - 1;

            for (i = 0; i <= dttableFees.Rows.Count - 1; i++)
            {
                // A row with no installment id ends numbering; rows after it keep empty bill
                // numbers.
                if (dttableFees.Rows[i]["FeeInstallmentId"].ToString() == "")
                {
                    break;
                }

                strGrpType = dttableFees.Rows[i]["FeeGrpType"].ToString();
                groupId = Convert.ToInt32(dttableFees.Rows[i]["FeeGrpId"]);
                strPrefix = dttableFees.Rows[i]["FeePrefix"].ToString();

                // A null group starting number counts as 0.
                if (dttableFees.Rows[i]["FeeStartNo"] != DBNull.Value)
                {
                    grpoMinNo = Convert.ToInt32(dttableFees.Rows[i]["FeeStartNo"]);
                }
                else
                {
                    grpoMinNo = 0;
                }

                // Inside this switch, continue moves on to the next row and skips the shared
                // assignment at the bottom. Only the N case breaks out of the switch and reaches
                // that code.
                switch (strGrpType)
                {
                    case gCnstNormalGroup:
                        break;

                    // Separate-bill group: each row takes the next number of the shared series and
                    // becomes its own bill, so two such rows get 345 and 346.
                    case gCnstSeparateBillGroup:
                        serLastno = serLastno + 1;

                        if (isPaymentGatewaySepSeries)
                        {
                            strBillNo = gPaymentGatewayPrefix + schoolId + System.Convert.ToString(serLastno);
                        }
                        else
                        {
                            strBillNo = schoolId + System.Convert.ToString(serLastno);
                        }
                        dttableFees.Rows[i]["FeeBillNo"] = strBillNo;
                        dttableFees.Rows[i]["FeeBillNoSeries"] = serLastno;
                        continue;

                    // Separate-series group: the number comes from the group's own series, which
                    // starts at the group's starting number. The bill number uses the group's
                    // prefix instead of the school id.
                    case gCnstSeparateSeriesGroup:
                        if (isPaymentGatewaySepSeries)
                        {
                            serCurLastno2 = getBillNoSeries(groupId, strGrpType, grpoMinNo, clsGeneral.GENERAL, gPaymentModePaymentgatewayShort);
                            strBillNo = gPaymentGatewayPrefix + strPrefix + System.Convert.ToString(serCurLastno2);
                        }
                        else
                        {
                            serCurLastno2 = getBillNoSeries(groupId, strGrpType, grpoMinNo, clsGeneral.GENERAL);
                            strBillNo = strPrefix + System.Convert.ToString(serCurLastno2);
                        }
                        dttableFees.Rows[i]["FeeBillNo"] = strBillNo;
                        dttableFees.Rows[i]["FeeBillNoSeries"] = serCurLastno2;
                        continue;

                    // Any other group type, such as miscellaneous or an unknown code, gets no bill
                    // number in this table.
                    default:
                        continue;
                }

                // When saveSeparateBill is "TRUE", a new number is taken whenever the installment
                // id differs from the previous normal row, so installments 3, 3, 4 in that order
                // get 345, 345, 346. The payment-gateway form is the prefix plus the series,
                // without the school id.
                if (saveSeparateBill == "TRUE")
                {
                    if (serCurLastno != Convert.ToInt64(dttableFees.Rows[i]["FeeInstallmentId"]))
                    {
                        serLastno = serLastno + 1;
                        serCurLastno = Convert.ToInt64(dttableFees.Rows[i]["FeeInstallmentId"]);
                    }
                    if (isPaymentGatewaySepSeries)
                    {
                        strBillNo = gPaymentGatewayPrefix + System.Convert.ToString(serLastno);
                    }
                    else
                    {
                        strBillNo = schoolId + System.Convert.ToString(serLastno);
                    }
                    serCurLastno2 = serLastno;
                }
                else
                {
                    // Otherwise every normal row shares one number, taken once on the first normal
                    // row. Without the gateway prefix they reuse strFirstBillNo.
                    if (!isSetSeries)
                    {
                        serLastno = serLastno + 1;
                        isSetSeries = true;
                    }
                    if (isPaymentGatewaySepSeries)
                    {
                        strBillNo = gPaymentGatewayPrefix + serLastno;
                    }
                    else
                    {
                        strBillNo = strFirstBillNo;
                    }
                    serCurLastno2 = serLastno;
                }

                // FeeBillNoSeries keeps the bare series number. It is saved as BillNoSeries, so
                // later series lookups continue from it.
                dttableFees.Rows[i]["FeeBillNo"] = strBillNo;
                dttableFees.Rows[i]["FeeBillNoSeries"] = serCurLastno2;
            }
        }

        /// <summary>
        ///   Get Fees, Misc Fees, Bus Fees BillNo and Series
        /// </summary>
        public static long getBillNoSeries( long grpId = -1, string grpType = "N", long startingNo = 1, string feesForm = "GEN", string paymentmode = "", bool isNegatePaymentMode = false)
        {
            long serLastno;
            long serNextno;
            long serNextno2;

            // All three series are always computed. The merge below applies only to the shared
            // series, where grpId is -1.
            serLastno = getGeneralFeesSeries(grpId, grpType, startingNo, paymentmode, isNegatePaymentMode);
            serNextno = getMiscBillNoSeries(paymentmode, isNegatePaymentMode);
            serNextno2 = getBusBillNoSeries(paymentmode, isNegatePaymentMode);
            // A separate-series group (grpId not -1) gets getGeneralFeesSeries's value unchanged.
            if (grpId == -1)
            {
                switch (feesForm)
                {
                    // General fees take the highest next number among the series that are shared.
                    // With general 120, miscellaneous 130 and bus 90, and both flags "FALSE", the
                    // result is 130.
                    case clsGeneral.GENERAL:
                        if (gDiffMiscSeries == "FALSE" && serNextno > serLastno)
                        {
                            serLastno = serNextno;
                        }
                        if (gDiffBusSeries == "FALSE" && serNextno2 > serLastno)
                        {
                            serLastno = serNextno2;
                        }
                        break;
                    // Miscellaneous bills use the same merge starting from the general series when
                    // the series is shared, and the miscellaneous series alone when it is
                    // separate.
                    case clsGeneral.MISC:
                        if (gDiffMiscSeries == "FALSE")
                        {
                            if (serNextno > serLastno)
                            {
                                serLastno = serNextno;
                            }
                            if (gDiffBusSeries == "FALSE" && serNextno2 > serLastno)
                            {
                                serLastno = serNextno2;
                            }
                        }
                        else
                        {
                            serLastno = serNextno;
                        }
                        break;
                    // Bus bills follow the same pattern as miscellaneous bills, with the roles of
                    // the two flags swapped.
                    case clsGeneral.BUS:
                        if (gDiffBusSeries == "FALSE")
                        {
                            if (serNextno2 > serLastno)
                            {
                                {
                                    serLastno = serNextno2;
                                }
                            }
                            if (gDiffMiscSeries == "FALSE" && serNextno > serLastno)
                            {
                                serLastno = serNextno;
                            }
                        }
                        else
                        {
                            serLastno = serNextno2;
                        }
                        break;
                }
            }
            return serLastno;
        }

        /// <summary>
        ///   Get Fees BillNo and Series
        /// </summary>
        public static long getGeneralFeesSeries( long grpId = -1, string grpType = "N", long startingNo = 1, string paymentmode = "", bool isNegatePaymentMode = false)
        {
            object obj;
            string strWhr;
            long serLastno;
            long serCurLastno;
            // Only separate-series groups keep the caller's starting number; every other group
            // starts at FEESBILLSTARTINGNO.
            if (grpType != gCnstSeparateSeriesGroup)
            {
                startingNo = gFeesBillStartingNo;
            }
            // Optional ByCheque filter. It begins with AND because the table expression below
            // already has a WHERE, and isNegatePaymentMode turns it into 'not equal'.
            if (paymentmode == "")
            {
                strWhr = " ";
            }
            else if (isNegatePaymentMode == true)
            {
                strWhr = " AND ByCheque <> " + clsGeneral.strSQL(paymentmode);
            }
            else
            {
                strWhr = " AND ByCheque=" + clsGeneral.strSQL(paymentmode);
            }
            // Shared series: the highest BillNoSeries + 1 over all bills whose fee group is not S,
            // in both the saved and the temporary collection tables. The joins and WHERE are
            // passed as the table name because getNewIdFromAccess places that text after FROM.
            if (grpId == -1)
            {
                obj = getNewIdFromAccess("BillNoSeries", "((unFeesCollection INNER JOIN unFeesCollectionDet ON unFeesCollection.BillNoId = unFeesCollectionDet.BillNoId) INNER JOIN unFeesMaster ON unFeesCollectionDet.FeesId = unFeesMaster.FeesId) INNER JOIN unGroupMaster ON unFeesMaster.GroupId =  unGroupMaster.GroupId WHERE unGroupMaster.GroupType<> " + clsGeneral.strSQL(gCnstSeparateSeriesGroup) + strWhr);
                serCurLastno = getNewIdFromAccess("BillNoSeries", "((unTempFeesCollection INNER JOIN unTempFeesCollectionDet ON unTempFeesCollection.BillNoId = unTempFeesCollectionDet.BillNoId) INNER JOIN unFeesMaster ON unTempFeesCollectionDet.FeesId = unFeesMaster.FeesId) INNER JOIN unGroupMaster ON unFeesMaster.GroupId =  unGroupMaster.GroupId WHERE unGroupMaster.GroupType<> " + clsGeneral.strSQL(gCnstSeparateSeriesGroup) + strWhr);
            }
            else
            {
                // A separate-series group counts only the bills of that group.
                obj = getNewIdFromAccess("BillNoSeries", "((unFeesCollection INNER JOIN unFeesCollectionDet ON unFeesCollection.BillNoId = unFeesCollectionDet.BillNoId) INNER JOIN unFeesMaster ON unFeesCollectionDet.FeesId = unFeesMaster.FeesId) INNER JOIN unGroupMaster ON unFeesMaster.GroupId =  unGroupMaster.GroupId WHERE unGroupMaster.GroupType = " + clsGeneral.strSQL(gCnstSeparateSeriesGroup) + " AND unGroupMaster.GroupId = " + grpId + strWhr);
                serCurLastno = getNewIdFromAccess("BillNoSeries", "((unTempFeesCollection INNER JOIN unTempFeesCollectionDet ON unTempFeesCollection.BillNoId = unTempFeesCollectionDet.BillNoId) INNER JOIN unFeesMaster ON unTempFeesCollectionDet.FeesId = unFeesMaster.FeesId) INNER JOIN unGroupMaster ON unFeesMaster.GroupId =  unGroupMaster.GroupId WHERE unGroupMaster.GroupType = " + clsGeneral.strSQL(gCnstSeparateSeriesGroup) + " AND unGroupMaster.GroupId = " + grpId + strWhr);
            }
            // The larger of the saved and temporary next numbers wins.
            if (serCurLastno > Convert.ToInt64(obj))
            {
                serLastno = serCurLastno;
            }
            else
            {
                serLastno = Convert.ToInt64(obj);
            }
            // getNewIdFromAccess returns 1 when there are no bills, and also when the maximum is
            // 0, so the series starts at startingNo instead. With no bills and FEESBILLSTARTINGNO
            // 1001, the result is 1001.
            if (serLastno == 1)
            {
                serLastno = startingNo;
            }
            return serLastno;
        }

        /// <summary>
        ///   Get Misc Fees BillNo and Series
        /// </summary>
        public static long getMiscBillNoSeries(string paymentmode, bool isNegatePaymentMode = false)
        {
            long serLastno;
            long serCurLastno;
            string strWhr;
            // The table name has no WHERE of its own, so the optional ByCheque filter begins with
            // WHERE.
            if (paymentmode == "")
            {
                strWhr = "";
            }
            else if (isNegatePaymentMode == true)
            {
                strWhr = " WHERE ByCheque <> " + clsGeneral.strSQL(paymentmode);
            }
            else
            {
                strWhr = " WHERE ByCheque=" + clsGeneral.strSQL(paymentmode);
            }
            // Next number across saved and temporary miscellaneous bills, whichever is larger.
            serLastno = getNewIdFromAccess("BillNoSeries", "unMiscFeesCollection" + strWhr);
            serCurLastno = getNewIdFromAccess("BillNoSeries", "unTempMiscFeesCollection" + strWhr);
            if (serCurLastno > serLastno)
            {
                serLastno = serCurLastno;
            }
            // The miscellaneous starting number applies only to a separate miscellaneous series. A
            // shared one stays at 1, so the other series decide the merge in getBillNoSeries.
            if (serLastno == 1)
            {
                if (gDiffMiscSeries == "TRUE")
                {
                    serLastno = gMiscBillStartingNo;
                }
            }
            return serLastno;
        }

        /// <summary>
        ///   Get Bus Fees BillNo and Series
        /// </summary>
        public static long getBusBillNoSeries(string paymentmode = "", bool isNegatePaymentMode = false)
        {
            long serLastno;
            long serCurLastno;
            long serCurLastno2;
            string strWhr;
            if (paymentmode == "")
            {
                strWhr = "";
            }
            else
            {
                if (isNegatePaymentMode == true)
                {
                    strWhr = " WHERE ByCheque <> " + clsGeneral.strSQL(paymentmode);
                }
                else
                {
                    strWhr = " WHERE ByCheque=" + clsGeneral.strSQL(paymentmode);
                }
            }
            // Student, temporary and staff bus bills all draw from one bus series.
            serLastno = getNewIdFromAccess("BillNoSeries", "unBusFeesCollection " + strWhr);
            serCurLastno = getNewIdFromAccess("BillNoSeries", "unTempBusFeesCollection " + strWhr);
            serCurLastno2 = getNewIdFromAccess("BillNoSeries", "unStaffBusFeesCollection " + strWhr);
            // Returns the largest of the three next numbers. With 50, 60 and 55, the first branch
            // compares 60 with 55 and returns 60; a tie between temporary and staff picks the
            // staff value, which is the same number.
            if (serCurLastno > serLastno)
            {
                if (serCurLastno > serCurLastno2)
                {
                    serLastno = serCurLastno;
                }
                else
                {
                    serLastno = serCurLastno2;
                }
            }
            else if (serCurLastno2 > serLastno)
            {
                serLastno = serCurLastno2;
            }
            // As with miscellaneous bills, the bus starting number applies only when bus bills
            // have their own series.
            if (serLastno == 1)
            {
                if (gDiffBusSeries == "TRUE")
                {
                    serLastno = gBusBillStartingNo;
                }
            }
            return serLastno;
        }

        /// <summary>
        ///   Check bill no exists
        /// </summary>
        private static bool isExistBill(string billNo,OleDbTransaction sqlTran = null)
        {
            DataTable dtFeeBillNo = new DataTable();
            // When a transaction is passed, the check runs inside it, so bills inserted earlier in
            // the same save are found.
            dtFeeBillNo = clsGeneral.getAccessDataTable("SELECT 1 FROM unFeesCollection WHERE BillNo = '" + billNo + "'", conSchool, sqlTran);
            if (dtFeeBillNo.Rows.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        ///   Check partial payment exists
        /// </summary>
        private static bool isExistPartialPayment(int PartialPaymentId, OleDbTransaction sqlTran = null)
        {
            DataTable dtFeeBillNo = new DataTable();
            // saveFeesCollectionPartial writes one row here for every partial payment it saves,
            // which makes PartialPaymentId the duplicate guard for partial fee payments.
            dtFeeBillNo = clsGeneral.getAccessDataTable("SELECT 1 FROM unImportPartialPayment WHERE PartialPaymentId = " + PartialPaymentId + "", conSchool, sqlTran);
            if (dtFeeBillNo.Rows.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        ///   Check bus partial payment exists
        /// </summary>
        private static bool isExistBusPartialPayment(int PartialPaymentId, OleDbTransaction sqlTran = null)
        {
            DataTable dtFeeBillNo = new DataTable();
            // Same guard for partial bus payments, against rows written by saveBusFeesCollection.
            dtFeeBillNo = clsGeneral.getAccessDataTable("SELECT 1 FROM unImportBusPartialPayment WHERE PartialPaymentId = " + PartialPaymentId + "", conSchool, sqlTran);
            if (dtFeeBillNo.Rows.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        ///   Save fees collection
        /// </summary>
        private static void saveFeesCollection(long admNo, string remitDate, double fine, DataTable dtFeesCollection,int BBPS,string BBPSGateway)
        {
            // Fees Collection
            try
            {
                int i = 0;
                string strRec = null;
                long billId = 0;
                long billCode;
                long bBPSGatewayid = 0;
                bool isInsert = false;                

                // BillNoCode is read once, before the transaction, and every header inserted in
                // this call shares it.
                billCode = getNewIdFromAccess("BillNoCode", "unFeesCollection");
                // All inserts for this payment run in one transaction on conSchool, held in the
                // static transObj.
                transObj = conSchool.BeginTransaction();
                transObStatus = true;

                for (i = 0; i <= dtFeesCollection.Rows.Count - 1; i++)
                {
                    if (dtFeesCollection.Rows[i]["FeeInstallmentId"].ToString() == "")
                    {
                        break;
                    }

                    // A header is written only for a bill number not yet in unFeesCollection. A
                    // row that shares a bill number with an earlier row of this call finds it
                    // inside the transaction and adds only a detail line under the same BillNoId.
                    if (!isExistBill(dtFeesCollection.Rows[i]["FeeBillNo"].ToString(), transObj))
                    {
                        // The fine stays on the first header only; later headers in this call get
                        // 0.
                        if (isInsert)
                        {
                            fine = 0;
                        }
                        // BBPS rows carry a gateway name, which is looked up in unBBPSGateway; an
                        // unknown name gives id 0.
                        if (BBPSGateway != null)
                        {
                            bBPSGatewayid = getBBPSGatewayId(BBPSGateway, transObj);
                        }

                        // MAX + 1 is read inside the transaction, so headers inserted moments ago
                        // are counted.
                        billId = getNewIdFromAccess("BillNoId", "unFeesCollection", conSchool, transObj);

                        if (gCnstisNormal == true)
                        {
                            // The header is written as a payment-gateway bill: ByCheque 'P', user
                            // 1, no discount, AmtPaid and Balance 0. Only the bill number is a
                            // bound parameter; the other values are concatenated into the SQL
                            // text.
                            strRec = "INSERT INTO unFeesCollection (BillNoid,BillNoCode,BillNo, ColDate,AdmissionNo,Fine,Discount,BillNoSeries,AmtPaid,Balance,UserId,Advance, BouncedCheque,ByCheque) VALUES (" + billId + "," + billCode + ",?, '" + remitDate + "'," + admNo + "," + fine + "," + "0" + ",'" + dtFeesCollection.Rows[i]["FeeBillNoSeries"] + "'," + "0" + "," + "0" + "," + "1" + ",'N','N','P')";
                        }
                        else if (gCnstisBBPS == true)
                        {
                            // The BBPS header adds the BBPS value and the gateway id found above.
                            strRec = "INSERT INTO unFeesCollection (BillNoid,BillNoCode,BillNo, ColDate,AdmissionNo,Fine,Discount,BillNoSeries,AmtPaid,Balance,UserId,Advance, BouncedCheque,ByCheque,isBBPS,BBPSGatewayId) VALUES (" + billId + "," + billCode + ",?, '" + remitDate + "'," + admNo + "," + fine + "," + "0" + ",'" + dtFeesCollection.Rows[i]["FeeBillNoSeries"] + "'," + "0" + "," + "0" + "," + "1" + ",'N','N','P'," + BBPS + ",'"+ bBPSGatewayid + "')";
                        }
                            OleDbCommand cmdBill = new OleDbCommand(strRec, conSchool, transObj);
                            cmdBill.Parameters.AddWithValue("@BillNo", dtFeesCollection.Rows[i]["FeeBillNo"].ToString());
                            cmdBill.ExecuteNonQuery();

                            // Every new bill number is also registered in unFeesBillNo.
                            strRec = "INSERT INTO unFeesBillNo (BillNo) VALUES ( ? )";
                            OleDbCommand cmdBillNo = new OleDbCommand(strRec, conSchool, transObj);
                            cmdBillNo.Parameters.AddWithValue("@BillNo", dtFeesCollection.Rows[i]["FeeBillNo"].ToString());
                            cmdBillNo.ExecuteNonQuery();

                        isInsert = true;
                    }

                    // The detail line holds the installment, fee, allocated amount and narration,
                    // attached to the most recently written header.
                    strRec = " INSERT INTO unFeesCollectionDet (BillNoId,InstallmentId,FeesId,Amount,Narration)" + " VALUES (" + billId + "," + dtFeesCollection.Rows[i]["FeeInstallmentId"] + "," + dtFeesCollection.Rows[i]["FeeFeesId"] + "," + dtFeesCollection.Rows[i]["FeesAmount"] + ",?)";
                    OleDbCommand cmdDet = new OleDbCommand(strRec, conSchool, transObj);
                    cmdDet.Parameters.AddWithValue("@Narration", dtFeesCollection.Rows[i]["FeeNarration"].ToString());
                    cmdDet.ExecuteNonQuery();
                }

                // Nothing in the loop clears transObStatus, so reaching this point commits.
                if (transObStatus == true)
                {
                    transObj.Commit();
                    transObStatus = false;
                }
                else
                {
                    transObj.Rollback();
                }
            }
            catch (Exception ex)
            {
                // Any failure rolls back every insert for this payment, logs the message and
                // rethrows. The exception ends loadFeesFromSections and getOnlineCollection for
                // all remaining rows and installations, and LastSyncDate is left unchanged.
                if (transObStatus == true)
                {
                    transObj.Rollback();
                }
                AppendLine(filePath,"Error While Saving : "+ex.Message);
                throw;
            }
        }

        /// <summary>
        ///   Get GatewayId
        /// </summary>
        public static long getBBPSGatewayId(string BBPSGateway, OleDbTransaction sqlTran = null)
        {
            DataTable dtBBPSGatewayid = new DataTable();
            // Single quotes are doubled so a gateway name containing one stays inside the SQL
            // literal; a null name is matched as the empty string.
            dtBBPSGatewayid = clsGeneral.getAccessDataTable("SELECT GatewayId FROM unBBPSGateway WHERE GatewayName = '" + (BBPSGateway ?? "").Replace("'", "''") + "'", conSchool, sqlTran);
            if (dtBBPSGatewayid.Rows.Count > 0)
            {
                return Convert.ToInt32(dtBBPSGatewayid.Rows[0]["GatewayId"]);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        ///   Save fees collection partial payment
        /// </summary>
        private static void saveFeesCollectionPartial(long admNo, string remitDate, double fine, DataTable dtFeesCollection, int PartialPaymentId)
        {
            // Fees Collection
            try
            {
                int i = 0;
                long billId = 0, importId;
                long billCode;
                bool isInsert = false;
                double amt;
                double total = 0;
                double totalAmt;
                // Keeps the fine before the loop can set it to zero, for the import record's
                // total.
                double importFine = fine;

                billCode = getNewIdFromAccess("BillNoCode", "unFeesCollection");
                transObj = conSchool.BeginTransaction();
                transObStatus = true;

                for (i = 0; i <= dtFeesCollection.Rows.Count - 1; i++)
                {
                    if (dtFeesCollection.Rows[i]["FeeInstallmentId"].ToString() == "")
                    {
                        break;
                    }

                    if (!isExistBill(dtFeesCollection.Rows[i]["FeeBillNo"].ToString(), transObj))
                    {
                        if (isInsert)
                        {
                            fine = 0;
                        }

                        billId = getNewIdFromAccess("BillNoId", "unFeesCollection", conSchool, transObj);
                        OleDbCommand cmdBill = new OleDbCommand("INSERT INTO unFeesCollection (BillNoid,BillNoCode,BillNo, ColDate,AdmissionNo,Fine,Discount,BillNoSeries,AmtPaid,Balance,UserId,Advance, BouncedCheque,ByCheque) VALUES (" + billId + "," + billCode + ",?, '" + remitDate + "'," + admNo + "," + fine + "," + "0" + ",'" + dtFeesCollection.Rows[i]["FeeBillNoSeries"] + "'," + "0" + "," + "0" + "," + "1" + ",'N','N','P')", conSchool, transObj);
                        cmdBill.Parameters.AddWithValue("@BillNo", dtFeesCollection.Rows[i]["FeeBillNo"].ToString());
                        cmdBill.ExecuteNonQuery();
                        OleDbCommand cmdBillNo = new OleDbCommand("INSERT INTO unFeesBillNo (BillNo) VALUES ( ? )", conSchool, transObj);
                        cmdBillNo.Parameters.AddWithValue("@BillNo", dtFeesCollection.Rows[i]["FeeBillNo"].ToString());
                        cmdBillNo.ExecuteNonQuery();

                        isInsert = true;
                    }

                    OleDbCommand cmdDet = new OleDbCommand(" INSERT INTO unFeesCollectionDet (BillNoId,InstallmentId,FeesId,Amount,Narration)" + " VALUES (" + billId + "," + dtFeesCollection.Rows[i]["FeeInstallmentId"] + "," + dtFeesCollection.Rows[i]["FeeFeesId"] + "," + dtFeesCollection.Rows[i]["FeesAmount"] + ",?)", conSchool, transObj);
                    cmdDet.Parameters.AddWithValue("@Narration", dtFeesCollection.Rows[i]["FeeNarration"].ToString());
                    cmdDet.ExecuteNonQuery();

                    // Sum of the allocated line amounts, saved later as the bill's NetAmount.
                    amt = Convert.ToDouble(dtFeesCollection.Rows[i]["FeesAmount"]);
                    total = total + amt;
                }

                // One import row per partial payment stores the PartialPaymentId that
                // isExistPartialPayment checks next time, together with the remitted total. For
                // example, lines of 400 and 350 plus a fine of 50 give 800.
                importId = getNewIdFromAccess("ImportId", "unImportPartialPayment", conSchool, transObj);

                totalAmt = total + importFine;

                new OleDbCommand(" INSERT INTO unImportPartialPayment (ImportId,PartialPaymentId,AdmissionNo,Amount)" + " VALUES (" + importId + "," + PartialPaymentId + "," + admNo + "," + totalAmt  + ")", conSchool, transObj).ExecuteNonQuery();

                // NetAmount (lines only, 750 in that example) and the import link are written onto
                // the header with the last BillNoId inserted in this call.
                new OleDbCommand(" UPDATE unFeesCollection SET NetAmount = " + total + ",ImportId = " + importId + " WHERE BillNoId = " + billId , conSchool, transObj).ExecuteNonQuery();

                if (transObStatus == true)
                {
                    transObj.Commit();
                    transObStatus = false;
                }
                else
                {
                    transObj.Rollback();
                }
            }
            catch (Exception ex)
            {
                if (transObStatus == true)
                {
                    transObj.Rollback();
                }
                AppendLine(filePath, "Error While Saving : " + ex.Message);
                throw;
            }
        }

        /// <summary>
        ///   Get new Id
        /// </summary>
        public static long getNewIdFromAccess(string fldnm, string tableName, OleDbConnection conVal = null, object tranOb = null)
        {
            // Next id is MAX(field) + 1. tableName is placed right after FROM, so callers can pass
            // joins and a WHERE clause in it.
            string strQry = "SELECT MAX(" + fldnm + ") + 1 FROM " + tableName;
            OleDbCommand mycommand;
            // The command is created on conSchool in both branches, whatever connection is passed
            // in.
            if (conVal != null)
            {
                mycommand = new OleDbCommand(strQry, conSchool);
            }
            else
            {
                mycommand = new OleDbCommand(strQry, conSchool);
            }
            // A command on a connection with a pending OLE DB transaction must be enlisted in it,
            // so the transaction is attached when one is given.
            if (tranOb != null)
            {
                mycommand.Transaction = (OleDbTransaction)tranOb;
            }
            // An empty table gives NULL, which is returned as 1. Otherwise the query runs a second
            // time to read the value, and Convert.ToInt32 limits ids to the Int32 range.
            if (mycommand.ExecuteScalar() == DBNull.Value)
            {
                return 1;
            }
            else
            {
                return Convert.ToInt32(mycommand.ExecuteScalar());
            }
        }

        /// <summary>
        ///   Load bus data from school database
        /// </summary>
        private static void loadBusFromSections(long schoolId, long installationId,string dbLocation)
        {
            // Staged full bus payments for one installation; the InstallmentId of a bus record is
            // the bus MonthId.
            OleDbDataAdapter da = new OleDbDataAdapter(new OleDbCommand(" SELECT InstallationId, AdmissionNo, InstallmentId, AdmissionNoActual, Name, Standard, InstallmentName, Amount, ColDate,BBPS,BBPSGateway FROM TMPBusFeesSync  WHERE InstallationId = " + installationId, clsConnection.conAccessRegLog));
            DataSet dsFees = new DataSet();
            da.Fill(dsFees);
            da.Dispose();

            if (dsFees.Tables[0].Rows.Count > 0)
            {                
                // The same connect-then-load-parameters order as loadFeesFromSections, needed for
                // the bill numbering inside saveBusbill.
                makeConnection(schoolId,dbLocation);
                initSectionParameters();

                for (int i = 0; i < dsFees.Tables[0].Rows.Count; i++)
                {
                    // Like the fee rows, a null BBPS column marks a normal payment, and normal
                    // rows pass BBPS 0 and no gateway.
                    gCnstisBBPS = !Convert.IsDBNull(dsFees.Tables[0].Rows[i]["BBPS"]);
                    gCnstisNormal = !gCnstisBBPS;
                    if (gCnstisNormal == true)
                    {
                        saveBusbill(Convert.ToInt32(dsFees.Tables[0].Rows[i]["AdmissionNo"]), dsFees.Tables[0].Rows[i]["ColDate"].ToString(), Convert.ToInt32(dsFees.Tables[0].Rows[i]["InstallmentId"]), Convert.ToDouble(dsFees.Tables[0].Rows[i]["Amount"]), 0, null);
                    }
                    else
                    {
                        saveBusbill(Convert.ToInt32(dsFees.Tables[0].Rows[i]["AdmissionNo"]), dsFees.Tables[0].Rows[i]["ColDate"].ToString(), Convert.ToInt32(dsFees.Tables[0].Rows[i]["InstallmentId"]), Convert.ToDouble(dsFees.Tables[0].Rows[i]["Amount"]), Convert.ToInt32(dsFees.Tables[0].Rows[i]["BBPS"]), Convert.ToString(dsFees.Tables[0].Rows[i]["BBPSGateway"]));
                    }
                }
            }
        }

        /// <summary>
        ///   Load bus partial data from school database
        /// </summary>
        private static void loadBusFromSectionsPartial(long schoolId, long installationId, string dbLocation)
        {
            // Sorted by collection date and actual admission number, so each student's earlier
            // payments are applied first.
            OleDbDataAdapter da = new OleDbDataAdapter(new OleDbCommand(" SELECT InstallationId, AdmissionNo, AdmissionNoActual, Name, Standard, Amount, ColDate,PartialPaymentId FROM TMPBusFeesSync  WHERE InstallationId = " + installationId + " ORDER BY InstallmentId, ColDate, AdmissionNoActual", clsConnection.conAccessRegLog));
            DataSet dsFees = new DataSet();
            da.Fill(dsFees);
            da.Dispose();

            if (dsFees.Tables[0].Rows.Count > 0)
            {
                makeConnection(schoolId, dbLocation);
                initSectionParameters();

                for (int i = 0; i < dsFees.Tables[0].Rows.Count; i++)
                {
                    // PartialPaymentIds already recorded by saveBusFeesCollection in
                    // unImportBusPartialPayment are skipped.
                    if (!isExistBusPartialPayment(Convert.ToInt32(dsFees.Tables[0].Rows[i]["PartialPaymentId"]), transObj))
                    {
                        getCourseIdPartialBus(Convert.ToInt32(dsFees.Tables[0].Rows[i]["AdmissionNo"]), dsFees.Tables[0].Rows[i]["ColDate"].ToString(), Convert.ToDouble(dsFees.Tables[0].Rows[i]["Amount"]), Convert.ToInt32(dsFees.Tables[0].Rows[i]["PartialPaymentId"]));
                    }
                }
            }
        }

        /// <summary>
        ///   Bus fees payments
        /// </summary>
        private static void saveBusbillPartial(long adminNo, long courseId, string remitDate, double remitAmount, int PartialPaymentId)
        {
            long busStopId;
            double fine = 0;
            double fineTotal = 0;
            DataTable dtFees = new DataTable();

            // The student's stop is 0 when none is assigned or the student is avoided. It feeds
            // busFeesToPay, which returns each month's Amount and Paid in BusMonthOrder.
            busStopId = getBusStopId(adminNo);
            dtFees = clsGeneral.getAccessDataTable(busFeesToPay(adminNo, busStopId), conSchool);

            if (dtFees.Rows.Count > 0)
            {
                DataTable dtFeesCollection = new DataTable();

                dtFeesCollection.Columns.Add("MonthId", typeof(int));
                dtFeesCollection.Columns.Add("Amount", typeof(double));
                dtFeesCollection.Columns.Add("BusMonthOrder", typeof(int));

                for (int i = 0; i <= dtFees.Rows.Count - 1; i++)
                {
                    // Months with nothing due are skipped; they do not end the allocation.
                    double due = Convert.ToDouble(dtFees.Rows[i]["Amount"]) - Convert.ToDouble(dtFees.Rows[i]["Paid"]);
                    if (remitAmount <= 0)
                    {
                        break;
                    }
                    if (due <= 0)
                    {
                        continue;
                    }
                    // A bus fine is checked for every month that has a due, and it is capped at
                    // the money left, so a fine never pushes the remainder below zero.
                    fine = getBusFineSync(Convert.ToInt16(dtFees.Rows[i]["MonthId"]), courseId, remitDate);
                    if (fine > 0)
                    {
                        fine = Math.Min(fine, remitAmount);
                        remitAmount = remitAmount - fine;
                        fineTotal = fineTotal + fine;
                    }

                    // Worked example: dues of 500 and 500, a fine of 20 on the first month, 900
                    // paid. That leaves 880 after the fine; 500 covers the first month, 380 is
                    // recorded against the second, and allocation stops with fineTotal 20.
                    if (remitAmount >= due)
                    {
                        dtFeesCollection.Rows.Add(Convert.ToInt16(dtFees.Rows[i]["MonthId"]), due, Convert.ToInt16(dtFees.Rows[i]["BusMonthOrder"]));
                        remitAmount = remitAmount - due;
                    }
                    else
                    {
                        if (remitAmount > 0)
                        {
                            dtFeesCollection.Rows.Add(Convert.ToInt16(dtFees.Rows[i]["MonthId"]), remitAmount, Convert.ToInt16(dtFees.Rows[i]["BusMonthOrder"]));
                        }
                        break;
                    }
                }
                // Rows are sorted by bus month order before saving, matching the order of the
                // dues.
                dtFeesCollection.DefaultView.Sort = "BusMonthOrder";
                dtFeesCollection = dtFeesCollection.DefaultView.ToTable();

                saveBusFeesCollection(adminNo, remitDate, fineTotal, dtFeesCollection, PartialPaymentId);
            }
        }

        /// <summary>
        ///   Save bus fees collection
        /// </summary>
        public static void saveBusFeesCollection(long adminNo, string remitDate, double fine, DataTable dtFeesCollection, int PartialPaymentId)
        {
            // Fees Collection
            try
            {
                int i = 0;
                long billId = 0;
                bool isInsert = false;
                long importId;
                double amt;
                double total = 0;
                double totalAmt;
                string billNo;
                string strbillNo = null;

                // One bill number covers the whole payment. It is computed before the transaction
                // from the bus series, which is merged with the general and miscellaneous series
                // when they are shared.
                if (isPaymentGatewaySepSeries)
                {
                    strbillNo = getBillNoSeries(-1, gCnstNormalGroup, 1, clsGeneral.BUS, gPaymentModePaymentgatewayShort).ToString();
                }
                else
                {
                    strbillNo = getBillNoSeries(-1, gCnstNormalGroup, 1, clsGeneral.BUS).ToString();
                }
                // Separate bus-series bills are prefixed with "B", and the payment-gateway prefix,
                // when used, comes first: "PG" + "B" + "12" + "345" gives "PGB12345".
                if (gDiffBusSeries == "TRUE")
                {
                    if (isPaymentGatewaySepSeries)
                    {
                        billNo = gPaymentGatewayPrefix + "B" + schoolId + strbillNo;
                    }
                    else
                    {
                        billNo = "B" + schoolId + strbillNo;
                    }
                }
                else
                {
                    if (isPaymentGatewaySepSeries)
                    {
                        billNo = gPaymentGatewayPrefix + schoolId + strbillNo;
                    }
                    else
                    {
                        billNo = schoolId + strbillNo;
                    }
                }
                transObj = conSchool.BeginTransaction();
                transObStatus = true;

                for (i = 0; i <= dtFeesCollection.Rows.Count - 1; i++)
                {
                    amt = 0;
                    if (dtFeesCollection.Rows[i]["MonthId"].ToString() == "")
                    {
                        break;
                    }

                    // The header is inserted for the first month. Later months find the bill
                    // number inside the transaction and add only detail rows, so the fine stays
                    // with that single header.
                    if (!isExistBusBill(billNo, transObj))
                    {
                        if (isInsert)
                        {
                            fine = 0;
                        }

                        billId = getNewIdFromAccess("BillNoId", "unBusFeesCollection", conSchool, transObj);
                        long busStopId;
                        busStopId = getBusStopId(adminNo, transObj);

                        // BillNoSeries is written here as a bare number, ByCheque as 'P' and
                        // Remarks as a single space.
                        new OleDbCommand(" INSERT INTO unBusFeesCollection (BillNoId, BillNo, AdmissionNo,  ColDate, Fine, Discount, BillNoSeries, BusStopId,ByCheque,UserId, Remarks,Cancelled,Advance,BouncedCheque,AmtPaid,Balance) VALUES (" + billId + ",'" + billNo + "'," + adminNo + ", '" + remitDate + "'," + fine + "," + "0" + "," + strbillNo + "," + busStopId + "," + clsGeneral.strSQL("P") + "," + "1" + "," + clsGeneral.strSQL(" ") + ",Null,'N','N'," + "0" + "," + "0" + ")", conSchool, transObj).ExecuteNonQuery();

                        // Numbers from a separate bus series go to unBusFeesBillNo; shared ones go
                        // to unFeesBillNo, the register that general fee bills also use.
                        if (gDiffBusSeries == "TRUE")
                        {
                            new OleDbCommand("INSERT INTO unBusFeesBillNo (BillNo) VALUES ( " + clsGeneral.strSQL(billNo) + " )", conSchool, transObj).ExecuteNonQuery();
                        }
                        else
                        {
                            new OleDbCommand("INSERT INTO unFeesBillNo (BillNo) VALUES ( " + clsGeneral.strSQL(billNo) + " )", conSchool, transObj).ExecuteNonQuery();
                        }

                        isInsert = true;
                    }

                    new OleDbCommand("INSERT INTO unBusFeesCollectionDet (BillNoId,  MonthId,Amount) VALUES (" + billId + "," + dtFeesCollection.Rows[i]["MonthId"] + "," + dtFeesCollection.Rows[i]["Amount"] + ")", conSchool, transObj).ExecuteNonQuery();

                    amt = Convert.ToDouble(dtFeesCollection.Rows[i]["Amount"]);
                    total = total + amt;
                }

                importId = getNewIdFromAccess("ImportId", "unImportBusPartialPayment", conSchool, transObj);

                // The import amount is the months plus the fine, 880 + 20 = 900 in the
                // saveBusbillPartial example, which equals the remitted sum there.
                totalAmt = total + fine;

                new OleDbCommand(" INSERT INTO unImportBusPartialPayment (ImportId,PartialPaymentId,AdmissionNo,Amount)" + " VALUES (" + importId + "," + PartialPaymentId + "," + adminNo + "," + totalAmt + ")", conSchool, transObj).ExecuteNonQuery();

                // NetAmount excludes the fine, and the import id links the header to the record
                // that isExistBusPartialPayment checks.
                new OleDbCommand(" UPDATE unBusFeesCollection SET NetAmount = " + total + ",ImportId = " + importId + " WHERE BillNoId = " + billId, conSchool, transObj).ExecuteNonQuery();

                if (transObStatus == true)
                {
                    transObj.Commit();
                    transObStatus = false;
                }
                else
                {
                    transObj.Rollback();
                }
            }
            catch (Exception ex)
            {
                if (transObStatus == true)
                {
                    transObj.Rollback();
                }
                AppendLine(filePath, "Error While Saving : " + ex.Message);
                throw;
            }
        }

        /// <summary>
        ///   bus fees paid/unpaid
        /// </summary>
        private static void saveBusbill( long adminNo, string remitDate, long installmentId, double remitAmount, int BBPS = 0, string BBPSGateway = null)
        {
            long billId;
            long bBPSGatewayid = 0;
            string strbillNo=null;
            string billNo;
            long busStopId;
            double amt;
            double fine = 0;
            DataTable dtFees = new DataTable();

            // The bill number is built exactly as in saveBusFeesCollection, before any dues are
            // read.
            if (isPaymentGatewaySepSeries)
            {
                strbillNo = getBillNoSeries(-1, gCnstNormalGroup, 1, clsGeneral.BUS, gPaymentModePaymentgatewayShort).ToString();
            }
            else
            {
                strbillNo = getBillNoSeries(-1, gCnstNormalGroup, 1, clsGeneral.BUS).ToString();
            }
            if (gDiffBusSeries == "TRUE")
            {
                if (isPaymentGatewaySepSeries)
                {
                    billNo = gPaymentGatewayPrefix + "B" + schoolId + strbillNo;
                }
                else
                {
                    billNo = "B" + schoolId + strbillNo;
                }
            }
            else
            {
                if (isPaymentGatewaySepSeries)
                {
                    billNo = gPaymentGatewayPrefix + schoolId + strbillNo;
                }
                else
                {
                    billNo = schoolId + strbillNo;
                }
            }

            busStopId = getBusStopId(adminNo);
            dtFees = clsGeneral.getAccessDataTable(busFeesToPay(adminNo, busStopId), conSchool);            

            // Only the month named by the record is settled; a full bus payment never spreads over
            // other months.
            DataRow[] drAry = dtFees.Select("MonthId =" + installmentId);
            // The transaction is begun before the check, so it is committed empty when the month
            // has nothing due.
            transObj = conSchool.BeginTransaction();
            transObStatus = true;

            // Columns 2 and 3 of busFeesToPay's result are Amount and Paid. The bill is written
            // only when the month is found and still has a positive due.
            if ((drAry.Length != 0) && ((Convert.ToDouble(drAry[0][2]) - Convert.ToDouble(drAry[0][3])) > 0))
            {
                billId = getNewIdFromAccess("BillNoId", "unBusFeesCollection", conSchool, transObj);
                
                amt = Convert.ToDouble(drAry[0][2]) - Convert.ToDouble(drAry[0][3]);

                // Anything paid above the due becomes the fine: 520 paid against a due of 500
                // gives a fine of 20 and a detail amount of 500.
                if (remitAmount > amt)
                {
                    fine = remitAmount - amt;
                }

                if (BBPSGateway != null)
                {
                    bBPSGatewayid = getBBPSGatewayId(BBPSGateway, transObj);
                }

                // Normal rows store BBPS 0 and gateway id 0.
                new OleDbCommand(" INSERT INTO unBusFeesCollection (BillNoId, BillNo, AdmissionNo,  ColDate, Fine, Discount, BillNoSeries, BusStopId,ByCheque,UserId, Remarks,Cancelled,Advance,BouncedCheque,AmtPaid,Balance,IsBBPS,BBPSGatewayId) VALUES (" + billId + ",'" + billNo + "'," + adminNo + ", '" + remitDate + "'," + fine + "," + "0" + "," + strbillNo + "," + busStopId + "," + clsGeneral.strSQL("P") + "," + "1" + "," + clsGeneral.strSQL(" ") + ",Null,'N','N'," + "0" + "," + "0" + "," + BBPS + "," + bBPSGatewayid + ")", conSchool, transObj).ExecuteNonQuery();
                if (gDiffBusSeries == "TRUE")
                {
                    new OleDbCommand("INSERT INTO unBusFeesBillNo (BillNo) VALUES ( " + clsGeneral.strSQL(billNo) + " )", conSchool, transObj).ExecuteNonQuery();
                }
                else
                {
                    new OleDbCommand("INSERT INTO unFeesBillNo (BillNo) VALUES ( " + clsGeneral.strSQL(billNo) + " )", conSchool, transObj).ExecuteNonQuery();
                }

                new OleDbCommand("INSERT INTO unBusFeesCollectionDet (BillNoId,  MonthId,Amount) VALUES (" + billId + "," + installmentId + "," + amt + ")", conSchool, transObj).ExecuteNonQuery();

            }
            // transObStatus is still true here, so the transaction commits whether or not a bill
            // was written.
            if (transObStatus)
            {
                transObj.Commit();
                transObStatus = false;
            }
            else
            {
                transObj.Rollback();
            }
        }

        /// <summary>
        ///   Get student bus stop
        /// </summary>
        private static long getBusStopId(long admissionNo, OleDbTransaction sqlTran = null)
        {
            
            // Avoided students are filtered out. When no row is found, ExecuteScalar returns null,
            // which Convert.ToInt32 turns into 0.
            return Convert.ToInt32(new OleDbCommand("SELECT UnStudentBusStop.BusStopId FROM (Students  INNER JOIN UnStudentBusStop ON Students.AdmissionNo =  UnStudentBusStop.AdmissionNo) LEFT JOIN unStudentsAvoided  ON Students.AdmissionNo = unStudentsAvoided.AdmissionNo WHERE Students.AdmissionNo = " + admissionNo + " AND unStudentsAvoided.AdmissionNo IS NULL ", conSchool, sqlTran).ExecuteScalar());
            
        }

        /// <summary>
        ///   Check bus bill no exists
        /// </summary>
        private static bool isExistBusBill(string billNo ,OleDbTransaction sqlTran = null)
        {
            DataTable dtFeeBillNo = new DataTable();
            // Same check as isExistBill, against bus bills.
            dtFeeBillNo = clsGeneral.getAccessDataTable("SELECT 1 FROM unBusFeesCollection WHERE BillNo = '" + billNo + "'", conSchool, sqlTran);
            if (dtFeeBillNo.Rows.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        ///   Update last sync date
        /// </summary>
        private static void updateLastsyncDate(long installationId)
        {
            // The server date is parsed and written back as text in the current culture's DateTime
            // format. getOnlineCollection reads it back through Access's Format as dd/MMM/yyyy.
            string strSDate = Convert.ToDateTime(clsGeneral.getAccessServerDate()).ToString();
            new OleDbCommand(" UPDATE School SET LastSyncDate = '" + strSDate + "' WHERE InstallationId = " + installationId, clsConnection.conAccessRegLog).ExecuteNonQuery();
        }

        /// <summary>
        ///   Generate fees XML
        /// </summary>
        public static void uploadFees()
        {
            string cmdStr = "SELECT SchoolId, OrgId, InstallationId, InstallationName, DBLocation, AutoConnect,LastSyncDate FROM School WHERE AutoConnect ='Y'";
            OleDbDataAdapter da = new OleDbDataAdapter(new OleDbCommand(cmdStr, clsConnection.conAccessRegLog));
            DataSet dsInstallation = new DataSet();
            da.Fill(dsInstallation);
            da.Dispose();

            if (dsInstallation.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < dsInstallation.Tables[0].Rows.Count; i++)
                {
                    // Schools are connected in turn. A school is handled only when conReg is open
                    // after makeConnection returns.
                    makeConnection(Convert.ToInt32(dsInstallation.Tables[0].Rows[i]["SchoolId"]), dsInstallation.Tables[0].Rows[i]["DBLocation"].ToString());
                    if (conReg.State == ConnectionState.Open)
                    {
                        // General and bus uploads are switched on separately by FeesSyncSettings
                        // flags equal to 'Y'. Each one builds an XML file, zips it and posts it
                        // before the other starts.
                        if (getAccessGeneralFessUpload() == "Y")
                        {
                            createFeesXMLFile(Convert.ToInt32(dsInstallation.Tables[0].Rows[i]["InstallationId"]));
                            AppendLine(filePath, "Fees XML file Created...");
                            zipFeesFile();
                            AppendLine(filePath, "Fees ZIP file Created...");
                            toWeb("FEES");
                        }
                        if (getAccessBusFeesUpload() == "Y")
                        {
                            AppendLine(filePath, "Bus fees XML file Created...");
                            createBusFeesXMLFile(Convert.ToInt32(dsInstallation.Tables[0].Rows[i]["InstallationId"]));
                            zipBusFeesFile();
                            AppendLine(filePath, "Bus fees ZIP file Created...");
                            toWeb("BUSFEES");
                        }                        
                    }
                }
            }
            
        }

        /// <summary>
        ///   Generate fees XML file
        /// </summary>
        public static void createFeesXMLFile(long installationId)
        {
            string s;
            string s2;
            double dueAmt;
            double fine = 0;
            long admNo = 0;
            string strPath;
            DataTable dt;
            // The output folder is created or emptied first, so the archive made afterwards holds
            // only this file; any earlier fee or bus files are deleted.
            if (!Directory.Exists("C:\\SCPRN\\TOWEB\\"))
            {
                Directory.CreateDirectory("C:\\SCPRN\\TOWEB\\");
            }
            else
            {
                var oldFiles = Directory.GetFiles("C:\\SCPRN\\TOWEB\\");
                foreach (var file in oldFiles)
                {
                    File.Delete(file);
                }
            }

            strPath = "C:\\SCPRN\\TOWEB\\"+ "onlinefeespayment.xml";

            // The XML is written one line at a time with Appendxml. Element and attribute text is
            // concatenated directly, so values appear in the file exactly as stored.
            Appendxml(strPath, "<XML>");
            Appendxml(strPath, "\t<Students>");
            
            dt = new DataTable();
            // Active students only: TerminationStatus 0 and not listed in unStudentsAvoided,
            // ordered by course, division, class number and name.
            dt = clsGeneral.getAccessDataTable(" SELECT  Students.AdmissionNo, Students.AdmissionNoActual, Students.RegNo, Students.ClassNo, Students.Name,Students.CourseID  FROM(Students LEFT JOIN Divisions ON Students.DivisionID = Divisions.DivisionID)  INNER JOIN Courses ON Students.CourseID = Courses.CourseID  WHERE(Students.TerminationStatus = 0)  AND(Students.AdmissionNo NOT IN(SELECT AdmissionNo FROM unStudentsAvoided))  ORDER BY Courses.CourseOrder, Divisions.SlOrder, Students.ClassNo, Students.Name", conSchool, null);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i <= dt.Rows.Count - 1; i++)
                {
                    DataTable dtStudents = new DataTable();
                    // One row per installment with Amount, Paid and Due from
                    // designAmountToPaidQry. A student without installment rows writes no Student
                    // element.
                    dtStudents = clsGeneral.getAccessDataTable(designAmountToPaidQry(Convert.ToInt32(dt.Rows[i]["AdmissionNo"])), conSchool, null);
                    if (dtStudents.Rows.Count > 0)
                    {
                        for (int j = 0; j <= dtStudents.Rows.Count - 1; j++)
                        {
                            // A Student element is opened on the first installment of each new
                            // admission number, after closing the previous student's elements.
                            // admNo starts at 0, so nothing is closed before the first student.
                            if (admNo != Convert.ToInt32(dt.Rows[i]["AdmissionNo"]))
                            {
                                if (admNo != 0)
                                {
                                    Appendxml(strPath, "\t\t\t</Installments>");
                                    Appendxml(strPath, "\t\t</Student>");
                                }
                                Appendxml(strPath, "\t\t<Student Id= \"" + Convert.ToInt32(dt.Rows[i]["AdmissionNo"]) + "\" " + "SectionId = \"" + installationId + "\" " + ">");
                                Appendxml(strPath, "\t\t\t<Installments>");
                                admNo = Convert.ToInt32( dt.Rows[i]["AdmissionNo"]);
                                Appendxml(strPath, "\t\t\t\t<admissionno>" + dt.Rows[i]["AdmissionNoActual"] + "</admissionno>");
                            }
                            // A null Due counts as 0.
                            if (dtStudents.Rows[j]["Due"] == DBNull.Value)
                            {
                                dueAmt = 0;
                            }
                            else
                            {
                                dueAmt = Convert.ToDouble(dtStudents.Rows[j]["Due"]);
                            }
                            fine = 0;
                            // When fee fines are on, a positive due gets the installment's fine
                            // for today added, and its name is marked "(with fine)". The settings
                            // flag is queried again for every installment row.
                            if (getAccessGeneralFessFine() == "Y")
                            {
                                if (dueAmt > 0)
                                {
                                    fine = getFine(Convert.ToInt32(dtStudents.Rows[j]["InstallmentId"]), Convert.ToInt32(dt.Rows[i]["CourseID"]));
                                    dueAmt = dueAmt + fine;
                                }

                                Appendxml(strPath, "\t\t\t\t<Installment>");
                                Appendxml(strPath, "\t\t\t\t\t<InstallmentId>" + dtStudents.Rows[j]["InstallmentId"] + "</InstallmentId>");
                                if (fine == 0)
                                {
                                    s = dtStudents.Rows[j]["InstallmentName"].ToString();
                                }
                                else
                                {
                                    s = dtStudents.Rows[j]["InstallmentName"].ToString() + " (with fine)";
                                }
                                // Ampersands are replaced with spaces so names do not break the
                                // XML; other characters are written unchanged.
                                Appendxml(strPath, "\t\t\t\t\t<InstallmentName>" + s.Replace("&", " ") + "</InstallmentName>");

                                s2 = dtStudents.Rows[j]["InstallmentOrder"].ToString();
                                Appendxml(strPath, "\t\t\t\t\t<InstallmentOrder>" + s2.Replace("&", " ") + "</InstallmentOrder>");
                                // Amounts are written with two decimals, so a due of 1800 becomes
                                // 1800.00.
                                Appendxml(strPath, "\t\t\t\t\t<Amount>" + dueAmt.ToString("F2") + "</Amount>");

                                Appendxml(strPath, "\t\t\t\t</Installment>");
                            }
                            else
                            {
                                Appendxml(strPath, "\t\t\t\t<Installment>");
                                Appendxml(strPath, "\t\t\t\t\t<InstallmentId>" + dtStudents.Rows[j]["InstallmentId"] + "</InstallmentId>");
                                s = dtStudents.Rows[j]["InstallmentName"].ToString();
                                Appendxml(strPath, "\t\t\t\t\t<InstallmentName>" + s.Replace("&", " ") + "</InstallmentName>");

                                s2 = dtStudents.Rows[j]["InstallmentOrder"].ToString();
                                Appendxml(strPath, "\t\t\t\t\t<InstallmentOrder>" + s2.Replace("&", " ") + "</InstallmentOrder>");
                                Appendxml(strPath, "\t\t\t\t\t<Amount>" + dueAmt.ToString("F2") + "</Amount>");

                                Appendxml(strPath, "\t\t\t\t</Installment>");
                            }
                        }
                    }
                }
                // Closing tags are written only when at least one active student exists; with
                // none, the file holds just the opening XML and Students tags.
                if (admNo != 0)
                {
                    Appendxml(strPath, "\t\t\t</Installments>");
                    Appendxml(strPath, "\t\t</Student>");
                }
                Appendxml(strPath, "\t</Students>");
                Appendxml(strPath, "</XML>");
            }
        }

        /// <summary>
        ///   Generate fees zip file
        /// </summary>
        public static void zipFeesFile()
        {
            // The archive is staged in the system directory; any copy left from a previous run is
            // removed first.
            string mPath = System.Environment.SystemDirectory;
            
            if (File.Exists(mPath + "\\onlinefeespayment.zip"))
            {
                File.Delete(mPath + "\\onlinefeespayment.zip");                
            }
            // CreateFromDirectory takes a relative destination, so the archive is written to the
            // process's current directory from every file in TOWEB. The copy below reads it from
            // the system directory, which works only when the two are the same folder.
            ZipFile.CreateFromDirectory("C:\\SCPRN\\TOWEB\\", "onlinefeespayment.zip",CompressionLevel.Fastest, false);

            // File.Copy with two arguments throws if the target exists, so any old archive in
            // TOWEB is deleted first.
            if (File.Exists("C:\\SCPRN\\TOWEB\\onlinefeespayment.zip"))
            {
                File.Delete("C:\\SCPRN\\TOWEB\\onlinefeespayment.zip");
            }

            File.Copy(mPath + "\\onlinefeespayment.zip", "C:\\SCPRN\\TOWEB\\onlinefeespayment.zip");
        }

        /// <summary>
        ///   Generate bus fees XML file
        /// </summary>
        public static void createBusFeesXMLFile(long installationId)
        {
            string s;
            string s2;
            double dueAmt;
            double fine = 0;
            double paid;
            double amt;
            long admNo = 0;
            string strPath;
            DataTable dt;
            // Same layout as createFeesXMLFile, with bus months in place of installments. Emptying
            // TOWEB also removes any fee files, so uploadFees posts the fee archive before this
            // runs.
            if (!Directory.Exists("C:\\SCPRN\\TOWEB\\"))
            {
                Directory.CreateDirectory("C:\\SCPRN\\TOWEB\\");
            }
            else
            {
                var oldFiles = Directory.GetFiles("C:\\SCPRN\\TOWEB\\");
                foreach (var file in oldFiles)
                {
                    File.Delete(file);
                }
            }

            strPath = "C:\\SCPRN\\TOWEB\\" + "onlinebusfeespayment.xml";

            Appendxml(strPath, "<XML>");
            Appendxml(strPath, "\t<Students>");

            dt = new DataTable();
            dt = clsGeneral.getAccessDataTable(" SELECT  Students.AdmissionNo, Students.AdmissionNoActual, Students.RegNo, Students.ClassNo, Students.Name,Students.CourseID  FROM(Students LEFT JOIN Divisions ON Students.DivisionID = Divisions.DivisionID) INNER JOIN Courses ON Students.CourseID = Courses.CourseID  WHERE(Students.TerminationStatus = 0) AND(Students.AdmissionNo NOT IN(SELECT AdmissionNo FROM unStudentsAvoided))  ORDER BY Courses.CourseOrder, Divisions.SlOrder, Students.ClassNo, Students.Name", conSchool, null);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i <= dt.Rows.Count - 1; i++)
                {
                    DataTable dtStudents = new DataTable();
                    // Students without a bus stop assignment are left out, and only the first stop
                    // row's BusStopId is used for the dues.
                    dtStudents = clsGeneral.getAccessDataTable(" SELECT unStopMaster.StopName, unBusMaster.BusName, unBusStop.Amount,  unStudentBusStop.BusStopId , unStudentBusStop.AdmissionNo FROM unBusMaster INNER JOIN (unStopMaster INNER JOIN  (unBusStop INNER JOIN unStudentBusStop ON unBusStop.BusStopId =  unStudentBusStop.BusStopId) ON unStopMaster.StopId = unBusStop.StopId) ON  unBusMaster.BusId = unBusStop.BusId  WHERE unStudentBusStop.AdmissionNo = " + Convert.ToInt32(dt.Rows[i]["AdmissionNo"]), conSchool, null);
                    if (dtStudents.Rows.Count > 0)
                    {
                        DataTable dtBusFees = new DataTable();
                        dtBusFees = clsGeneral.getAccessDataTable(busFeesToPay(Convert.ToInt32(dt.Rows[i]["AdmissionNo"]), Convert.ToInt32(dtStudents.Rows[0]["BusStopId"])), conSchool, null);
                        if (dtBusFees.Rows.Count > 0)
                        {
                            for (int j = 0; j <= dtBusFees.Rows.Count - 1; j++)
                            {
                                if (admNo != Convert.ToInt32(dt.Rows[i]["AdmissionNo"]))
                                {
                                    if (admNo != 0)
                                    {
                                        Appendxml(strPath, "\t\t\t</Installments>");
                                        Appendxml(strPath, "\t\t</Student>");
                                    }
                                    Appendxml(strPath, "\t\t<Student Id= \"" + Convert.ToInt32(dt.Rows[i]["AdmissionNo"]) + "\" " + "SectionId = \"" + installationId + "\" " + ">");
                                    Appendxml(strPath, "\t\t\t<Installments>");
                                    admNo = Convert.ToInt32(dt.Rows[i]["AdmissionNo"]);
                                    Appendxml(strPath, "\t\t\t\t<admissionno>" + dt.Rows[i]["AdmissionNoActual"] + "</admissionno>");
                                }
                                // A null Paid or Amount counts as 0, so an unpaid month of 500 has
                                // a due of 500 - 0 = 500.
                                if (dtBusFees.Rows[j]["Paid"] == DBNull.Value)
                                {
                                    paid = 0;
                                }
                                else
                                {
                                    paid = Convert.ToDouble(dtBusFees.Rows[j]["Paid"]);
                                }
                                if (dtBusFees.Rows[j]["Amount"] == DBNull.Value)
                                {
                                    amt = 0;
                                }
                                else
                                {
                                    amt = Convert.ToDouble(dtBusFees.Rows[j]["Amount"]);
                                }
                                dueAmt = (amt - paid);
                                fine = 0;
                                // Bus fines use getBusFine with the server date. Only positive
                                // dues get a fine; the suffix here is written without a leading
                                // space.
                                if (getAccessBusFeesFine() == "Y")
                                {
                                    if (dueAmt > 0)
                                    {
                                        fine = getBusFine(Convert.ToInt32(dtBusFees.Rows[j]["MonthId"]), Convert.ToInt32(dt.Rows[i]["CourseID"]));
                                        dueAmt = dueAmt + fine;
                                    }

                                    Appendxml(strPath, "\t\t\t\t<Installment>");
                                    Appendxml(strPath, "\t\t\t\t\t<InstallmentId>" + dtBusFees.Rows[j]["MonthId"] + "</InstallmentId>");
                                    if (fine == 0)
                                    {
                                        s = dtBusFees.Rows[j]["BusMonthName"].ToString();
                                    }
                                    else
                                    {
                                        s = dtBusFees.Rows[j]["BusMonthName"].ToString() + "(with fine)";
                                    }
                                    Appendxml(strPath, "\t\t\t\t\t<InstallmentName>" + s.Replace("&", " ") + "</InstallmentName>");

                                    s2 = dtBusFees.Rows[j]["BusMonthOrder"].ToString();
                                    Appendxml(strPath, "\t\t\t\t\t<InstallmentOrder>" + s2.Replace("&", " ") + "</InstallmentOrder>");
                                    Appendxml(strPath, "\t\t\t\t\t<Amount>" + dueAmt.ToString("F2") + "</Amount>");

                                    Appendxml(strPath, "\t\t\t\t</Installment>");
                                }
                                else
                                {
                                    Appendxml(strPath, "\t\t\t\t<Installment>");
                                    Appendxml(strPath, "\t\t\t\t\t<InstallmentId>" + dtBusFees.Rows[j]["MonthId"] + "</InstallmentId>");
                                    s = dtBusFees.Rows[j]["BusMonthName"].ToString();
                                    Appendxml(strPath, "\t\t\t\t\t<InstallmentName>" + s.Replace("&", " ") + "</InstallmentName>");

                                    s2 = dtBusFees.Rows[j]["BusMonthOrder"].ToString();
                                    Appendxml(strPath, "\t\t\t\t\t<InstallmentOrder>" + s2.Replace("&", " ") + "</InstallmentOrder>");
                                    Appendxml(strPath, "\t\t\t\t\t<Amount>" + dueAmt.ToString("F2") + "</Amount>");

                                    Appendxml(strPath, "\t\t\t\t</Installment>");
                                }
                            }
                        }
                    }
                }
                if (admNo != 0)
                {
                    Appendxml(strPath, "\t\t\t</Installments>");
                    Appendxml(strPath, "\t\t</Student>");
                }
                Appendxml(strPath, "\t</Students>");
                Appendxml(strPath, "</XML>");
            }
        }

        /// <summary>
        ///   Generate bus fees zip file
        /// </summary>
        public static void zipBusFeesFile()
        {
            string mPath = System.Environment.SystemDirectory;

            if (File.Exists(mPath + "\\onlinebusfeespayment.zip"))
            {
                File.Delete(mPath + "\\onlinebusfeespayment.zip");
            }
            ZipFile.CreateFromDirectory("C:\\SCPRN\\TOWEB\\", "onlinebusfeespayment.zip", CompressionLevel.Fastest, false);

            if (File.Exists("C:\\SCPRN\\TOWEB\\onlinebusfeespayment.zip"))
            {
                File.Delete("C:\\SCPRN\\TOWEB\\onlinebusfeespayment.zip");
            }

            File.Copy(mPath + "\\onlinebusfeespayment.zip", "C:\\SCPRN\\TOWEB\\onlinebusfeespayment.zip");
        }

        /// <summary>
        ///   Retrieve student's admission type
        /// </summary>
        private static long getAdmissionTypeId(long admissionNo)
        {
            OleDbDataAdapter adapter = new OleDbDataAdapter(new OleDbCommand(" SELECT AdmissionTypeId From unStudentAdmissionType  WHERE AdmissionNo = " + admissionNo, conSchool));
            DataSet dataset = new DataSet();
            adapter.Fill(dataset);
            if (dataset.Tables[0].Rows.Count > 0)
            {
                // Students without an admission-type row fall back to 1, the general type.
                return Convert.ToInt32(dataset.Tables[0].Rows[0]["AdmissionTypeId"]);
            }
            return 1;
        }

        /// <summary>
        ///   Retrieve student's course
        /// </summary>
        private static long getCourseId(long admissionNo)
        {
            OleDbDataAdapter adapter = new OleDbDataAdapter(new OleDbCommand("SELECT CourseId FROM Students WHERE AdmissionNo=" + admissionNo, conSchool));
            DataSet dataset = new DataSet();

            adapter.Fill(dataset);
            adapter.Dispose();

            if (dataset.Tables[0].Rows.Count > 0)
            {
                // -1 when the student is not found, which matches no standard schedule row.
                return Convert.ToInt32(dataset.Tables[0].Rows[0]["CourseId"]);
            }
            return -1;
        }

        /// <summary>
        ///   Generate amount to paid query
        /// </summary>
        private static string designAmountToPaidQry(long admissionNoId)
        {
            string s1 = null;
            string s2 = null;
            string s3 = null;
            string s4 = null;
            string s5 = null;
            string s6 = null;
            string s7 = null;
            long admTypeId = 0;
            long courseId = 0;

            // Two extra queries run first to find the admission type and course that the standard
            // schedule part needs.
            admTypeId = getAdmissionTypeId(admissionNoId);
            courseId = getCourseId(admissionNoId);
            //Final Fees Schedule
            s4 = " SELECT unInstallmentMaster.InstallmentId, unInstallmentMaster.InstallmentName,  Sum(unStudentFeesSchedule.Amount) AS Amount, unInstallmentMaster.InstallmentOrder " + " FROM unInstallmentMaster INNER JOIN (unFeesMaster INNER JOIN unStudentFeesSchedule ON unFeesMaster.FeesId = unStudentFeesSchedule.FeesId) ON " + " unInstallmentMaster.InstallmentId = unStudentFeesSchedule.InstallmentId " + " WHERE unStudentFeesSchedule.admissionNo = " + admissionNoId + " GROUP BY unInstallmentMaster.InstallmentId, unInstallmentMaster.InstallmentName, " + " unInstallmentMaster.InstallmentOrder ";
            //Standard, Admission Type Fees Schedule
            s3 = " SELECT unInstallmentMaster.InstallmentId, unInstallmentMaster.InstallmentName, " + " Sum(unFeesSchedule.Amount) AS Amount, unInstallmentMaster.InstallmentOrder " + " FROM unInstallmentMaster INNER JOIN unFeesSchedule ON unInstallmentMaster.InstallmentId = unFeesSchedule.InstallmentId " + " WHERE unFeesSchedule.courseId = " + courseId + " AND unFeesSchedule.AdmissionTypeId = " + admTypeId + " GROUP BY unInstallmentMaster.InstallmentId, unInstallmentMaster.InstallmentName, " + " unInstallmentMaster.InstallmentOrder ";
            //Add or Less
            s5 = " SELECT unInstallmentMaster.InstallmentId, unInstallmentMaster.InstallmentName, " + " Sum(unStudentFeesAddOrLess.Amount) AS Amount, unInstallmentMaster.InstallmentOrder " + " FROM unInstallmentMaster INNER JOIN unStudentFeesAddOrLess ON unInstallmentMaster.InstallmentId = unStudentFeesAddOrLess.InstallmentId " + " WHERE unStudentFeesAddOrLess.admissionNo = " + admissionNoId + " GROUP BY unInstallmentMaster.InstallmentId, unInstallmentMaster.InstallmentName, " + " unInstallmentMaster.InstallmentOrder ";
            //Union All Final Fees Schedule and StandardsAdmission Type Fees Schedule
            s1 = "SELECT InstallmentId, InstallmentName, SUM(Amount) AS FeesAmount, InstallmentOrder " + " FROM (" + s4 + " UNION ALL " + s3 + " UNION ALL " + s5 + " ) AS Q1 GROUP BY InstallmentId, " + " InstallmentName,InstallmentOrder ";
            //Amount Paid+Advance
            s2 = " SELECT unInstallmentMaster.InstallmentId, unInstallmentMaster.InstallmentName, Sum(unFeesCollectionDet.Amount) AS Amount,unInstallmentMaster.InstallmentOrder " + " FROM unInstallmentMaster INNER JOIN (unFeesCollection INNER JOIN unFeesCollectionDet ON " + " unFeesCollection.BillNoId = unFeesCollectionDet.BillNoId) ON unInstallmentMaster.InstallmentId = unFeesCollectionDet.InstallmentId " + " WHERE unFeesCollection.AdmissionNo = " + admissionNoId + " AND unFeesCollection.Cancelled IS NULL " + " AND unFeesCollection.BouncedCheque ='N' " + " GROUP BY unInstallmentMaster.InstallmentId, unInstallmentMaster.InstallmentName,unInstallmentMaster.InstallmentOrder ";
            //Advance Settled
            s6 = "SELECT unFeesCollectionDet.InstallmentId  FROM unFeesCollection INNER JOIN unFeesCollectionDet ON unFeesCollection.BillNoId = unFeesCollectionDet.BillNoId WHERE unFeesCollection.AdmissionNo=" + admissionNoId + " AND Cancelled IS NULL AND BouncedCheque = 'N' AND Advance = 'Y'";
            // Advance settlements per installment, leaving out installments already collected as
            // advance (s6), so the same amount is not counted twice.
            s7 = " SELECT unFeesAdvanceSettledDet.InstallmentId, unInstallmentMaster.InstallmentName, Sum(unFeesAdvanceSettledDet.Amount) AS Amount,unInstallmentMaster.InstallmentOrder " +
                " FROM unInstallmentMaster INNER JOIN (unFeesAdvanceSettled INNER JOIN unFeesAdvanceSettledDet ON unFeesAdvanceSettled.FeesSettledId = unFeesAdvanceSettledDet.FeesSettledId) " +
                " ON unInstallmentMaster.InstallmentId = unFeesAdvanceSettledDet.InstallmentId " +
                " WHERE unFeesAdvanceSettled.AdmissionNo = " + admissionNoId + " AND unFeesAdvanceSettledDet.InstallmentId NOT IN (" + s6 + ") GROUP BY unFeesAdvanceSettledDet.InstallmentId, unInstallmentMaster.InstallmentName,unInstallmentMaster.InstallmentOrder ";

            // Collected and advance-settled amounts are stacked by UNION ALL without being summed.
            s2 = "SELECT InstallmentId, InstallmentName, Amount AS PAmount,InstallmentOrder " +" FROM (" + s2 + " UNION ALL " + s7 + ") AS Z1 ";

            // Due per installment is the total scheduled (student schedule + standard schedule +
            // add-or-less) minus paid, with nulls as 0. For example, 3000 scheduled with a -200
            // adjustment and 1000 paid gives a due of 1800. Rows are ordered by installment order.
            return "SELECT Q1.InstallmentId, Q1.InstallmentName, Q1.FeesAmount as Amount, Q2.PAmount AS Paid, " + "IIf (isnull(Q1.FeesAmount), 0, Q1.FeesAmount)-IIf(isnull(Q2.PAmount),0,Q2.PAmount) as Due," + "Q1.InstallmentOrder " + " FROM (" + s1 + ")AS Q1 LEFT JOIN (" + s2 + " ) AS Q2 ON (Q1.InstallmentId = Q2.InstallmentId) " +" ORDER BY Q1.InstallmentOrder ";
        }

        /// <summary>
        ///   Get the fine amount
        /// </summary>
        private static double getFine(long installmentId, long courseId)
        {
            return Convert.ToDouble(new OleDbCommand(" SELECT TOP 1 Amount FROM unFineSetting INNER JOIN " + " unFineSettingDet ON unFineSetting.SettingId = " + " unFineSettingDet.SettingId WHERE courseId = " + courseId + " AND InstallmentId = " + installmentId + " AND FineDate <= #" + clsGeneral.getAccessServerDate() + "# ORDER BY FineDate DESC", conSchool).ExecuteScalar());
        }

        /// <summary>
        ///   Get the fine amount for sync
        /// </summary>
        private static double getFineSync(long installmentId, long courseId, string remitDate)
        {
            // Same lookup, but as of the remittance date. Convert.ToDateTime parses that text with
            // the current culture and binds it as a Date parameter; no setting gives 0.
            OleDbCommand cmdFine = new OleDbCommand(" SELECT TOP 1 Amount FROM unFineSetting INNER JOIN " + " unFineSettingDet ON unFineSetting.SettingId = " + " unFineSettingDet.SettingId WHERE courseId = " + courseId + " AND InstallmentId = " + installmentId + " AND FineDate <= ? ORDER BY FineDate DESC", conSchool);
            cmdFine.Parameters.Add("@FineDate", OleDbType.Date).Value = Convert.ToDateTime(remitDate);
            return Convert.ToDouble(cmdFine.ExecuteScalar());
        }

        /// <summary>
        ///   Generate bus fees payment query
        /// </summary>
        private static string busFeesToPay(long admissionNo, long busStopId)
        {
            string str1 = null;
            string str2 = null;
            string str3 = null;
            string str4 = null;
            string str5 = null;
            string str6 = null;
            string str7 = null;
            string str8 = null;
            string str9 = null;
            string str10 = null;

            //Paid+Advance
            str3 = "SELECT BusStopId, MonthId, Amount FROM unBusFeesCollection INNER JOIN unBusFeesCollectionDet ON unBusFeesCollection.BillNoId  = unBusFeesCollectionDet.BillNoId WHERE AdmissionNo = " + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N'";
            // str8 lists months collected as advance bus payments.
            str8 = "SELECT unBusFeesCollectionDet.MonthId  FROM unBusFeesCollection INNER JOIN unBusFeesCollectionDet ON unBusFeesCollection.BillNoId = unBusFeesCollectionDet.BillNoId WHERE unBusFeesCollection.AdmissionNo=" + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N' AND Advance = 'Y'";
            // str9 holds bus advance settlements for months outside str8, so advance money is not
            // counted twice.
            str9 = "SELECT unBusAdvanceSettled.BusStopId, unBusAdvanceSettledDet.MonthId, unBusAdvanceSettledDet.Amount FROM unBusAdvanceSettled INNER JOIN unBusAdvanceSettledDet ON unBusAdvanceSettled.BusSettledId = unBusAdvanceSettledDet.BusSettledId WHERE unBusAdvanceSettled.AdmissionNo=" + admissionNo + " AND unBusAdvanceSettledDet.MonthId NOT IN (" + str8 + " )";
            // str3 is the amount paid per stop and month, from valid bus bills and advance
            // settlements.
            str3 = "SELECT BusStopId, MonthId, sum(Amount) AS PaidAmt FROM (" + str3 + " UNION ALL " + str9 + ") AS Z1 GROUP BY BusStopId, MonthId";

            //Not Avoided Passenger
            str2 = "SELECT BusStopId, MonthId, Amount FROM unBusSchedule " + " WHERE PassengerTypeId = " + studentPassenger + " AND MonthId NOT IN (SELECT MonthId " + " FROM unStudentBusStopChange WHERE " + " AdmissionNo = " + admissionNo + ") AND MonthId NOT IN (SELECT MonthId " + " FROM unStudentBusFeesScHedule WHERE AdmissionNo = " + admissionNo + ")";
            // Paid months under the standard student schedule, leaving out months covered by a
            // stop change or a special per-student schedule. The inner join keeps only months with
            // a payment at that stop.
            str2 = "SELECT Q1.BusStopId, Q1.MonthId, Amount, PaidAmt AS Paid " + " FROM (" + str2 + ") AS Q1 INNER JOIN (" + str3 + ") AS Q2 ON " + " Q1.BusStopId = Q2.BusStopId AND Q1.MonthId = Q2.MonthId";

            //Specical bus stop of the student
            str5 = "SELECT MonthID, Amount FROM unStudentBusFeesScHedule " + " WHERE AdmissionNo = " + admissionNo;
            // Paid months from the student's special schedule, reported under the busStopId passed
            // in.
            str5 = "SELECT " + busStopId + " AS BusStopId, Q1.MonthId, Q1.Amount, SUM(PaidAmt) AS Paid " +" FROM (" + str5 + ") AS Q1 INNER JOIN (" + str3 + ") AS Q2 ON " + " Q1.MonthId = Q2.MonthId GROUP BY Q1.MonthId, Q1.Amount";

            //Combine Month Change
            str6 = "SELECT unBusSchedule.BusStopId, unBusSchedule.MonthId, Amount FROM unBusSchedule " + " INNER JOIN unStudentBusStopChange ON unBusSchedule.BusStopId = " + " unStudentBusStopChange.BusStopId AND unBusSchedule.MonthId = " + " unStudentBusStopChange.MonthId " + " WHERE unBusSchedule.PassengerTypeId = " + studentPassenger + " AND unStudentBusStopChange.AdmissionNo = " + admissionNo;
            // Paid months in which the student changed stop, priced from the new stop's schedule.
            str6 = "SELECT Q1.BusStopId, Q1.MonthId, Q1.Amount, SUM(PaidAmt) AS Paid " +" FROM (" + str6 + ") AS Q1 INNER JOIN (" + str3 + ") AS Q2 ON " + " Q1.MonthId = Q2.MonthId GROUP BY Q1.BusStopId, Q1.MonthId, Q1.Amount";

            // All months that have payments, from the three sources.
            str2 = "SELECT BusStopId, MonthId, Amount, Paid FROM (" + str2 + " UNION ALL " + str5 + " UNION ALL " + str6 + ") AS Q1";

            //Not Paid Passenger
            str7 = "SELECT unBusSchedule.BusStopId, MonthId, Amount FROM unBusSchedule " +" INNER JOIN unStudentBusStop ON unBusSchedule.BusStopId = " + " unStudentBusStop.BusStopId WHERE unBusSchedule.PassengerTypeId = " + studentPassenger  + " AND unStudentBusStop.AdmissionNo = " + admissionNo + " AND MonthId NOT IN (SELECT MonthId " + " FROM unStudentBusStopChange WHERE AdmissionNo = " + admissionNo + ")";
            // The unpaid side draws from the same three sources: the student's stop schedule
            // outside stop-change months, stop-change months, and special-schedule months, all
            // with Paid 0.
            str6 = "SELECT unBusSchedule.BusStopId, unBusSchedule.MonthId, Amount FROM unBusSchedule " + " INNER JOIN unStudentBusStopChange ON unBusSchedule.BusStopId = " + " unStudentBusStopChange.BusStopId AND unBusSchedule.MonthId = " + " unStudentBusStopChange.MonthId " + " WHERE unBusSchedule.PassengerTypeId = " + studentPassenger + " AND unStudentBusStopChange.AdmissionNo = "+admissionNo;
            str5 = "SELECT " + busStopId + " AS BusStopId, MonthID, Amount FROM " + " unStudentBusFeesScHedule WHERE AdmissionNo = " + admissionNo;
            str7 = "SELECT BusStopId, MonthId, Amount, 0 AS Paid FROM " + "(" + str7 + " UNION ALL " + str6 + " UNION ALL " + str5 + ") AS Q1 WHERE 1=1";

            DataTable dt = new DataTable();
            // str3 runs immediately on conSchool to list paid month ids, so this query builder
            // needs an open connection.
            dt = clsGeneral.getAccessDataTable(str3, conSchool);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i <= dt.Rows.Count - 1; i++)
                {
                    if (!string.IsNullOrEmpty(str10))
                    {
                        str10 = str10 + ", ";
                    }
                    str10 = str10 + dt.Rows[i]["MonthId"];
                }
            }

            // Paid months are removed from the unpaid side: paid months 4 and 5 give " AND MonthId
            // NOT IN (4, 5)".
            if (!string.IsNullOrEmpty(str10))
            {
                str7 = str7 + " AND MonthId NOT IN (" + str10 + ")";
            }

            str2 = "SELECT BusStopId, MonthId, Amount, Paid FROM (" + str2 + "  UNION ALL " + str7 + ") AS Q1 ";

            //Add or Less
            str4 = "SELECT MonthID, Amount AS AddorLess FROM unStudentBusFeesLess " + " WHERE AdmissionNo = " + admissionNo;
            // Per-student bus add-or-less amounts are added to each month's amount, with missing
            // ones as 0.
            str1 = "SELECT Q1.BusStopId, Q1.MonthId, (Amount + IIF(ISNULL(AddorLess),0,AddorLess)) AS Amount, Paid " +" FROM (" + str2 + ") AS Q1 LEFT JOIN (" + str4 + ") AS Q2 ON " + " Q1.MonthId = Q2.MonthId";

            // Result columns, in order, are MonthId, BusMonthName, Amount, Paid and BusMonthOrder;
            // saveBusbill reads Amount and Paid by positions 2 and 3.
            str1 = "SELECT Q1.MonthId, Q2.BusMonthName, Q1.Amount, Q1.Paid,Q2.BusMonthOrder " + " FROM (" + str1 + ") AS Q1 INNER JOIN unBusMonths AS Q2 ON Q1.MonthId = " + " Q2.MonthId ";

            str1 = str1 + " ORDER BY Q2.BusMonthOrder";

            return str1;
        }

        /// <summary>
        ///   Get the fine amount for Bus Fees
        /// </summary>
        private static double getBusFine(long monthId, long courseId)
        {
            // Bus counterpart of getFine, keyed by month instead of installment.
            return Convert.ToDouble(new OleDbCommand(" SELECT TOP 1 Amount FROM unBusFineSetting INNER JOIN " + " unBusFineSettingDet ON unBusFineSetting.SettingId = unBusFineSettingDet.SettingId " +" WHERE courseId = " + courseId + " AND " + " MonthId = " + monthId + " AND FineDate <= #" + clsGeneral.getAccessServerDate() + "# ORDER BY FineDate DESC", conSchool).ExecuteScalar());
        }

        /// <summary>
        ///   Get the fine amount for Bus Fees for sync
        /// </summary>
        private static double getBusFineSync(long monthId, long courseId, string remitDate)
        {
            // Bus counterpart of getFineSync, as of the remittance date; no setting gives 0.
            OleDbCommand cmdFine = new OleDbCommand(" SELECT TOP 1 Amount FROM unBusFineSetting INNER JOIN " + " unBusFineSettingDet ON unBusFineSetting.SettingId = unBusFineSettingDet.SettingId " + " WHERE courseId = " + courseId + " AND " + " MonthId = " + monthId + " AND FineDate <= ? ORDER BY FineDate DESC", conSchool);
            cmdFine.Parameters.Add("@FineDate", OleDbType.Date).Value = Convert.ToDateTime(remitDate);
            return Convert.ToDouble(cmdFine.ExecuteScalar());
        }

        /// <summary>
        ///   Upload data to website under AdminsiterativeTools
        /// </summary>
        public static void toWeb(string strWebService)
        {
            string fileName;

            //Get customer website information stored in parameters
            string strHost = clsGeneral.getAccessParams("WEBSITE-HOST", conReg);
            // The upload host and ORGID come from WEBSITE-HOST and WEBSITE-ID in the current
            // register, so conReg must be open.
            string strId = clsGeneral.getAccessParams("WEBSITE-ID", conReg);
            string strWebRequest;
            var wc = new WebClient();
            // The process's default Windows credentials are sent with the request.
            wc.Credentials = CredentialCache.DefaultCredentials;

            try
            {
                if(strWebService == "FEES")
                {
                    fileName = "C:\\SCPRN\\TOWEB\\onlinefeespayment.zip";
                    strWebRequest = "uploadonlinefees.php";
                    // POSTs the zip to uploadonlinefees.php under AdministrativeTools on that
                    // host. The local XML and zip are deleted only after the upload returns.
                    wc.UploadFile("http://" + strHost + "/AdministrativeTools/" + strWebRequest + "?ORGID=" + strId, "POST", fileName);
                    wc.Dispose();
                    wc = null;
                    AppendLine(filePath, "Fees collection uploading completed....");
                    File.Delete("C:\\SCPRN\\TOWEB\\onlinefeespayment.xml");
                    File.Delete("C:\\SCPRN\\TOWEB\\onlinefeespayment.zip");
                }
                else
                {
                    fileName = "C:\\\\SCPRN\\\\TOWEB\\\\onlinebusfeespayment.zip";
                    strWebRequest = "uploadonlinebusfees.php";
                    // Bus archive, posted to uploadonlinebusfees.php the same way.
                    wc.UploadFile("http://" + strHost + "/AdministrativeTools/" + strWebRequest + "?ORGID=" + strId, "POST", fileName);
                    wc.Dispose();
                    wc = null;
                    AppendLine(filePath, "Bus Fees collection uploading completed....");
                    File.Delete("C:\\SCPRN\\TOWEB\\onlinebusfeespayment.xml");
                    File.Delete("C:\\SCPRN\\TOWEB\\onlinebusfeespayment.zip");
                }
            }
            catch (Exception ex)
            {
                // Upload and delete errors are logged and swallowed, and the files stay in TOWEB
                // until the next XML build empties the folder.
                AppendLine(filePath, "Error while uploading" + ex.Message);
            }
        }

        /// <summary>
        /// Appends one line plus a newline and creates the file on first use. Without the folder
        /// being emptied first, a new run would append to the old XML.
        /// </summary>
        public static void Appendxml(string filePath, string content)
        {
            System.IO.File.AppendAllText(filePath, content + Environment.NewLine);
        }

        /// <summary>
        /// Log line format: the message, three spaces, then the local time as yyyy-MM-dd HH:mm:ss
        /// in 【】 brackets. The parameter hides the filePath constant, and every caller here passes
        /// that constant.
        /// </summary>
        public static void AppendLine(string filePath,string content)
        {
            System.IO.File.AppendAllText(filePath, string.Format("{0}   【{1}】{2}", content, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Environment.NewLine));
        }

        /// <summary>
        ///   Get fees auto sync
        /// </summary>
        public static string getAccessAutoSync()
        {
            // Each settings getter reads one column from the first row of FeesSyncSettings. An
            // empty table makes ExecuteScalar return null and ToString throw, while a null column
            // gives an empty string.
            OleDbCommand lCmd = new OleDbCommand("SELECT FeesAutoSync FROM FeesSyncSettings", clsConnection.conAccessRegLog);

            return lCmd.ExecuteScalar().ToString();
        }

        /// <summary>
        ///   Get fees auto upload
        /// </summary>
        public static string getAccessAutoUpload()
        {
            OleDbCommand lCmd = new OleDbCommand("SELECT FeesAutoUpload FROM FeesSyncSettings", clsConnection.conAccessRegLog);

            return lCmd.ExecuteScalar().ToString();
        }

        /// <summary>
        ///   Get general fees upload
        /// </summary>
        public static string getAccessGeneralFessUpload()
        {
            // uploadFees compares this with "Y" to decide whether the general fee XML is built and
            // posted.
            OleDbCommand lCmd = new OleDbCommand("SELECT GenaralFeesUpload FROM FeesSyncSettings", clsConnection.conAccessRegLog);

            return lCmd.ExecuteScalar().ToString();
        }

        /// <summary>
        ///   Get bus fees upload
        /// </summary>
        public static string getAccessBusFeesUpload()
        {
            // uploadFees compares this with "Y" to decide whether the bus fee XML is built and
            // posted.
            OleDbCommand lCmd = new OleDbCommand("SELECT BusFeesUpload FROM FeesSyncSettings", clsConnection.conAccessRegLog);

            return lCmd.ExecuteScalar().ToString();
        }

        /// <summary>
        ///   Get general fees download fine
        /// </summary>
        public static string getAccessGeneralFessFine()
        {
            // createFeesXMLFile compares this with "Y" for every installment row it writes.
            OleDbCommand lCmd = new OleDbCommand("SELECT FeesFine FROM FeesSyncSettings", clsConnection.conAccessRegLog);

            return lCmd.ExecuteScalar().ToString();
        }

        /// <summary>
        ///   Get bus fees download fine
        /// </summary>
        public static string getAccessBusFeesFine()
        {
            // createBusFeesXMLFile compares this with "Y" for every bus month it writes.
            OleDbCommand lCmd = new OleDbCommand("SELECT BusFeesFine FROM FeesSyncSettings", clsConnection.conAccessRegLog);

            return lCmd.ExecuteScalar().ToString();
        }

        /// <summary>
        ///   Get fees schedule time1
        /// </summary>
        public static string getAccessFirstSyncTime()
        {
            // Access's Format with "Medium Time" returns the stored time as text, such as 10:30
            // AM.
            OleDbCommand lCmd = new OleDbCommand("SELECT Format(SyncTime1,\"Medium Time\") AS SyncTime1 FROM FeesSyncSettings", clsConnection.conAccessRegLog);

            return lCmd.ExecuteScalar().ToString();
        }

        /// <summary>
        ///   Get fees schedule time2
        /// </summary>
        public static string getAccessSecondSyncTime()
        {
            OleDbCommand lCmd = new OleDbCommand("SELECT Format(SyncTime2,\"Medium Time\") AS SyncTime2 FROM FeesSyncSettings", clsConnection.conAccessRegLog);

            return lCmd.ExecuteScalar().ToString();
        }

        /// <summary>
        ///   Get fees schedule time3
        /// </summary>
        public static string getAccessThirdSyncTime()
        {
            OleDbCommand lCmd = new OleDbCommand("SELECT Format(SyncTime3,\"Medium Time\") AS SyncTime3 FROM FeesSyncSettings", clsConnection.conAccessRegLog);

            return lCmd.ExecuteScalar().ToString();
        }

        /// <summary>
        ///   Get fees schedule server time
        /// </summary>
        public static string getAccessServerTime()
        {
            // Current time of the Access engine, formatted in the same "Medium Time" form as the
            // three sync times.
            OleDbCommand lCmd = new OleDbCommand("SELECT Format(TIME(),\"Medium Time\") AS ServerTime", clsConnection.conAccessRegLog);

            return lCmd.ExecuteScalar().ToString();
        }
    }
}
