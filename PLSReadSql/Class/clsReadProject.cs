/*
 * Moves school fee payments between an online portal and each school's SQL Server databases, in
 * both directions. getOnlineCollection downloads four delimited feeds for each School row with
 * AutoConnect 'Y' and stages the records in TMPFeesSync or TMPBusFeesSync. The load methods then
 * open the school's register and current-year databases through makeConnection and
 * initSectionParameters, spread each remittance over unpaid fees, number the bills and post them
 * in a transaction on conSchool. uploadFees goes the other way: it writes each student's dues to
 * XML, zips the file and posts it. Connections, the current transaction, the row-type flags and
 * the bill-series settings are static fields shared by every method, so the methods depend on
 * being called in that order.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Net;
using ParentLoginSync.Class;
using System.IO.Compression;
using System.IO;

namespace PLSReadSql.Class
{
    /// <summary>
    /// All state lives in static fields and every method is static, so only one school can be
    /// worked on at a time: loading a school replaces conReg and conSchool, and each save
    /// overwrites transObj.
    /// </summary>
    class clsReadProject
    {
        
        /// <summary>
        /// Connection to the REGISTER database on the server named by the school's DBLocation.
        /// makeConnection replaces it for each school, and initSectionParameters, the
        /// getParams-based settings and toWeb all read through it.
        /// </summary>
        public static SqlConnection conReg = null;
        /// <summary>
        /// Connection to the current academic-year school database chosen in makeConnection. Every
        /// fee lookup, bill-number query and save transaction runs on it, and makeConnection closes
        /// and replaces it for each school.
        /// </summary>
        public static SqlConnection conSchool = null;

        /// <summary>
        /// Admission type id used whenever a student has no unStudentAdmissionType row, both in
        /// getCourseIdandAdmissiontypeId and in getAdmissionTypeId.
        /// </summary>
        public const long gCnstGeneralStudentId = 1;
        /// <summary>
        /// Installment or bus month id that the XML writers handle specially: instead of its own
        /// dates they write the dates of the earliest-due other installment or month.
        /// </summary>
        public const long gCnstLastYearDueId = -999;

        public const string gCnstGeneralStudent = "General";
        public const string gCnstMiscellaneousGroup = "M";
        /// <summary>
        /// Group type codes matched against unGroupMaster.GroupType. setNextBillNo puts 'N' rows on
        /// the shared bill, and the fill methods turn caution deposit 'C' rows into 'N' before
        /// numbering.
        /// </summary>
        public const string gCnstNormalGroup = "N";

        /// <summary>
        /// 'S' groups keep their own bill series per GroupId and are left out of the general series
        /// count in getGeneralFeesSeries. Each 'B' row takes a new number from the general series.
        /// </summary>
        public const string gCnstSeparateSeriesGroup = "S";
        public const string gCnstSeparateBillGroup = "B";
        public const string gCnstCautionDepositGroup = "C";

        /// <summary>
        /// Starting numbers read from register parameters by initSectionParameters. A series query
        /// that finds no earlier bill returns 1, and that 1 is then replaced by the matching
        /// starting number.
        /// </summary>
        public static long gFeesBillStartingNo = 0;
        public static long gBusBillStartingNo = 0;

        /// <summary>
        /// Upper-cased DIFFERENTBUSBILLNO and DIFFERENTMISCBILLNO settings. getBillNoSeries merges
        /// a series with the general one only when the value is exactly FALSE, and the bus save
        /// methods add a B to the bill number only when it is TRUE.
        /// </summary>
        public static string gDiffBusSeries = null;
        public static string gDiffMiscSeries = null;
        public static long gMiscBillStartingNo = 0;
        /// <summary>
        /// Upper-cased prefixes read from register parameters by initSectionParameters.
        /// gPaymentGatewayPrefix is put in front of bill numbers whenever isPaymentGatewaySepSeries
        /// is set.
        /// </summary>
        public static string gBankPrefix = null;
        public static string gPaymentGatewayPrefix = null;

        /// <summary>
        /// Compared with TRUE in setNextBillNo. When it matches, normal-group rows get a new bill
        /// number each time the installment changes, instead of all sharing one bill.
        /// </summary>
        public static string saveSeparateBill = null;
        /// <summary>
        /// Set by initSectionParameters from register flags that must read exactly TRUE.
        /// isPaymentGatewaySepSeries limits the bill-number queries to rows with ByCheque 'P' and
        /// adds the gateway prefix to the numbers.
        /// </summary>
        public static bool isBankSepSeries;
        public static bool isPaymentGatewaySepSeries;
        /// <summary>
        /// Shared transaction state for saves on conSchool. transObStatus is true from
        /// BeginTransaction until Commit, and the catch blocks roll back only while it is true, so
        /// a failure after a commit does not try to roll back a finished transaction.
        /// </summary>
        public static bool transObStatus = false;
        public static SqlTransaction transObj = null;
        /// <summary>
        /// Row-type flags for the fee import. loadFeesFromSections sets exactly one of them for
        /// each staged row before calling the allocation chain, and saveFeesCollection reads
        /// gCnstisBBPS and gCnstisDueandConcession to choose which columns it inserts.
        /// </summary>
        public static bool gCnstisNormal = false;
        public static bool gCnstisDueandConcession = false;
        public static bool gCnstisBBPS = false;


        /// <summary>
        /// SCHOOLID register parameter, put in front of most generated bill numbers. Inside the
        /// load methods their long schoolId parameter hides this field.
        /// </summary>
        public static string schoolId;
        public static string status;


        //PaymentType
        public const string gPaymentModeCash = "Cash";
        public const string gPaymentModeBank = "Bank";
        public const string gPaymentModeCheque = "Cheque";
        public const string gPaymentModePaymentGateway = "Payment Gateway";
        public const string gPaymentModeAll = "All";

        /// <summary>
        /// Short payment-mode codes stored in the ByCheque column. Every insert in this class
        /// writes 'P', and the bill-series queries filter on 'P' when the gateway has a separate
        /// series.
        /// </summary>
        public const string gPaymentModeCashShort = "N";
        public const string gPaymentModeBankShort = "B";
        public const string gPaymentModeChequeShort = "Y";
        public const string gPaymentModePaymentgatewayShort = "P";


        /// <summary>
        /// PassengerTypeId matched against unBusSchedule in the bus dues queries, so only student
        /// fares are read.
        /// </summary>
        public const long studentPassenger = 1;
        public const long staffPassenger = 2;
        /// <summary>
        /// Log file written by AppendLine. The XML writers declare a local filePath of their own,
        /// so inside them Appendxml writes to the XML file, not to this log.
        /// </summary>
        public const string filePath = @"C:\LORRATRA\ParentLoginSync\PLSReadlog.txt";

        /// <summary>
        /// Imports online payments for every School row with AutoConnect 'Y'. For each school it
        /// downloads normal fees, bus fees, partial fees and partial bus fees for the range from
        /// that school's LastSyncDate to today's server date, stages each feed, posts it, and
        /// finally stamps LastSyncDate through updateLastsyncDate. No try block surrounds the loop,
        /// so a download or save exception stops the remaining schools and leaves the failing
        /// school's LastSyncDate unchanged.
        /// </summary>
        public static void getOnlineCollection()
        {
            string URL;
            string result;
            string resultBus;
            string ORGID;
            string dateTo;

            // One OrgId is fetched up front and used in every URL, so every school in the loop
            // queries the portal with the same organisation id.
            ORGID = getOrgId();

            // Upper bound for all four downloads of every school in this run. It is fetched once,
            // before the loop.
            dateTo = clsGeneral.getServerDate();

            SqlConnection conAddress = clsConnection.conSqlRegLog;
            // Style 106 renders LastSyncDate as day, abbreviated month and year separated by
            // spaces. REPLACE swaps the spaces for hyphens so the value can go into the URL query
            // string without encoding.
            SqlCommand cmdAddress = new SqlCommand("SELECT SchoolId, OrgId, InstallationId, InstallationName, DBLocation, AutoConnect,REPLACE(RTRIM(CONVERT(CHAR(15),LastSyncDate,106)),' ','-') AS LastSyncDate FROM School WHERE AutoConnect ='Y'", conAddress);
            SqlDataAdapter odaAddress = new SqlDataAdapter(cmdAddress);
            var dstAddress = new DataSet();
            odaAddress.Fill(dstAddress);
            odaAddress.Dispose();


            string lastSyncDate;

            // With no auto-connect schools nothing is downloaded and no LastSyncDate changes.
            if (dstAddress.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < dstAddress.Tables[0].Rows.Count; i++)
                {
                    // Each school downloads from its own last sync date, so a school whose earlier
                    // run stopped picks up the missed range next time.
                    lastSyncDate = dstAddress.Tables[0].Rows[i]["LastSyncDate"].ToString();

                    // The URL carries no installation id. Each record's first field is its
                    // InstallationId, and the load methods keep only rows matching this school, so
                    // rows for other installations are downloaded but ignored here.
                    URL = "http://fees-portal.example/parentlogin/jsondownloadfees.php?" + "ORGID=" + ORGID + "&datefrom=" + lastSyncDate + "&dateto=" + dateTo;
                    WebClient Client = new WebClient();
                    // DownloadString blocks until the whole body arrives and throws on HTTP or
                    // network errors. Nothing in this method catches the exception.
                    result = Client.DownloadString(URL);


                    // An empty body means no payments in the range. The staging table is left as
                    // it is and nothing is posted.
                    if (result != "")
                    {
                        AppendLine(filePath, "Fees Collection Downloading....");
                        // Clears every staged row, not only this installation's, so the loader
                        // sees only the feed just downloaded.
                        new SqlCommand("DELETE FROM TMPFeesSync", clsConnection.conSqlRegLog).ExecuteNonQuery();

                        // Records are separated by '|'. The loop stops one element short of the
                        // array end, so any text after the last separator is skipped: a body of
                        // a|b| splits into a, b and an empty string, and only a and b are
                        // imported.
                        string[] DataArray = result.Split('|');


                        if (result != null || result.Length != 0)
                        {
                            for (int j = 0; j < DataArray.Length - 1; j++)
                            {
                                // Fields are comma separated with no quoting. A value that
                                // contains a comma changes the field count, and the record then
                                // falls to the invalid branch, where it is only logged.
                                string[] FieldArray = DataArray[j].Split(',');

                                if (FieldArray != null || FieldArray.Length != 0)
                                {
                                    // The field count picks the layout: 9 fields are a plain
                                    // payment, 11 add due and concession amounts, and 13 also add
                                    // the BBPS value and the gateway name.
                                    if (FieldArray.Length == 9)//Normal
                                    {
                                        // The flag set here does not decide how the row is posted.
                                        // loadFeesFromSections works out the row type again from
                                        // which staged columns are NULL.
                                        gCnstisNormal = true;
                                        AppendLine(filePath, "Normal....");
                                        // Fields bind to @p0 upward by position, and the last
                                        // field is read as a dd/mm/yyyy date through style 103.
                                        // Columns this layout leaves out stay NULL, which is how
                                        // loadFeesFromSections recognises a plain row.
                                        insertSyncRow("INSERT INTO TMPFeesSync(InstallationId,AdmissionNo,InstallmentId,AdmissionNoActual,Name,Standard,InstallmentName,Amount,ColDate) VALUES ( @p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,CONVERT(DATE,@p8, 103) )", FieldArray);

                                    }
                                    else if (FieldArray.Length == 11) //FeesSplit
                                    {
                                        gCnstisDueandConcession = true;
                                        AppendLine(filePath, "DueandConcession....");
                                        insertSyncRow(" INSERT INTO TMPFeesSync(InstallationId,AdmissionNo,InstallmentId,AdmissionNoActual,Name,Standard,InstallmentName,DueAmount,ConcessionAmount,Amount,ColDate) VALUES ( @p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,CONVERT(DATE,@p10, 103) )", FieldArray);

                                    }
                                    else if (FieldArray.Length == 13) //BBPS With FeesSplit
                                    {
                                        gCnstisBBPS = true;
                                        AppendLine(filePath, "DueandConcessionBBPS....");
                                        insertSyncRow(" INSERT INTO TMPFeesSync(InstallationId,AdmissionNo,InstallmentId,AdmissionNoActual,Name,Standard,InstallmentName,DueAmount,ConcessionAmount,Amount,ColDate,BBPS,BBPSGateway) VALUES ( @p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,CONVERT(DATE,@p10,103),@p11,@p12)", FieldArray);

                                    }
                                    else
                                    {
                                        AppendLine(filePath, "Invalid No.of fields in Fees....");
                                    }
                                }
                            }
                            // Posting starts only after every record of the feed has been staged.
                            // It uses the SchoolId, InstallationId and DBLocation of the same
                            // School row.
                            loadFeesFromSections(Convert.ToInt32(dstAddress.Tables[0].Rows[i]["SchoolId"]), Convert.ToInt32(dstAddress.Tables[0].Rows[i]["InstallationId"]), dstAddress.Tables[0].Rows[i]["DBLocation"].ToString());

                        }


                    }
                    else
                    {
                        AppendLine(filePath, "No Fees Collection to Downloading....");
                    }

                    // Reset so that the bus and partial feeds do not inherit the fee feed's flags.
                    gCnstisNormal = false;
                    gCnstisDueandConcession = false;
                    gCnstisBBPS = false;

                    //++Bus Fees Collection  

                    URL = "http://fees-portal.example/parentlogin/jsondownloadbusfees.php?" + "ORGID=" + ORGID + "&datefrom=" + lastSyncDate + "&dateto=" + dateTo;
                    WebClient Clients = new WebClient();
                    resultBus = Clients.DownloadString(URL);


                    if (resultBus != "")
                    {
                        // Same staging pattern for bus fees: clear the whole table, stage every
                        // record, then post.
                        new SqlCommand("DELETE FROM TMPBusFeesSync", clsConnection.conSqlRegLog).ExecuteNonQuery();

                        string[] DataArray = resultBus.Split('|');


                        if (resultBus != null || resultBus.Length != 0)
                        {
                            for (int j = 0; j < DataArray.Length - 1; j++)
                            {
                                string[] FieldArray = DataArray[j].Split(',');

                                if (FieldArray != null || FieldArray.Length != 0)
                                {
                                    // Bus records have 9 fields for a plain payment, or 11 when
                                    // the BBPS value and gateway name are appended.
                                    // loadBusFromSections tells the two apart by whether BBPS is
                                    // NULL.
                                    if (FieldArray.Length == 9)    //Normal
                                    {
                                        gCnstisNormal = true;
                                        AppendLine(filePath, "Normal BUS....");
                                        insertSyncRow(" INSERT INTO TMPBusFeesSync(InstallationId,AdmissionNo,InstallmentId,AdmissionNoActual,Name,Standard,InstallmentName,Amount,ColDate) VALUES ( @p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,CONVERT(DATE,@p8, 103) )", FieldArray);
                                    }
                                    else if (FieldArray.Length == 11) //BBPS BUS
                                    {
                                        gCnstisBBPS = true;
                                        AppendLine(filePath, "BBPS BUS....");
                                        insertSyncRow(" INSERT INTO TMPBusFeesSync(InstallationId,AdmissionNo,InstallmentId,AdmissionNoActual,Name,Standard,InstallmentName,Amount,ColDate,BBPS,BBPSGateway) VALUES ( @p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,CONVERT(DATE,@p8, 103),@p9,@p10)", FieldArray);
                                    
                                    }
                                    else
                                    {
                                        AppendLine(filePath, "Invalid No.of fields in Fees....");
                                    }

                                }
                            }

                        }
                        // Runs for every non-empty bus body, even when every record was rejected.
                        // In that case the loader finds no rows for this installation and returns.
                        loadBusFromSections(Convert.ToInt32(dstAddress.Tables[0].Rows[i]["SchoolId"]), Convert.ToInt32(dstAddress.Tables[0].Rows[i]["InstallationId"]), dstAddress.Tables[0].Rows[i]["DBLocation"].ToString());
                    }

                    //--Bus Fees Collection
                    //++Partial Fees Collection            

                    URL = "http://fees-portal.example/parentlogin/jsondownloadpartialfees.php?" + "ORGID=" + ORGID + "&datefrom=" + lastSyncDate + "&dateto=" + dateTo;
                    WebClient Clientpartial = new WebClient();
                    result = Clientpartial.DownloadString(URL);

                    if (result != "")
                    {
                        AppendLine(filePath, "Fees Collection Downloading....");
                        // The fee staging table is cleared again; the normal fee rows it held were
                        // already posted above.
                        new SqlCommand("DELETE FROM TMPFeesSync", clsConnection.conSqlRegLog).ExecuteNonQuery();

                        string[] DataArray = result.Split('|');


                        if (result != null || result.Length != 0)
                        {
                            for (int j = 0; j < DataArray.Length - 1; j++)
                            {
                                string[] FieldArray = DataArray[j].Split(',');

                                if (FieldArray != null || FieldArray.Length != 0)
                                {
                                   // Partial payment records reuse TMPFeesSync, with field 2
                                   // stored as PartialPaymentId. The statement names @p0 to @p5,
                                   // @p7 and @p8, so field 6 is bound but never used. A record
                                   // needs at least nine fields for @p7 and @p8 to have values,
                                   // and this path has no field-count check.
                                   insertSyncRow(" INSERT INTO TMPFeesSync(InstallationId,AdmissionNo,PartialPaymentId,AdmissionNoActual,Name,Standard,Amount,ColDate) VALUES ( @p0,@p1,@p2,@p3,@p4,@p5,@p7,CONVERT(DATE, @p8, 103))", FieldArray);
                                 
                                }
                            }
                            // loadFeesFromSectionPartial skips PartialPaymentIds already recorded
                            // in unImportPartialPayment, so overlapping date ranges do not post
                            // the same payment twice.
                            loadFeesFromSectionPartial(Convert.ToInt32(dstAddress.Tables[0].Rows[i]["SchoolId"]), Convert.ToInt32(dstAddress.Tables[0].Rows[i]["InstallationId"]), dstAddress.Tables[0].Rows[i]["DBLocation"].ToString());

                        }
                    }
                    else
                    {
                        AppendLine(filePath, "No Fees Collection to Downloading....");
                    }
                    //++Partial Bus Fees Collection

                    URL = "http://fees-portal.example/parentlogin/jsondownloadpartialbusfees.php?" + "ORGID=" + ORGID + "&datefrom=" + lastSyncDate + "&dateto=" + dateTo;
                    WebClient ClientpartialBus = new WebClient();
                    resultBus = ClientpartialBus.DownloadString(URL);

                    if (resultBus != "")
                    {
                        new SqlCommand("DELETE FROM TMPBusFeesSync", clsConnection.conSqlRegLog).ExecuteNonQuery();

                        string[] DataArray = resultBus.Split('|');


                        if (resultBus != null || resultBus.Length != 0)
                        {
                            for (int j = 0; j < DataArray.Length - 1; j++)
                            {
                                string[] FieldArray = DataArray[j].Split(',');

                                if (FieldArray != null || FieldArray.Length != 0)
                                {
                                    // Same nine-field layout as the partial fee feed, staged in
                                    // TMPBusFeesSync.
                                    insertSyncRow(" INSERT INTO TMPBusFeesSync(InstallationId,AdmissionNo,PartialPaymentId,AdmissionNoActual,Name,Standard,Amount,ColDate) VALUES ( @p0,@p1,@p2,@p3,@p4,@p5,@p7,CONVERT(DATE,@p8,103))", FieldArray);
                             
                                }

                            }

                        }
                        // loadBusFromSectionsPartial skips PartialPaymentIds already recorded in
                        // unImportBusPartialPayment.
                        loadBusFromSectionsPartial(Convert.ToInt32(dstAddress.Tables[0].Rows[i]["SchoolId"]), Convert.ToInt32(dstAddress.Tables[0].Rows[i]["InstallationId"]), dstAddress.Tables[0].Rows[i]["DBLocation"].ToString());
                    }


                    //++Last Sync update
                    updateLastsyncDate(Convert.ToInt32(dstAddress.Tables[0].Rows[i]["InstallationId"]));

                    //--Last Syn update

                }

            }

        }

        private static void insertSyncRow(string strQry, string[] FieldArray)
        {
            SqlCommand cmd = new SqlCommand(strQry, clsConnection.conSqlRegLog);
            for (int p = 0; p < FieldArray.Length; p++)
            {
                // Trim removes spaces and line breaks around each field, such as a newline that
                // follows the '|' separator.
                cmd.Parameters.AddWithValue("@p" + p, FieldArray[p].Trim());
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Posts the staged ordinary fee rows of one installation. It connects to the school only
        /// when rows exist, sets the three row-type flags for each row, and hands the row to
        /// getCourseIdandAdmissiontypeId. That chain allocates and saves each row in its own
        /// transaction, so rows already posted stay posted if a later row throws.
        /// </summary>
        public static void loadFeesFromSections(long schoolId, long installationId, string dbLocation)
        {

            // ColDate is converted to a date here. AdmissionNo, not AdmissionNoActual, is the key
            // later matched against Students.AdmissionNo.
            SqlCommand cmd = new SqlCommand(" SELECT InstallationId, AdmissionNo, InstallmentId, AdmissionNoActual, Name, Standard, InstallmentName,DueAmount,ConcessionAmount, Amount,CONVERT(date, ColDate,103) as ColDate ,BBPS,BBPSGateway FROM TMPFeesSync " + " WHERE InstallationId = " + installationId, clsConnection.conSqlRegLog);
            SqlDataAdapter oda = new SqlDataAdapter(cmd);
            var dst = new DataSet();
            oda.Fill(dst);
            oda.Dispose();

            // An installation with no staged rows gets no database connection, only a log line.
            if (dst.Tables[0].Rows.Count > 0)
            {
                
                // Must come before initSectionParameters, which reads its settings through the
                // conReg opened here.
                makeConnection(schoolId, dbLocation);
                initSectionParameters();

                AppendLine(filePath, "Fees Collection Saving........");

                for (int i = 0; i < dst.Tables[0].Rows.Count; i++)
                {
                    // The row type comes from NULL columns: a BBPS value wins, otherwise a
                    // DueAmount means the due-and-concession layout, otherwise the plain layout.
                    // Exactly one flag ends up true, and saveFeesCollection reads the flags later,
                    // so they must be set before the call.
                    gCnstisBBPS = !Convert.IsDBNull(dst.Tables[0].Rows[i]["BBPS"]);
                    gCnstisDueandConcession = !gCnstisBBPS && !Convert.IsDBNull(dst.Tables[0].Rows[i]["DueAmount"]);
                    gCnstisNormal = !gCnstisBBPS && !gCnstisDueandConcession;
                    if (gCnstisNormal)
                    {
                        // Plain rows leave due, concession, BBPS and gateway at their defaults of
                        // zero and null.
                        getCourseIdandAdmissiontypeId(Convert.ToInt32(dst.Tables[0].Rows[i]["AdmissionNo"]), dst.Tables[0].Rows[i]["ColDate"].ToString(), Convert.ToInt32(dst.Tables[0].Rows[i]["InstallmentId"]), Convert.ToDouble(dst.Tables[0].Rows[i]["Amount"]));
                    }
                    else if (gCnstisDueandConcession)
                    {
                        getCourseIdandAdmissiontypeId(Convert.ToInt32(dst.Tables[0].Rows[i]["AdmissionNo"]), dst.Tables[0].Rows[i]["ColDate"].ToString(), Convert.ToInt32(dst.Tables[0].Rows[i]["InstallmentId"]), Convert.ToDouble(dst.Tables[0].Rows[i]["Amount"]), Convert.ToDouble(dst.Tables[0].Rows[i]["DueAmount"]), Convert.ToDouble(dst.Tables[0].Rows[i]["ConcessionAmount"]));

                    }

                    else if(gCnstisBBPS)
                    {
                        // BBPS rows carry due and concession values too, but
                        // gCnstisDueandConcession is false for them, so saveFeesCollection writes
                        // only the basic detail columns plus the BBPS fields.
                        getCourseIdandAdmissiontypeId(Convert.ToInt32(dst.Tables[0].Rows[i]["AdmissionNo"]), dst.Tables[0].Rows[i]["ColDate"].ToString(), Convert.ToInt32(dst.Tables[0].Rows[i]["InstallmentId"]), Convert.ToDouble(dst.Tables[0].Rows[i]["Amount"]), Convert.ToDouble(dst.Tables[0].Rows[i]["DueAmount"]), Convert.ToDouble(dst.Tables[0].Rows[i]["ConcessionAmount"]),Convert.ToInt32(dst.Tables[0].Rows[i]["BBPS"]), Convert.ToString(dst.Tables[0].Rows[i]["BBPSGateway"]));
                    
                    
                    }
                }
            }
            else
            {
                AppendLine(filePath, "No data in installation : " + installationId);
            }
        }
        /// <summary>
        /// Posts the staged partial payments of one installation in date order, then
        /// admission-number order. A student's earlier payment is therefore applied before a later
        /// one, and each allocation sees the dues the previous one left.
        /// </summary>
        public static void loadFeesFromSectionPartial(long schoolId, long installationId, string dbLocation)
        {

            SqlCommand cmd = new SqlCommand(" SELECT InstallationId, AdmissionNo, AdmissionNoActual, Name, Standard, Amount, CONVERT(DATE,ColDate,103) as ColDate,PartialPaymentId FROM TMPFeesSync " + " WHERE InstallationId = " + installationId + " ORDER BY InstallationId, ColDate, AdmissionNo", clsConnection.conSqlRegLog);
            SqlDataAdapter oda = new SqlDataAdapter(cmd);
            var dst = new DataSet();
            oda.Fill(dst);
            oda.Dispose();

            if (dst.Tables[0].Rows.Count > 0)
            {
                makeConnection(schoolId, dbLocation);
                initSectionParameters();
                AppendLine(filePath, "Fees Collection Saving........");

                for (int i = 0; i < dst.Tables[0].Rows.Count; i++)
                {
                    // Skips payments whose PartialPaymentId is already in unImportPartialPayment.
                    // saveFeesCollectionPartial writes that row in the same transaction as the
                    // bills, so a payment is either both posted and marked, or neither.
                    if (!isExistPartialPayment(Convert.ToInt32(dst.Tables[0].Rows[i]["PartialPaymentId"]), transObj))
                    {
                        getCourseIdandAdmissiontypeIdPartial(Convert.ToInt32(dst.Tables[0].Rows[i]["AdmissionNo"]), dst.Tables[0].Rows[i]["ColDate"].ToString(), Convert.ToDouble(dst.Tables[0].Rows[i]["Amount"]), Convert.ToInt32(dst.Tables[0].Rows[i]["PartialPaymentId"]));
                    }
                }
            }
            else
            {
                AppendLine(filePath, "No data in installation : " + installationId);
            }

          

        }
        /// <summary>
        /// Reads OrgId from the first row SQL Server returns from School on the registry-log
        /// connection. An empty table makes ExecuteScalar return null, and ToString then throws.
        /// </summary>
        public static string getOrgId()
        {
            SqlCommand cmd = new SqlCommand("SELECT TOP (1) OrgId FROM School", clsConnection.conSqlRegLog);
            

            return cmd.ExecuteScalar().ToString();

        }

        /// <summary>
        /// Points conReg at the REGISTER database on sqlseverName and conSchool at the database of
        /// the latest academic year found there, then records the outcome in School.ConnectStatus.
        /// Failures are logged and swallowed, so callers are not told. uploadFees checks
        /// conReg.State afterwards, while the load methods carry on with whatever connections are
        /// left.
        /// </summary>
        public static void makeConnection(long schoolId, string sqlseverName)
        {
            try
            {


                bool status = false;
                // The SA password comes from clsGeneral.decrypt applied to a constant at run time.
                // The same connection string is built again for the school database below.
                string myConString = "Persist Security Info=True; Password="+clsGeneral.decrypt("Ž€…‹j|‰")+"; User ID=SA; Initial Catalog = REGISTER; Data SOURCE = " + sqlseverName;

                // The previous school's connections are closed before new ones are made. conSchool
                // is also set to null, so a failure further down leaves no stale school connection
                // behind.
                if (conReg != null)
                {
                    if (conReg.State == ConnectionState.Open)
                    {
                        conReg.Close();
                    }
                }
                if (conSchool != null)
                {
                    conSchool.Close();
                    conSchool = null;
                }
                conReg = new SqlConnection(myConString);
                conReg.Open();
                AppendLine(filePath, "Connecting to Register....");

                // The academic year with the highest AcademicYearID decides which school database
                // is used. Its Description is shortened by clsGeneral.getConShort and appended to
                // SCHOOL to form the catalog name.
                SqlCommand com = new SqlCommand("SELECT TOP (1) Description FROM AcademicYear ORDER BY AcademicYearID DESC", conReg);
                SqlDataReader reader = com.ExecuteReader();


                string SchoolDB;

                // When there is no AcademicYear row, status stays false, conSchool stays null and
                // ConnectStatus becomes 'N'.
                if (reader.Read())
                {
                    SchoolDB = "Persist Security Info=True; Password="+clsGeneral.decrypt("Ž€…‹j|‰")+"; User ID=SA; Initial Catalog = SCHOOL" + clsGeneral.getConShort((string)reader.GetValue(0)) + "; Data SOURCE = " + sqlseverName;

                    if (conSchool != null)
                    {
                        if (conSchool.State == ConnectionState.Open)
                        {
                            conSchool.Close();
                        }
                    }
                    conSchool = new SqlConnection(SchoolDB);
                    conSchool.Open();
                    // The reader must be closed before conReg can run another command, such as the
                    // getParams calls in initSectionParameters. The second Close below covers the
                    // path where Read found no row.
                    reader.Close();
                    status = true;
                    AppendLine(filePath, "Connecting to current academic year....");
                }
                reader.Close();

                if (status)
                {
                    // ConnectStatus is written through the registry-log connection, not conReg, so
                    // this update still works when the school server could not be reached.
                    new SqlCommand("UPDATE School SET ConnectStatus = 'Y' WHERE SchoolId = " + schoolId, clsConnection.conSqlRegLog).ExecuteNonQuery();
                }
                else
                {
                    new SqlCommand("UPDATE School SET ConnectStatus = 'N' WHERE SchoolId = " + schoolId, clsConnection.conSqlRegLog).ExecuteNonQuery();
                }


            }
            catch (Exception ex)
            {
                // Any exception ends up here, including a bad server name, a failed login or a
                // missing database: ConnectStatus is set to 'N' and the message is logged.
                new SqlCommand("UPDATE School SET ConnectStatus = 'N' WHERE SchoolId = " + schoolId, clsConnection.conSqlRegLog).ExecuteNonQuery();

                AppendLine(filePath, "Error While Connect DataBase : " + ex.Message);
            }
            
        }

        /// <summary>
        /// Copies bill-series settings from the current register database into static fields. It
        /// has to run after makeConnection and before any bill-number method, because
        /// getBillNoSeries and setNextBillNo only read these fields.
        /// </summary>
        public static void initSectionParameters()
        {
            // ToUpper makes true and True compare equal to TRUE later on. Convert.ToInt32 on the
            // starting numbers throws if a parameter is not numeric.
            gDiffMiscSeries = clsGeneral.getParams("DIFFERENTMISCBILLNO", conReg).ToUpper();
            gFeesBillStartingNo = Convert.ToInt32(clsGeneral.getParams("FEESBILLSTARTINGNO", conReg));

            gDiffBusSeries = clsGeneral.getParams("DIFFERENTBUSBILLNO", conReg).ToUpper();
            gBusBillStartingNo = Convert.ToInt32(clsGeneral.getParams("BUSBILLSTARTINGNO", conReg));

            gMiscBillStartingNo = Convert.ToInt32(clsGeneral.getParams("MISCBILLSTARTINGNO", conReg));

            gBankPrefix = clsGeneral.getParams("FEES-BANK-PREFIX", conReg).ToUpper();
            gPaymentGatewayPrefix = clsGeneral.getParams("PAYMENT_GATEWAY_PREFIX", conReg).ToUpper();

            schoolId = clsGeneral.getParams("SCHOOLID", conReg);

            // These two flags are compared without ToUpper, so only the exact text TRUE turns them
            // on.
            if (clsGeneral.getParams("SEPATE-SERIES-FOR-BANK-FEES-COLLECTION", conReg) == "TRUE")
            {
                isBankSepSeries = true;
            }
            else
            {
                isBankSepSeries = false;
            }

            if (clsGeneral.getParams("PAYMENT_GATEWAY_DIFF_SERIES", conReg) == "TRUE")
            {
                isPaymentGatewaySepSeries = true;

            }
            else
            {
                isPaymentGatewaySepSeries = false;
            }

        }

        /// <summary>
        /// Looks up the student's course and admission type on conSchool and passes them, with the
        /// payment, to fillOnlineFeesCollection. A student number with no Students row returns no
        /// rows, and the payment is then dropped without a log entry.
        /// </summary>
        public static void getCourseIdandAdmissiontypeId(long adminNo, string remitDate, long installmentId, double remitAmount, double DueAmount = 0, double ConcesstionAmount = 0, int BBPS = 0, string BBPSGateway = null)
        {
            string strQry;
            long courseId;
            long admTypeId;

            // The LEFT JOIN keeps students who have no admission type row. Their AdmissionTypeId
            // comes back NULL, becomes an empty string through ToString, and is replaced with
            // gCnstGeneralStudentId. If the join returns several rows, only the first is used.
            strQry = " SELECT CourseId, AdmissionTypeId FROM Students" + " LEFT JOIN  unStudentAdmissionType ON unStudentAdmissionType.AdmissionNo = " + " Students.AdmissionNo WHERE Students.AdmissionNo = " + adminNo;
            DataTable dttable = new DataTable();
            dttable = clsGeneral.getDataTable(strQry, conSchool);
            if (dttable.Rows.Count > 0)
            {
                courseId = Convert.ToInt32(dttable.Rows[0]["CourseId"]);
                if (string.IsNullOrEmpty(dttable.Rows[0]["AdmissionTypeId"].ToString()))
                {
                    admTypeId = gCnstGeneralStudentId;
                }
                else
                {
                    admTypeId = Convert.ToInt32(dttable.Rows[0]["AdmissionTypeId"]);
                }
                fillOnlineFeesCollection(adminNo, courseId, admTypeId, installmentId, remitDate, remitAmount, DueAmount, ConcesstionAmount, BBPS, BBPSGateway);
            }

        }
        /// <summary>
        /// Partial-payment counterpart: the same student lookup, after which
        /// fillOnlineFeesCollectionPartial spreads the amount over every installment instead of
        /// one.
        /// </summary>
        public static void getCourseIdandAdmissiontypeIdPartial(long adminNo, string remitDate, double remitAmount, int PartialPaymentId)
        {

            string strQry;
            long courseId;
            long admTypeId;

            strQry = " SELECT CourseId, AdmissionTypeId FROM Students" + " LEFT JOIN  unStudentAdmissionType ON unStudentAdmissionType.AdmissionNo = " + " Students.AdmissionNo WHERE Students.AdmissionNo = " + adminNo;
            DataTable dttable = new DataTable();
            dttable = clsGeneral.getDataTable(strQry, conSchool);

            if (dttable.Rows.Count > 0)
            {
                courseId = Convert.ToInt32(dttable.Rows[0]["CourseId"]);
                if (string.IsNullOrEmpty(dttable.Rows[0]["AdmissionTypeId"].ToString()))
                {
                    admTypeId = gCnstGeneralStudentId;
                }
                else
                {
                    admTypeId = Convert.ToInt32(dttable.Rows[0]["AdmissionTypeId"]);
                }
                fillOnlineFeesCollectionPartial(adminNo, courseId, admTypeId, remitDate, remitAmount, PartialPaymentId);
            }

        }
        /// <summary>
        /// Spreads one remittance over the unpaid fees of a single installment. Fees are taken in
        /// installment and fee order, and each fee's concession is subtracted. Whole fees are paid
        /// while the remittance exceeds them, the fee that uses it up gets the remainder, and
        /// whatever is left after the last fee becomes the fine. setNextBillNo then numbers the
        /// rows and saveFeesCollection saves them.
        /// </summary>
        public static void fillOnlineFeesCollection(long admNo, long courseId, long admTypeId, long installmentId, string remitDate, double remitAmount, double DueAmount, double remitConcesstionAmount,int BBPS , string BBPSGateway)
        {
            DataTable dttable = new DataTable();
            DataTable dtFeesCollection = new DataTable();

            string groupTypeCH = null;
            double feesAmount = 0;
            double discount = 0;
            double discountprec = 0;
            double dis = 0;
            double fine = 0;

            // getFeesToCollect returns only this installment's rows with a non-zero balance,
            // ordered by InstallmentOrder and FeesOrder. An installment with nothing left to pay
            // returns no rows, and the payment is not saved.
            dttable = clsGeneral.getDataTable(getFeesToCollect(courseId, admTypeId, admNo, installmentId, remitDate), conSchool);
            dttable.DefaultView.Sort = "installmentId";

            if (dttable.Rows.Count > 0)
            {
                #region Datatable Creation
                // Column order matters because Rows.Add below fills the columns by position.
                // FeeBillNo and FeeBillNoSeries are left null for setNextBillNo to fill.
                dtFeesCollection.Columns.Add("FeeSlNo", typeof(int));
                dtFeesCollection.Columns.Add("FeeInstallmentId", typeof(int));
                dtFeesCollection.Columns.Add("FeeFeesId", typeof(int));
               
                dtFeesCollection.Columns.Add("ConcessionAmount", typeof(double));
                dtFeesCollection.Columns.Add("ConcessionPer", typeof(double));
                dtFeesCollection.Columns.Add("AddConcessionAmt", typeof(double));
                dtFeesCollection.Columns.Add("DueAmt", typeof(double));
                dtFeesCollection.Columns.Add("FeesAmount", typeof(double));


                dtFeesCollection.Columns.Add("FeeGrpId", typeof(int));
                dtFeesCollection.Columns.Add("FeeGrpType", typeof(string));
                dtFeesCollection.Columns.Add("FeePrefix", typeof(string));
                dtFeesCollection.Columns.Add("FeeStartNo", typeof(long));
                dtFeesCollection.Columns.Add("FeeNarration", typeof(string));

                dtFeesCollection.Columns.Add("FeeBillNo", typeof(string));
                dtFeesCollection.Columns.Add("FeeBillNoSeries", typeof(string));
                #endregion



                for (int i = 0; i <= dttable.Rows.Count - 1; i++)
                {
                    // Stops once the remittance is used up, so later fees of the installment are
                    // not recorded.
                    if (remitAmount <= 0)
                    {
                        break;
                    }

                    // Caution deposit fees are billed as normal-group fees.
                    if (dttable.Rows[i]["GroupType"].ToString() == gCnstCautionDepositGroup)
                    {
                        groupTypeCH = gCnstNormalGroup;
                    }
                    else
                    {
                        groupTypeCH = dttable.Rows[i]["GroupType"].ToString();
                    }
                    // The per-fee amounts are reset on each pass because each Rows.Add below
                    // records them for that fee only.
                    feesAmount = 0;
                    discount = 0;
                    discountprec = 0;
                    dis = 0;
                    fine = 0;




                    ///*******************new CONCESSION CALC**************
                    feesAmount = Convert.ToDouble(dttable.Rows[i]["Amount"]);
                    // With CONCESSION_SETTINGS set to TRUE, percentage settings apply; the
                    // parameter is read again for every fee row. Without it, only a fixed
                    // ConcessionAmount is subtracted.
                    if (clsGeneral.getParams("CONCESSION_SETTINGS", conReg) == "TRUE")
                    {
                        // ExpiryDate comes from the query as dd/mm/yyyy text or NULL. This branch
                        // runs only for an empty string; a NULL goes to the else branch.
                        if (object.Equals("", dttable.Rows[i]["ExpiryDate"]))
                        {   //add


                            if (Convert.ToDouble(dttable.Rows[i]["Amount"]) > 0)
                            {
                                discountprec = Convert.ToDouble(dttable.Rows[i]["Concessionper"]);
                                // Percentage concession, traced: Amount 2000 and Concessionper 10
                                // give a discount of 200 and feesAmount 1800. If the portal sent a
                                // concession of 250, dis becomes 50 and discount becomes 250, but
                                // feesAmount stays 1800, so the extra is recorded without being
                                // deducted from the amount owed.
                                discount = Convert.ToDouble(dttable.Rows[i]["Amount"]) * discountprec / 100;
                                feesAmount -= discount;

                                if (remitConcesstionAmount > discount)
                                {
                                    dis = remitConcesstionAmount - discount;
                                    discount = discount + dis;
                                }
                            }

                        }
                        else
                        {
                            // With an expiry date present, a percentage is used only when no fixed
                            // ConcessionAmount is set, and a fixed amount only when the percentage
                            // is zero. When both are non-zero, neither is applied.
                            if (Convert.ToDouble(dttable.Rows[i]["Concessionper"]) != 0 && Convert.ToDouble(dttable.Rows[i]["ConcessionAmount"]) == 0)
                            {
                                if (Convert.ToDouble(dttable.Rows[i]["Amount"]) > 0)
                                {
                                    discountprec = Convert.ToDouble(dttable.Rows[i]["Concessionper"]);
                                    discount = Convert.ToDouble(dttable.Rows[i]["Amount"]) * discountprec / 100;
                                    feesAmount -= discount;
                                    if (remitConcesstionAmount > discount)
                                    {
                                        dis = remitConcesstionAmount - discount;
                                        discount = discount + dis;
                                    }
                                }
                            }
                            else if (Convert.ToDouble(dttable.Rows[i]["Concessionper"]) == 0 && Convert.ToDouble(dttable.Rows[i]["ConcessionAmount"]) != 0)
                            {
                                // Fixed concession: the sign is dropped, so Amount 2000 with a
                                // ConcessionAmount of -300 or of 300 leaves feesAmount at 1700,
                                // and discount and dis both hold 300.
                                dis = Math.Abs(Convert.ToDouble(dttable.Rows[i]["ConcessionAmount"]));
                                discount = discount + dis;
                                feesAmount -= dis;
                            }
                        }
                    }
                    else if (Convert.ToDouble(dttable.Rows[i]["Concessionper"]) == 0 && Convert.ToDouble(dttable.Rows[i]["ConcessionAmount"]) != 0)
                    {
                        dis = Math.Abs(Convert.ToDouble(dttable.Rows[i]["ConcessionAmount"]));
                        discount = discount + dis;
                        feesAmount -= dis;
                    }



                    //*******************

                    if (remitAmount > feesAmount)
                    {
                        // Reached only when the remittance is strictly greater than the fee after
                        // concession. A remittance equal to the fee goes to the else branch
                        // instead. Traced with fees of 1000 and 400 and a remittance of 1500: the
                        // first fee leaves 500, the second leaves 100, the loop ends and that 100
                        // becomes the fine. The ids pass through Convert.ToInt16, which throws
                        // OverflowException above 32767.
                        dtFeesCollection.Rows.Add(i + 1, Convert.ToInt16(dttable.Rows[i]["InstallmentId"]), Convert.ToInt16(dttable.Rows[i]["FeesId"]), discount, discountprec, dis,
                        Convert.ToDouble(dttable.Rows[i]["Amount"]), feesAmount, Convert.ToInt16(dttable.Rows[i]["GroupId"]), groupTypeCH,
                        dttable.Rows[i]["BillNoPrefix"].ToString(), Convert.ToInt32(dttable.Rows[i]["StartingBillNo"]), dttable.Rows[i]["Narration"].ToString());

                        remitAmount -= feesAmount;
                    }
                    else
                    {
                        // The fee that uses up the remittance records what remains as paid, and
                        // the loop ends. remitAmount then drops to zero or below, so no fine is
                        // charged.
                        dtFeesCollection.Rows.Add(i + 1, Convert.ToInt16(dttable.Rows[i]["InstallmentId"]), Convert.ToInt16(dttable.Rows[i]["FeesId"]), discount, discountprec, dis,
                        Convert.ToDouble(dttable.Rows[i]["Amount"]), Math.Abs(remitAmount), Convert.ToInt16(dttable.Rows[i]["GroupId"]), groupTypeCH,
                        dttable.Rows[i]["BillNoPrefix"].ToString(), Convert.ToInt32(dttable.Rows[i]["StartingBillNo"]), dttable.Rows[i]["Narration"].ToString());

                        remitAmount -= feesAmount;
                        break;

                    }


                }

                // Rows of the same group become adjacent. setNextBillNo and saveFeesCollection
                // walk Rows in this order, and saveFeesCollection relies on rows that share a bill
                // number following one another. ToTable copies the sorted view into a new table
                // because setting DefaultView.Sort alone does not reorder Rows.
                dtFeesCollection.DefaultView.Sort = "FeeGrpId";
                dtFeesCollection = dtFeesCollection.DefaultView.ToTable();

                setNextBillNo(dtFeesCollection);

                // Only money left over after every outstanding fee of the installment becomes the
                // fine.
                if (remitAmount > 0)
                {
                    fine = remitAmount;
                }

                // BBPS and gateway values pass through unchanged. saveFeesCollection reads the
                // due-and-concession choice from the static flags.
                saveFeesCollection(admNo, remitDate, fine, dtFeesCollection, BBPS, BBPSGateway);
            }
        }
        /// <summary>
        /// Spreads a partial payment over every outstanding fee of the student, across
        /// installments. Before the first fee of each installment, the fine due on the remittance
        /// date is taken off the remittance. Fees are then paid whole while the remittance covers
        /// them, and the first fee it cannot cover gets the remainder and ends the walk.
        /// </summary>
        public static void fillOnlineFeesCollectionPartial(long admNo, long courseId, long admTypeId, string remitDate, double remitAmount, int PartialPaymentId)
        {
            DataTable dttable = new DataTable();
            DataTable dtFeesCollection = new DataTable();

            double Fine = 0;
            string groupTypeCH = null;
            double fineTotal = 0;
            int instID = 0;

            // Rows come ordered by InstallmentOrder, then FeesOrder, with fully paid fees left
            // out.
            dttable = clsGeneral.getDataTable(getFeesToCollectPartial(courseId, admTypeId, admNo), conSchool);

            if (dttable.Rows.Count > 0)
            {
                #region Datatable Creation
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
                #endregion

                for (int i = 0; i <= dttable.Rows.Count - 1; i++)
                {
                    if (remitAmount <= 0)
                    {
                        break;
                    }

                    if (dttable.Rows[i]["GroupType"].ToString() == gCnstCautionDepositGroup)
                    {

                        groupTypeCH = gCnstNormalGroup;

                    }

                    else
                    {

                        groupTypeCH = dttable.Rows[i]["GroupType"].ToString();
                    }

                    // instID remembers the installment whose fine was last taken, and the rows
                    // arrive grouped by installment, so each installment's fine is deducted once.
                    // Traced: a remittance of 2500, installment one with fees of 1000 and 800 and
                    // a fine of 50, and installment two with a 1000 fee. The fine leaves 2450, the
                    // fees leave 1450 and then 650, and installment two receives 650; fineTotal is
                    // 50.
                    Fine = getFineSync(Convert.ToInt16(dttable.Rows[i]["InstallmentId"]), courseId, remitDate);
                    if (Fine > 0 && instID != Convert.ToInt16(dttable.Rows[i]["InstallmentId"]))
                    {
                        remitAmount -= Fine;
                        instID = Convert.ToInt16(dttable.Rows[i]["InstallmentId"]);
                        fineTotal += Fine;
                    }

                    // Greater-or-equal here, unlike the full-installment path, so an exact match
                    // counts as a whole payment and the walk continues to the next fee.
                    if (remitAmount >= Convert.ToDouble(dttable.Rows[i]["Amount"]))
                    {
                        dtFeesCollection.Rows.Add(i + 1, Convert.ToInt16(dttable.Rows[i]["InstallmentId"]), Convert.ToInt16(dttable.Rows[i]["FeesId"]), Convert.ToDouble(dttable.Rows[i]["Amount"]), Convert.ToInt16(dttable.Rows[i]["GroupId"]), groupTypeCH, dttable.Rows[i]["BillNoPrefix"].ToString(), Convert.ToInt32(dttable.Rows[i]["StartingBillNo"]), dttable.Rows[i]["Narration"].ToString());
                        remitAmount -= Convert.ToDouble(dttable.Rows[i]["Amount"]);
                    }
                    else
                    {
                        // This fee records the remaining amount, which becomes the last detail of
                        // the payment.
                        dtFeesCollection.Rows.Add(i + 1, Convert.ToInt16(dttable.Rows[i]["InstallmentId"]), Convert.ToInt16(dttable.Rows[i]["FeesId"]), remitAmount, Convert.ToInt16(dttable.Rows[i]["GroupId"]), groupTypeCH, dttable.Rows[i]["BillNoPrefix"].ToString(), Convert.ToInt32(dttable.Rows[i]["StartingBillNo"]), dttable.Rows[i]["Narration"].ToString());
                        break;

                    }

                }

                // Grouped by FeeGrpId for the same reasons as in the full-installment path.
                dtFeesCollection.DefaultView.Sort = "FeeGrpId";
                dtFeesCollection = dtFeesCollection.DefaultView.ToTable();

                setNextBillNo(dtFeesCollection);
                // fineTotal is the sum of the fines deducted above, not leftover money.
                // saveFeesCollectionPartial puts it on the first bill and adds it to the imported
                // total.
                saveFeesCollectionPartial(admNo, remitDate, fineTotal, dtFeesCollection, PartialPaymentId);

               
            }

        }
        /// <summary>
        /// Builds, without running it, the query of outstanding fees for one student and
        /// installment. Course schedule rows are adjusted by the student's add-or-less entries and
        /// joined to concession settings valid on the remittance date. The student's own schedule
        /// rows are appended, what was already collected is subtracted, and only group rows with a
        /// non-zero balance are kept. The remittance date text is embedded with style 103, so it
        /// must be in dd/mm/yyyy form.
        /// </summary>
        public static string getFeesToCollect(long courseId, long admTypeId, long admissionNo, long installmentId, string remitdate)
        {

            #region  String Creation

            string Qstr = null;
            string QSt = null;
            string QAolFees = null;
            string QCnMaster = null;

            string QConSet = null;
            string Qsps = null;
            string QCollected = null;
            string QAdv = null;
            string QFade = null;

            #endregion

            //---Fees Structure----

            Qstr = " SELECT unFeesSchedule.FeesId, unFeesMaster.FeesName," + "GroupId, unFeesSchedule.Amount, unFeesSchedule.InstallmentId," + " unInstallmentMaster.InstallmentName,InstallmentOrder, FeesOrder," + " " + " unFeesSchedule.Narration FROM unInstallmentMaster INNER JOIN" + " (unFeesMaster INNER JOIN unFeesSchedule ON " + " unFeesMaster.FeesId = unFeesSchedule.FeesId) ON" + " unInstallmentMaster.InstallmentId " + " = unFeesSchedule.InstallmentId" + " WHERE unFeesSchedule.CourseId=" + courseId + " AND" + " unFeesSchedule.AdmissionTypeId=" + admTypeId + " AND" + " unFeesSchedule.InstallmentId=" + installmentId;

            QSt = " SELECT unStudentFeesSchedule.FeesId, unFeesMaster.FeesName," + "GroupId, unStudentFeesSchedule.Amount, unStudentFeesSchedule.InstallmentId," + " unInstallmentMaster.InstallmentName,InstallmentOrder, FeesOrder,0 as ConcessionAmount,0 as AddConcessionAmt,Null as Expirydate, " + " unStudentFeesSchedule.Narration FROM unInstallmentMaster INNER JOIN" + " (unFeesMaster INNER JOIN unStudentFeesSchedule ON " + " unFeesMaster.FeesId = unStudentFeesSchedule.FeesId) ON" + " unInstallmentMaster.InstallmentId " + "= unStudentFeesSchedule.InstallmentId" + " WHERE unStudentFeesSchedule.AdmissionNo=" + admissionNo + " AND" + " unStudentFeesSchedule.InstallmentId=" + installmentId;

            // Add-or-less entries that are not concessions change the scheduled amount. Entries
            // flagged FeesConcession 'Y' are taken separately below as per-student concession
            // amounts.
            QAolFees = " SELECT FeesId, Amount AS aolAmt, InstallmentId, Narration " + " FROM unStudentFeesAddOrLess WHERE AdmissionNo=" + admissionNo + " AND FeesConcession <> 'Y' " + " AND InstallmentId=" + installmentId;

            QCnMaster = "SELECT FeesId, Amount AS ConcessionAmt, InstallmentId, Narration " + " FROM unStudentFeesAddOrLess WHERE AdmissionNo=" + admissionNo + " AND FeesConcession = 'Y' " + " AND InstallmentId=" + installmentId;

           


            //---Fees Structure----

            //---Collected----


            QCollected = " SELECT unFeesCollectionDet.FeesId, unFeesCollectionDet.InstallmentId, unFeesCollectionDet.Amount,unFeesCollectionDet.ConcessionAmount as ConcessionAmt" + " FROM unFeesCollection INNER JOIN unFeesCollectionDet ON unFeesCollection.BillNoId" + " = unFeesCollectionDet.BillNoId WHERE unFeesCollection.AdmissionNo=" + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N' ";


            // Installments that appear on advance bills. QFade leaves out settlement rows for
            // these installments, since their bill details are already counted in QCollected.
            QAdv = " SELECT unFeesCollectionDet.InstallmentId " + " FROM unFeesCollection INNER JOIN unFeesCollectionDet ON unFeesCollection.BillNoId" + " = unFeesCollectionDet.BillNoId WHERE unFeesCollection.AdmissionNo=" + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N' AND Advance = 'Y'";

            // Collected amounts combine non-cancelled, non-bounced bill details with advance
            // settlements. The GROUP BY that follows gives one paid total and one
            // collected-concession total per fee and installment.
            QFade = " SELECT unFeesAdvanceSettledDet.FeesId, unFeesAdvanceSettledDet.InstallmentId, unFeesAdvanceSettledDet.Amount,0 as ConcessionAmt" + " FROM unFeesAdvanceSettled INNER JOIN unFeesAdvanceSettledDet ON unFeesAdvanceSettled.FeesSettledId" + " = unFeesAdvanceSettledDet.FeesSettledId WHERE unFeesAdvanceSettled.AdmissionNo=" + admissionNo + " AND unFeesAdvanceSettledDet.InstallmentId NOT IN (" + QAdv + " ) ";

            //---Collected----
            QCollected = "SELECT FeesId, InstallmentId, Sum(Amount) AS PAmount,Sum(ConcessionAmt) AS ConcessionAmt FROM (" + QCollected + " UNION ALL " + QFade + ") AS Z1 GROUP BY" + " FeesId, InstallmentId";

            //++Concession

            QConSet = " SELECT   unConcessionSettingDet.ConcessionPer as ConcessionPer, unConcessionSettingDet.ConcessionAmt As AddConcessionAmt, unConcessionSettingDet.ExpiryDate," +
                      "unConcessionSettingFees.FeesId,  unConcessionSetting.InstallmentId  " +
                      "FROM unConcessionSetting INNER JOIN unConcessionSettingDet ON unConcessionSetting.SettingId = unConcessionSettingDet.SettingId " + 
                      "INNER JOIN unConcessionSettingFees ON unConcessionSetting.SettingId = unConcessionSettingFees.SettingId " +
                      "WHERE CourseId=" + courseId + " AND unConcessionSetting.AdmissionTypeId=" + admTypeId + 
                     " AND (unConcessionSettingDet.ExpiryDate >= " + " CONVERT(date,'"+remitdate+"', 103) " +  " OR unConcessionSettingDet.ExpiryDate IS NULL " +")";


            // Each course schedule row gets its add-or-less amount, the student's concession entry
            // and any active concession setting; the add-or-less narration replaces the schedule's
            // narration when present. A fee with more than one matching concession setting yields
            // one row per setting.
            Qsps = "SELECT Q1.FeesId, Q1.FeesName,Q1.GroupId," +
                   "(Q1.Amount + CASE WHEN(Q2.aolAmt IS NULL)" +
                   " THEN 0 ELSE Q2.aolAmt END )" +
                   "  AS Amount, Q1.InstallmentId, Q1.InstallmentName, Q1.InstallmentOrder, Q1.FeesOrder," +
                   " Q3.ConcessionAmt AS ConcessionAmount ," +
                   "Q4.ConcessionPer,Q4.ExpiryDate,  CASE WHEN(Q2.Narration IS NULL) THEN Q1.Narration ELSE Q2.Narration END " +
                   " AS Narration FROM (" + Qstr + ") AS Q1 LEFT JOIN (" + QAolFees + " ) " +
                   " AS Q2 ON (Q1.InstallmentId = Q2.InstallmentId) AND (Q1.FeesId " +
                   " = Q2.FeesId) LEFT JOIN (" + QCnMaster + ") AS Q3 ON" +
                   " (Q1.InstallmentId = Q3.InstallmentId) AND (Q1.FeesId = Q3.FeesId)" +
                   " LEFT JOIN (" + QConSet + ") AS Q4 ON (Q1.InstallmentId = Q4.InstallmentId)" +
                   " AND (Q1.FeesId = Q4.FeesId)";

            // UNION ALL matches columns by position, not by name. QSt's zero AddConcessionAmt
            // lands in ConcessionPer and its NULL Expirydate lands in ExpiryDate, so
            // student-schedule rows carry no percentage concession.
            Qsps = "SELECT * FROM (" + Qsps + " UNION ALL " + QSt + ") AS QQ";
            // Remaining balance, traced: scheduled 1000, already paid 600 and a concession of 100
            // already granted leave an Amount of 300. ConcessionAmount here is the student's
            // concession entry plus concessions already collected, and ExpiryDate becomes
            // dd/mm/yyyy text or NULL.
            Qsps = "SELECT Q1.FeesId, Q1.FeesName,Q1.GroupId, Q1.InstallmentId, Q1.InstallmentName,(CASE WHEN(Q1.ConcessionAmount IS NULL) THEN 0 ELSE Q1.ConcessionAmount END" +
                    " + CASE WHEN(Q2.ConcessionAmt IS NULL) " +
                   " THEN 0 ELSE Q2.ConcessionAmt END)" + 
                   " as ConcessionAmount, ISNULL(Q1.ConcessionPer,0) as ConcessionPer ,CONVERT(VARCHAR(10), Q1.ExpiryDate, 103)as ExpiryDate, (Q1.Amount-CASE WHEN(Q2.PAmount IS NULL)" +
                   " THEN 0 ELSE Q2.PAmount END - CASE WHEN(Q2.ConcessionAmt IS NULL) THEN 0 ELSE Q2.ConcessionAmt END " +
                   ") AS " +
                   " Amount, Q1.InstallmentOrder, Q1.FeesOrder, Q1.Narration FROM (" + Qsps + ") AS Q1 " +
                   "LEFT JOIN ( " + QCollected + " ) AS Q2 ON (Q1.InstallmentId = Q2.InstallmentId) AND (Q1.FeesId" +
                   " = Q2.FeesId)";

            //---Fees After Changed With Collection----

            Qsps = "SELECT Q3.*, GroupType, BillNoPrefix," +
                   "  ISNULL(StartingBillNo,0) AS StartingBillNo FROM" +
                   "  unGroupMaster INNER JOIN (" + Qsps + ") AS Q3 ON " +
                   " unGroupMaster.GroupId = Q3.GroupId WHERE " +
                   " Amount <> 0 ORDER BY Q3.InstallmentOrder, Q3.FeesOrder";



            // The ORDER BY on installment order and then fee order is the order in which
            // fillOnlineFeesCollection pays fees. Rows whose balance is exactly zero are dropped,
            // overpaid rows with a negative balance stay, and a NULL StartingBillNo becomes 0.
            return Qsps;
        }

        /// <summary>
        /// Same outstanding-fees query without any concession handling and without an installment
        /// filter, so a partial payment can run across every installment of the student. Amount is
        /// the scheduled amount plus add-or-less minus what was collected. Only rows whose result
        /// is non-zero are returned, ordered by installment and then by fee order.
        /// </summary>
        public static string getFeesToCollectPartial(long courseId, long admTypeId, long admissionNo)
        {
            #region  String Creation

            string Qstr = null;
            string QSt = null;
            string QAolFees = null;

            string Qsps = null;
            string QCollected = null;
            string QAdv = null;
            string QFade = null;

            #endregion

            //---Fees Structure----

            Qstr = " SELECT unFeesSchedule.FeesId, unFeesMaster.FeesName," + "GroupId, unFeesSchedule.Amount, unFeesSchedule.InstallmentId," + " unInstallmentMaster.InstallmentName,InstallmentOrder, FeesOrder," + " " + " unFeesSchedule.Narration FROM unInstallmentMaster INNER JOIN" + " (unFeesMaster INNER JOIN unFeesSchedule ON " + " unFeesMaster.FeesId = unFeesSchedule.FeesId) ON" + " unInstallmentMaster.InstallmentId " + " = unFeesSchedule.InstallmentId" + " WHERE unFeesSchedule.CourseId=" + courseId + " AND" + " unFeesSchedule.AdmissionTypeId=" + admTypeId;

            QSt = " SELECT unStudentFeesSchedule.FeesId, unFeesMaster.FeesName," + "GroupId, unStudentFeesSchedule.Amount, unStudentFeesSchedule.InstallmentId," + " unInstallmentMaster.InstallmentName,InstallmentOrder, FeesOrder," + " " + " unStudentFeesSchedule.Narration FROM unInstallmentMaster INNER JOIN" + " (unFeesMaster INNER JOIN unStudentFeesSchedule ON " + " unFeesMaster.FeesId = unStudentFeesSchedule.FeesId) ON" + " unInstallmentMaster.InstallmentId " + "= unStudentFeesSchedule.InstallmentId" + " WHERE unStudentFeesSchedule.AdmissionNo=" + admissionNo;

            // Every add-or-less entry is added, concession entries included, because this query
            // has no separate concession column.
            QAolFees = " SELECT FeesId, Amount AS aolAmt, InstallmentId, Narration " + " FROM unStudentFeesAddOrLess WHERE AdmissionNo=" + admissionNo;

            //---Fees Structure----

            //---Collected----

            QCollected = " SELECT unFeesCollectionDet.FeesId, unFeesCollectionDet.InstallmentId, unFeesCollectionDet.Amount" + " FROM unFeesCollection INNER JOIN unFeesCollectionDet ON unFeesCollection.BillNoId" + " = unFeesCollectionDet.BillNoId WHERE unFeesCollection.AdmissionNo=" + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N' ";

            QAdv = " SELECT unFeesCollectionDet.InstallmentId " + " FROM unFeesCollection INNER JOIN unFeesCollectionDet ON unFeesCollection.BillNoId" + " = unFeesCollectionDet.BillNoId WHERE unFeesCollection.AdmissionNo=" + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N' AND Advance = 'Y'";

            QFade = " SELECT unFeesAdvanceSettledDet.FeesId, unFeesAdvanceSettledDet.InstallmentId, unFeesAdvanceSettledDet.Amount" + " FROM unFeesAdvanceSettled INNER JOIN unFeesAdvanceSettledDet ON unFeesAdvanceSettled.FeesSettledId" + " = unFeesAdvanceSettledDet.FeesSettledId WHERE unFeesAdvanceSettled.AdmissionNo=" + admissionNo + " AND unFeesAdvanceSettledDet.InstallmentId NOT IN (" + QAdv + " ) ";

            QCollected = "SELECT FeesId, InstallmentId, Sum(Amount) AS PAmount FROM (" + QCollected + " UNION ALL " + QFade + ") AS Z1 GROUP BY" + " FeesId, InstallmentId";



            Qsps = "SELECT Q1.FeesId, Q1.FeesName,Q1.GroupId," + "(Q1.Amount + isnull(Q2.aolAmt,0))" + " AS Amount, Q1.InstallmentId, Q1.InstallmentName, Q1.InstallmentOrder, Q1.FeesOrder," + " ISNULL (Q2.Narration, Q1.Narration) AS Narration FROM (" + Qstr + ") AS Q1 LEFT JOIN (" + QAolFees + " ) " + "AS Q2 ON (Q1.InstallmentId = Q2.InstallmentId) AND (Q1.FeesId " + "= Q2.FeesId)";

            // The student-specific schedule rows are appended by position; both sides have nine
            // columns.
            Qsps = Qsps + " UNION ALL " + QSt;

            Qsps = "SELECT Q1.FeesId, Q1.FeesName,Q1.GroupId, Q1.InstallmentId, Q1.InstallmentName, ( Q1.Amount-isnull(Q2.PAmount,0))" + " AS Amount, Q1.InstallmentOrder, Q1.FeesOrder, Q1.Narration FROM (" + Qsps + ") " + "AS Q1 LEFT JOIN ( " + QCollected + ") AS Q2 ON (Q1.InstallmentId = Q2.InstallmentId) AND (Q1.FeesId" + " = Q2.FeesId)";

            Qsps = "SELECT Q3.*,GroupType, BillNoPrefix, " + "ISNULL(StartingBillNo,0) AS StartingBillNo FROM " + " unGroupMaster INNER JOIN (" + Qsps + ") AS Q3 ON " + "unGroupMaster.GroupId = Q3.GroupId WHERE " + "Amount <> 0  ";

            Qsps = Qsps + " ORDER BY Q3.InstallmentOrder, Q3.FeesOrder";

            return Qsps;
        }

        /// <summary>
        /// Writes FeeBillNo and FeeBillNoSeries into each row of a prepared fee table. Normal-group
        /// rows share one new number from the general series, or get one per installment when
        /// saveSeparateBill is TRUE. 'B' rows each take a further number from the same counter, and
        /// 'S' rows take the next number of their own group series. No numbers are reserved in the
        /// database here; they become real only when saveFeesCollection inserts them.
        /// </summary>
        public static void setNextBillNo(DataTable dttableFees)
        {
            long nextBillNo;
            long tmpNo = -1;
            long BillNoSeries;
            string grpType;
            long grpId;
            string grpPrefix;
            long startingNo;
            string BillNo;
            string rsBillNo;
            int i;

            bool isSaveSeparateBill = false;

            //normal group bill no gen
            if (isPaymentGatewaySepSeries == true)
            {
                // Next general number, counting only gateway bills when the gateway has its own
                // series. getBillNoSeries also raises it to the misc or bus series when those are
                // shared.
                nextBillNo = getBillNoSeries(-1, gCnstNormalGroup, gFeesBillStartingNo, clsGeneral.GENERAL, gPaymentModePaymentgatewayShort);
            }
            else
            {
                nextBillNo = getBillNoSeries(-1, gCnstNormalGroup, gFeesBillStartingNo, clsGeneral.GENERAL, "");
            }

            // rsBillNo holds the shared number as text, and nextBillNo is stepped back by one so
            // the first increment below lands on the value just computed. Traced with schoolId 12
            // and a next number of 501: rows ordered N, N and then B get 12501, 12501 and 12502,
            // with series 501, 501 and 502.
            rsBillNo = schoolId + Convert.ToString(nextBillNo);
            nextBillNo -= 1;

            for (i = 0; i <= dttableFees.Rows.Count - 1; i++)
            {
                // An empty installment id marks the end of the usable rows.
                if (dttableFees.Rows[i]["FeeInstallmentId"].ToString() == "")
                {
                    break;
                }
                grpType = dttableFees.Rows[i]["FeeGrpType"].ToString();
                grpId = Convert.ToInt32(dttableFees.Rows[i]["FeeGrpId"]);
                grpPrefix = dttableFees.Rows[i]["FeePrefix"].ToString();
                startingNo = Convert.ToInt32(dttableFees.Rows[i]["FeeStartNo"]);

                switch (grpType)
                {

                    // Normal rows leave the switch and are numbered after it; every other case
                    // finishes its row inside the switch and continues.
                    case gCnstNormalGroup:
                        break;

                    case gCnstSeparateBillGroup:
                        // Each 'B' row advances the shared counter, so two such rows get two
                        // different bills.
                        nextBillNo += 1;
                        if (isPaymentGatewaySepSeries == true)
                        {
                            BillNo = gPaymentGatewayPrefix + schoolId + Convert.ToString(nextBillNo);
                        }
                        else
                        {
                            BillNo = schoolId + Convert.ToString(nextBillNo);
                        }
                        BillNoSeries = nextBillNo;
                        dttableFees.Rows[i]["FeeBillNo"] = BillNo;
                        dttableFees.Rows[i]["FeeBillNoSeries"] = BillNoSeries;
                        continue;

                    case gCnstSeparateSeriesGroup:
                        if (isPaymentGatewaySepSeries == true)
                        {
                            // Series groups count their own bills through grpId and start from the
                            // group's StartingBillNo. The number is prefixed with the group's
                            // BillNoPrefix instead of the school id.
                            BillNoSeries = getBillNoSeries(grpId, grpType, startingNo, clsGeneral.GENERAL, gPaymentModePaymentgatewayShort);
                            BillNo = gPaymentGatewayPrefix + grpPrefix + Convert.ToString(BillNoSeries);
                        }
                        else
                        {
                            BillNoSeries = getBillNoSeries(grpId, grpType, startingNo, clsGeneral.GENERAL, "");
                            BillNo = grpPrefix + Convert.ToString(BillNoSeries);
                        }
                        dttableFees.Rows[i]["FeeBillNo"] = BillNo;
                        dttableFees.Rows[i]["FeeBillNoSeries"] = BillNoSeries;
                        continue;



                    // Any other group type gets no number, and its bill fields stay null.
                    default:
                        continue;

                }
                //separate Bill
                if (saveSeparateBill == "TRUE")
                {
                    //To avoid duplicate inserts
                    if (tmpNo != (long)dttableFees.Rows[i]["FeeInstallmentId"])
                    {
                        // With separate bills per installment, the counter moves only when the
                        // installment id differs from the previous row's, so consecutive rows of
                        // one installment share a bill.
                        nextBillNo += 1;
                        tmpNo = (long)dttableFees.Rows[i]["FeeInstallmentId"];
                    }

                    if (isPaymentGatewaySepSeries == true)
                    {
                        BillNo = gPaymentGatewayPrefix + Convert.ToString(nextBillNo);
                    }
                    else
                    {
                        BillNo = schoolId + Convert.ToString(nextBillNo);
                    }
                        BillNoSeries = nextBillNo;
                }
                //one Bill
                else
                {
                    // Single-bill mode: the counter advances only for the first normal row, and
                    // later normal rows reuse the number. Without a gateway series the text comes
                    // from rsBillNo; with one it is the gateway prefix followed by the number,
                    // with no school id.
                    if (isSaveSeparateBill == false)
                    {
                        nextBillNo += 1;
                        isSaveSeparateBill = true;
                    }
                    if (isPaymentGatewaySepSeries == true)
                    {
                        BillNo = gPaymentGatewayPrefix + Convert.ToString(nextBillNo);
                    }
                    else
                    {
                        BillNo = rsBillNo;
                    }
                    BillNoSeries = nextBillNo;



                }
                dttableFees.Rows[i]["FeeBillNo"] = BillNo;
                dttableFees.Rows[i]["FeeBillNoSeries"] = BillNoSeries;
            }

        }

        /// <summary>
        /// Writes the bills described by a numbered fee table in one transaction on conSchool. A
        /// bill number not yet in unFeesCollection gets a master row and an unFeesBillNo row, and
        /// every table row then adds a detail line under the most recently inserted master. The
        /// fine goes only on the first master written. Any exception is logged, the transaction is
        /// rolled back, and the exception is rethrown to the caller.
        /// </summary>
        public static void saveFeesCollection(long admNo, string remitDate, double fine, DataTable dtFeesCollection, int BBPS, string BBPSGateway)
        {
            try
            {
                int i = 0;
                string strQry = null;
                long billNoId = 0;
                long BillNoCode = 0;
                long gatewayId = 0;
                bool isSaveFees = false;



                // BillNoCode is read before BeginTransaction because getNewId called without a
                // transaction cannot run on a connection that holds an open local transaction.
                // Every bill from this remittance shares the code.
                BillNoCode = getNewId("BillNoCode", "unFeesCollection");

                // Starts the shared transaction. transObStatus tells the catch block that there is
                // something to roll back.
                transObj = conSchool.BeginTransaction();
                transObStatus = true;

                for (i = 0; i <= dtFeesCollection.Rows.Count - 1; i++)
                {
                    if (dtFeesCollection.Rows[i]["FeeInstallmentId"].ToString() == "")
                    {
                        break;
                    }

                    // The existence check runs inside the transaction, so a master inserted for an
                    // earlier row is seen and later rows with the same number are attached to it
                    // as details.
                    if (!isExistFeesBill(dtFeesCollection.Rows[i]["FeeBillNo"].ToString(), transObj))
                    {
                        // The fine is charged once: after the first master row, every later master
                        // gets 0.
                        if (isSaveFees == true)
                        {
                            fine = 0;
                        }

                        //saveFeesCollectionMaster
                        billNoId = getNewId("BillNoId", "unFeesCollection", conSchool, transObj);

                        // A gateway name is looked up inside the transaction; a name that is not
                        // found gives 0.
                        if(BBPSGateway != null)
                        {
                            gatewayId = getBBPSGatewayId(BBPSGateway, transObj);
                        }
                        // The static flag set by loadFeesFromSections picks the column list, and
                        // BBPS bills also store the BBPS value and gateway id. Both variants write
                        // 0 for Discount, AmtPaid and Balance, 1 for UserId, 'N' for Advance and
                        // BouncedCheque, and 'P' for ByCheque.
                        if (gCnstisBBPS == true)
                        {
                            strQry = " INSERT INTO unFeesCollection (BillNoid,BillNoCode,BillNo, ColDate,AdmissionNo,Fine,Discount,BillNoSeries,AmtPaid,Balance,UserId,Advance, BouncedCheque,ByCheque,IsBBPS,BBPSGatewayId) VALUES (" + billNoId + "," + BillNoCode + ",'" + dtFeesCollection.Rows[i]["FeeBillNo"] + "'," + "CONVERT(DATE,'" + remitDate + "',103)," + admNo + "," + fine + "," + 0 + ",'" + dtFeesCollection.Rows[i]["FeeBillNoSeries"] + "'," + 0 + "," +
                                    0 + "," + 1 + ",'N','N','P'," + BBPS + ",'" + gatewayId + "')";
                        }
                        else
                        {
                            strQry = " INSERT INTO unFeesCollection (BillNoid,BillNoCode,BillNo, ColDate,AdmissionNo,Fine,Discount,BillNoSeries,AmtPaid,Balance,UserId,Advance, BouncedCheque,ByCheque) VALUES (" + billNoId + "," + BillNoCode + ",'" + dtFeesCollection.Rows[i]["FeeBillNo"] + "'," + "CONVERT(DATE,'" + remitDate + "',103)," + admNo + "," + fine + "," + 0 + ",'" + dtFeesCollection.Rows[i]["FeeBillNoSeries"] + "'," + 0 + "," +
                                  0 + "," + 1 + ",'N','N','P')";
                        }

                        
                        


                        new SqlCommand(strQry, conSchool, transObj).ExecuteNonQuery();

             

                        // Records the number in unFeesBillNo as well, in the same transaction.
                        strQry = "INSERT INTO unFeesBillNo (BillNo) VALUES ( '" + dtFeesCollection.Rows[i]["FeeBillNo"] + "')";
                        new SqlCommand(strQry, conSchool, transObj).ExecuteNonQuery();
                        isSaveFees = true;
                    }


                    // Due-and-concession rows also store DueAmt, the concession total, the
                    // percentage and the extra amount computed in fillOnlineFeesCollection.
                    if (gCnstisDueandConcession == true)
                    {
                        strQry = " INSERT INTO unFeesCollectionDet (BillNoId,InstallmentId,FeesId,Amount,Narration,DueAmt,ConcessionAmount,ConcessionPer,AddConcessionAmt)" +
                                      " VALUES (" + billNoId + "," + dtFeesCollection.Rows[i]["FeeInstallmentId"] + "," +
                                     dtFeesCollection.Rows[i]["FeeFeesId"] + "," + dtFeesCollection.Rows[i]["FeesAmount"] + ",'" +
                                     dtFeesCollection.Rows[i]["FeeNarration"] + "',"+ dtFeesCollection.Rows[i]["DueAmt"] + ","+ dtFeesCollection.Rows[i]["ConcessionAmount"] + "," + dtFeesCollection.Rows[i]["ConcessionPer"] + "," + dtFeesCollection.Rows[i]["AddConcessionAmt"] +")";

                    }
                    else
                    {
                        strQry = " INSERT INTO unFeesCollectionDet (BillNoId,InstallmentId,FeesId,Amount,Narration)" +
                                      " VALUES (" + billNoId + "," + dtFeesCollection.Rows[i]["FeeInstallmentId"] + "," +
                                     dtFeesCollection.Rows[i]["FeeFeesId"] + "," + dtFeesCollection.Rows[i]["FeesAmount"] + ",'" +
                                     dtFeesCollection.Rows[i]["FeeNarration"] + "')";
                    }

                   
                    // Each detail uses the billNoId of the last master inserted in this call,
                    // which is why rows that share a number must be adjacent.
                    new SqlCommand(strQry, conSchool, transObj).ExecuteNonQuery();



                }
                // Commit clears transObStatus, so a later failure elsewhere does not try to roll
                // back this finished transaction.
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
            catch (Exception ex)
            {
                AppendLine(filePath, ex.Message);
                // Rolls back only while the transaction is still pending, then rethrows.
                // getOnlineCollection has no catch, so the run stops here.
                if (transObStatus)
                {
                    transObj.Rollback();
                }
                throw;
            }
        }

        /// <summary>
        /// Maps a gateway name to unBBPSGateway.GatewayId, doubling single quotes so that names
        /// containing apostrophes still match. A null name becomes an empty string, and no match
        /// returns 0. The optional transaction lets the lookup run while a save is in progress on
        /// conSchool.
        /// </summary>
        public static long getBBPSGatewayId(string BBPSGateway, SqlTransaction sqlTran = null)
        {
            string strQry = null;
            DataTable dttable = new DataTable();

            strQry = "SELECT GatewayId FROM unBBPSGateway WHERE GatewayName = '" + (BBPSGateway ?? "").Replace("'", "''") + "'";

            dttable = clsGeneral.getDataTable(strQry, conSchool, sqlTran);
            if (dttable.Rows.Count > 0)
            {
                return Convert.ToInt32(dttable.Rows[0]["GatewayId"]);
            }

            return 0;
        }
        /// <summary>
        /// Saves a partial payment like saveFeesCollection, without BBPS or concession columns, and
        /// then records the import. The amounts of all detail rows are summed.
        /// unImportPartialPayment gets that sum plus the fine under the portal's PartialPaymentId,
        /// and the last master bill gets the sum as NetAmount along with the new ImportId.
        /// </summary>
        public static void saveFeesCollectionPartial(long admNo, string remitDate, double fine, DataTable dtFeesCollection, int PartialPaymentId)
        {
            try
            {
                int i = 0;
                string strQry = null;
                long billNoId = 0;
                long rsImpId = 0;
                long BillNoCode = 0;
                bool isSaveFees = false;
                double prepaid = 0;
                double TotalPaidAmount = 0;
                double Totamt = 0;
                // The fine is copied before the loop sets it to zero for later bills, so the
                // imported total still includes it.
                double importFine = fine;

                // Read before the transaction for the same reason as in saveFeesCollection; every
                // bill of this payment shares the code.
                BillNoCode = getNewId("BillNoCode", "unFeesCollection");

                transObj = conSchool.BeginTransaction();
                transObStatus = true;

                for (i = 0; i <= dtFeesCollection.Rows.Count - 1; i++)
                {
                    prepaid = 0;
                    if (dtFeesCollection.Rows[i]["FeeInstallmentId"].ToString() == "")
                    {
                        break;
                    }

                    if (!isExistFeesBill(dtFeesCollection.Rows[i]["FeeBillNo"].ToString(), transObj))
                    {
                        if (isSaveFees == true)
                        {
                            fine = 0;
                        }

                        //saveFeesCollectionMaster
                        billNoId = getNewId("BillNoId", "unFeesCollection", conSchool, transObj);

                        strQry = " INSERT INTO unFeesCollection (BillNoid,BillNoCode,BillNo, ColDate,AdmissionNo,Fine,Discount,BillNoSeries,AmtPaid,Balance,UserId,Advance, BouncedCheque,ByCheque) VALUES (" + billNoId + "," + BillNoCode + ",'" + dtFeesCollection.Rows[i]["FeeBillNo"] + "'," + "CONVERT(DATE,'" + remitDate + "',103)," + admNo + "," + fine + "," + 0 + ",'" + dtFeesCollection.Rows[i]["FeeBillNoSeries"] + "'," + 0 + "," +
                                      0 + "," + 1 + ",'N','N','P')";

                        new SqlCommand(strQry, conSchool, transObj).ExecuteNonQuery();

                        strQry = "INSERT INTO unFeesBillNo (BillNo) VALUES ( '" + dtFeesCollection.Rows[i]["FeeBillNo"] + "')";
                        new SqlCommand(strQry, conSchool, transObj).ExecuteNonQuery();
                        isSaveFees = true;
                    }

                    strQry = " INSERT INTO unFeesCollectionDet (BillNoId,InstallmentId,FeesId,Amount,Narration)" +
                                  " VALUES (" + billNoId + "," + dtFeesCollection.Rows[i]["FeeInstallmentId"] + "," +
                                 dtFeesCollection.Rows[i]["FeeFeesId"] + "," + dtFeesCollection.Rows[i]["FeesAmount"] + ",'" +
                                 dtFeesCollection.Rows[i]["FeeNarration"] + "')";
                    new SqlCommand(strQry, conSchool, transObj).ExecuteNonQuery();

                    prepaid = Convert.ToDouble(dtFeesCollection.Rows[i]["FeesAmount"]);

                    TotalPaidAmount = TotalPaidAmount + prepaid;
                }



                //#PartialPayment
                rsImpId = getNewId("ImportId", "unImportPartialPayment", conSchool, transObj);

                // Traced: details of 1000 and 450 with a fine of 50 give an import Amount of 1500
                // and a NetAmount of 1450.
                Totamt = TotalPaidAmount + importFine;

                // This row is what isExistPartialPayment finds on later runs. It is inserted even
                // when the table had no rows to save; in that case no bill exists and billNoId is
                // still 0.
                strQry = " INSERT INTO unImportPartialPayment (ImportId,PartialPaymentId,AdmissionNo,Amount) " + 
                    " VALUES (" + rsImpId + "," + PartialPaymentId + ","+ admNo + "," + Totamt + ")";
                new SqlCommand(strQry, conSchool, transObj).ExecuteNonQuery();

                // Only the bill inserted last gets NetAmount and ImportId. When the payment was
                // split over several bill numbers, the earlier bills get neither.
                strQry = " UPDATE unFeesCollection SET NetAmount = "+ TotalPaidAmount +",ImportId = "+ rsImpId +" WHERE BillNoId = "+ billNoId +"";
                new SqlCommand(strQry, conSchool, transObj).ExecuteNonQuery();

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
            catch (Exception ex)
            {
                if (transObStatus)
                {
                    transObj.Rollback();
                }
                AppendLine(filePath, "Error While Saving : " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// True when any unFeesCollection row has exactly this bill number. The caller passes its
        /// transaction, so uncommitted inserts from the same save are visible and the command is
        /// accepted on the connection.
        /// </summary>
        public static bool isExistFeesBill(string billNo, SqlTransaction sqlTran = null)
        {
            string strQry = null;
            DataTable dttable = new DataTable();

            strQry = "SELECT 1 FROM unFeesCollection WHERE BillNo = '" + billNo + "'";

            dttable = clsGeneral.getDataTable(strQry, conSchool, sqlTran);
            if (dttable.Rows.Count > 0)
            {
                return true;
            }

            return false;

        }
        /// <summary>
        /// True when the portal payment id is already recorded in unImportPartialPayment, the
        /// marker written by saveFeesCollectionPartial.
        /// </summary>
        public static bool isExistPartialPayment(int PartialPaymentId, SqlTransaction sqlTran = null)
        {
            string strQry = null;
            DataTable dttable = new DataTable();

            strQry = "SELECT 1 FROM unImportPartialPayment WHERE PartialPaymentId = " + PartialPaymentId + "" +"";

            dttable = clsGeneral.getDataTable(strQry, conSchool, sqlTran);
            if (dttable.Rows.Count > 0)
            {
                return true;
            }

            return false;

        }
        /// <summary>
        /// Bus counterpart, checking unImportBusPartialPayment, which saveBusFeesCollection fills.
        /// </summary>
        public static bool isExistBusPartialPayment(int PartialPaymentId, SqlTransaction sqlTran = null)
        {
            string strQry = null;
            DataTable dttable = new DataTable();

            strQry = "SELECT 1 FROM unImportBusPartialPayment WHERE PartialPaymentId = " + PartialPaymentId + "" + "";

            dttable = clsGeneral.getDataTable(strQry, conSchool, sqlTran);
            if (dttable.Rows.Count > 0)
            {
                return true;
            }

            return false;

        }
        /// <summary>
        /// Returns the next bill number for a group series or for the general, misc or bus form. It
        /// always queries all three series. For grpId -1 it then raises the form's own number to
        /// whichever of the others are configured as shared. Traced for the general form with next
        /// numbers of 120 general, 130 misc and 90 bus, misc shared and bus separate: the result is
        /// 130.
        /// </summary>
        public static long getBillNoSeries(long grpId = -1, string grpType = "N", long startingNo = 1, string feesForm = "GEN", string paymentmode = "", bool isNegatePaymentMode = false)
        {
            long generalBillNo = 0;
            long miscBillNo = 0;
            long busBillNo = 0;

            generalBillNo = getGeneralFeesSeries(grpId, grpType, startingNo, paymentmode, isNegatePaymentMode);
            miscBillNo = getMiscBillNoSeries(paymentmode, isNegatePaymentMode);
            busBillNo = getBusBillNoSeries(paymentmode, isNegatePaymentMode);

            // A real group id means a separate-series group, whose number is the group series
            // alone.
            if (grpId == -1)
            {
                switch (feesForm)
                {
                    case clsGeneral.GENERAL:
                        // A series counts as shared only when the setting reads exactly FALSE; any
                        // other value counts as separate.
                        if (gDiffMiscSeries == "FALSE")
                        {
                            if (miscBillNo > generalBillNo)
                            {
                                generalBillNo = miscBillNo;
                            }
                        }
                        if (gDiffBusSeries == "FALSE")
                        {
                            if (busBillNo > generalBillNo)
                            {
                                generalBillNo = busBillNo;
                            }
                        }
                        break;
                    // Misc form: with a shared misc series it takes the largest of general, misc
                    // and shared bus; with a separate one it uses the misc number alone. The bus
                    // form below mirrors this.
                    case clsGeneral.MISC:
                        if (gDiffMiscSeries == "FALSE")
                        {
                            if (miscBillNo > generalBillNo)
                            {
                                generalBillNo = miscBillNo;
                            }
                            if (gDiffBusSeries == "FALSE")
                            {
                                if (busBillNo > generalBillNo)
                                {
                                    generalBillNo = busBillNo;
                                }
                            }
                        }
                        else
                        {
                            generalBillNo = miscBillNo;
                        }
                        break;
                    case clsGeneral.BUS:
                        if (gDiffBusSeries == "FALSE")
                        {
                            if (busBillNo > generalBillNo)
                            {
                                generalBillNo = busBillNo;
                            }
                            if (gDiffMiscSeries == "FALSE")
                            {
                                if (miscBillNo > generalBillNo)
                                {
                                    generalBillNo = miscBillNo;
                                }
                            }
                        }
                        else
                        {
                            generalBillNo = busBillNo;
                        }
                        break;
                }
            }
            return generalBillNo;
        }

        /// <summary>
        /// Computes MAX(BillNoSeries)+1 over posted and temporary fee bills, either across every
        /// group except separate-series ones or within one separate-series group, optionally
        /// filtered on ByCheque. When neither table has a matching bill the value is 1, and the
        /// starting number is returned instead.
        /// </summary>
        public static long getGeneralFeesSeries(long grpId = -1, string grpType = "N", long startingNo = 1, string paymentmode = "", bool isNegatePaymentMode = false)
        {

            long generalBillNo = 0;
            long tempBillNo = 0;
            string strPaymode;
            // Only separate-series groups keep the caller's starting number; every other call uses
            // gFeesBillStartingNo.
            if (grpType != gCnstSeparateSeriesGroup)
            {
                startingNo = gFeesBillStartingNo;
            }
            // An empty mode adds no filter. Otherwise ByCheque must equal the mode, or differ from
            // it when isNegatePaymentMode is set. The table expression passed to getNewId carries
            // the joins and this WHERE text, because getNewId places it after FROM unchanged.
            if (paymentmode == "")
            {
                strPaymode = " ";
            }
            else if (isNegatePaymentMode)
            {
                strPaymode = " AND ByCheque <> " + clsGeneral.strSQL(paymentmode);
            }
            else
            {
                strPaymode = " AND ByCheque=" + clsGeneral.strSQL(paymentmode);
            }
            if (grpId == -1)
            {
                generalBillNo = getNewId("BillNoSeries", "((unFeesCollection INNER JOIN unFeesCollectionDet ON unFeesCollection.BillNoId = unFeesCollectionDet.BillNoId) INNER JOIN unFeesMaster ON unFeesCollectionDet.FeesId = unFeesMaster.FeesId) INNER JOIN unGroupMaster ON unFeesMaster.GroupId =  unGroupMaster.GroupId WHERE unGroupMaster.GroupType<> " + clsGeneral.strSQL(gCnstSeparateSeriesGroup) + strPaymode);

                tempBillNo = getNewId("BillNoSeries", "((unTempFeesCollection INNER JOIN unTempFeesCollectionDet ON unTempFeesCollection.BillNoId = unTempFeesCollectionDet.BillNoId) INNER JOIN unFeesMaster ON unTempFeesCollectionDet.FeesId = unFeesMaster.FeesId) INNER JOIN unGroupMaster ON unFeesMaster.GroupId =  unGroupMaster.GroupId WHERE unGroupMaster.GroupType<> " + clsGeneral.strSQL(gCnstSeparateSeriesGroup) + strPaymode);

            }
            else
            {
                generalBillNo = getNewId("BillNoSeries", "((unFeesCollection INNER JOIN unFeesCollectionDet ON unFeesCollection.BillNoId = unFeesCollectionDet.BillNoId) INNER JOIN unFeesMaster ON unFeesCollectionDet.FeesId = unFeesMaster.FeesId) INNER JOIN unGroupMaster ON unFeesMaster.GroupId =  unGroupMaster.GroupId WHERE unGroupMaster.GroupType = " + clsGeneral.strSQL(gCnstSeparateSeriesGroup) + " AND unGroupMaster.GroupId = " + grpId + strPaymode);

                tempBillNo = getNewId("BillNoSeries", "((unTempFeesCollection INNER JOIN unTempFeesCollectionDet ON unTempFeesCollection.BillNoId = unTempFeesCollectionDet.BillNoId) INNER JOIN unFeesMaster ON unTempFeesCollectionDet.FeesId = unFeesMaster.FeesId) INNER JOIN unGroupMaster ON unFeesMaster.GroupId =  unGroupMaster.GroupId WHERE unGroupMaster.GroupType = " + clsGeneral.strSQL(gCnstSeparateSeriesGroup) + " AND unGroupMaster.GroupId = " + grpId + strPaymode);

            }
            // The temporary tables are counted too, so numbers already held there are not handed
            // out again.
            if (tempBillNo > generalBillNo)
            {
                generalBillNo = tempBillNo;
            }
            // A value of 1 means there is no matching bill yet. Traced: no bills and a starting
            // number of 1001 give 1001; with a bill at 1001 already, the result is 1002.
            if (generalBillNo == 1)
            {
                generalBillNo = startingNo;
            }
            return generalBillNo;
        }

        /// <summary>
        /// Next number of the misc series over unMiscFeesCollection and its temporary table. The
        /// starting number replaces 1 only when the misc series is configured as separate; in
        /// shared mode an empty misc series returns 1.
        /// </summary>
        public static long getMiscBillNoSeries(string paymentmode, bool isNegatePaymentMode = false)
        {
            long miscBillNo = 0;
            long tempBillNo = 0;
            string strPaymode;
            if (paymentmode == "")
            {
                // Here the mode filter starts its own WHERE clause, because the table expression
                // has no other condition.
                strPaymode = "";
            }
            else if (isNegatePaymentMode)
            {
                strPaymode = " WHERE ByCheque <> " + clsGeneral.strSQL(paymentmode);
            }
            else
            {
                strPaymode = " WHERE ByCheque=" + clsGeneral.strSQL(paymentmode);
            }
            miscBillNo = getNewId("BillNoSeries", "unMiscFeesCollection" + strPaymode);



            tempBillNo = getNewId("BillNoSeries", "unTempMiscFeesCollection" + strPaymode);

            if (tempBillNo > miscBillNo)
            {
                miscBillNo = tempBillNo;
            }
            if (miscBillNo == 1 && gDiffMiscSeries == "TRUE")
            {
                miscBillNo = gMiscBillStartingNo;
            }
            return miscBillNo;
        }

        /// <summary>
        /// Next bus number: the largest MAX(BillNoSeries)+1 of the student bus, temporary bus and
        /// staff bus tables. Traced with 45, 52 and 50, the result is 52. As with misc, the
        /// configured starting number replaces 1 only when the bus series is separate.
        /// </summary>
        public static long getBusBillNoSeries(string paymentmode = "", bool isNegatePaymentMode = false)
        {
            long busBillNo = 0;
            long tempBillNo = 0;
            long staffBusBillNo = 0;
            string strPaymode;
            if (paymentmode != "")
            {
                if (isNegatePaymentMode)
                {
                    strPaymode = " WHERE ByCheque <> " + clsGeneral.strSQL(paymentmode);
                }
                else
                {
                    strPaymode = " WHERE ByCheque=" + clsGeneral.strSQL(paymentmode);
                }
            }
            else
            {
                strPaymode = "";
            }
            busBillNo = getNewId("BillNoSeries", "unBusFeesCollection " + strPaymode);
            tempBillNo = getNewId("BillNoSeries", "unTempBusFeesCollection " + strPaymode);
            staffBusBillNo = getNewId("BillNoSeries", "unStaffBusFeesCollection " + strPaymode);
            if (tempBillNo > busBillNo)
            {
                if (tempBillNo > staffBusBillNo)
                {
                    busBillNo = tempBillNo;
                }
                else
                {
                    busBillNo = staffBusBillNo;
                }
            }
            else if (staffBusBillNo > busBillNo)
            {
                busBillNo = staffBusBillNo;
            }
            if (busBillNo == 1 && gDiffBusSeries == "TRUE")
            {
                busBillNo = gBusBillStartingNo;
            }
            return busBillNo;
        }

        /// <summary>
        /// Returns MAX(fldnm)+1 from tableName, or 1 when there are no rows. tableName is placed
        /// after FROM as it is, so callers can pass joins and a WHERE clause. The command runs on
        /// conSchool, and a given transaction is attached to it, which ADO.NET requires while a
        /// local transaction is open on that connection.
        /// </summary>
        public static long getNewId(string fldnm, string tableName, SqlConnection conVal = null, object tranOb = null)
        {
            string strQry;
            SqlCommand com;
            strQry = "SELECT ISNULL(MAX(" + fldnm + "),0) + 1 FROM " + tableName;
            if (conVal != null)
            {
                com = new SqlCommand(strQry, conSchool);
            }
            else
            {
                com = new SqlCommand(strQry, conSchool);
            }
            if (tranOb != null)
            {
                com.Transaction = (SqlTransaction)tranOb;
            }
            // Convert.ToInt32 throws if the next id goes beyond the int range.
            return Convert.ToInt32(com.ExecuteScalar());
        }

        /// <summary>
        /// Posts the staged ordinary bus payments of one installation, one bill per row, through
        /// saveBusbill. A NULL BBPS column marks a plain nine-field row; rows with BBPS pass the
        /// value and the gateway name along.
        /// </summary>
        private static void loadBusFromSections(long schoolId, long installationId, string dbLocation)
        {
            SqlCommand cmd = new SqlCommand(" SELECT InstallationId, AdmissionNo, InstallmentId, AdmissionNoActual, Name, Standard, InstallmentName, Amount,CONVERT(DATE,ColDate,103) as ColDate,BBPS,BBPSGateway FROM TMPBusFeesSync " + " WHERE InstallationId = " + installationId, clsConnection.conSqlRegLog);
            SqlDataAdapter oda = new SqlDataAdapter(cmd);
            var dst = new DataSet();
            oda.Fill(dst);
            oda.Dispose();




            if (dst.Tables[0].Rows.Count > 0)
            {
                makeConnection(schoolId, dbLocation);
                initSectionParameters();

                for (int i = 0; i < dst.Tables[0].Rows.Count; i++)
                {
                    // Only gCnstisNormal is set here. saveBusbill takes the BBPS values as
                    // arguments and does not read the static flags.
                    gCnstisNormal = Convert.IsDBNull(dst.Tables[0].Rows[i]["BBPS"]);
                    if (gCnstisNormal)
                    {
                        saveBusbill(Convert.ToInt32(dst.Tables[0].Rows[i]["AdmissionNo"]), dst.Tables[0].Rows[i]["ColDate"].ToString(), Convert.ToInt32(dst.Tables[0].Rows[i]["InstallmentId"]), Convert.ToDouble(dst.Tables[0].Rows[i]["Amount"]));
                    }
                    else
                    {
                        saveBusbill(Convert.ToInt32(dst.Tables[0].Rows[i]["AdmissionNo"]), dst.Tables[0].Rows[i]["ColDate"].ToString(), Convert.ToInt32(dst.Tables[0].Rows[i]["InstallmentId"]), Convert.ToDouble(dst.Tables[0].Rows[i]["Amount"]),Convert.ToInt32(dst.Tables[0].Rows[i]["BBPS"]), Convert.ToString(dst.Tables[0].Rows[i]["BBPSGateway"]));
                    }
                }
            }
        }
        /// <summary>
        /// Posts the staged partial bus payments of one installation. PartialPaymentIds already
        /// recorded in unImportBusPartialPayment are skipped, and each new one is handed to
        /// getCourseIdPartialBus.
        /// </summary>
        private static void loadBusFromSectionsPartial(long schoolId, long installationId, string dbLocation)
        {
            SqlCommand cmd = new SqlCommand(" SELECT InstallationId, AdmissionNo, AdmissionNoActual, Name, Standard, Amount,  CONVERT(DATE,ColDate,103) as ColDate,PartialPaymentId FROM TMPBusFeesSync " + " WHERE InstallationId = " + installationId + " ORDER BY InstallmentId, ColDate, AdmissionNoActual", clsConnection.conSqlRegLog);
            SqlDataAdapter oda = new SqlDataAdapter(cmd);
            var dst = new DataSet();
            oda.Fill(dst);
            oda.Dispose();

            if (dst.Tables[0].Rows.Count > 0)
            {
                makeConnection(schoolId, dbLocation);
                initSectionParameters();

                for (int i = 0; i < dst.Tables[0].Rows.Count; i++)
                {
                    if (!isExistBusPartialPayment(Convert.ToInt32(dst.Tables[0].Rows[i]["PartialPaymentId"]), transObj))
                    {
                        getCourseIdPartialBus(Convert.ToInt32(dst.Tables[0].Rows[i]["AdmissionNo"]), dst.Tables[0].Rows[i]["ColDate"].ToString(), Convert.ToDouble(dst.Tables[0].Rows[i]["Amount"]), Convert.ToInt32(dst.Tables[0].Rows[i]["PartialPaymentId"]));
                    }
                }
            }



        }

        /// <summary>
        /// Saves one bus payment for one month as a single bill. It builds the bill number and
        /// reads the student's bus dues; when the month still has a positive balance, it inserts a
        /// master row and one detail in a transaction, storing any amount above the balance as
        /// Fine. If the month is not found or is already paid, the transaction is opened and
        /// committed with nothing written.
        /// </summary>
        private static void saveBusbill(long adminNo, string remitDate, long installmentId, double remitAmount,int BBPS = 0, string BBPSGateway = null)
        {
            long busStopId;
            long billNoId;
            string ONLINENO;
            string strQry;
            double pendingamt;
            double fine = 0;

            long gatewayId = 0;

            // The number comes from the bus form of getBillNoSeries, so it follows the general
            // series when the bus series is configured as shared.
            if (isPaymentGatewaySepSeries == true)
            {
                ONLINENO = getBillNoSeries(-1, gCnstNormalGroup, gFeesBillStartingNo, clsGeneral.BUS, gPaymentModePaymentgatewayShort).ToString();
            }
            else
            {
                ONLINENO = getBillNoSeries(-1, gCnstNormalGroup, gFeesBillStartingNo, clsGeneral.BUS, "").ToString();

            }
            string BillNo;
            // A separate bus series adds B after any gateway prefix and before the school id,
            // keeping these numbers apart from fee bills with the same series value.
            if (gDiffBusSeries == "TRUE")
            {
                if (isPaymentGatewaySepSeries == true)
                {
                    BillNo = gPaymentGatewayPrefix + "B" + schoolId + ONLINENO;
                }
                else
                {
                    BillNo = "B" + schoolId + ONLINENO;
                }
            }
            else
            {
                if (isPaymentGatewaySepSeries == true)
                {
                    BillNo = gPaymentGatewayPrefix + schoolId + ONLINENO;
                }
                else
                {
                    BillNo = schoolId + ONLINENO;
                }
            }
            DataTable dttable = new DataTable();
            // The dues are read before BeginTransaction. busFeesToPay and getDataTable are called
            // here with no transaction, so they have to run while the connection has none open.
            busStopId = getBusStopId(adminNo);
            dttable = clsGeneral.getDataTable(busFeesToPay(adminNo, busStopId), conSchool);

            // Picks the row for the month being paid. Indexes 4 and 5 are Amount and Paid in the
            // column order of busFeesToPay's final SELECT, so changing that SELECT changes what is
            // read here.
            DataRow[] rsBus = dttable.Select("MonthId =" + installmentId);

            transObj = conSchool.BeginTransaction();
            transObStatus = true;

            if (rsBus.Length != 0 && Convert.ToDouble(rsBus[0][4]) - Convert.ToDouble(rsBus[0][5]) > 0)
            {
                // Traced: Amount 600, Paid 200 and a remittance of 450 give a pendingamt of 400
                // and a Fine of 50.
                pendingamt = (Convert.ToDouble(rsBus[0][4]) - Convert.ToDouble(rsBus[0][5]));
                if (remitAmount > pendingamt)
                {
                    fine = remitAmount - pendingamt;
                }


                if (BBPSGateway != null)
                {
                    gatewayId = getBBPSGatewayId(BBPSGateway, transObj);
                }
                billNoId = getNewId("BillNoId", "unBusFeesCollection", conSchool, transObj);
                // The stop id is read again inside the transaction. getBusStopId returns 0 when
                // the student has no stop or is listed in unStudentsAvoided.
                busStopId = getBusStopId(adminNo, transObj);
                // BillNoSeries is the series number written without quotes. BBPS and the gateway
                // id are written for every bus bill; plain rows pass 0 for both.
                strQry = " INSERT INTO unBusFeesCollection (BillNoId, BillNo, AdmissionNo,  ColDate, Fine, Discount, BillNoSeries, BusStopId,ByCheque,UserId, Remarks,Cancelled,Advance,BouncedCheque,AmtPaid,Balance,IsBBPS,BBPSGatewayId) " +
                         "VALUES (" + billNoId + ",'" + BillNo + "'," + adminNo + ",CONVERT(DATE,'" + remitDate + "',103)," + fine + "," + 0 + "," + ONLINENO + "," + busStopId + "," + clsGeneral.strSQL(gPaymentModePaymentgatewayShort) + "," + 1 + "," + clsGeneral.strSQL(" ") + ",Null,'N','N'," + 0 + "," + 0 + "," + BBPS + "," + gatewayId +")";

                new SqlCommand(strQry, conSchool, transObj).ExecuteNonQuery();

                // The number is recorded in the bus bill-number table for a separate bus series,
                // and in the shared fee table otherwise.
                if (gDiffBusSeries == "TRUE")
                {
                    new SqlCommand("INSERT INTO unBusFeesBillNo (BillNo) VALUES ( " + clsGeneral.strSQL(BillNo) + " )", conSchool, transObj).ExecuteNonQuery();
                }
                else
                {
                    new SqlCommand("INSERT INTO unFeesBillNo (BillNo) VALUES ( " + clsGeneral.strSQL(BillNo) + " )", conSchool, transObj).ExecuteNonQuery();
                }


                // The detail stores the month's pending balance; any excess over it went to Fine
                // above.
                strQry = "INSERT INTO unBusFeesCollectionDet (BillNoId,  MonthId,Amount) VALUES (" + billNoId + "," + installmentId + "," + pendingamt + ")";


                new SqlCommand(strQry, conSchool, transObj).ExecuteNonQuery();



            }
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
        /// Finds the student's course, which the bus fine settings need, and passes the payment to
        /// saveBusbillPartial. An unknown student returns no rows, and nothing is saved.
        /// </summary>
        public static void getCourseIdPartialBus(long adminNo, string remitDate, double remitAmount, int PartialPaymentId)
        {

            string strQry;
            long courseId;

            strQry = " SELECT CourseId FROM Students" + " LEFT JOIN  unStudentAdmissionType ON unStudentAdmissionType.AdmissionNo = " + " Students.AdmissionNo WHERE Students.AdmissionNo = " + adminNo;
            DataTable dttable = new DataTable();
            dttable = clsGeneral.getDataTable(strQry, conSchool);

            if (dttable.Rows.Count > 0)
            {
                courseId = Convert.ToInt32(dttable.Rows[0]["CourseId"]);

                saveBusbillPartial(adminNo, courseId, remitDate, remitAmount, PartialPaymentId);
            }

        }

        /// <summary>
        /// Spreads a partial bus payment over the student's months in BusMonthOrder. Months with no
        /// positive balance are skipped. For each remaining month the fine on the remittance date
        /// is taken first, capped at what is left, and then the month is paid whole or with the
        /// remainder, which ends the walk. Traced: 1000 over three months of 400, with a fine of 20
        /// on the first, gives details of 400, 400 and 180 and a fineTotal of 20.
        /// </summary>
        private static void saveBusbillPartial(long adminNo, long courseId, string remitDate, double remitAmount, int PartialPaymentId)
        {
            long busStopId;
            double Fine = 0;
            double fineTotal = 0;

            busStopId = getBusStopId(adminNo);
            DataTable dttable = new DataTable();
            dttable = clsGeneral.getDataTable(busFeesToPay(adminNo, busStopId), conSchool);

            if (dttable.Rows.Count > 0)
            {
                DataTable DTBusTable = new DataTable();
                #region Datatable Creation
                DTBusTable.Columns.Add("MonthId", typeof(int));
                DTBusTable.Columns.Add("Amount", typeof(double));
                DTBusTable.Columns.Add("BusMonthOrder", typeof(int));
                #endregion

                for (int i = 0; i <= dttable.Rows.Count - 1; i++)
                {
                    // The balance is computed before the early exit, so each month is judged on
                    // Amount minus Paid from busFeesToPay.
                    double due = Convert.ToDouble(dttable.Rows[i]["Amount"]) - Convert.ToDouble(dttable.Rows[i]["Paid"]);
                    if (remitAmount <= 0)
                    {
                        break;
                    }
                    if (due <= 0)
                    {
                        continue;
                    }
                    Fine = getBusFineSync(Convert.ToInt16(dttable.Rows[i]["MonthId"]), courseId, transObj, remitDate);
                    if (Fine > 0)
                    {
                        // Math.Min stops the fine from taking the remittance below zero.
                        Fine = Math.Min(Fine, remitAmount);
                        remitAmount -= Fine;
                        fineTotal += Fine;
                    }

                    if (remitAmount >= due)
                    {
                        DTBusTable.Rows.Add(Convert.ToInt16(dttable.Rows[i]["MonthId"]), due, Convert.ToInt16(dttable.Rows[i]["BusMonthOrder"]));
                        remitAmount -= due;
                    }
                    else
                    {
                        // When fines used up everything, no zero-amount detail is added.
                        if (remitAmount > 0)
                        {
                            DTBusTable.Rows.Add(Convert.ToInt16(dttable.Rows[i]["MonthId"]), remitAmount, Convert.ToInt16(dttable.Rows[i]["BusMonthOrder"]));
                        }
                        break;

                    }
                }
                // Re-sorted by BusMonthOrder and copied with ToTable, so the saved details follow
                // month order.
                DTBusTable.DefaultView.Sort = "BusMonthOrder";
                DTBusTable = DTBusTable.DefaultView.ToTable();
                saveBusFeesCollection(adminNo, remitDate, fineTotal, DTBusTable, PartialPaymentId);
            }
        }

        /// <summary>
        /// Saves a partial bus payment as one bill. A single number is built up front, the master
        /// row is inserted with the first detail, and every month row becomes a detail under it.
        /// The payment is then recorded in unImportBusPartialPayment with the detail total plus the
        /// fine, and NetAmount and ImportId are set on the bill. All of this runs in one
        /// transaction, which is rolled back and the exception rethrown on error.
        /// </summary>
        public static void saveBusFeesCollection(long adminNo, string remitDate, double fine, DataTable dtFeesCollection, int PartialPaymentId)
        {
            try
            {
                int i = 0;
                string strQry = null;
                long billNoId = 0;
                bool isSaveBusFees = false;
                long busStopId;
                long rsImpId = 0;
                string ONLINENO;
                // The number is computed before BeginTransaction, because getBillNoSeries runs its
                // queries without a transaction.
                if (isPaymentGatewaySepSeries == true)
                {
                    ONLINENO = getBillNoSeries(-1, gCnstNormalGroup, gFeesBillStartingNo, clsGeneral.BUS, gPaymentModePaymentgatewayShort).ToString();
                }
                else
                {
                    ONLINENO = getBillNoSeries(-1, gCnstNormalGroup, gFeesBillStartingNo, clsGeneral.BUS,"").ToString();

                }
                double prepaid = 0;
                double TotalPaidAmount = 0;
                string BillNo;
                if (gDiffBusSeries == "TRUE")
                {
                    if (isPaymentGatewaySepSeries == true)
                    {
                        BillNo = gPaymentGatewayPrefix + "B" + schoolId + ONLINENO;
                    }
                    else
                    {
                        BillNo = "B" + schoolId + ONLINENO;
                    }
                }
                else
                {
                    if (isPaymentGatewaySepSeries == true)
                    {
                        BillNo = gPaymentGatewayPrefix + schoolId + ONLINENO;
                    }
                    else
                    {
                        BillNo = schoolId + ONLINENO;
                    }
                }
                transObj = conSchool.BeginTransaction();
                transObStatus = true;

                for (i = 0; i <= dtFeesCollection.Rows.Count - 1; i++)
                {
                    prepaid = 0;
                    if (dtFeesCollection.Rows[i]["MonthId"].ToString() == "")
                    {
                        break;
                    }

                    // After the first insert the bill exists inside this transaction, so later
                    // rows only add details, and the fine stays on the one master row.
                    if (!isExistBusBill(BillNo, transObj))
                    {
                        if (isSaveBusFees == true)
                        {
                            fine = 0;
                        }

                        //saveBusFeesCollectionMaster
                        

                        billNoId = getNewId("BillNoId", "unBusFeesCollection", conSchool, transObj);
                        #region
                        
                        busStopId = getBusStopId(adminNo, transObj);
                        strQry = "INSERT INTO unBusFeesCollection (BillNoId, BillNo, AdmissionNo,  ColDate, Fine, Discount, BillNoSeries, BusStopId,ByCheque,UserId, Remarks,Cancelled,Advance,BouncedCheque,AmtPaid,Balance) " +
                        "VALUES (" + billNoId + ",'" + BillNo + "'," + adminNo + ", CONVERT(DATE,'" + remitDate + "',103)," + fine + "," + 0 + "," + ONLINENO + "," + busStopId + "," + clsGeneral.strSQL(gPaymentModePaymentgatewayShort) + "," + 1 + "," + clsGeneral.strSQL(" ") + ",Null,'N','N'," + 0 + "," + 0 + ")";
                        new SqlCommand(strQry, conSchool, transObj).ExecuteNonQuery();
                        if (gDiffBusSeries == "TRUE")
                        {
                            new SqlCommand("INSERT INTO unBusFeesBillNo (BillNo) VALUES ( " + clsGeneral.strSQL(BillNo) + " )", conSchool, transObj).ExecuteNonQuery();
                        }
                        else
                        {
                            new SqlCommand("INSERT INTO unFeesBillNo (BillNo) VALUES ( " + clsGeneral.strSQL(BillNo) + " )", conSchool, transObj).ExecuteNonQuery();
                        }


                        isSaveBusFees = true;
                        #endregion
                    }

            
                    strQry = "INSERT INTO unBusFeesCollectionDet (BillNoId,  MonthId,Amount) VALUES (" + billNoId + "," + dtFeesCollection.Rows[i]["MonthId"] + "," + dtFeesCollection.Rows[i]["Amount"] + ")";
                    new SqlCommand(strQry, conSchool, transObj).ExecuteNonQuery();

                    prepaid = Convert.ToDouble(dtFeesCollection.Rows[i]["Amount"]);

                    TotalPaidAmount = TotalPaidAmount + prepaid;
                }

                //#PartialPayment
                rsImpId = getNewId("ImportId", "unImportBusPartialPayment", conSchool, transObj);

                // Traced: details of 400, 400 and 180 with a fine of 20 give an import Amount of
                // 1000 and a NetAmount of 980.
                double Totamt = TotalPaidAmount + fine;

                strQry = " INSERT INTO unImportBusPartialPayment (ImportId,PartialPaymentId,AdmissionNo,Amount) " +
                    " VALUES (" + rsImpId + "," + PartialPaymentId + "," + adminNo + "," + Totamt + ")";
                new SqlCommand(strQry, conSchool, transObj).ExecuteNonQuery();

                strQry = " UPDATE unBusFeesCollection SET NetAmount = " + TotalPaidAmount + ",ImportId = " + rsImpId + " WHERE BillNoId = " + billNoId + "";
                new SqlCommand(strQry, conSchool, transObj).ExecuteNonQuery();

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
            catch (Exception ex)
            {
                if (transObStatus)
                {
                    transObj.Rollback();
                }
                AppendLine(filePath, "Error While Saving : " + ex.Message);
                throw;
            }

        }

        /// <summary>
        /// Returns the student's BusStopId, ignoring students listed in unStudentsAvoided.
        /// ExecuteScalar returns null when there is no such row, and Convert.ToInt32 of null is 0,
        /// so a missing stop gives 0 rather than an error. With several stops, the first row
        /// returned is used.
        /// </summary>
        private static long getBusStopId(long admissionNo, SqlTransaction sqlTran = null)
        {
            return Convert.ToInt32(new SqlCommand("SELECT UnStudentBusStop.BusStopId FROM (Students " +
                                                  " INNER JOIN UnStudentBusStop ON Students.AdmissionNo = " +
                                                  " UnStudentBusStop.AdmissionNo) LEFT JOIN unStudentsAvoided " +
                                                  " ON Students.AdmissionNo = unStudentsAvoided.AdmissionNo" +
                                                  " WHERE Students.AdmissionNo = " + admissionNo + " AND unStudentsAvoided.AdmissionNo IS NULL ", conSchool, sqlTran).ExecuteScalar());
        }

        /// <summary>
        /// True when a bus bill with exactly this number exists. The check runs inside the caller's
        /// transaction, so the caller's own uncommitted insert counts.
        /// </summary>
        private static bool isExistBusBill(string billNo, SqlTransaction sqlTran = null)
        {
            string strQry = null;
            DataTable dttable = new DataTable();

            strQry = "SELECT 1 FROM unBusFeesCollection WHERE BillNo = '" + billNo + "'";

            dttable = clsGeneral.getDataTable(strQry, conSchool, sqlTran);
            if (dttable.Rows.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stores today's server date as LastSyncDate on every School row with this InstallationId.
        /// getOnlineCollection calls it after all four feeds of a school, even when every download
        /// was empty, and reads the value back on the next run as the start of that school's
        /// download range. Because the date is read again here, the stored value is the date at
        /// this moment, not necessarily the run's dateTo.
        /// </summary>
        private static void updateLastsyncDate(long installationId)
        {
            string LastSyncDate = clsGeneral.getServerDate();

            new SqlCommand(" UPDATE School SET LastSyncDate = '" + LastSyncDate + "' WHERE InstallationId = " + installationId, clsConnection.conSqlRegLog).ExecuteNonQuery();


        }
        /// <summary>
        /// Publishes dues for every auto-connect school. For each one it connects through
        /// makeConnection, and only if the register connection opened does it build, zip and upload
        /// the general fee file and then the bus fee file, each when its FeesSyncSettings flag is
        /// 'Y'. The order matters: each XML writer empties the upload folder first, so the fee zip
        /// must be sent before the bus XML is created.
        /// </summary>
        public static void uploadFees()
        {
            SqlConnection conAddress = clsConnection.conSqlRegLog;
            SqlCommand cmdAddress = new SqlCommand("SELECT SchoolId, OrgId, InstallationId, InstallationName, DBLocation, AutoConnect,LastSyncDate FROM School WHERE AutoConnect ='Y'", conAddress);
            SqlDataAdapter odaAddress = new SqlDataAdapter(cmdAddress);
            var dstAddress = new DataSet();
            odaAddress.Fill(dstAddress);
            odaAddress.Dispose();

            if (dstAddress.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < dstAddress.Tables[0].Rows.Count; i++)
                {
                    makeConnection(Convert.ToInt32(dstAddress.Tables[0].Rows[i]["SchoolId"]), dstAddress.Tables[0].Rows[i]["DBLocation"].ToString());
                    // makeConnection logs and swallows its errors, so this state check is the only
                    // sign that a school was unreachable. A failed Open leaves conReg as a new,
                    // closed connection, and the school is skipped.
                    if (conReg.State == ConnectionState.Open)
                    {
                        // The flags come from the single-row FeesSyncSettings table on the
                        // registry-log connection, so they apply to every school alike.
                        if (getSQLGeneralFeesAutoUpload() == "Y")
                        {
                            createFeesXMLFile(Convert.ToInt32(dstAddress.Tables[0].Rows[i]["InstallationId"]));
                            AppendLine(filePath, "Fees XML file Created...");
                            zipFeesFile();
                            AppendLine(filePath, "Fees ZIP file Created...");
                            toWeb("FEES");
                        }
                        if (getSQLBusFeesAutoUpload() == "Y")
                        {
                            AppendLine(filePath, "Bus fees XML file Created...");
                            createBusFeesXMLFile(Convert.ToInt32(dstAddress.Tables[0].Rows[i]["InstallationId"]));
                            zipBusFeesFile();
                            AppendLine(filePath, "Bus fees ZIP file Created...");
                            toWeb("BUSFEES");
                        }

                    }
                }
            }

        }
        /// <summary>
        /// Writes one XML file listing every active student not in unStudentsAvoided. For each
        /// installment it gives the dates, the gross due, the concession and the payable amount,
        /// and with split payment on, the merchant accounts and each account's share. The file is
        /// built line by line through Appendxml with no XML library, so element text is not
        /// escaped; only '&amp;' in names is replaced by a space.
        /// </summary>
        public static void createFeesXMLFile(long installationId)
        {

            long admId = 0;
            string paidInst;
            string Caption;
            DataTable dtAdm;
            double installmentDue;
            double fine;

            Caption = clsGeneral.getParams("CONCESSION_CAPTION", conReg);

            // The folder is created, or emptied of every file, because Appendxml appends and an
            // old file would otherwise be extended.
            if (!Directory.Exists(@"C:\LORRATRA\TOWEB"))
            {
                Directory.CreateDirectory(@"C:\LORRATRA\TOWEB");
            }
            else
            {
                //''Delete old File
                foreach (string pth in Directory.GetFiles(@"C:\LORRATRA\TOWEB\"))
                {
                    File.Delete(pth);
                }
            }

            string filePath = @"C:\LORRATRA\TOWEB\onlinefeespayment.xml";

            Appendxml(filePath, "<XML>");
            Appendxml(filePath, "\t<Students>");



            dtAdm = new DataTable();
            string qryStrStudent;
            // Students with TerminationStatus 0, ordered by course, division, class number and
            // name; this is also the order of the Student elements in the file.
            qryStrStudent = " SELECT "
                                  + " Students.AdmissionNo, Students.AdmissionNoActual, Students.RegNo, Students.ClassNo, "
                                  + " Students.Name,Students.CourseID "
                                  + " FROM Students "
                                  + " INNER JOIN Courses ON Students.CourseID = Courses.CourseID "
                                  + " LEFT OUTER JOIN  Divisions ON Students.DivisionID = Divisions.DivisionID "
                                  + " WHERE(Students.TerminationStatus = 0) "
                                  + " AND(Students.AdmissionNo NOT IN  (SELECT AdmissionNo FROM unStudentsAvoided)) "
                                  + " ORDER BY Courses.CourseOrder, Divisions.SlOrder, Students.ClassNo, Students.Name";

            dtAdm = clsGeneral.getDataTable(qryStrStudent, conSchool);


            if (dtAdm.Rows.Count > 0)
            {
                for (int irow = 0; irow <= dtAdm.Rows.Count - 1; irow++)
                {
                    // The parameter is read again for every student. When it is TRUE, each
                    // installment also lists merchant accounts.
                    if (clsGeneral.getParams("FEESONLINE_SPLIT_PAYMENT", conReg) == "TRUE")
                    {
                        DataTable dtNotAdvFees = new DataTable();

                        dtNotAdvFees = clsGeneral.getDataTable(designAmountToPaidQry(Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"])), conSchool);

                        for (int irow2 = 0; irow2 <= dtNotAdvFees.Rows.Count - 1; irow2++)
                        {
                            // A Student element is opened at the first installment row of a new
                            // student, and the previous student's element is closed at that point.
                            // Students with no installment rows therefore get no element, and the
                            // last one is closed after the loop.
                            if (admId != Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"]))
                            {
                                if (admId != 0)
                                {
                                    Appendxml(filePath, "\t\t\t</Installments>");
                                    Appendxml(filePath, "\t\t</Student>");
                                }
                                Appendxml(filePath, "\t\t<Student Id= \"" + Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"]) + "\" SectionId = \"" + installationId + "\" >");
                                Appendxml(filePath, "\t\t\t<Installments>");
                                admId = Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"]);
                                Appendxml(filePath, "\t\t\t\t<admissionno>" + dtAdm.Rows[irow]["AdmissionNoActual"] + "</admissionno>");
                            }

                            // Due is the installment's balance after concessions, as computed by
                            // designAmountToPaidQry.
                            if (Convert.ToDouble(dtNotAdvFees.Rows[irow2]["Due"]) == 0)
                            {
                                installmentDue = 0;
                            }
                            else
                            {
                                installmentDue = Convert.ToDouble(dtNotAdvFees.Rows[irow2]["Due"]);
                            }
                            fine = 0;

                            // With the fee-fine setting at 'Y', a positive due has the current
                            // fine from getFine, based on the server date, added to it, and the
                            // name gets ' (with fine)'.
                            if (getSQLGeneralFessFine() == "Y")
                            {
                                //fine calc
                                if (installmentDue > 0)
                                {
                                    fine = getFine(Convert.ToInt32(dtNotAdvFees.Rows[irow2]["InstallmentId"]), Convert.ToInt32(dtAdm.Rows[irow]["CourseID"]));
                                    installmentDue = installmentDue + fine;
                                }
                                //fine  
                                Appendxml(filePath, "\t\t\t\t<Installment>");
                                Appendxml(filePath, "\t\t\t\t\t<InstallmentId>" + dtNotAdvFees.Rows[irow2]["InstallmentId"] + "</InstallmentId>");


                                if (fine == 0)
                                {

                                    paidInst = dtNotAdvFees.Rows[irow2]["InstallmentName"].ToString();


                                }
                                else
                                {

                                    paidInst = dtNotAdvFees.Rows[irow2]["InstallmentName"].ToString() + " (with fine)";
                                }

                                Appendxml(filePath, "\t\t\t\t\t<InstallmentName>" + paidInst.Replace("&", " ") + "</InstallmentName>");


                                paidInst = dtNotAdvFees.Rows[irow2]["InstallmentOrder"].ToString();
                                Appendxml(filePath, "\t\t\t\t\t<InstallmentOrder>" + paidInst.Replace("&", " ") + "</InstallmentOrder>");



                                // For the previous-year dues installment, the dates of the
                                // earliest-due other installment are written instead of its own.
                                if (Convert.ToInt32(dtNotAdvFees.Rows[irow2]["InstallmentId"]) != gCnstLastYearDueId)
                                {
                                    Appendxml(filePath, "\t\t\t\t\t<colstartdate>" + dtNotAdvFees.Rows[irow2]["colstartdate"] + "</colstartdate>");
                                    Appendxml(filePath, "\t\t\t\t\t<duedate>" + dtNotAdvFees.Rows[irow2]["duedate"] + "</duedate>");

                                }
                                else
                                {

                                    DataTable DTemp = new DataTable();

                                    DTemp = clsGeneral.getDataTable("Select  colstartdate,duedate from unInstallmentMaster where InstallmentId<>" + gCnstLastYearDueId + " order By DueDate Asc ", conSchool);

                                    if (DTemp.Rows.Count > 0)
                                    {
                                        Appendxml(filePath, "\t\t\t\t\t<colstartdate>" + DTemp.Rows[0]["colstartdate"] + "</colstartdate>");
                                        Appendxml(filePath, "\t\t\t\t\t<duedate>" + DTemp.Rows[0]["duedate"] + "</duedate>");
                                    }

                                }

                                // installmentdue is the gross amount before concession. Traced: a
                                // Due of 900 and a concession of 100 give 1000, and the Amount
                                // element then carries the 900 plus any fine, with two decimals.
                                Appendxml(filePath, "\t\t\t\t\t<installmentdue>" + Math.Abs(Convert.ToDouble(dtNotAdvFees.Rows[irow2]["Due"]) + Math.Abs(Convert.ToDouble(dtNotAdvFees.Rows[irow2]["concessionamount"]))) + "</installmentdue>");
                                // If a concession setting exists for the student's course and
                                // admission type, the configured caption is written; otherwise the
                                // word Concession.
                                if (isCourseDiscountExist(Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"])))

                                {
                                    Appendxml(filePath, "\t\t\t\t\t<concessioncaption>" + Caption + "</concessioncaption>");
                                }
                                else
                                {
                                    Appendxml(filePath, "\t\t\t\t\t<concessioncaption>Concession</concessioncaption>");

                                }

                                Appendxml(filePath, "\t\t\t\t\t<concessionamount>" + Math.Abs(Convert.ToDouble(dtNotAdvFees.Rows[irow2]["concessionamount"])) + "</concessionamount>");
                                Appendxml(filePath, "\t\t\t\t\t<Amount>" + installmentDue.ToString("F2") + "</Amount>");

                                if (installmentDue != 0)
                                {
                                    string strNoofbank;
                                    string strQry;
                                    DataTable dtNoofbank = new DataTable();

                                    // Per-account shares of this installment: one row per merchant
                                    // account and concession percentage, with SumOfAmount holding
                                    // that account's portion.
                                    strQry = designAmountToPaidSplitQry(Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"]), Convert.ToInt32(dtNotAdvFees.Rows[irow2]["InstallmentId"]));
                                    dtNoofbank = clsGeneral.getDataTable(strQry, conSchool);

                                    if (fine == 0)
                                    {
                                        // Accounts are counted after grouping by merchant code,
                                        // because one account can appear on several split rows.
                                        // When there is a fine, every account flagged for fees
                                        // fines is counted in too.
                                        strNoofbank = "SELECT AccountMerchantCode From (" + strQry + ") AS QRY1 GROUP BY AccountMerchantCode";
                                    }
                                    else
                                    {
                                        strNoofbank = "SELECT AccountMerchantCode FROM (SELECT AccountMerchantCode From (" + strQry + ") AS QSPLIT GROUP BY AccountMerchantCode " +
                                                              "UNION ALL " +
                                                              "SELECT unAccountMerchant.AccountMerchantCode  FROM unAccountMerchant INNER JOIN unAccountMerchantFees ON unAccountMerchant.AccountMerchantId = unAccountMerchantFees.AccountMerchantId WHERE unAccountMerchantFees.FeesFine = 'Y') AS QRY1  " +
                                                              "GROUP BY AccountMerchantCode";
                                    }


                                    string strGrpBy;
                                    strGrpBy = "SELECT AccountMerchantCode From (" + strNoofbank + ") as QRY2 GROUP BY AccountMerchantCode ";




                                    string strCount;
                                    strCount = "SELECT COUNT(AccountMerchantCode) as TOTCOUNT From (" + strGrpBy + ") AS QCNT";
                                    DataTable dtCount = new DataTable();
                                    dtCount = clsGeneral.getDataTable(strCount, conSchool);



                                    double totcount;
                                    totcount = 0;

                                    if (dtCount.Rows.Count > 0)
                                    {
                                        totcount = Convert.ToDouble(dtCount.Rows[0]["TOTCOUNT"]);
                                    }

                                    string strNoFineAcco;
                                    // First account flagged to receive fees fines.
                                    strNoFineAcco = "SELECT TOP 1 unAccountMerchantFees.FeesFine, unAccountMerchant.AccountMerchantCode,unAccountMerchant.IFSC,unAccountMerchant.AccountNo FROM unAccountMerchant INNER JOIN unAccountMerchantFees ON unAccountMerchant.AccountMerchantId = unAccountMerchantFees.AccountMerchantId " +
                                                    " WHERE unAccountMerchantFees.FeesFine = 'Y'";

                                    DataTable dtNoFineAcco = new DataTable();
                                    dtNoFineAcco = clsGeneral.getDataTable(strNoFineAcco, conSchool);



                                    Appendxml(filePath, "\t\t\t\t\t<noofaccounts>" + totcount + "</noofaccounts>");
                                    Appendxml(filePath, "\t\t\t\t\t<accounts>");
                                    int COUNTFLAG = 1;
                                    int irow1 = 0;



                                    for (irow1 = 0; irow1 <= dtNoofbank.Rows.Count - 1; irow1++)
                                    {
                                        // Each fee account is written with its share. The one that
                                        // is also the fine account gets the fine added and sets
                                        // COUNTFLAG. Traced: shares of 700 for A and 200 for B,
                                        // with a fine of 50 on B, give B 250 and two accounts.
                                        if (dtNoFineAcco.Rows.Count == 0 || !Equals(dtNoFineAcco.Rows[0]["AccountMerchantCode"], dtNoofbank.Rows[irow1]["AccountMerchantCode"]))
                                        {

                                            Appendxml(filePath, "\t\t\t\t\t<account>");
                                            Appendxml(filePath, "\t\t\t\t\t<accountmerchantid>" + dtNoofbank.Rows[irow1]["AccountMerchantCode"] + "</accountmerchantid>");
                                            Appendxml(filePath, "\t\t\t\t\t<ifsc>" + dtNoofbank.Rows[irow1]["IFSC"].ToString() + "</ifsc>");
                                            Appendxml(filePath, "\t\t\t\t\t<accountno>" + dtNoofbank.Rows[irow1]["AccountNo"].ToString() + "</accountno>");



                                            double opbal = Convert.ToDouble(dtNoofbank.Rows[irow1]["SumOfAmount"]);

                                            Appendxml(filePath, "\t\t\t\t\t<accountamount>" + opbal + "</accountamount>");
                                            Appendxml(filePath, "\t\t\t\t\t</account>");
                                        }
                                        else
                                        {
                                            Appendxml(filePath, "\t\t\t\t\t<account>");
                                            Appendxml(filePath, "\t\t\t\t\t<accountmerchantid>" + dtNoofbank.Rows[irow1]["AccountMerchantCode"] + "</accountmerchantid>");
                                            Appendxml(filePath, "\t\t\t\t\t<ifsc>" + dtNoofbank.Rows[irow1]["IFSC"].ToString() + "</ifsc>");
                                            Appendxml(filePath, "\t\t\t\t\t<accountno>" + dtNoofbank.Rows[irow1]["AccountNo"].ToString() + "</accountno>");



                                            double opbal = (Convert.ToDouble(dtNoofbank.Rows[irow1]["SumOfAmount"]) + fine);

                                            Appendxml(filePath, "\t\t\t\t\t<accountamount>" + opbal + "</accountamount>");
                                            Appendxml(filePath, "\t\t\t\t\t</account>");

                                            COUNTFLAG = 2;
                                        }

                                    }

                                    // When the fine account held no fee share, it is added as its
                                    // own account carrying only the fine: A 700 and B 200 with a
                                    // fine of 50 on F give three accounts, F with 50.
                                    if (COUNTFLAG == 1 && dtNoFineAcco.Rows.Count != 0)
                                    {
                                        if (fine > 0)
                                        {
                                            Appendxml(filePath, "\t\t\t\t\t<account>");
                                            Appendxml(filePath, "\t\t\t\t\t<accountmerchantid>" + dtNoFineAcco.Rows[0]["AccountMerchantCode"] + "</accountmerchantid>");
                                            Appendxml(filePath, "\t\t\t\t\t<ifsc>" + dtNoFineAcco.Rows[0]["IFSC"].ToString() + "</ifsc>");
                                            Appendxml(filePath, "\t\t\t\t\t<accountno>" + dtNoFineAcco.Rows[0]["AccountNo"].ToString() + "</accountno>");

                                            Appendxml(filePath, "\t\t\t\t\t<accountamount>" + fine + "</accountamount>");
                                            Appendxml(filePath, "\t\t\t\t\t</account>");
                                        }
                                    }

                                    Appendxml(filePath, "\t\t\t\t\t</accounts>");
                                }
                                Appendxml(filePath, "\t\t\t\t</Installment>");
                            }
                            else
                            {

                                // Without the fine setting no fine is added, and the accounts
                                // block lists the split rows as they are, counted row by row.
                                Appendxml(filePath, "\t\t\t\t<Installment>");
                                Appendxml(filePath, "\t\t\t\t\t<InstallmentId>" + dtNotAdvFees.Rows[irow2]["InstallmentId"] + "</InstallmentId>");
                                paidInst = dtNotAdvFees.Rows[irow2]["InstallmentName"].ToString();
                                Appendxml(filePath, "\t\t\t\t\t<InstallmentName>" + paidInst.Replace("&", " ") + "</InstallmentName>");
                                paidInst = dtNotAdvFees.Rows[irow2]["InstallmentOrder"].ToString();
                                Appendxml(filePath, "\t\t\t\t\t<InstallmentOrder>" + paidInst.Replace("&", " ") + "</InstallmentOrder>");

                                if (Convert.ToInt32(dtNotAdvFees.Rows[irow2]["InstallmentId"]) != gCnstLastYearDueId)
                                {
                                    Appendxml(filePath, "\t\t\t\t\t<colstartdate>" + dtNotAdvFees.Rows[irow2]["colstartdate"] + "</colstartdate>");
                                    Appendxml(filePath, "\t\t\t\t\t<duedate>" + dtNotAdvFees.Rows[irow2]["duedate"] + "</duedate>");

                                }
                                else
                                {

                                    DataTable DTemp = new DataTable();

                                    DTemp = clsGeneral.getDataTable("Select  colstartdate,duedate from unInstallmentMaster where InstallmentId<>" + gCnstLastYearDueId + " order By DueDate Asc ", conSchool);
                                    if (DTemp.Rows.Count > 0)
                                    {
                                        Appendxml(filePath, "\t\t\t\t\t<colstartdate>" + DTemp.Rows[0]["colstartdate"] + "</colstartdate>");
                                        Appendxml(filePath, "\t\t\t\t\t<duedate>" + DTemp.Rows[0]["duedate"] + "</duedate>");
                                    }

                                }

                                Appendxml(filePath, "\t\t\t\t\t<installmentdue>" + Math.Abs(Convert.ToDouble(dtNotAdvFees.Rows[irow2]["Due"])+Math.Abs(Convert.ToDouble(dtNotAdvFees.Rows[irow2]["concessionamount"]))) + "</installmentdue>");

                                if (isCourseDiscountExist(Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"])))

                                {
                                    Appendxml(filePath, "\t\t\t\t\t<concessioncaption>" + Caption + "</concessioncaption>");
                                }
                                else
                                {
                                    Appendxml(filePath, "\t\t\t\t\t<concessioncaption>Concession</concessioncaption>");

                                }
                                Appendxml(filePath, "\t\t\t\t\t<concessionamount>" + Math.Abs(Convert.ToDouble(dtNotAdvFees.Rows[irow2]["concessionamount"])) + "</concessionamount>");
                                Appendxml(filePath, "\t\t\t\t\t<Amount>" + installmentDue.ToString("F2") + "</Amount>");

                                if (installmentDue != 0)
                                {
                                    string strSplit;
                                    DataTable dtSplit = new DataTable();

                                    strSplit = designAmountToPaidSplitQry(Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"]), Convert.ToInt32(dtNotAdvFees.Rows[irow2]["InstallmentId"]));
                                    dtSplit = clsGeneral.getDataTable(strSplit, conSchool);

                                    string strCount;
                                    strCount = "SELECT COUNT(AccountMerchantCode) as TOTCOUNT From (" + strSplit + ") AS QCNT";
                                    DataTable dtCount = new DataTable();
                                    dtCount = clsGeneral.getDataTable(strCount, conSchool);

                                    double totcount;
                                    totcount = 0;

                                    // The accounts block is written only when the split query
                                    // found at least one account for the installment.
                                    if (dtSplit.Rows.Count > 0)
                                    {
                                        totcount = Convert.ToDouble(dtCount.Rows[0]["TOTCOUNT"]);
                                        Appendxml(filePath, "\t\t\t\t\t<noofaccounts>" + totcount + "</noofaccounts>");
                                        Appendxml(filePath, "\t\t\t\t\t<accounts>");

                                        for (int irow1 = 0; irow1 <= dtSplit.Rows.Count - 1; irow1++)
                                        {
                                            Appendxml(filePath, "\t\t\t\t\t<account>");
                                            Appendxml(filePath, "\t\t\t\t\t<accountmerchantid>" + dtSplit.Rows[irow1]["AccountMerchantCode"] + "</accountmerchantid>");
                                            Appendxml(filePath, "\t\t\t\t\t<ifsc>" + dtSplit.Rows[irow1]["IFSC"].ToString() + "</ifsc>");
                                            Appendxml(filePath, "\t\t\t\t\t<accountno>" + dtSplit.Rows[irow1]["AccountNo"].ToString() + "</accountno>");

                                            double opbal = Convert.ToDouble(dtSplit.Rows[irow1]["SumOfAmount"]);

                                            Appendxml(filePath, "\t\t\t\t\t<accountamount>" + opbal + "</accountamount>");
                                            Appendxml(filePath, "\t\t\t\t\t</account>");
                                        }

                                        Appendxml(filePath, "\t\t\t\t\t</accounts>");
                                    }
                                }

                                Appendxml(filePath, "\t\t\t\t</Installment>");

                            }
                        }
                    }
                    else
                    {

                    // Without split payment, installments carry the same amounts but no accounts
                    // block.
                    DataTable dtNotAdvFees = new DataTable();

                    dtNotAdvFees = clsGeneral.getDataTable(designAmountToPaidQry(Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"])), conSchool);

                    if (dtNotAdvFees.Rows.Count > 0)
                    {
                        for (int irow2 = 0; irow2 <= dtNotAdvFees.Rows.Count - 1; irow2++)
                        {
                            if (admId != Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"]))
                            {
                                if (admId != 0)
                                {
                                    Appendxml(filePath, "\t\t\t</Installments>");
                                    Appendxml(filePath, "\t\t</Student>");
                                }
                                Appendxml(filePath, "\t\t<Student Id= \"" + Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"]) + "\" SectionId = \"" + installationId + "\" >");
                                Appendxml(filePath, "\t\t\t<Installments>");
                                admId = Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"]);
                                Appendxml(filePath, "\t\t\t\t<admissionno>" + dtAdm.Rows[irow]["AdmissionNoActual"] + "</admissionno>");
                            }

                            // A NULL Due is treated as 0 on this path.
                            if (dtNotAdvFees.Rows[irow2]["Due"] == DBNull.Value)
                            {
                                installmentDue = 0;
                            }
                            else
                            {
                                installmentDue = Convert.ToDouble(dtNotAdvFees.Rows[irow2]["Due"]);
                            }
                         

                            if (getSQLGeneralFessFine() == "Y")
                            {
                                fine = 0;
                                //fine calc
                                if (installmentDue > 0)
                                {
                                    fine = getFine(Convert.ToInt32(dtNotAdvFees.Rows[irow2]["InstallmentId"]), Convert.ToInt32(dtAdm.Rows[irow]["CourseID"]));
                                    installmentDue = installmentDue + fine;
                                }
                                //fine  
                                Appendxml(filePath, "\t\t\t\t<Installment>");
                                Appendxml(filePath, "\t\t\t\t\t<InstallmentId>" + dtNotAdvFees.Rows[irow2]["InstallmentId"] + "</InstallmentId>");

                               
                                if (fine == 0)
                                {

                                    paidInst = dtNotAdvFees.Rows[irow2]["InstallmentName"].ToString();

                                   
                                }
                                else
                                {
                                    
                                   paidInst = dtNotAdvFees.Rows[irow2]["InstallmentName"].ToString() + " (with fine)";
                                }

                                Appendxml(filePath, "\t\t\t\t\t<InstallmentName>" + paidInst.Replace("&", " ") + "</InstallmentName>");

                               
                                paidInst = dtNotAdvFees.Rows[irow2]["InstallmentOrder"].ToString();
                                Appendxml(filePath, "\t\t\t\t\t<InstallmentOrder>" + paidInst.Replace("&", " ") + "</InstallmentOrder>");
                                if (Convert.ToInt32(dtNotAdvFees.Rows[irow2]["InstallmentId"]) != gCnstLastYearDueId)
                                {
                                    Appendxml(filePath, "\t\t\t\t\t<colstartdate>" + dtNotAdvFees.Rows[irow2]["colstartdate"] + "</colstartdate>");
                                    Appendxml(filePath, "\t\t\t\t\t<duedate>" + dtNotAdvFees.Rows[irow2]["duedate"] + "</duedate>");

                                }
                                else
                                {

                                    DataTable DTemp = new DataTable();

                                    DTemp = clsGeneral.getDataTable("Select  colstartdate,duedate from unInstallmentMaster where InstallmentId<>" + gCnstLastYearDueId + " order By DueDate Asc ", conSchool);
                                    if (DTemp.Rows.Count > 0)
                                    {
                                        Appendxml(filePath, "\t\t\t\t\t<colstartdate>" + DTemp.Rows[0]["colstartdate"] + "</colstartdate>");
                                        Appendxml(filePath, "\t\t\t\t\t<duedate>" + DTemp.Rows[0]["duedate"] + "</duedate>");
                                    }

                                }
                                Appendxml(filePath, "\t\t\t\t\t<installmentdue>" + Math.Abs(Convert.ToDouble(dtNotAdvFees.Rows[irow2]["Due"]) + Math.Abs(Convert.ToDouble(dtNotAdvFees.Rows[irow2]["concessionamount"]))) + "</installmentdue>");
                                if (isCourseDiscountExist(Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"])))

                                {
                                    Appendxml(filePath, "\t\t\t\t\t<concessioncaption>" + Caption + "</concessioncaption>");
                                }
                                else
                                {
                                    Appendxml(filePath, "\t\t\t\t\t<concessioncaption>Concession</concessioncaption>");

                                }
                                Appendxml(filePath, "\t\t\t\t\t<concessionamount>" + Math.Abs(Convert.ToDouble(dtNotAdvFees.Rows[irow2]["concessionamount"])) + "</concessionamount>");
                                Appendxml(filePath, "\t\t\t\t\t<Amount>" + installmentDue.ToString("F2") + "</Amount>");
                                Appendxml(filePath, "\t\t\t\t</Installment>");
                            }
                            else
                            {

                                Appendxml(filePath, "\t\t\t\t<Installment>");
                                Appendxml(filePath, "\t\t\t\t\t<InstallmentId>" + dtNotAdvFees.Rows[irow2]["InstallmentId"] + "</InstallmentId>");
                                paidInst = dtNotAdvFees.Rows[irow2]["InstallmentName"].ToString();
                                Appendxml(filePath, "\t\t\t\t\t<InstallmentName>" + paidInst.Replace("&", " ") + "</InstallmentName>");
                                paidInst = dtNotAdvFees.Rows[irow2]["InstallmentOrder"].ToString();
                                Appendxml(filePath, "\t\t\t\t\t<InstallmentOrder>" + paidInst.Replace("&", " ") + "</InstallmentOrder>");

                                if (Convert.ToInt32(dtNotAdvFees.Rows[irow2]["InstallmentId"]) != gCnstLastYearDueId)
                                {
                                    Appendxml(filePath, "\t\t\t\t\t<colstartdate>" + dtNotAdvFees.Rows[irow2]["colstartdate"] + "</colstartdate>");
                                    Appendxml(filePath, "\t\t\t\t\t<duedate>" + dtNotAdvFees.Rows[irow2]["duedate"] + "</duedate>");

                                }
                                else
                                {

                                    DataTable DTemp = new DataTable();

                                    DTemp = clsGeneral.getDataTable("Select  colstartdate,duedate from unInstallmentMaster where InstallmentId<>" + gCnstLastYearDueId + " order By DueDate Asc ", conSchool);
                                    if (DTemp.Rows.Count > 0)
                                    {
                                        Appendxml(filePath, "\t\t\t\t\t<colstartdate>" + DTemp.Rows[0]["colstartdate"] + "</colstartdate>");
                                        Appendxml(filePath, "\t\t\t\t\t<duedate>" + DTemp.Rows[0]["duedate"] + "</duedate>");
                                    }

                                }

                                Appendxml(filePath, "\t\t\t\t\t<installmentdue>" + Math.Abs(Convert.ToDouble(dtNotAdvFees.Rows[irow2]["Due"])+Math.Abs(Convert.ToDouble(dtNotAdvFees.Rows[irow2]["concessionamount"]))) + "</installmentdue>");
                                if (isCourseDiscountExist(Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"])))

                                {
                                    Appendxml(filePath, "\t\t\t\t\t<concessioncaption>" + Caption + "</concessioncaption>");
                                }
                                else
                                {
                                    Appendxml(filePath, "\t\t\t\t\t<concessioncaption>Concession</concessioncaption>");

                                }
                                Appendxml(filePath, "\t\t\t\t\t<concessionamount>" + Math.Abs(Convert.ToDouble(dtNotAdvFees.Rows[irow2]["concessionamount"])) + "</concessionamount>");
                                Appendxml(filePath, "\t\t\t\t\t<Amount>" + installmentDue.ToString("F2") + "</Amount>");

                                Appendxml(filePath, "\t\t\t\t</Installment>");

                            }

                        }
                    }
                        }
                }


                // Closes the last Student element. These closing tags and the root's closing tags
                // are written only inside the student-row check, so with no active students the
                // file ends after the opening Students tag.
                if (admId != 0)
                {
                    Appendxml(filePath, "\t\t\t</Installments>");
                    Appendxml(filePath, "\t\t</Student>");

                }

                Appendxml(filePath, "\t</Students>");
                Appendxml(filePath, "</XML>");
            }


        }
        /// <summary>
        /// True when any concession setting exists for the student's course and admission type,
        /// regardless of expiry. Only the caption in the fees XML depends on it.
        /// </summary>
        public static bool isCourseDiscountExist(long AdmNoId)
        {
            long CorseId = getCourseId(AdmNoId);
            long AdmTypeId = getAdmissionTypeId(AdmNoId);
            DataTable dtAddLess = new DataTable();
            dtAddLess = clsGeneral.getDataTable("SELECT " +
                "      unConcessionSetting.SettingId FROM " +
                "      unConcessionSetting INNER JOIN " +
                "    unConcessionSettingFees ON unConcessionSetting.SettingId = unConcessionSettingFees.SettingId  Where " +
                "  unConcessionSetting.AdmissionTypeId= " + AdmTypeId +
                " AND unConcessionSetting.CourseId= " + CorseId, conSchool);
            if (dtAddLess.Rows.Count > 0)
            { return true; }
            else
            { return false; }

        }
        /// <summary>
        /// Zips the upload folder into onlinefeespayment.zip and copies the zip into that folder
        /// for toWeb. The zip is created at a relative path, resolved against the process's current
        /// directory, while the delete and copy use Environment.SystemDirectory, so the two refer
        /// to the same file only when the current directory is the system directory.
        /// createFeesXMLFile emptied the folder beforehand, so the archive holds only the new XML.
        /// </summary>
        public static void zipFeesFile()
        {
            string destPath = System.Environment.SystemDirectory;

            if (File.Exists(destPath + "\\" + "onlinefeespayment.zip"))
            {
                File.Delete(destPath + "\\" + "onlinefeespayment.zip");
            }

            // Fastest compression, with the XML at the root of the archive rather than under a
            // folder entry.
            System.IO.Compression.ZipFile.CreateFromDirectory(@"C:\LORRATRA\TOWEB\", "onlinefeespayment.zip", System.IO.Compression.CompressionLevel.Fastest, false);
            if (File.Exists(@"C:\LORRATRA\TOWEB\onlinefeespayment.zip"))
            {
                File.Delete(@"C:\LORRATRA\TOWEB\onlinefeespayment.zip");
            }
            File.Copy(destPath + "\\" + "onlinefeespayment.zip", @"C:\LORRATRA\TOWEB\onlinefeespayment.zip");

        }


        /// <summary>
        /// Bus counterpart of createFeesXMLFile. For each active student with a bus stop it lists
        /// every bus month from busFeesToPay with its dates and the amount still due, plus merchant
        /// accounts when split payment is on. Months already fully paid also appear, with an Amount
        /// of 0.00 and no accounts.
        /// </summary>
        public static void createBusFeesXMLFile(long installationId)
        {
            long admId = 0;
            string busmonths;
            double installmentamt;
            double installmentpaid;
            double installmentdue;
            DataTable dtAdm;
            double fine;
            double ConAmt = 0;


            if (!Directory.Exists(@"C:\LORRATRA\TOWEB"))
            {
                Directory.CreateDirectory(@"C:\LORRATRA\TOWEB");
            }
            else
            {
                //''Delete old File
                foreach (string pth in Directory.GetFiles(@"C:\LORRATRA\TOWEB\"))
                {
                    File.Delete(pth);
                }
            }

            string filePath = @"C:\LORRATRA\TOWEB\onlinebusfeespayment.xml";
            Appendxml(filePath, "<XML>");
            Appendxml(filePath, "\t<Students>");


            dtAdm = new DataTable();
            string qryStrStudent;

            qryStrStudent = " SELECT "
                                  + " Students.AdmissionNo, Students.AdmissionNoActual, Students.RegNo, Students.ClassNo, "
                                  + " Students.Name,Students.CourseID "
                                  + " FROM Students "
                                  + " INNER JOIN Courses ON Students.CourseID = Courses.CourseID "
                                  + " LEFT OUTER JOIN  Divisions ON Students.DivisionID = Divisions.DivisionID "
                                  + " WHERE(Students.TerminationStatus = 0) "
                                  + " AND(Students.AdmissionNo NOT IN  (SELECT AdmissionNo FROM unStudentsAvoided)) "
                                  + " ORDER BY Courses.CourseOrder, Divisions.SlOrder, Students.ClassNo, Students.Name";
            dtAdm = clsGeneral.getDataTable(qryStrStudent, conSchool);


            if (dtAdm.Rows.Count > 0)
            {
                for (int irow = 0; irow <= dtAdm.Rows.Count - 1; irow++)


                {
                    DataTable dtAddston = new DataTable();

                    string qryStr;
                    qryStr = " SELECT unStopMaster.StopName, unBusMaster.BusName, unBusStop.Amount, "
                           + " unStudentBusStop.BusStopId , unStudentBusStop.AdmissionNo FROM unBusMaster INNER JOIN "
                           + " (unStopMaster INNER JOIN " + " (unBusStop INNER JOIN unStudentBusStop ON unBusStop.BusStopId = " + " unStudentBusStop.BusStopId) ON unStopMaster.StopId = unBusStop.StopId) ON " + " unBusMaster.BusId = unBusStop.BusId " + " WHERE unStudentBusStop.AdmissionNo = " + Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"]);


                    // Students with no unStudentBusStop row are skipped, and only the first stop
                    // row is used for the dues query.
                    dtAddston = clsGeneral.getDataTable(qryStr, conSchool);

                    if (dtAddston.Rows.Count > 0)
                    {
                        if (clsGeneral.getParams("FEESONLINE_SPLIT_PAYMENT", conReg) == "TRUE")
                        {

                            DataTable dtNotAdvFees = new DataTable();

                            dtNotAdvFees = clsGeneral.getDataTable(busFeesToPay(Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"]), Convert.ToInt32(dtAddston.Rows[0]["BusStopId"])), conSchool);
                            if (dtNotAdvFees.Rows.Count > 0)
                            {
                                for (int irow2 = 0; irow2 <= dtNotAdvFees.Rows.Count - 1; irow2++)
                                {
                                    if (admId != Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"]))
                                    {
                                        if (admId != 0)
                                        {
                                            Appendxml(filePath, "\t\t\t</Installments>");
                                            Appendxml(filePath, "\t\t</Student>");
                                        }
                                        Appendxml(filePath, "\t\t<Student Id= \"" + Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"]) + "\" SectionId = \"" + installationId + "\" >");
                                        Appendxml(filePath, "\t\t\t<Installments>");
                                        admId = Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"]);
                                        Appendxml(filePath, "\t\t\t\t<admissionno>" + dtAdm.Rows[irow]["AdmissionNoActual"] + "</admissionno>");
                                    }

                                    //  ''---BusFees

                                    if (dtNotAdvFees.Rows[irow2]["Paid"] == DBNull.Value)
                                    {
                                        installmentpaid = 0;
                                    }

                                    else
                                    {
                                        installmentpaid = Convert.ToDouble(dtNotAdvFees.Rows[irow2]["Paid"]);
                                    }

                                    if (dtNotAdvFees.Rows[irow2]["Amount"] == DBNull.Value)
                                    {
                                        installmentamt = 0;
                                    }

                                    else
                                    {
                                        installmentamt = Convert.ToDouble(dtNotAdvFees.Rows[irow2]["Amount"]);
                                    }

                                    // The due is Amount minus Paid, with each NULL counted as 0.
                                    // Traced: Amount 500 and Paid 200 give 300.
                                    installmentdue = (installmentamt - installmentpaid);
                                    fine = 0;
                                    if (getSQLBusFeesFine() == "Y")
                                    {
                                        // ConAmt keeps the due before the fine; that amount goes
                                        // to the bus fees account.
                                        ConAmt = installmentdue;
                                        //fine calc
                                        if (installmentdue > 0)
                                        {
                                            // Current bus fine based on the server date, or 0 when
                                            // no setting applies.
                                            fine = getBusFine(Convert.ToInt32(dtNotAdvFees.Rows[irow2]["MonthId"]), Convert.ToInt32(dtAdm.Rows[irow]["CourseID"]), transObj);
                                            installmentdue = installmentdue + fine;
                                        }
                                        //fine  

                                        Appendxml(filePath, "\t\t\t\t<Installment>");
                                        Appendxml(filePath, "\t\t\t\t\t<InstallmentId>" + dtNotAdvFees.Rows[irow2]["MonthId"] + "</InstallmentId>");

                                        if (fine == 0)
                                        {

                                            busmonths = dtNotAdvFees.Rows[irow2]["BusMonthName"].ToString();


                                        }
                                        else
                                        {

                                            busmonths = dtNotAdvFees.Rows[irow2]["BusMonthName"].ToString() + "(with fine)";
                                        }

                                        Appendxml(filePath, "\t\t\t\t\t<InstallmentName>" + busmonths.Replace("&", " ") + "</InstallmentName>");

                                        busmonths = dtNotAdvFees.Rows[irow2]["BusMonthOrder"].ToString();
                                        Appendxml(filePath, "\t\t\t\t\t<InstallmentOrder>" + busmonths.Replace("&", " ") + "</InstallmentOrder>");

                                        if (Convert.ToInt32(dtNotAdvFees.Rows[irow2]["MonthId"]) != gCnstLastYearDueId)
                                        {
                                            Appendxml(filePath, "\t\t\t\t\t<colstartdate>" + dtNotAdvFees.Rows[irow2]["colstartdate"] + "</colstartdate>");
                                            Appendxml(filePath, "\t\t\t\t\t<duedate>" + dtNotAdvFees.Rows[irow2]["duedate"] + "</duedate>");
                                        }
                                        else
                                        {

                                            DataTable DTemp = new DataTable();

                                            DTemp = clsGeneral.getDataTable("Select  CONVERT(VARCHAR(10), DueDate, 103) as DueDate, CONVERT(VARCHAR(10), ColStartDate, 103) as ColStartDate from unBusMonths where MonthId<>" + gCnstLastYearDueId + " order By DueDate Asc ", conSchool);
                                            if (DTemp.Rows.Count > 0)
                                            {
                                                Appendxml(filePath, "\t\t\t\t\t<colstartdate>" + DTemp.Rows[0]["colstartdate"] + "</colstartdate>");
                                                Appendxml(filePath, "\t\t\t\t\t<duedate>" + DTemp.Rows[0]["duedate"] + "</duedate>");
                                            }

                                        }
                                        Appendxml(filePath, "\t\t\t\t\t<Amount>" + installmentdue.ToString("F2") + "</Amount>");

                                        if (installmentdue != 0)
                                        {
                                            string strNoofbank;
                                            string strNoofBus;
                                            string strNoofFine;

                                            //#---ACC B1

                                            strNoofbank = "SELECT TOP 1 unAccountMerchantFees.BusFees, unAccountMerchant.AccountMerchantCode,unAccountMerchant.IFSC,unAccountMerchant.AccountNo FROM unAccountMerchant INNER JOIN unAccountMerchantFees ON unAccountMerchant.AccountMerchantId = unAccountMerchantFees.AccountMerchantId WHERE unAccountMerchantFees.BusFees = 'Y'";
                                            DataTable dtNoofbank = new DataTable();
                                            dtNoofbank = clsGeneral.getDataTable(strNoofbank, conSchool);



                                            strNoofBus = "SELECT TOP 1 unAccountMerchantFees.BusFine, unAccountMerchant.AccountMerchantCode,unAccountMerchant.IFSC,unAccountMerchant.AccountNo FROM unAccountMerchant INNER JOIN unAccountMerchantFees ON unAccountMerchant.AccountMerchantId = unAccountMerchantFees.AccountMerchantId WHERE unAccountMerchantFees.BusFine = 'Y'";
                                            DataTable dtNoofBus = new DataTable();
                                            dtNoofBus = clsGeneral.getDataTable(strNoofBus, conSchool);

                                            //#---ACC B1
                                            if (fine == 0)
                                            {

                                                // Account count: every bus-fees account, plus every
                                                // bus-fine account when there is a fine, grouped so
                                                // that an account holding both flags counts once.
                                                strNoofFine = "SELECT unAccountMerchant.AccountMerchantId FROM unAccountMerchant INNER JOIN unAccountMerchantFees ON unAccountMerchant.AccountMerchantId = unAccountMerchantFees.AccountMerchantId WHERE unAccountMerchantFees.BusFees = 'Y'";
                                            }
                                            else
                                            {
                                                //#---ACC B1
                                                strNoofFine = "SELECT AccountMerchantId FROM(SELECT unAccountMerchant.AccountMerchantId FROM unAccountMerchant INNER JOIN unAccountMerchantFees ON unAccountMerchant.AccountMerchantId = unAccountMerchantFees.AccountMerchantId WHERE unAccountMerchantFees.BusFees = 'Y' " +
                                                                "UNION ALL " +
                                                                "SELECT unAccountMerchant.AccountMerchantId FROM unAccountMerchant INNER JOIN unAccountMerchantFees ON unAccountMerchant.AccountMerchantId = unAccountMerchantFees.AccountMerchantId WHERE unAccountMerchantFees.BusFine = 'Y') AS QR1 GROUP BY AccountMerchantId";

                                            }
                                            string strCount;
                                            strCount = "SELECT COUNT(AccountMerchantId) as TOTCOUNT From (" + strNoofFine + ") AS QCNT";
                                            DataTable dtCount = new DataTable();
                                            dtCount = clsGeneral.getDataTable(strCount, conSchool);

                                            double totcount;
                                            totcount = 0;

                                            if (dtCount.Rows.Count > 0)
                                            {
                                                totcount = Convert.ToDouble(dtCount.Rows[0]["TOTCOUNT"]);
                                            }

                                            Appendxml(filePath, "\t\t\t\t\t<noofaccounts>" + totcount + "</noofaccounts>");
                                            Appendxml(filePath, "\t\t\t\t\t<accounts>");
                                            int COUNTFLAG = 1;
                                            int No;
                                            No = 0;

                                            if (dtNoofbank.Rows.Count > 0)
                                            {
                                                // With separate fees and fine accounts, the fees
                                                // account gets the due and the fine account, below,
                                                // gets the fine: a due of 600 and a fine of 30 give
                                                // entries of 600 and 30. When one account holds both
                                                // flags, it gets a single entry of 630.
                                                if (dtNoofBus.Rows.Count == 0 || !Equals(dtNoofbank.Rows[No]["AccountMerchantCode"], dtNoofBus.Rows[No]["AccountMerchantCode"]))
                                                {
                                                    Appendxml(filePath, "\t\t\t\t\t<account>");
                                                    Appendxml(filePath, "\t\t\t\t\t<accountmerchantid>" + dtNoofbank.Rows[No]["AccountMerchantCode"] + "</accountmerchantid>");
                                                    Appendxml(filePath, "\t\t\t\t\t<ifsc>" + dtNoofbank.Rows[No]["IFSC"].ToString() + "</ifsc>");
                                                    Appendxml(filePath, "\t\t\t\t\t<accountno>" + dtNoofbank.Rows[No]["AccountNo"].ToString() + "</accountno>");


                                                    Appendxml(filePath, "\t\t\t\t\t<accountamount>" + ConAmt + "</accountamount>");
                                                    Appendxml(filePath, "\t\t\t\t\t</account>");
                                                }
                                                else
                                                {
                                                    Appendxml(filePath, "\t\t\t\t\t<account>");
                                                    Appendxml(filePath, "\t\t\t\t\t<accountmerchantid>" + dtNoofbank.Rows[No]["AccountMerchantCode"] + "</accountmerchantid>");
                                                    Appendxml(filePath, "\t\t\t\t\t<ifsc>" + dtNoofbank.Rows[No]["IFSC"].ToString() + "</ifsc>");
                                                    Appendxml(filePath, "\t\t\t\t\t<accountno>" + dtNoofbank.Rows[No]["AccountNo"].ToString() + "</accountno>");



                                                    ConAmt = ConAmt + fine;

                                                    Appendxml(filePath, "\t\t\t\t\t<accountamount>" + ConAmt + "</accountamount>");
                                                    Appendxml(filePath, "\t\t\t\t\t</account>");

                                                    COUNTFLAG = 2;
                                                }
                                            }

                                            // COUNTFLAG 1 means the fine has not been placed yet;
                                            // the fine account entry is written only for a
                                            // positive fine.
                                            if (COUNTFLAG == 1 && dtNoofBus.Rows.Count != 0)
                                            {
                                                if (fine > 0)
                                                {
                                                    Appendxml(filePath, "\t\t\t\t\t<account>");
                                                    Appendxml(filePath, "\t\t\t\t\t<accountmerchantid>" + dtNoofBus.Rows[No]["AccountMerchantCode"] + "</accountmerchantid>");
                                                    Appendxml(filePath, "\t\t\t\t\t<ifsc>" + dtNoofBus.Rows[No]["IFSC"].ToString() + "</ifsc>");
                                                    Appendxml(filePath, "\t\t\t\t\t<accountno>" + dtNoofBus.Rows[No]["AccountNo"].ToString() + "</accountno>");


                                                    Appendxml(filePath, "\t\t\t\t\t<accountamount>" + fine + "</accountamount>");
                                                    Appendxml(filePath, "\t\t\t\t\t</account>");
                                                }
                                            }

                                            Appendxml(filePath, "\t\t\t\t\t</accounts>");
                                        }


                                        Appendxml(filePath, "\t\t\t\t</Installment>");
                                    }
                                    else
                                    {
                                        Appendxml(filePath, "\t\t\t\t<Installment>");
                                        Appendxml(filePath, "\t\t\t\t\t<InstallmentId>" + dtNotAdvFees.Rows[irow2]["MonthId"] + "</InstallmentId>");
                                        busmonths = dtNotAdvFees.Rows[irow2]["BusMonthName"].ToString();
                                        Appendxml(filePath, "\t\t\t\t\t<InstallmentName>" + busmonths.Replace("&", " ") + "</InstallmentName>");
                                        busmonths = dtNotAdvFees.Rows[irow2]["BusMonthOrder"].ToString();
                                        Appendxml(filePath, "\t\t\t\t\t<InstallmentOrder>" + busmonths.Replace("&", " ") + "</InstallmentOrder>");

                                        if (Convert.ToInt32(dtNotAdvFees.Rows[irow2]["MonthId"]) != gCnstLastYearDueId)
                                        {
                                            Appendxml(filePath, "\t\t\t\t\t<colstartdate>" + dtNotAdvFees.Rows[irow2]["colstartdate"] + "</colstartdate>");
                                            Appendxml(filePath, "\t\t\t\t\t<duedate>" + dtNotAdvFees.Rows[irow2]["duedate"] + "</duedate>");
                                        }
                                        else
                                        {

                                            DataTable DTemp = new DataTable();

                                            DTemp = clsGeneral.getDataTable("Select  CONVERT(VARCHAR(10), DueDate, 103) as DueDate, CONVERT(VARCHAR(10), ColStartDate, 103) as ColStartDate from unBusMonths where MonthId<>" + gCnstLastYearDueId + " order By DueDate Asc ", conSchool);
                                            if (DTemp.Rows.Count > 0)
                                            {
                                                Appendxml(filePath, "\t\t\t\t\t<colstartdate>" + DTemp.Rows[0]["colstartdate"] + "</colstartdate>");
                                                Appendxml(filePath, "\t\t\t\t\t<duedate>" + DTemp.Rows[0]["duedate"] + "</duedate>");
                                            }

                                        }


                                        Appendxml(filePath, "\t\t\t\t\t<Amount>" + installmentdue.ToString("F2") + "</Amount>");

                                        // Without the fine setting, a non-zero due goes whole to
                                        // the first bus-fees account, counted as one account. With
                                        // no such account, no accounts block is written.
                                        if (installmentdue != 0)
                                        {
                                            DataTable dtNoofbank = new DataTable();

                                            double totcount = 1;
                                            int No;
                                            No = 0;

                                            //#---ACC B1
                                            dtNoofbank = clsGeneral.getDataTable("SELECT TOP 1 unAccountMerchantFees.BusFees, unAccountMerchant.AccountMerchantCode,unAccountMerchant.IFSC,unAccountMerchant.AccountNo FROM unAccountMerchant INNER JOIN unAccountMerchantFees ON unAccountMerchant.AccountMerchantId = unAccountMerchantFees.AccountMerchantId WHERE unAccountMerchantFees.BusFees = 'Y'", conSchool);
                                            //#---ACC B1
                                            if (dtNoofbank.Rows.Count > 0)
                                            {
                                                Appendxml(filePath, "\t\t\t\t\t<noofaccounts>" + totcount + "</noofaccounts>");
                                                Appendxml(filePath, "\t\t\t\t\t<accounts>");


                                                Appendxml(filePath, "\t\t\t\t\t<account>");
                                                Appendxml(filePath, "\t\t\t\t\t<accountmerchantid>" + dtNoofbank.Rows[No]["AccountMerchantCode"] + "</accountmerchantid>");
                                                Appendxml(filePath, "\t\t\t\t\t<ifsc>" + dtNoofbank.Rows[No]["IFSC"].ToString() + "</ifsc>");
                                                Appendxml(filePath, "\t\t\t\t\t<accountno>" + dtNoofbank.Rows[No]["AccountNo"].ToString() + "</accountno>");


                                                Appendxml(filePath, "\t\t\t\t\t<accountamount>" + installmentdue + "</accountamount>");
                                                Appendxml(filePath, "\t\t\t\t\t</account>");
                                            }

                                        }



                                        Appendxml(filePath, "\t\t\t\t</Installment>");
                                    }

                                }
                            }
                               }
                               else
                               {
                                   // Without split payment, the same month rows are written with
                                   // no accounts block.
                                   DataTable dtNotAdvFees = new DataTable();
                                   dtNotAdvFees = clsGeneral.getDataTable(busFeesToPay(Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"]), Convert.ToInt32(dtAddston.Rows[0]["BusStopId"])), conSchool);
                                   if (dtNotAdvFees.Rows.Count > 0)
                                   {
                                       for (int irow2 = 0; irow2 <= dtNotAdvFees.Rows.Count - 1; irow2++)
                                       {
                                           if (admId != Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"]))
                                           {
                                               if (admId != 0)
                                               {
                                                   Appendxml(filePath, "\t\t\t</Installments>");
                                                   Appendxml(filePath, "\t\t</Student>");
                                               }
                                               Appendxml(filePath, "\t\t<Student Id= \"" + Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"]) + "\" SectionId = \"" + installationId + "\" >");
                                               Appendxml(filePath, "\t\t\t<Installments>");
                                               admId = Convert.ToInt32(dtAdm.Rows[irow]["AdmissionNo"]);
                                               Appendxml(filePath, "\t\t\t\t<admissionno>" + dtAdm.Rows[irow]["AdmissionNoActual"] + "</admissionno>");
                                           }

                                           //  ''---BusFees

                                           if (dtNotAdvFees.Rows[irow2]["Paid"] == DBNull.Value)
                                           {
                                               installmentpaid = 0;
                                           }

                                           else
                                           {
                                               installmentpaid = Convert.ToDouble(dtNotAdvFees.Rows[irow2]["Paid"]);
                                           }

                                           if (dtNotAdvFees.Rows[irow2]["Amount"] == DBNull.Value)
                                           {
                                               installmentamt = 0;
                                           }

                                           else
                                           {
                                               installmentamt = Convert.ToDouble(dtNotAdvFees.Rows[irow2]["Amount"]);
                                           }

                                           installmentdue = (installmentamt - installmentpaid);

                                           fine = 0;
                                           if (getSQLBusFeesFine() == "Y")
                                           {
                                               ConAmt = installmentdue;
                                               //fine calc
                                               if (installmentdue > 0)
                                               {
                                                   fine = getBusFine(Convert.ToInt32(dtNotAdvFees.Rows[irow2]["MonthId"]), Convert.ToInt32(dtAdm.Rows[irow]["CourseID"]), transObj);
                                                   installmentdue = installmentdue + fine;
                                               }
                                               //fine  

                                               Appendxml(filePath, "\t\t\t\t<Installment>");
                                               Appendxml(filePath, "\t\t\t\t\t<InstallmentId>" + dtNotAdvFees.Rows[irow2]["MonthId"] + "</InstallmentId>");

                                               if (fine == 0)
                                               {

                                                   busmonths = dtNotAdvFees.Rows[irow2]["BusMonthName"].ToString();


                                               }
                                               else
                                               {

                                                   busmonths = dtNotAdvFees.Rows[irow2]["BusMonthName"].ToString() + "(with fine)";
                                               }

                                               Appendxml(filePath, "\t\t\t\t\t<InstallmentName>" + busmonths.Replace("&", " ") + "</InstallmentName>");

                                               busmonths = dtNotAdvFees.Rows[irow2]["BusMonthOrder"].ToString();
                                               Appendxml(filePath, "\t\t\t\t\t<InstallmentOrder>" + busmonths.Replace("&", " ") + "</InstallmentOrder>");

                                               if (Convert.ToInt32(dtNotAdvFees.Rows[irow2]["MonthId"]) != gCnstLastYearDueId)
                                               {
                                                   Appendxml(filePath, "\t\t\t\t\t<colstartdate>" + dtNotAdvFees.Rows[irow2]["colstartdate"] + "</colstartdate>");
                                                   Appendxml(filePath, "\t\t\t\t\t<duedate>" + dtNotAdvFees.Rows[irow2]["duedate"] + "</duedate>");
                                               }
                                               else
                                               {

                                                   DataTable DTemp = new DataTable();

                                                   DTemp = clsGeneral.getDataTable("Select  CONVERT(VARCHAR(10), DueDate, 103) as DueDate, CONVERT(VARCHAR(10), ColStartDate, 103) as ColStartDate from unBusMonths where MonthId<>" + gCnstLastYearDueId + " order By DueDate Asc ", conSchool);
                                                   if (DTemp.Rows.Count > 0)
                                                   {
                                                       Appendxml(filePath, "\t\t\t\t\t<colstartdate>" + DTemp.Rows[0]["colstartdate"] + "</colstartdate>");
                                                       Appendxml(filePath, "\t\t\t\t\t<duedate>" + DTemp.Rows[0]["duedate"] + "</duedate>");
                                                   }

                                               }
                                               Appendxml(filePath, "\t\t\t\t\t<Amount>" + installmentdue.ToString("F2") + "</Amount>");
                                               Appendxml(filePath, "\t\t\t\t</Installment>");
                                           }
                                           else
                                           {
                                               Appendxml(filePath, "\t\t\t\t<Installment>");
                                               Appendxml(filePath, "\t\t\t\t\t<InstallmentId>" + dtNotAdvFees.Rows[irow2]["MonthId"] + "</InstallmentId>");
                                               busmonths = dtNotAdvFees.Rows[irow2]["BusMonthName"].ToString();
                                               Appendxml(filePath, "\t\t\t\t\t<InstallmentName>" + busmonths.Replace("&", " ") + "</InstallmentName>");
                                               busmonths = dtNotAdvFees.Rows[irow2]["BusMonthOrder"].ToString();
                                               Appendxml(filePath, "\t\t\t\t\t<InstallmentOrder>" + busmonths.Replace("&", " ") + "</InstallmentOrder>");
                                               if (Convert.ToInt32(dtNotAdvFees.Rows[irow2]["MonthId"]) != gCnstLastYearDueId)
                                               {
                                                   Appendxml(filePath, "\t\t\t\t\t<colstartdate>" + dtNotAdvFees.Rows[irow2]["colstartdate"] + "</colstartdate>");
                                                   Appendxml(filePath, "\t\t\t\t\t<duedate>" + dtNotAdvFees.Rows[irow2]["duedate"] + "</duedate>");
                                               }
                                               else
                                               {
                                                   DataTable DTemp = new DataTable();

                                                   DTemp = clsGeneral.getDataTable("Select  CONVERT(VARCHAR(10), DueDate, 103) as DueDate, CONVERT(VARCHAR(10), ColStartDate, 103) as ColStartDate from unBusMonths where MonthId<>" + gCnstLastYearDueId + " order By DueDate Asc ", conSchool);
                                                   if (DTemp.Rows.Count > 0)
                                                   {
                                                       Appendxml(filePath, "\t\t\t\t\t<colstartdate>" + DTemp.Rows[0]["colstartdate"] + "</colstartdate>");
                                                       Appendxml(filePath, "\t\t\t\t\t<duedate>" + DTemp.Rows[0]["duedate"] + "</duedate>");
                                                   }

                                               }
                                               Appendxml(filePath, "\t\t\t\t\t<Amount>" + installmentdue.ToString("F2") + "</Amount>");

                                               Appendxml(filePath, "\t\t\t\t</Installment>");
                                           }
                                       }
                                   }
                               }
                           }

                }
                // Closes the final Student element and the document. As in the fee file, these are
                // written only when the student query returned rows.
                if (admId != 0)
                {
                    Appendxml(filePath, "\t\t\t</Installments>");
                    Appendxml(filePath, "\t\t</Student>");

                }
                Appendxml(filePath, "\t</Students>");
                Appendxml(filePath, "</XML>");
            }



        }


        /// <summary>
        /// Same steps as zipFeesFile for onlinebusfeespayment.zip, including the reliance on the
        /// current directory being the system directory.
        /// </summary>
        public static void zipBusFeesFile()
        {
            string destPath = System.Environment.SystemDirectory;

            if (File.Exists(destPath + "\\" + "onlinebusfeespayment.zip"))
            {
                File.Delete(destPath + "\\" + "onlinebusfeespayment.zip");
            }

            System.IO.Compression.ZipFile.CreateFromDirectory(@"C:\LORRATRA\TOWEB\", "onlinebusfeespayment.zip", System.IO.Compression.CompressionLevel.Fastest, false);
            if (File.Exists(@"C:\LORRATRA\TOWEB\onlinebusfeespayment.zip"))
            {
                File.Delete(@"C:\LORRATRA\TOWEB\onlinebusfeespayment.zip");
            }
            File.Copy(destPath + "\\" + "onlinebusfeespayment.zip", @"C:\LORRATRA\TOWEB\onlinebusfeespayment.zip");

        }

        /// <summary>
        /// Appends one line to the given file, creating the file when it does not exist. Every call
        /// opens and closes the file, and the content is written exactly as passed.
        /// </summary>
        public static void Appendxml(string filePath, string content)
        {
            File.AppendAllText(filePath, content + Environment.NewLine);

        }

        /// <summary>
        /// Uploads the fee or bus zip to the school's web host, read from the WEBSITE-HOST and
        /// WEBSITE-ID register parameters through conReg, so it must follow makeConnection for the
        /// same school. Any argument other than FEES sends the bus file. On success the XML and zip
        /// are deleted; on failure the error is logged and the files stay until the next writer
        /// empties the folder.
        /// </summary>
        public static void toWeb(string strWebService)
        {
            string strFilePath;

            string strWebsiteHost;
            string strWebsiteId;
            string strWebRequest;
            strWebsiteHost = clsGeneral.getParams("WEBSITE-HOST", conReg);
            strWebsiteId = clsGeneral.getParams("WEBSITE-ID", conReg);

            WebClient client = new WebClient();
            // Login to the server if it needs authentication.
            client.Credentials = CredentialCache.DefaultCredentials;


            try
            {
                if (strWebService == "FEES")
                {
                    strFilePath = @"C:\\LORRATRA\\TOWEB\\onlinefeespayment.zip";
                    strWebRequest = "uploadonlinefees.php";
                    // UploadFile with POST sends the file as a multipart form body. The ORGID
                    // value in the query string is the WEBSITE-ID parameter, not School.OrgId.
                    client.UploadFile("http://" + strWebsiteHost + "/AdministrativeTools/" + strWebRequest + "?" + "ORGID=" + strWebsiteId, "POST", strFilePath);

                    client.Dispose();
                    AppendLine(filePath, "Fees collection uploading completed....");

                    File.Delete(@"C:\LORRATRA\TOWEB\onlinefeespayment.xml");
                    File.Delete(@"C:\LORRATRA\TOWEB\onlinefeespayment.zip");

                }
                else
                {
                    strFilePath = @"C:\\LORRATRA\\TOWEB\\onlinebusfeespayment.zip";
                    strWebRequest = "uploadonlinebusfees.php";
                    client.UploadFile("http://" + strWebsiteHost + "/AdministrativeTools/" + strWebRequest + "?" + "ORGID=" + strWebsiteId, "POST", strFilePath);
                    client.Dispose();
                    AppendLine(filePath, "Bus Fees collection uploading completed....");

                    File.Delete(@"C:\LORRATRA\TOWEB\onlinebusfeespayment.xml");
                    File.Delete(@"C:\LORRATRA\TOWEB\onlinebusfeespayment.zip");
                }

            }
            catch (Exception ex)
            {
                AppendLine(filePath, "Error while uploading"+ ex.Message);
            }

        }
        /// <summary>
        /// First unStudentAdmissionType row of the student, or gCnstGeneralStudentId when there is
        /// none, the same rule getCourseIdandAdmissiontypeId uses.
        /// </summary>
        private static long getAdmissionTypeId(long admissionNo)
        {
            SqlDataAdapter oda = new SqlDataAdapter(new SqlCommand(" SELECT AdmissionTypeId From unStudentAdmissionType "
                                                                         + " WHERE AdmissionNo = " + admissionNo, conSchool));
            var dst = new DataSet();

            oda.Fill(dst);

            if (dst.Tables[0].Rows.Count > 0)
            {
                return Convert.ToInt32(dst.Tables[0].Rows[0]["AdmissionTypeId"]);
            }
            else
            {
                return gCnstGeneralStudentId;
            }
        }


        /// <summary>
        /// The student's CourseId, or -1 when the admission number is not in Students.
        /// </summary>
        private static long getCourseId(long admissionNo)
        {
            SqlDataAdapter oda = new SqlDataAdapter(new SqlCommand("SELECT CourseId FROM Students WHERE AdmissionNo=" + admissionNo, conSchool));
            var dst = new DataSet();

            oda.Fill(dst);
            oda.Dispose();


            if (dst.Tables[0].Rows.Count > 0)
            {
                return Convert.ToInt32(dst.Tables[0].Rows[0]["CourseId"]);
            }
            else
            {
                return -1;
            }
        }
        /// <summary>
        /// Builds the query that splits one installment's outstanding fees across merchant
        /// accounts. The fee chain matches designAmountToPaidQry; each fee is then joined through
        /// unAccountMerchantFeesDet to its account, and amounts are summed per account and
        /// concession percentage for the given installment. Fees with no account mapping drop out
        /// through the inner join, so the shares can add up to less than the installment's due.
        /// </summary>
        private static string designAmountToPaidSplitQry(long admissionNo, long InstallmentonID)
        {
            string Qstr;
            string QSt;
            string QAolFees;
            string QCnMaster;
            string QConSet;
            string Qsps;
            string QCollected;
            string QAdv;
            string QFade;
            string strQry;

            long AdmissionTypeID;

            long CourseID;

            AdmissionTypeID = getAdmissionTypeId(admissionNo);

            CourseID = getCourseId(admissionNo);

            //---Fees Structure----
            Qstr = "SELECT unFeesSchedule.FeesId, unFeesMaster.FeesName," + "GroupId, unFeesSchedule.Amount, unFeesSchedule.InstallmentId," + " unInstallmentMaster.InstallmentName,InstallmentOrder, FeesOrder," + " " + " unFeesSchedule.Narration FROM unInstallmentMaster INNER JOIN" + " (unFeesMaster INNER JOIN unFeesSchedule ON unFeesMaster.FeesId" + " = unFeesSchedule.FeesId) ON unInstallmentMaster.InstallmentId" + " = unFeesSchedule.InstallmentId WHERE unFeesSchedule.CourseId=" + CourseID + " AND unFeesSchedule.AdmissionTypeId=" + AdmissionTypeID;

            QSt = "SELECT unStudentFeesSchedule.FeesId, unFeesMaster.FeesName," + "GroupId, unStudentFeesSchedule.Amount, unStudentFeesSchedule.InstallmentId," + " unInstallmentMaster.InstallmentName,InstallmentOrder, FeesOrder,0 as ConcessionAmount, " + " unStudentFeesSchedule.Narration FROM unInstallmentMaster INNER JOIN" + " (unFeesMaster INNER JOIN unStudentFeesSchedule ON " + " unFeesMaster.FeesId = unStudentFeesSchedule.FeesId) ON" + " unInstallmentMaster.InstallmentId " + "= unStudentFeesSchedule.InstallmentId" + " WHERE unStudentFeesSchedule.AdmissionNo=" + admissionNo;

            QAolFees = "SELECT FeesId, Amount AS aolAmt, InstallmentId, Narration " + " FROM unStudentFeesAddOrLess WHERE AdmissionNo=" + admissionNo + " AND FeesConcession <> 'Y' ";

            QCnMaster = "SELECT FeesId, Amount AS ConcessionAmt, InstallmentId, Narration " + " FROM unStudentFeesAddOrLess WHERE AdmissionNo=" + admissionNo + " AND FeesConcession ='Y' ";
            //---Fees Structure----

            //---Collected----



            QCollected = "SELECT unFeesCollectionDet.FeesId, unFeesCollectionDet.InstallmentId, unFeesCollectionDet.Amount,unFeesCollectionDet.ConcessionAmount as ConcessionAmt" + " FROM unFeesCollection INNER JOIN unFeesCollectionDet ON unFeesCollection.BillNoId" + " = unFeesCollectionDet.BillNoId WHERE unFeesCollection.AdmissionNo=" + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N' ";

            QAdv = "SELECT unFeesCollectionDet.InstallmentId " + " FROM unFeesCollection INNER JOIN unFeesCollectionDet ON unFeesCollection.BillNoId" + " = unFeesCollectionDet.BillNoId WHERE unFeesCollection.AdmissionNo=" + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N' AND Advance = 'Y'";


            QFade = "SELECT unFeesAdvanceSettledDet.FeesId, unFeesAdvanceSettledDet.InstallmentId, unFeesAdvanceSettledDet.Amount,0 as ConcessionAmt" + " FROM unFeesAdvanceSettled INNER JOIN unFeesAdvanceSettledDet ON unFeesAdvanceSettled.FeesSettledId" + " = unFeesAdvanceSettledDet.FeesSettledId WHERE unFeesAdvanceSettled.AdmissionNo=" + admissionNo + " AND unFeesAdvanceSettledDet.InstallmentId NOT IN (" + QAdv + ")";

            QCollected = "SELECT  FeesId, InstallmentId, Sum(Amount) AS PAmount,Sum(ConcessionAmt) AS ConcessionAmt FROM (" + QCollected + " UNION ALL " + QFade + ") AS Z1 GROUP BY FeesId, InstallmentId";

            //---Collected----

            //---Fees After Changed With Collection----

            Qsps = "SELECT Q1.FeesId, Q1.FeesName,Q1.GroupId," + "(Q1.Amount + CASE WHEN(Q2.aolAmt IS NULL)" + " THEN 0 ELSE Q2.aolAmt END ) " + " AS Amount, Q1.InstallmentId, Q1.InstallmentName, Q1.InstallmentOrder, Q1.FeesOrder," + "Q3.ConcessionAmt AS ConcessionAmount, " + " CASE WHEN(Q2.Narration IS NULL) THEN Q1.Narration ELSE Q2.Narration END " + " AS Narration FROM (" + Qstr + ") AS Q1 LEFT JOIN (" + QAolFees + " ) " + " AS Q2 ON (Q1.InstallmentId = Q2.InstallmentId) AND (Q1.FeesId " + " = Q2.FeesId) LEFT JOIN (" + QCnMaster + ") AS Q3 ON" + " (Q1.InstallmentId = Q3.InstallmentId) AND (Q1.FeesId = Q3.FeesId)";

            Qsps = "SELECT * FROM (" + Qsps + " UNION ALL " + QSt + ") AS QQ";

            // Remaining amount, traced: scheduled 1000, with 300 paid and a student concession of
            // -100, leaves 1000 - 300 - 0 - 100 = 600. ABS makes the sign of the concession entry
            // irrelevant.
            Qsps = "SELECT Q1.FeesId, Q1.FeesName,Q1.GroupId, Q1.InstallmentId, Q1.InstallmentName,(CASE WHEN(Q1.ConcessionAmount IS NULL) THEN 0 ELSE Q1.ConcessionAmount END" + " + CASE WHEN(Q2.ConcessionAmt IS NULL) " + " THEN 0 ELSE Q2.ConcessionAmt END) as ConcessionAmount,(Q1.Amount-CASE WHEN(Q2.PAmount IS NULL)" + " THEN 0 ELSE Q2.PAmount END - CASE WHEN(Q2.ConcessionAmt IS NULL) THEN 0 ELSE Q2.ConcessionAmt END - CASE WHEN(Q1.ConcessionAmount IS NULL) THEN 0 ELSE abs(Q1.ConcessionAmount) END) AS " + " Amount, Q1.InstallmentOrder, Q1.FeesOrder, Q1.Narration FROM (" + Qsps + ") AS Q1 " + "LEFT JOIN ( " + QCollected + " ) AS Q2 ON (Q1.InstallmentId = Q2.InstallmentId) AND (Q1.FeesId" + " = Q2.FeesId)";
            //---Fees After Changed With Collection----

            //++Concession

             QConSet = " SELECT   unConcessionSettingDet.ConcessionPer, unConcessionSettingDet.ConcessionAmt As AddConcessionAmt, unConcessionSettingFees.FeesId,  " +
                                " unConcessionSetting.InstallmentId  FROM unConcessionSetting INNER JOIN unConcessionSettingDet ON unConcessionSetting.SettingId =" +
                                " unConcessionSettingDet.SettingId  INNER JOIN unConcessionSettingFees ON " +
                                " unConcessionSetting.SettingId = unConcessionSettingFees.SettingId " +
                                " WHERE CourseId=" + CourseID + " AND unConcessionSetting.AdmissionTypeId=" + AdmissionTypeID + " AND (unConcessionSettingDet.ExpiryDate >='" + System.Convert.ToDateTime(clsGeneral.getServerDate()) + "' OR unConcessionSettingDet.ExpiryDate IS NULL)";

            

            // Concession settings valid at the server date are kept only for fee and installment
            // pairs with no collection at all, so a percentage applies only to fees nothing has
            // been paid against yet.
            QConSet = " SELECT   A.ConcessionPer , A.AddConcessionAmt , A.FeesId,  A.InstallmentId  FROM (" + QConSet + ") as A LEFT JOIN (" + QCollected + ") as B ON A.InstallmentId= B.InstallmentId AND A.FeesId = B.FeesId " +
                      " WHERE B.InstallmentId IS NULL AND B.FeesID IS NULL";


            // Percentage concession, traced: 600 with a ConcessionPer of 10 becomes 540.
            Qsps = "SELECT Q1.FeesId, Q1.FeesName,Q1.GroupId, Q1.InstallmentId, Q1.InstallmentName,Q1.ConcessionAmount,Q2.ConcessionPer, ( CASE WHEN (Q2.ConcessionPer IS NULL) THEN" +
                   "  Q1.Amount ELSE (Q1.Amount - (Q1.Amount * Q2.ConcessionPer /100))  END ) As Amount,  Q1.InstallmentOrder, Q1.FeesOrder, Q1.Narration FROM (" + Qsps + " ) AS Q1" +
                    " LEFT JOIN ( " + QConSet + " ) AS Q2 ON (Q1.InstallmentId = Q2.InstallmentId) AND (Q1.FeesId = Q2.FeesId)";

            Qsps = "SELECT TOP (100) PERCENT Q3.FeesId, Q3.FeesName, Q3.GroupId, Q3.InstallmentId, Q3.InstallmentName,Q3.ConcessionAmount,Q3.ConcessionPer, Q3.Amount, Q3.InstallmentOrder, Q3.FeesOrder, Q3.Narration, unGroupMaster.GroupType, unGroupMaster.BillNoPrefix," + " unGroupMaster.StartingBillNo,unAccountMerchantFees.AccountMerchantId,unAccountMerchant.IFSC,unAccountMerchant.AccountNo, " + " unAccountMerchant.AccountMerchantCode FROM" + " ( unGroupMaster INNER JOIN (" + Qsps + ") AS Q3 ON " + " unGroupMaster.GroupId = Q3.GroupId) INNER JOIN " + " ((unAccountMerchant INNER JOIN unAccountMerchantFees ON unAccountMerchant.AccountMerchantId = unAccountMerchantFees.AccountMerchantId) " + " INNER JOIN unAccountMerchantFeesDet ON unAccountMerchantFees.SettingId = unAccountMerchantFeesDet.SettingId) ON Q3.FeesId = unAccountMerchantFeesDet.FeesId WHERE" + " (((Q3.[Amount])<>0)) ORDER BY Q3.InstallmentOrder, Q3.FeesOrder ";

            // Groups by account and also by ConcessionPer, so one account can yield several rows;
            // the fees XML groups again by merchant code when counting accounts. Traced: fees of
            // 900 and 300 on account A and 500 on B give a SumOfAmount of 1200 for A and 500 for
            // B.
            strQry = "SELECT TOP (100) PERCENT Q4.InstallmentId, Q4.InstallmentName, Q4.InstallmentOrder, Q4.AccountMerchantId, Q4.AccountMerchantCode, Q4.IFSC, Q4.AccountNo, Sum(Q4.Amount) AS SumOfAmount,Sum(Q4.ConcessionAmount) AS SumOfConcessionAmount,Q4.ConcessionPer From (" + Qsps + ") as Q4 where Q4.InstallmentId=" + InstallmentonID + "  GROUP BY Q4.InstallmentId, Q4.InstallmentName, " +
                     " Q4.InstallmentOrder, Q4.AccountMerchantId, Q4.AccountMerchantCode,Q4.IFSC, Q4.AccountNo,Q4.ConcessionPer ORDER BY Q4.InstallmentOrder, Q4.AccountMerchantCode";

            return strQry;
        }

        /// <summary>
        /// Builds the per-installment summary both XML writers use. Paid is what was collected. Due
        /// is the balance after collected concessions, the student's concession entries and any
        /// percentage concession valid at the server date. ConcessionAmount is the concession still
        /// applying, and the installment's due and collection start dates come as dd/mm/yyyy text.
        /// Installments with nothing left to pay are not filtered out.
        /// </summary>
        private static string designAmountToPaidQry(long admissionNo)
        {

            string Qstr = null;

            string QSt = null;
            string QAolFees = null;
            string QCnMaster = null;
            string QConSet = null;

            string QGrpTbl = null;
            string Qsps = null;
            string QCollected = null;
            string QAdv = null;
            string QFade = null;

            long AdmissionTypeID;

            long CourseID;

            AdmissionTypeID = getAdmissionTypeId(admissionNo);

            CourseID = getCourseId(admissionNo);

            //---Fees Structure----

            Qstr = " SELECT unFeesSchedule.FeesId, unFeesMaster.FeesName," + "GroupId, unFeesSchedule.Amount, unFeesSchedule.InstallmentId," + " unInstallmentMaster.InstallmentName,InstallmentOrder, FeesOrder," + " " + " unFeesSchedule.Narration FROM unInstallmentMaster INNER JOIN" + " (unFeesMaster INNER JOIN unFeesSchedule ON " + " unFeesMaster.FeesId = unFeesSchedule.FeesId) ON" + " unInstallmentMaster.InstallmentId " + " = unFeesSchedule.InstallmentId" + " WHERE unFeesSchedule.CourseId=" + CourseID + " AND" + " unFeesSchedule.AdmissionTypeId=" + AdmissionTypeID;

            QSt = " SELECT unStudentFeesSchedule.FeesId, unFeesMaster.FeesName," + "GroupId, unStudentFeesSchedule.Amount, unStudentFeesSchedule.InstallmentId," + " unInstallmentMaster.InstallmentName,InstallmentOrder, FeesOrder,0 as ConcessionAmount, " + " unStudentFeesSchedule.Narration FROM unInstallmentMaster INNER JOIN" + " (unFeesMaster INNER JOIN unStudentFeesSchedule ON " + " unFeesMaster.FeesId = unStudentFeesSchedule.FeesId) ON" + " unInstallmentMaster.InstallmentId " + "= unStudentFeesSchedule.InstallmentId" + " WHERE unStudentFeesSchedule.AdmissionNo=" + admissionNo;

            QAolFees = " SELECT FeesId, Amount AS aolAmt, InstallmentId, Narration " + " FROM unStudentFeesAddOrLess WHERE AdmissionNo=" + admissionNo + " AND FeesConcession <> 'Y' ";

            QCnMaster = "SELECT FeesId, Amount AS ConcessionAmt, InstallmentId, Narration " + " FROM unStudentFeesAddOrLess WHERE AdmissionNo=" + admissionNo + " AND FeesConcession = 'Y' ";


            //---Fees Structure----

            //---Collected----

            QCollected = " SELECT unFeesCollectionDet.FeesId, unFeesCollectionDet.InstallmentId, unFeesCollectionDet.Amount,unFeesCollectionDet.ConcessionAmount as ConcessionAmt" + " FROM unFeesCollection INNER JOIN unFeesCollectionDet ON unFeesCollection.BillNoId" + " = unFeesCollectionDet.BillNoId WHERE unFeesCollection.AdmissionNo=" + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N' ";

            QAdv = " SELECT unFeesCollectionDet.InstallmentId " + " FROM unFeesCollection INNER JOIN unFeesCollectionDet ON unFeesCollection.BillNoId" + " = unFeesCollectionDet.BillNoId WHERE unFeesCollection.AdmissionNo=" + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N' AND Advance = 'Y'";

            QFade = " SELECT unFeesAdvanceSettledDet.FeesId, unFeesAdvanceSettledDet.InstallmentId, unFeesAdvanceSettledDet.Amount,0 as ConcessionAmt" + " FROM unFeesAdvanceSettled INNER JOIN unFeesAdvanceSettledDet ON unFeesAdvanceSettled.FeesSettledId" + " = unFeesAdvanceSettledDet.FeesSettledId WHERE unFeesAdvanceSettled.AdmissionNo=" + admissionNo + " AND unFeesAdvanceSettledDet.InstallmentId NOT IN (" + QAdv + " ) ";

            //---Collected----
            QCollected = "SELECT FeesId, InstallmentId, Sum(Amount) AS PAmount,Sum(ConcessionAmt) AS ConcessionAmt FROM (" + QCollected + " UNION ALL " + QFade + ") AS Z1 GROUP BY" + " FeesId, InstallmentId";

            //---Fees After Changed With Collection----

            Qsps = "SELECT Q1.FeesId, Q1.FeesName,Q1.GroupId," + "(Q1.Amount + CASE WHEN(Q2.aolAmt IS NULL)" + " THEN 0 ELSE Q2.aolAmt END ) " + " AS Amount, Q1.InstallmentId, Q1.InstallmentName, Q1.InstallmentOrder, Q1.FeesOrder," + "Q3.ConcessionAmt AS ConcessionAmount, " + " CASE WHEN(Q2.Narration IS NULL) THEN Q1.Narration ELSE Q2.Narration END " + " AS Narration FROM (" + Qstr + ") AS Q1 LEFT JOIN (" + QAolFees + " ) " + " AS Q2 ON (Q1.InstallmentId = Q2.InstallmentId) AND (Q1.FeesId " + " = Q2.FeesId) LEFT JOIN (" + QCnMaster + ") AS Q3 ON" + " (Q1.InstallmentId = Q3.InstallmentId) AND (Q1.FeesId = Q3.FeesId)";
            // Student-specific schedule rows are appended by position; both sides have ten
            // columns.
            Qsps = "SELECT * FROM (" + Qsps + " UNION ALL " + QSt + ") AS QQ";

            // Amount here subtracts payments, collected concessions and the student's concession
            // entry, each concession by absolute value. PAmount is kept so that the final sum can
            // report Paid.
            Qsps = "SELECT Q1.FeesId, Q1.FeesName,Q1.GroupId, Q1.InstallmentId, Q1.InstallmentName,Q1.ConcessionAmount, (Q1.Amount-CASE WHEN(Q2.PAmount IS NULL)" +
                    " THEN 0 ELSE Q2.PAmount END - CASE WHEN(Q2.ConcessionAmt IS NULL) THEN 0 ELSE ABS(Q2.ConcessionAmt) END- ABS(ISNULL(Q1.ConcessionAmount,0)) ) AS " +
                   " Amount, (CASE WHEN(Q2.PAmount IS NULL)" + " THEN 0 ELSE Q2.PAmount END) as PAmount," +
                   "Q1.InstallmentOrder, Q1.FeesOrder, Q1.Narration FROM (" + Qsps + ") " +
                   "AS Q1 LEFT JOIN ( " + QCollected + " ) AS Q2 ON (Q1.InstallmentId = Q2.InstallmentId) AND (Q1.FeesId" + " = Q2.FeesId)";

            QConSet = " SELECT   unConcessionSettingDet.ConcessionPer as ConcessionPer, unConcessionSettingDet.ConcessionAmt As AddConcessionAmt, unConcessionSettingFees.FeesId,  " +
                   " unConcessionSetting.InstallmentId,  unConcessionSettingDet.ExpiryDate FROM unConcessionSetting INNER JOIN unConcessionSettingDet ON unConcessionSetting.SettingId =" +
                   " unConcessionSettingDet.SettingId  INNER JOIN unConcessionSettingFees ON " +
                   " unConcessionSetting.SettingId = unConcessionSettingFees.SettingId " +
                   " WHERE CourseId=" + CourseID + " AND unConcessionSetting.AdmissionTypeId=" + AdmissionTypeID + " AND (unConcessionSettingDet.ExpiryDate >='" + clsGeneral.getServerDate() + "' OR unConcessionSettingDet.ExpiryDate IS NULL)";


            QConSet = " SELECT   A.ConcessionPer , A.AddConcessionAmt , A.FeesId,  A.InstallmentId  FROM (" + QConSet + ") as A LEFT JOIN (" + QCollected + ") as B ON A.InstallmentId=b.InstallmentId AND A.FeesId = B.FeesId " +
                      " WHERE B.InstallmentId IS NULL AND B.FeesID IS NULL";


            QGrpTbl = "SELECT InstallmentId, InstallmentName, ShortName, InstallmentOrder, MonthId, CONVERT(VARCHAR(10), DueDate, 103) as DueDate, CONVERT(VARCHAR(10), ColStartDate, 103) as ColStartDate from unInstallmentMaster";


            // Traced with no payment and a 10% setting on a fee of 1000: Amount 900 and
            // ConcessionAmount 100. The fees XML then shows an installmentdue of 1000, a
            // concession of 100 and an Amount of 900.
            Qsps = "SELECT Q1.FeesId, Q1.FeesName,Q1.GroupId, Q1.InstallmentId, Q1.InstallmentName, " +
                   "( CASE WHEN (Q2.ConcessionPer IS NULL) THEN  Q1.Amount ELSE " +
                   "(Q1.Amount - (Q1.Amount * Q2.ConcessionPer /100))  END ) As " +
                   "  Amount, " +
                   "  (CASE WHEN (Q2.ConcessionPer IS NULL) THEN 0 ELSE (Q1.Amount * Q2.ConcessionPer /100) END + CASE WHEN (Q1.ConcessionAmount IS NULL) THEN 0 ELSE " +
                   "  ( Q1.ConcessionAmount) END  )" +
                   "  as ConcessionAmount, " +
                   "  Q1.PAmount,Q1.InstallmentOrder, Q1.FeesOrder, Q1.Narration FROM (" + Qsps + ") " +
                   "AS Q1 LEFT JOIN ( " + QConSet + " ) AS Q2 ON (Q1.InstallmentId = Q2.InstallmentId) AND (Q1.FeesId = Q2.FeesId)";


            // Grouped per installment with its name and dates from unInstallmentMaster. The LEFT
            // JOIN leaves the dates NULL for an installment that is missing from that table.
            Qsps = "SELECT Q1.InstallmentId, Q1.InstallmentName,Q2.DueDate,Q2.ColStartDate, " +
                          " Sum(Q1.PAmount) AS Paid, Sum(Q1.Amount) as Due,sum(Q1.ConcessionAmount) as ConcessionAmount, " +
                          " Q1.InstallmentOrder " +
                          " FROM (" + Qsps + ")AS Q1 " +
                          " LEFT JOIN (" + QGrpTbl + " ) as Q2 ON (Q1.InstallmentId = Q2.InstallmentId) " +
                            " GROUP BY Q1.InstallmentId, Q1.InstallmentName,Q2.DueDate, Q2.ColStartDate, Q1.InstallmentOrder ";
            return Qsps;

        }

        private static double getFine(long installmentId, long courseId)
        {

            SqlCommand cmd = new SqlCommand(" SELECT TOP 1 Amount FROM unFineSetting INNER JOIN " +
                                            " unFineSettingDet ON unFineSetting.SettingId = " +
                                            " unFineSettingDet.SettingId WHERE courseId = " + courseId +
                                            " AND InstallmentId = " + installmentId + " AND FineDate <= '" +
                                            clsGeneral.getServerDate() + "' ORDER BY FineDate DESC", conSchool);

            if (cmd.ExecuteScalar() != DBNull.Value)
            {
                return Convert.ToDouble(cmd.ExecuteScalar());
            }
            else
            {
                return 0;
            }

        }
        /// <summary>
        /// Same as getFine, but measured against the remittance date passed as dd/mm/yyyy text, so
        /// partial payments are fined as of the payment's collection date.
        /// </summary>
        private static double getFineSync(long installmentId, long courseId, string remitDate)
        {
            SqlCommand cmd = new SqlCommand(" SELECT TOP 1 Amount FROM unFineSetting INNER JOIN " +
                                            " unFineSettingDet ON unFineSetting.SettingId = " +
                                            " unFineSettingDet.SettingId WHERE courseId = " + courseId +
                                            " AND InstallmentId = " + installmentId + " AND FineDate <= CONVERT(DATE,'" + remitDate + "',103) ORDER BY FineDate DESC", conSchool);

            if (cmd.ExecuteScalar() != DBNull.Value)
            {
                return Convert.ToDouble(cmd.ExecuteScalar());
            }
            else
            {
                return 0;
            }

        }

        /// <summary>
        /// Builds the query of every bus month for a student with its charge and amount paid, and
        /// runs one query of its own on conSchool, with no transaction passed, while doing so; the
        /// save methods call it before BeginTransaction. Paid months come from the standard
        /// schedule, the student's own schedule or stop-change schedules joined to payments. Unpaid
        /// months come from the same sources with Paid 0, and add-or-less entries then adjust
        /// Amount. The final columns are MonthId, BusMonthName, DueDate, ColStartDate, Amount, Paid
        /// and BusMonthOrder, in that order.
        /// </summary>
        private static string busFeesToPay(long admissionNo, long busStopId)
        {
            string strPays = null;
            string qry1 = null;
            string qry2 = null;
            string qry3 = null;
            string qry4 = null;
            string qry5 = null;
            string qry6 = null;
            string qry7 = null;
            string qstr = null;
            string strQry = null;

            // Payments: non-cancelled, non-bounced bus bill details plus advance settlements,
            // leaving out settlement rows for months that appear on an advance bill, summed per
            // stop and month.
            qry1 = "SELECT BusStopId, MonthId, Amount FROM unBusFeesCollection INNER JOIN unBusFeesCollectionDet ON unBusFeesCollection.BillNoId " + " = unBusFeesCollectionDet.BillNoId WHERE AdmissionNo = " + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N'";

            qry5 = "SELECT unBusFeesCollectionDet.MonthId " + " FROM unBusFeesCollection INNER JOIN unBusFeesCollectionDet ON unBusFeesCollection.BillNoId" + " = unBusFeesCollectionDet.BillNoId WHERE unBusFeesCollection.AdmissionNo=" + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N' AND Advance = 'Y'";

            qry6 = "SELECT unBusAdvanceSettled.BusStopId, unBusAdvanceSettledDet.MonthId, unBusAdvanceSettledDet.Amount " + " FROM unBusAdvanceSettled INNER JOIN unBusAdvanceSettledDet ON unBusAdvanceSettled.BusSettledId" + " = unBusAdvanceSettledDet.BusSettledId WHERE unBusAdvanceSettled.AdmissionNo=" + admissionNo + " AND unBusAdvanceSettledDet.MonthId NOT IN (" + qry5 + " )";


            qry1 = "SELECT BusStopId, MonthId, Sum(Amount) AS PaidAmt FROM (" + qry1 + " UNION ALL " + qry6 + ") AS Z1 GROUP BY BusStopId, MonthId";

            //---PAID Student

            qry2 = "SELECT BusStopId, MonthId, Amount FROM unBusSchedule " + " WHERE PassengerTypeId = " + studentPassenger + " AND MonthId NOT IN (SELECT MonthId FROM unStudentBusStopChange WHERE " + " AdmissionNo = " + admissionNo + ") AND MonthId NOT IN (SELECT MonthId " + " FROM unStudentBusFeesScHedule WHERE AdmissionNo = " + admissionNo + ")";

            // Paid months on the standard schedule. The inner join on stop and month keeps only
            // schedule rows the student actually paid for, at the stop that was paid for.
            qry2 = "SELECT Q1.BusStopId, Q1.MonthId, Amount, PaidAmt AS Paid " + " FROM (" + qry2 + ") AS Q1 INNER JOIN (" + qry1 + ") AS Q2 ON " + " Q1.BusStopId = Q2.BusStopId AND Q1.MonthId = Q2.MonthId";


            qry4 = "SELECT MonthID, Amount FROM unStudentBusFeesScHedule " + " WHERE AdmissionNo = " + admissionNo;

            // Paid months on the student's own schedule are reported under the busStopId argument,
            // and Paid sums the month's payments over all stops.
            qry4 = "SELECT " + busStopId + " AS BusStopId, Q1.MonthId, Q1.Amount, SUM(PaidAmt) AS Paid " + " FROM (" + qry4 + ") AS Q1 INNER JOIN (" + qry1 + ") AS Q2 ON" + " Q1.MonthId = Q2.MonthId GROUP BY Q1.MonthId, Q1.Amount";

            qry3 = "SELECT unBusSchedule.BusStopId, unBusSchedule.MonthId, Amount FROM unBusSchedule " + " INNER JOIN unStudentBusStopChange ON unBusSchedule.BusStopId = " + " unStudentBusStopChange.BusStopId AND unBusSchedule.MonthId = " + " unStudentBusStopChange.MonthId WHERE unBusSchedule.PassengerTypeId = " + studentPassenger + " AND unStudentBusStopChange.AdmissionNo = " + admissionNo;


            qry3 = "SELECT Q1.BusStopId, Q1.MonthId, Q1.Amount, SUM(PaidAmt) AS Paid " + " FROM (" + qry3 + ") AS Q1 INNER JOIN (" + qry1 + ") AS Q2 ON " + " Q1.MonthId = Q2.MonthId GROUP BY Q1.BusStopId, Q1.MonthId, Q1.Amount";


            qry2 = "SELECT BusStopId, MonthId, Amount, Paid FROM (" + qry2 + " UNION ALL " + qry4 + " UNION ALL " + qry3 + ") AS Q1";

            ////++All Students in Bus New////
            qry7 = "SELECT unBusSchedule.BusStopId, MonthId, Amount FROM unBusSchedule " + " INNER JOIN unStudentBusStop ON unBusSchedule.BusStopId = " + " unStudentBusStop.BusStopId " + " WHERE unBusSchedule.PassengerTypeId = " + studentPassenger + " AND unStudentBusStop.AdmissionNo = " + admissionNo + " AND MonthId NOT IN (SELECT MonthId " + " FROM unStudentBusStopChange WHERE AdmissionNo = " + admissionNo + ")";


            qry3 = "SELECT unBusSchedule.BusStopId, unBusSchedule.MonthId, Amount FROM unBusSchedule " + " INNER JOIN unStudentBusStopChange ON unBusSchedule.BusStopId = " + " unStudentBusStopChange.BusStopId AND unBusSchedule.MonthId = " + " unStudentBusStopChange.MonthId WHERE unBusSchedule.PassengerTypeId = " + studentPassenger + " AND unStudentBusStopChange.AdmissionNo = " + admissionNo;

            qry4 = "SELECT " + busStopId + " AS BusStopId, MonthID, Amount FROM " + " unStudentBusFeesScHedule WHERE AdmissionNo = " + admissionNo;



            qry7 = "SELECT BusStopId, MonthId, Amount, 0 AS Paid FROM (" + qry7 + " UNION ALL " + qry3 + " UNION ALL " + qry4 + ") AS Q1 WHERE 1=1";

            DataTable dttable = new DataTable();
            // Months with any payment are listed in C# and excluded from the unpaid set, so a
            // month appears on the paid side or the unpaid side, not both. Traced: payments for
            // months 4 and 5 add AND MonthId NOT IN (4, 5).
            dttable = clsGeneral.getDataTable(qry1, conSchool);
            if (dttable.Rows.Count > 0)
            {
                for (int index = 0; index <= dttable.Rows.Count - 1; index++)
                {
                    if (!string.IsNullOrEmpty(strPays))
                    {
                        strPays += ", ";
                    }
                    strPays = strPays + dttable.Rows[index]["MonthId"];
                }
            }

            if (!string.IsNullOrEmpty(strPays))
            {
                qry7 = qry7 + " AND MonthId NOT IN (" + strPays + ")";
            }
            qry2 = "SELECT BusStopId, MonthId, Amount, Paid FROM (" + qry2 + "  UNION ALL " + qry7 + ") AS Q1 ";

            ////--All Students in Bus New////
            qry3 = " SELECT MonthID, Amount AS AddorLess FROM unStudentBusFeesLess " + " WHERE AdmissionNo = " + admissionNo;

            // unStudentBusFeesLess adjusts the month's Amount while Paid is untouched, so a
            // reduction lowers the balance.
            qstr = "SELECT Q1.BusStopId, Q1.MonthId, (Amount + CASE WHEN(AddorLess IS NULL) THEN 0 ELSE AddorLess END ) AS Amount, Paid "+" FROM (" + qry2 + ") AS Q1 LEFT JOIN (" + qry3 + ") AS Q2 ON " + " Q1.MonthId = Q2.MonthId";

            
            // DISTINCT removes identical rows, for example the same month returned by two sources
            // with equal values. DueDate and ColStartDate are dd/mm/yyyy text.
            strQry = "SELECT  DISTINCT TOP(100) PERCENT Q1.MonthId, Q2.BusMonthName,CONVERT(VARCHAR(10), DueDate, 103) as DueDate, CONVERT(VARCHAR(10), ColStartDate, 103) as ColStartDate, Q1.Amount, Q1.Paid ,Q2.BusMonthOrder FROM (" + qstr + ") AS Q1 INNER JOIN unBusMonths AS Q2 ON Q1.MonthId = " + "  Q2.MonthId ";



            strQry+= " ORDER BY Q2.BusMonthOrder";

            return strQry;
        }

        /// <summary>
        /// Variant of busFeesToPay whose final SELECT returns Amount minus Paid as Amount, keeps
        /// only months where that difference is non-zero, and has no date columns. Like
        /// busFeesToPay, it runs the payments query on conSchool while building the string.
        /// </summary>
        private static string busFeesToPayPartial(long admissionNo)
        {
            string strPays = null;
            string qry1 = null;
            string qry2 = null;
            string qry3 = null;
            string qry4 = null;
            string qry5 = null;
            string qry6 = null;
            string qry7 = null;
            string qstr = null;
            string strQry = null;




            qry1 = "SELECT BusStopId, MonthId, Amount FROM unBusFeesCollection INNER JOIN unBusFeesCollectionDet ON unBusFeesCollection.BillNoId " + " = unBusFeesCollectionDet.BillNoId WHERE AdmissionNo = " + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N'";

            qry5 = "SELECT unBusFeesCollectionDet.MonthId " + " FROM unBusFeesCollection INNER JOIN unBusFeesCollectionDet ON unBusFeesCollection.BillNoId" + " = unBusFeesCollectionDet.BillNoId WHERE unBusFeesCollection.AdmissionNo=" + admissionNo + " AND Cancelled IS NULL AND BouncedCheque = 'N' AND Advance = 'Y'";

            qry6 = "SELECT unBusAdvanceSettled.BusStopId, unBusAdvanceSettledDet.MonthId, unBusAdvanceSettledDet.Amount " + " FROM unBusAdvanceSettled INNER JOIN unBusAdvanceSettledDet ON unBusAdvanceSettled.BusSettledId" + " = unBusAdvanceSettledDet.BusSettledId WHERE unBusAdvanceSettled.AdmissionNo=" + admissionNo + " AND unBusAdvanceSettledDet.MonthId NOT IN (" + qry5 + " )";


            qry1 = "SELECT BusStopId, MonthId, Sum(Amount) AS PaidAmt FROM (" + qry1 + " UNION ALL " + qry6 + ") AS Z1 GROUP BY BusStopId, MonthId";

            //---PAID Student

            qry2 = "SELECT BusStopId, MonthId, Amount FROM unBusSchedule " + " WHERE PassengerTypeId = " + studentPassenger + " AND MonthId NOT IN (SELECT MonthId FROM unStudentBusStopChange WHERE " + " AdmissionNo = " + admissionNo + ") AND MonthId NOT IN (SELECT MonthId " + " FROM unStudentBusFeesScHedule WHERE AdmissionNo = " + admissionNo + ")";

            qry2 = "SELECT Q1.BusStopId, Q1.MonthId, Amount, PaidAmt AS Paid " + " FROM (" + qry2 + ") AS Q1 INNER JOIN (" + qry1 + ") AS Q2 ON " + " Q1.BusStopId = Q2.BusStopId AND Q1.MonthId = Q2.MonthId";


            qry4 = "SELECT MonthID, Amount FROM unStudentBusFeesScHedule " + " WHERE AdmissionNo = " + admissionNo;

            qry4 = "SELECT Q1.BusStopId, Q1.MonthId, Q1.Amount, SUM(PaidAmt) AS Paid " + " FROM (" + qry4 + ") AS Q1 INNER JOIN (" + qry1 + ") AS Q2 ON" + " Q1.MonthId = Q2.MonthId GROUP BY Q1.MonthId, Q1.Amount";

            qry3 = "SELECT unBusSchedule.BusStopId, unBusSchedule.MonthId, Amount FROM unBusSchedule " + " INNER JOIN unStudentBusStopChange ON unBusSchedule.BusStopId = " + " unStudentBusStopChange.BusStopId AND unBusSchedule.MonthId = " + " unStudentBusStopChange.MonthId WHERE unBusSchedule.PassengerTypeId = " + studentPassenger + " AND unStudentBusStopChange.AdmissionNo = " + admissionNo;


            qry3 = "SELECT Q1.BusStopId, Q1.MonthId, Q1.Amount, SUM(PaidAmt) AS Paid " + " FROM (" + qry3 + ") AS Q1 INNER JOIN (" + qry1 + ") AS Q2 ON " + " Q1.MonthId = Q2.MonthId GROUP BY Q1.BusStopId, Q1.MonthId, Q1.Amount";


            qry2 = "SELECT BusStopId, MonthId, Amount, Paid FROM (" + qry2 + " UNION ALL " + qry4 + " UNION ALL " + qry3 + ") AS Q1";

            ////++All Students in Bus New////
            qry7 = "SELECT unBusSchedule.BusStopId, MonthId, Amount FROM unBusSchedule " + " INNER JOIN unStudentBusStop ON unBusSchedule.BusStopId = " + " unStudentBusStop.BusStopId " + " WHERE unBusSchedule.PassengerTypeId = " + studentPassenger + " AND unStudentBusStop.AdmissionNo = " + admissionNo + " AND MonthId NOT IN (SELECT MonthId " + " FROM unStudentBusStopChange WHERE AdmissionNo = " + admissionNo + ")";


            qry3 = "SELECT unBusSchedule.BusStopId, unBusSchedule.MonthId, Amount FROM unBusSchedule " + " INNER JOIN unStudentBusStopChange ON unBusSchedule.BusStopId = " + " unStudentBusStopChange.BusStopId AND unBusSchedule.MonthId = " + " unStudentBusStopChange.MonthId WHERE unBusSchedule.PassengerTypeId = " + studentPassenger + " AND unStudentBusStopChange.AdmissionNo = " + admissionNo;

            qry4 = "SELECT Q1.BusStopId, MonthID, Amount FROM " + " unStudentBusFeesScHedule WHERE AdmissionNo = " + admissionNo;



            qry7 = "SELECT BusStopId, MonthId, Amount, 0 AS Paid FROM (" + qry7 + " UNION ALL " + qry3 + " UNION ALL " + qry4 + ") AS Q1 WHERE 1=1";

            DataTable dttable = new DataTable();
            dttable = clsGeneral.getDataTable(qry1, conSchool);
            if (dttable.Rows.Count > 0)
            {
                for (int index = 0; index <= dttable.Rows.Count - 1; index++)
                {
                    if (!string.IsNullOrEmpty(strPays))
                    {
                        strPays += ", ";
                    }
                    strPays = strPays + dttable.Rows[index]["MonthId"];
                }
            }

            if (!string.IsNullOrEmpty(strPays))
            {
                qry7 = qry7 + " AND MonthId NOT IN (" + strPays + ")";
            }
            qry2 = "SELECT BusStopId, MonthId, Amount, Paid FROM (" + qry2 + "  UNION ALL " + qry7 + ") AS Q1 ";

            ////--All Students in Bus New////
            qry3 = " SELECT MonthID, Amount AS AddorLess FROM unStudentBusFeesLess " + " WHERE AdmissionNo = " + admissionNo;

            qstr = "SELECT Q1.BusStopId, Q1.MonthId, (Amount + CASE WHEN(AddorLess IS NULL) THEN 0 ELSE AddorLess END ) AS Amount, Paid " + " FROM (" + qry2 + ") AS Q1 LEFT JOIN (" + qry3 + ") AS Q2 ON " + " Q1.MonthId = Q2.MonthId";


            strQry = "SELECT  DISTINCT TOP(100) PERCENT Q1.MonthId, Q2.BusMonthName, Q1.Amount - " + "  ISNULL(Q1.Paid, 0) AS Amount, Q1.Paid ,Q2.BusMonthOrder FROM (" + qstr + ") AS Q1 INNER JOIN unBusMonths AS Q2 ON Q1.MonthId = " + "  Q2.MonthId ";

            strQry+=" WHERE (Q1.Amount - ISNULL(Q1.Paid, 0)) <> 0 ORDER BY Q2.BusMonthOrder";

            return strQry;
        }

        private static double getBusFine(long monthId, long courseId, SqlTransaction transaObj)
        {
            return Convert.ToDouble(new SqlCommand(" SELECT TOP 1 Amount FROM unBusFineSetting INNER JOIN " + " unBusFineSettingDet ON unBusFineSetting.SettingId = " + " unBusFineSettingDet.SettingId " + " WHERE courseId = " + courseId + " AND " + " MonthId = " + monthId + " AND FineDate <= '" + clsGeneral.getServerDate() + "' ORDER BY FineDate DESC", conSchool, transaObj).ExecuteScalar());
        }

        /// <summary>
        /// Same lookup measured against the remittance date in dd/mm/yyyy form, used when posting
        /// partial bus payments.
        /// </summary>
        private static double getBusFineSync(long monthId, long courseId, SqlTransaction transaObj, string remitDate)
        {
            return Convert.ToDouble(new SqlCommand(" SELECT TOP 1 Amount FROM unBusFineSetting INNER JOIN " + " unBusFineSettingDet ON unBusFineSetting.SettingId = " + " unBusFineSettingDet.SettingId " + " WHERE courseId = " + courseId + " AND " + " MonthId = " + monthId + " AND FineDate <= CONVERT(DATE,'" + remitDate + "',103) ORDER BY FineDate DESC", conSchool, transaObj).ExecuteScalar());
        }


        /// <summary>
        /// Reads a single setting from FeesSyncSettings on the registry-log connection. An empty
        /// table makes ExecuteScalar return null, and ToString then throws; the getters below
        /// follow the same pattern.
        /// </summary>
        public static string getSQLAutoSync()
        {
            SqlCommand cmd = new SqlCommand("SELECT FeesAutoSync FROM FeesSyncSettings", clsConnection.conSqlRegLog);


            return cmd.ExecuteScalar().ToString();
        }
        /// <summary>
        /// Spaces are stripped from the stored time, so a value such as 9:05 AM comes back as
        /// 9:05AM, the same shape getSQLServerTime returns.
        /// </summary>
        public static string getSQLFirstSyncTime()
        {
            SqlCommand cmd = new SqlCommand("SELECT  REPLACE(SyncTime1,' ','') AS SyncTime1 FROM FeesSyncSettings", clsConnection.conSqlRegLog);


            return cmd.ExecuteScalar().ToString();
        }

        public static string getSQLSecondSyncTime()
        {
            SqlCommand cmd = new SqlCommand("SELECT  REPLACE(SyncTime2,' ','') AS SyncTime2 FROM FeesSyncSettings", clsConnection.conSqlRegLog);


            return cmd.ExecuteScalar().ToString();
        }
        public static string getSQLThirdSyncTime()
        {
            SqlCommand cmd = new SqlCommand("SELECT  REPLACE(SyncTime3,' ','') AS SyncTime3 FROM FeesSyncSettings", clsConnection.conSqlRegLog);


            return cmd.ExecuteScalar().ToString();
        }

        /// <summary>
        /// Style 100 ends with the time as h:mmAM or h:mmPM. RIGHT 7 takes those characters, and
        /// LTRIM drops the leading space that single-digit hours leave, giving for example 9:05AM
        /// or 10:30PM.
        /// </summary>
        public static string getSQLServerTime()
        {
            SqlCommand cmd = new SqlCommand("SELECT  LTRIM(RIGHT(CONVERT(VARCHAR(20), GETDATE(), 100), 7)) AS Time", clsConnection.conSqlRegLog);


            return cmd.ExecuteScalar().ToString();
        }

        public static string getSQLAutoUpload()
        {
            SqlCommand cmd = new SqlCommand("SELECT FeesAutoUpload FROM FeesSyncSettings", clsConnection.conSqlRegLog);


            return cmd.ExecuteScalar().ToString();
        }

        /// <summary>
        /// The column name is used as it is spelled in the table; the value 'Y' turns on the
        /// general fee upload in uploadFees.
        /// </summary>
        public static string getSQLGeneralFeesAutoUpload()
        {
            SqlCommand cmd = new SqlCommand("SELECT GenaralFeesUpload FROM FeesSyncSettings", clsConnection.conSqlRegLog);


            return cmd.ExecuteScalar().ToString();
        }

        /// <summary>
        /// The value 'Y' turns on the bus fee upload in uploadFees.
        /// </summary>
        public static string getSQLBusFeesAutoUpload()
        {
            SqlCommand cmd = new SqlCommand("SELECT BusFeesUpload FROM FeesSyncSettings", clsConnection.conSqlRegLog);


            return cmd.ExecuteScalar().ToString();
        }

        /// <summary>
        /// The value 'Y' makes the fees XML add current fines to positive dues.
        /// </summary>
        public static string getSQLGeneralFessFine()
        {
            SqlCommand cmd = new SqlCommand("SELECT FeesFine FROM FeesSyncSettings", clsConnection.conSqlRegLog);


            return cmd.ExecuteScalar().ToString();
        }

        /// <summary>
        /// The value 'Y' makes the bus fees XML add current bus fines to positive dues and list the
        /// fine account.
        /// </summary>
        public static string getSQLBusFeesFine()
        {
            SqlCommand cmd = new SqlCommand("SELECT BusFeesFine FROM FeesSyncSettings", clsConnection.conSqlRegLog);


            return cmd.ExecuteScalar().ToString();
        }




        /// <summary>
        /// Appends one log line to the given file. Every call opens and closes the file, and
        /// File.AppendAllText creates the file but not its folder. A missing folder therefore
        /// throws, and when AppendLine is called from a catch block, that new exception replaces
        /// the original one.
        /// </summary>
        public static void AppendLine(string filePath, string content)
        {
            // 自动在内容后面加上日期时间和换行符
            File.AppendAllText(filePath, string.Format("{0}   【{1}】{2}", content,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Environment.NewLine));
        }


    }
}
