/*
 * Moves data between the salary dataset and a B1 company database, using SAPbobsCOM objects taken
 * from the shared B1Connector. It checks accounts and cost centres before posting, posts salary
 * entries as one journal entry, copies B1 cost centres into the salary code list, and exchanges
 * employee master data in both directions. All public methods except SetMandate and
 * GetActualPeriod read Globals.Mandate, and SetMandate is what builds it, so it must run first.
 * Several methods return early when the trimmed mandate id is 0999, and several when the mandate
 * is not in its actual period.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Collections;

using CALLAREL.Data.Mandate;
using CALLAREL.Data.Potpurri;
using CALLAREL.Data.Salary;
using CALLAREL.Library;
using CALLAREL.Library.Messages;
using CALLAREL.Library.Mandate;

using CALLAREL.Constants;


namespace CALLAREL.SalaryLogicB1
{
    /// <summary>
    /// B1Helper Class
    /// </summary>
    public static class B1Helper
    {
        /// <summary>
        /// Most of these constants serve twice: as the field name or query alias read from a B1
        /// recordset (OHEM, OACT, OOCR) and as the column name of the DataTables built here.
        /// Renaming one therefore changes both the query side and the table callers read.
        /// </summary>
        private const string _AccCode = "AcctCode";
        private const string _AcctName = "AcctName";
        private const string _AddressLine1 = "homeStreet";
        private const string _AddressLine2 = "homeBlock";
        private const string _CellPhone = "mobile";
        private const string _City = "homeCity";
        private const string _Birthday = "birthDate";
        /// <summary>
        /// This is not a B1 field. It names a computed expression column, code plus a space plus
        /// name, in the account and cost-centre tables.
        /// </summary>
        private const string _DisplayValue = "DisplayValue";
        private const string _Email = "email";
        private const string _EmployeeNumber = "empID";
        private const string _EntryDate = "startDate";
        private const string _FirstName = "firstName";
        private const string _LastName = "lastname";
        private const string _Phone = "homeTel";
        private const string _PostalCode = "homeZip";
        /// <summary>
        /// These three match the aliases that the OOCR queries in SyncCostCentres and
        /// GetB1CostCentres give to OcrCode, OcrName and DimCode.
        /// </summary>
        private const string _PrcCode = "PrcCode";
        private const string _PrcName = "PrcName";
        private const string _PrcDimCode = "PrcDimCode";
        /// <summary>
        /// The B1 termination date field; the salary side stores it as the retire date.
        /// </summary>
        private const string _RetireDate = "termDate";
        private const string _Sex = "sex";

        #region properties
        /// <summary>
        /// These read-only accessors let callers index the DataTables returned here without
        /// repeating the literal column names. Each one returns the matching constant unchanged.
        /// </summary>
        public static string AccountCodeColumnName
        {
            get { return _AccCode; }
        }

        public static string AccountNameColumnName
        {
            get { return _AcctName; }
        }
        public static string AddressLine1ColumnName
        {
            get { return _AddressLine1; }
        }

        public static string AddressLine2ColumnName
        {
            get { return _AddressLine2; }
        }

        public static string CellPhoneColumnName
        {
            get { return _CellPhone; }
        }

        public static string CityColumnName
        {
            get { return _City; }
        }

        public static string BirthdayColumnName
        {
            get { return _Birthday; }
        }

        public static string DisplayValueColumnName
        {
            get { return _DisplayValue; }
        }

        public static string EmailColumnName
        {
            get { return _Email; }
        }

        public static string EmployeeNumberColumnName
        {
            get { return _EmployeeNumber; }
        }

        public static string EntryDateColumnName
        {
            get { return _EntryDate; }
        }

        public static string FirstNameColumnName
        {
            get { return _FirstName; }
        }

        public static string LastNameColumnName
        {
            get { return _LastName; }
        }

        public static string PhoneColumnName
        {
            get { return _Phone; }
        }

        public static string PostalCodeColumnName
        {
            get { return _PostalCode; }
        }

        public static string ProfitCentreCodeColumnName
        {
            get { return _PrcCode; }
        }

        public static string ProfitCentreNameColumnName
        {
            get { return _PrcName; }
        }

        public static string ProfitCentreDimCodeColumnName
        {
            get { return _PrcDimCode; }
        }

        public static string RetireDateColumnName
        {
            get { return _RetireDate; }
        }

        public static string SexColumnName
        {
            get { return _Sex; }
        }

       #endregion // properties

        #region methods
        /// <summary>
        /// CheckEntries
        /// </summary>
        /// <param name="pEntriesToSendDataTable"></param>
        public static void CheckEntries(SalaryDataset.EntriesToSendDataTable pEntriesToSendDataTable)
        {
            // For mandate 0999 every check is skipped, so no exception is thrown and B1 is never
            // contacted.
            if (Globals.Mandate.MandateID.Trim() == "0999".Trim())
            {
                return;
            }

            int lFoundRow;
            string lCodeType = string.Empty;

            // Bad debit and credit account codes are gathered here, each code once. The exception
            // then lists every distinct failure instead of stopping at the first.
            List<string> lFinancialAccounts = new List<string>();
            // Cost centres are kept as ints because the entry's cost-centre text is parsed with
            // int.Parse. A non-numeric value that reaches an add branch throws FormatException out
            // of this method.
            List<int> lCostCentres = new List<int>();


            SalaryDataset lSalaryDataset = new SalaryDataset(Globals.Mandate.SalaryConnectionString, Globals.Mandate.Period, Globals.Mandate.Language, Globals.Mandate.User.UserID);
            // Loads the code-list rows picked by the pattern CC%. SyncCostCentres stores each B1
            // cost centre with CodeType "CC" plus its B1 code, so these are the rows the entries
            // are mapped against.
            lSalaryDataset.FillCodeListByType("CC%");

            DataView lCodeListView = new DataView(lSalaryDataset.CodeList);
            // Sorted by CodeId, so Find can look up the numeric id held in CostCenterDebit and
            // CostCenterCredit. Find needs the sort to be set and returns -1 when nothing matches.
            lCodeListView.Sort = lSalaryDataset.CodeList.CodeIdColumn.ColumnName;

            DataView lCostCentreView = new DataView(GetB1CostCentres());
            // Sorted by PrcCode, so Find can test whether the code after the CC prefix still
            // exists among the B1 cost centres.
            lCostCentreView.Sort = _PrcCode;

            // One chart-of-accounts object is reused for all lookups; each GetByKey reloads it for
            // the next code.
            SAPbobsCOM.ChartOfAccounts lChartOfAccountsBO = (SAPbobsCOM.ChartOfAccounts)SwissAddonFramework.B1Connector.GetB1Connector().Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oChartOfAccounts);
            foreach (SalaryDataset.EntriesToSendRow lEntriesToSendRow in pEntriesToSendDataTable)
            {
                // An account fails when B1 does not know the code or has it marked inactive. An
                // empty string means the row has no debit side, and it is not checked.
                if (lEntriesToSendRow.Debit != string.Empty)
                {
                    if (!(lChartOfAccountsBO.GetByKey(lEntriesToSendRow.Debit)) || lChartOfAccountsBO.ActiveAccount == SAPbobsCOM.BoYesNoEnum.tNO)
                    {
                        if (!(lFinancialAccounts.Contains(lEntriesToSendRow.Debit)))
                        {
                            lFinancialAccounts.Add(lEntriesToSendRow.Debit);
                        }
                    }
                }

                // The credit side gets the same check and goes into the same distinct list, so a
                // code that fails on both sides is listed once.
                if (lEntriesToSendRow.Credit != string.Empty)
                {
                    if (!(lChartOfAccountsBO.GetByKey(lEntriesToSendRow.Credit)) || lChartOfAccountsBO.ActiveAccount == SAPbobsCOM.BoYesNoEnum.tNO)
                    {
                        if (!(lFinancialAccounts.Contains(lEntriesToSendRow.Credit)))
                        {
                            lFinancialAccounts.Add(lEntriesToSendRow.Credit);
                        }
                    }
                }

                // The check has two steps: the entry's cost-centre id must be in the code list,
                // and its CodeType without the first two characters must be a B1 cost centre.
                // Example: CostCenterDebit "17" finds a row with CodeType "CC4000", Substring(2)
                // gives "4000", and if 4000 is not in lCostCentreView then 17 is recorded.
                if (lEntriesToSendRow.CostCenterDebit != string.Empty)
                {
                    lFoundRow = lCodeListView.Find(lEntriesToSendRow.CostCenterDebit);
                    if (lFoundRow != -1)
                    {
                        // Substring(2) removes the CC prefix; a CodeType shorter than two
                        // characters would throw here.
                        lCodeType = lCodeListView[lFoundRow][lSalaryDataset.CodeList.CodeTypeColumn.ColumnName].ToString().Substring(2);

                        // lFoundRow is reused: it now holds the position in the B1 cost-centre
                        // view, not in the code list.
                        lFoundRow = lCostCentreView.Find(lCodeType);
                        if (lFoundRow == -1)
                        {
                            if (!(lCostCentres.Contains(int.Parse(lEntriesToSendRow.CostCenterDebit))))
                            {
                                lCostCentres.Add(int.Parse(lEntriesToSendRow.CostCenterDebit));
                            }

                        }

                    }
                    else
                    {
                        // An id that is not in the code list at all is also reported as a bad cost
                        // centre, because no B1 code can be derived for it.
                        if (!(lCostCentres.Contains(int.Parse(lEntriesToSendRow.CostCenterDebit))))
                        {
                            lCostCentres.Add(int.Parse(lEntriesToSendRow.CostCenterDebit));
                        }

                    }
                }

                // The credit cost centre repeats the debit-side two-step check and feeds the same
                // distinct list.
                if (lEntriesToSendRow.CostCenterCredit != string.Empty)
                {
                    lFoundRow = lCodeListView.Find(lEntriesToSendRow.CostCenterCredit);
                    if (lFoundRow != -1)
                    {
                        lCodeType = lCodeListView[lFoundRow][lSalaryDataset.CodeList.CodeTypeColumn.ColumnName].ToString().Substring(2);

                        lFoundRow = lCostCentreView.Find(lCodeType);
                        if (lFoundRow == -1)
                        {
                            if (!(lCostCentres.Contains(int.Parse(lEntriesToSendRow.CostCenterCredit))))
                            {
                                lCostCentres.Add(int.Parse(lEntriesToSendRow.CostCenterCredit));
                            }
                        }

                    }
                    else
                    {
                        if (!(lCostCentres.Contains(int.Parse(lEntriesToSendRow.CostCenterCredit))))
                        {
                            lCostCentres.Add(int.Parse(lEntriesToSendRow.CostCenterCredit));
                        }

                    }
                }


            }

            // The exception is thrown only after the whole table has been scanned. It carries both
            // lists, and either one may be empty.
            if (lFinancialAccounts.Count > 0 || lCostCentres.Count > 0)
            {
                throw new Library.Potpourri.CALLARELWrongFinancialAccounts(lFinancialAccounts, lCostCentres);
            }
        }

        /// <summary>
        /// DeleteB1Employee
        /// </summary>
        /// <param name="empID"></param>
        /// <returns></returns>
        public static bool DeleteB1Employee(int empID)
        {
            // For mandate 0999 this returns true without touching B1, the same result a successful
            // delete gives.
            if (Globals.Mandate.MandateID.Trim() == "0999".Trim())
            {
                return true;
            }

            // When external DB sync is off, a debug message is shown and false is returned, so
            // callers treat the delete as failed.
            if (!(Globals.Mandate.SychronizeExternalDB))
            {
                CALLARELMessageBox.ShowDebug("080521_b Check Program");
                return false;
            }

            SAPbobsCOM.EmployeesInfo lEmployeesInfoBO = (SAPbobsCOM.EmployeesInfo)SwissAddonFramework.B1Connector.GetB1Connector().Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oEmployeesInfo);
            // An id that B1 does not know falls through to true: having nothing to delete counts
            // as success.
            if (lEmployeesInfoBO.GetByKey(empID))
            {
                // In SAPbobsCOM, Remove returns 0 on success. Any other code gives false, and the
                // B1 error text is not fetched here.
                if (lEmployeesInfoBO.Remove() == 0)
                {
                    return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// GetActualPeriod
        /// </summary>
        /// <returns></returns>
        public static SAPbobsCOM.FinancePeriod GetActualPeriod()
        {


            // The company's CurrentPeriod is used as the AbsoluteEntry key of the finance period.
            // The result is the period B1 reports as current.
            int lCurrentPeriod = SwissAddonFramework.B1Connector.GetB1Connector().Application.Company.CurrentPeriod;

            SAPbobsCOM.CompanyService lCompanyService = SwissAddonFramework.B1Connector.GetB1Connector().Company.GetCompanyService();
            SAPbobsCOM.FinancePeriodParams lFinancePeriodParams = (SAPbobsCOM.FinancePeriodParams)lCompanyService.GetDataInterface(SAPbobsCOM.CompanyServiceDataInterfaces.csdiFinancePeriodParams);
            lFinancePeriodParams.AbsoluteEntry = lCurrentPeriod;
            // The returned period exposes PostingDateFrom and PostingDateTo, which SetMandate uses
            // to choose a salary period.
            return lCompanyService.GetFinancePeriod(lFinancePeriodParams);

        }

        /// <summary>
        /// GetB1EmployeesToWriteToCallarel
        /// </summary>
        /// <param name="SynchedB1Employees"></param>
        /// <returns></returns>
        public static DataTable GetB1EmployeesToWriteToCallarel(SortedList SynchedB1Employees)
        {
            // For mandate 0999 this returns a table with no columns, unlike the normal path.
            // Callers must not assume the columns exist.
            if (Globals.Mandate.MandateID.Trim() == "0999".Trim())
            {
                return new DataTable();
            }

            DataRow lDataRow;
            DataColumn lDataColumn;
            DataTable lDataTable = new DataTable();

            SAPbobsCOM.Recordset lRecordSet = (SAPbobsCOM.Recordset)SwissAddonFramework.B1Connector.GetB1Connector().Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);
            // Every OHEM row is read. Filtering against the already synchronised ids happens in
            // memory in the loop below.
            lRecordSet.DoQuery("SELECT * from OHEM");
            // The set difference is computed whenever B1 has employees: equal counts can still
            // hold different ids.
            if (lRecordSet.RecordCount > 0)
            {
                // Columns are created only when B1 returns rows, so with no employees the returned
                // table has no columns. All columns are typed as string, including the date
                // columns.
                lDataColumn = new DataColumn(_EmployeeNumber, typeof(System.String));
                lDataTable.Columns.Add(lDataColumn);
                lDataColumn = new DataColumn(_FirstName, typeof(System.String));
                lDataTable.Columns.Add(lDataColumn);
                lDataColumn = new DataColumn(_LastName, typeof(System.String));
                lDataTable.Columns.Add(lDataColumn);
                lDataColumn = new DataColumn(_AddressLine1, typeof(System.String));
                lDataTable.Columns.Add(lDataColumn);
                lDataColumn = new DataColumn(_AddressLine2, typeof(System.String));
                lDataTable.Columns.Add(lDataColumn);
                lDataColumn = new DataColumn(_PostalCode, typeof(System.String));
                lDataTable.Columns.Add(lDataColumn);
                lDataColumn = new DataColumn(_City, typeof(System.String));
                lDataTable.Columns.Add(lDataColumn);
                lDataColumn = new DataColumn(_Phone, typeof(System.String));
                lDataTable.Columns.Add(lDataColumn);
                lDataColumn = new DataColumn(_CellPhone, typeof(System.String));
                lDataTable.Columns.Add(lDataColumn);
                lDataColumn = new DataColumn(_Email, typeof(System.String));
                lDataTable.Columns.Add(lDataColumn);
                lDataColumn = new DataColumn(_Birthday, typeof(System.String));
                lDataTable.Columns.Add(lDataColumn);
                lDataColumn = new DataColumn(_Sex, typeof(System.String));
                lDataTable.Columns.Add(lDataColumn);
                lDataColumn = new DataColumn(_EntryDate, typeof(System.String));
                lDataTable.Columns.Add(lDataColumn);
                lDataColumn = new DataColumn(_RetireDate, typeof(System.String));
                lDataTable.Columns.Add(lDataColumn);

                // The recordset is walked row by row: read the current row, then MoveNext until
                // EoF. MoveNext sits outside the if and the try, so skipped or failing rows still
                // advance the loop.
                while (!(lRecordSet.EoF))
                {
                    // empID is parsed to an int, and SortedList.Contains compares it against the
                    // list's keys. The caller's list must therefore be keyed by int values for
                    // this test to work.
                    if (!(SynchedB1Employees.Contains(int.Parse(lRecordSet.Fields.Item(_EmployeeNumber).Value.ToString()))))
                    {
                        // If copying a row fails, for example because Convert.ToDateTime cannot
                        // convert the birth date, that employee is dropped silently and the rest
                        // are still read.
                        try
                        {
                            lDataRow = lDataTable.NewRow();

                            lDataRow[_EmployeeNumber] = lRecordSet.Fields.Item(_EmployeeNumber).Value.ToString().Trim();
                            lDataRow[_FirstName] = lRecordSet.Fields.Item(_FirstName).Value.ToString().Trim();
                            lDataRow[_LastName] = lRecordSet.Fields.Item(_LastName).Value.ToString().Trim();
                            lDataRow[_AddressLine1] = lRecordSet.Fields.Item(_AddressLine1).Value.ToString().Trim();
                            lDataRow[_AddressLine2] = lRecordSet.Fields.Item(_AddressLine2).Value.ToString().Trim();
                            lDataRow[_PostalCode] = lRecordSet.Fields.Item(_PostalCode).Value.ToString().Trim();
                            lDataRow[_City] = lRecordSet.Fields.Item(_City).Value.ToString().Trim();
                            lDataRow[_Phone] = lRecordSet.Fields.Item(_Phone).Value.ToString().Trim();
                            lDataRow[_CellPhone] = lRecordSet.Fields.Item(_CellPhone).Value.ToString().Trim();
                            lDataRow[_Email] = lRecordSet.Fields.Item(_Email).Value.ToString().Trim();
                            // The birth date is converted to DateTime and then stored in a string
                            // column, so the column converts it to text on assignment. The other
                            // fields are trimmed strings.
                            lDataRow[_Birthday] = Convert.ToDateTime(lRecordSet.Fields.Item(_Birthday).Value);
                            lDataRow[_Sex] = lRecordSet.Fields.Item(_Sex).Value.ToString().Trim();

                            // Entry and termination dates are copied as trimmed text, with no
                            // conversion.
                            lDataRow[_EntryDate] = lRecordSet.Fields.Item(_EntryDate).Value.ToString().Trim();
                            lDataRow[_RetireDate] = lRecordSet.Fields.Item(_RetireDate).Value.ToString().Trim();

                            lDataTable.Rows.Add(lDataRow);
                        }
                        catch { }
                    }
                    lRecordSet.MoveNext();
                }
            }
            return lDataTable;
        }

        /// <summary>
        /// GetB1FianancialAccounts
        /// </summary>
        /// <returns></returns>
        public static DataTable GetB1FianancialAccounts()
        {
            DataRow lDataRow;
            DataTable lDataTable = new DataTable();

            DataColumn lDataColumn = new DataColumn(_AccCode, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);
            lDataColumn = new DataColumn(_AcctName, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);
            lDataColumn = new DataColumn(_DisplayValue, typeof(System.String));
            // The expression column fills itself from the other two. Code 1000 with name Cash
            // shows "1000 Cash"; the blank first row shows just a space.
            lDataColumn.Expression = "AcctCode + ' ' + AcctName";
            lDataTable.Columns.Add(lDataColumn);

            // A blank row is always added first, so a list bound to the table offers an empty
            // choice. It is added even when no B1 accounts are read.
            lDataRow = lDataTable.NewRow();
            lDataRow[_AccCode] = string.Empty;
            lDataRow[_AcctName] = string.Empty;
            lDataTable.Rows.Add(lDataRow);

            // Only the plugin application type reads B1. Any other type gets a table holding just
            // the blank row.
            if (Globals.ApplicationType == Constants.General.ApplicationType.Plugin)
            {

                // purpose: only postable accounts (special accounts are not included)
                SAPbobsCOM.Recordset lRecordSet = (SAPbobsCOM.Recordset)SwissAddonFramework.B1Connector.GetB1Connector().Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);
                lRecordSet.DoQuery("SELECT AcctCode, AcctName from OACT WHERE Postable = 'Y'");

                while (!(lRecordSet.EoF))
                {
                    // A failing row is skipped. MoveNext stays outside the try, so the loop keeps
                    // moving.
                    try
                    {
                        lDataRow = lDataTable.NewRow();

                        lDataRow[_AccCode] = lRecordSet.Fields.Item(_AccCode).Value.ToString().Trim();
                        lDataRow[_AcctName] = lRecordSet.Fields.Item(_AcctName).Value.ToString().Trim();

                        lDataTable.Rows.Add(lDataRow);
                    }
                    catch { }

                    lRecordSet.MoveNext();
                }
            }
            return lDataTable;
        }

        /// <summary>
        /// SetMandate
        /// </summary>
        /// <param name="pMandateRow"></param>
        /// <param name="pUserID"></param>
        /// <param name="pConnString"></param>
        /// <exception cref="Exception">No Mandate defined!</exception>
        public static void SetMandate(MandatesDataSet.MandatesRow pMandateRow, string pUserID, string pConnString)
        {

            // A null row stops the setup before any global is touched.
            if (pMandateRow == null)
            {
                throw new Exception("No Mandate defined!");
            }
            // else Mandate fetched

            SalaryDataReader lSalaryDataReader = new SalaryDataReader(pConnString, "", "");

            string lCurrentWorkingPeriod = string.Empty;

            // A company version below 8000 picks the salary period by matching the B1 finance
            // period. Version 8000 and above always take the salary database's current working
            // period.
            if (SwissAddonFramework.B1Connector.GetB1Connector().Company.GetCompanyService().GetCompanyInfo().Version < 8000)
            {
                SAPbobsCOM.FinancePeriod lActualFinancialPeriod = B1Helper.GetActualPeriod();

                DataTable lPeriodsDataTable = lSalaryDataReader.GetPeriods();
                bool lSalaryPeriodFound = false;
                // The first salary period whose StartDate lies inside the B1 posting range, both
                // ends included, wins. Example: a posting range of 1 to 31 March matches a period
                // that starts on 1 March; a period starting on 1 April does not.
                foreach (DataRow lPeriodDataRow in lPeriodsDataTable.Rows)
                {
                    if ((DateTime)lPeriodDataRow["StartDate"] >= lActualFinancialPeriod.PostingDateFrom && (DateTime)lPeriodDataRow["StartDate"] <= lActualFinancialPeriod.PostingDateTo)
                    {
                        lCurrentWorkingPeriod = (string)lPeriodDataRow["Period"];
                        lSalaryPeriodFound = true;
                        break;
                    }
                }

                // If no period start falls inside the range, the salary database's current working
                // period is used instead.
                if (lSalaryPeriodFound == false)
                {
                    lCurrentWorkingPeriod = lSalaryDataReader.GetCurrentWorkingPeriod();
                }
            }
            else
            {


                // V8.8
                // GetCurrentWorkingPeriod returns the actualy period in the database 

                lCurrentWorkingPeriod = lSalaryDataReader.GetCurrentWorkingPeriod();
            }

            // This replaces the global mandate. All the methods here except GetActualPeriod read
            // it, so SetMandate must be called before them.
            Globals.Mandate = new Mandate(pMandateRow.MandateID, lCurrentWorkingPeriod, pUserID, "PE");
            // CurrentB1Mandate keeps the trimmed mandate id taken from the new mandate.
            Globals.CurrentB1Mandate = Globals.Mandate.MandateID.Trim();
        }

        /// <summary>
        /// SyncCostCentres
        /// </summary>
        public static void SyncCostCentres()
        {
            // For mandate 0999 the code list is left unchanged and B1 is not queried.
            if (Globals.Mandate.MandateID.Trim() == "0999".Trim())
            {
                return;
            }

            // V8
            if (!(Globals.Mandate.ActualPeriod))
            {
                // The code list is synced only in the actual period; for other periods the method
                // does nothing.
                return;
            }

            int lFoundRow;

            // The salary dataset is built from the global mandate's connection, period, language
            // and user, so SetMandate must already have run.
            SalaryDataset lSalaryDataset = new SalaryDataset(Globals.Mandate.SalaryConnectionString, Globals.Mandate.Period, Globals.Mandate.Language, Globals.Mandate.User.UserID);
            lSalaryDataset.FillCodeListByType("CC%");

            // A temporary Synced column, false by default, marks which code-list rows still have a
            // B1 cost centre. Rows still false after the B1 loop become deletion candidates.
            DataColumn lNewDataColumn = new DataColumn("Synced", typeof(System.Boolean));
            lNewDataColumn.DefaultValue = false;
            lSalaryDataset.CodeList.Columns.Add(lNewDataColumn);

            DataView lCodeListView = new DataView(lSalaryDataset.CodeList);
            // Sorted by CodeType, so Find can match "CC" plus the B1 cost-centre code.
            lCodeListView.Sort = lSalaryDataset.CodeList.CodeTypeColumn.ColumnName;

            SAPbobsCOM.Recordset lRecordSet = (SAPbobsCOM.Recordset)SwissAddonFramework.B1Connector.GetB1Connector().Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);


            // V8.8
            if (Constants.General.IsB1Version9)
            {
                // On version 9 only dimension codes up to 1 are read, and each centre's dimension
                // code comes back with it. The older query has no DimCode column.
                lRecordSet.DoQuery("SELECT DISTINCT OcrCode AS PrcCode, OcrName AS PrcName, DimCode as PrcDimCode FROM OOCR WHERE DimCode <= 1");
            }

            else
            {
                lRecordSet.DoQuery("SELECT DISTINCT OcrCode AS PrcCode, OcrName AS PrcName FROM OOCR");
            }
            

            while (!(lRecordSet.EoF))
            {
                // Code and name are trimmed, so trailing blanks in B1 do not produce a second
                // code-list entry.
                string lsPrcCode = lRecordSet.Fields.Item(_PrcCode).Value.ToString().Trim();
                string lsPrcName = lRecordSet.Fields.Item(_PrcName).Value.ToString().Trim();

                string lsPrcDimCode;

                if (Constants.General.IsB1Version9)
                {
                    lsPrcDimCode = lRecordSet.Fields.Item(_PrcDimCode).Value.ToString().Trim();
                }
                else
                {
                    // Without a dimension column, every centre counts as dimension 1 and gets no
                    // suffix.
                    lsPrcDimCode = "1";
                }

                // Example: B1 code 4000 is looked up as CodeType CC4000.
                lFoundRow = lCodeListView.Find("CC" + lsPrcCode);
                if (lFoundRow == -1)
                {
                    // A B1 centre with no code-list row gets a new row in the current period, with
                    // description "4000 Name", already marked Synced so it is not deleted below.
                    SalaryDataset.CodeListRow lCodeListRow = lSalaryDataset.CodeList.NewCodeListRow();
                    lCodeListRow.Period = lSalaryDataset.Period;
                    lCodeListRow.CodeType = "CC" + lsPrcCode;
                    lCodeListRow.Description = lsPrcCode + " " + lsPrcName;
                    lCodeListRow["Synced"] = true;
                    lSalaryDataset.CodeList.AddCodeListRow(lCodeListRow);
                }
                else
                {
                    // Only dimensions other than 1 get a suffix, for example "4000 Name [Dim2]".
                    // UpdateB1 reads this [DimN] marker back to choose the costing-code field.
                    if (lsPrcDimCode != "1")
                    {
                        lCodeListView[lFoundRow][lSalaryDataset.CodeList.DescriptionColumn.ColumnName] = lsPrcCode + " " + lsPrcName + " [Dim" + lsPrcDimCode + "]";
                    }
                    else
                    {
                        lCodeListView[lFoundRow][lSalaryDataset.CodeList.DescriptionColumn.ColumnName] = lsPrcCode + " " + lsPrcName;
                    }

                    // The row is marked as matched; its description has just been refreshed from
                    // B1, which also drops any earlier "(X)" prefix.
                    lCodeListView[lFoundRow]["Synced"] = true;
                }

                lRecordSet.MoveNext();
            }

            // What remains are the CC rows with no B1 counterpart. The reserved types CCPERS and
            // CCNone are kept out of deletion.
            lCodeListView.RowFilter = "Synced = false AND " + lSalaryDataset.CodeList.CodeTypeColumn.ColumnName + "<> 'CCPERS' AND " + lSalaryDataset.CodeList.CodeTypeColumn.ColumnName + "<> 'CCNone'";
            List<int> lFailedDeletionList = new List<int>();
            // Each delete goes straight to the database through TACodeList, matched on id, period,
            // type and description, and not through the DataTable.
            foreach (DataRowView lDataRowView in lCodeListView)
            {
                SalaryDataset.CodeListRow lCodeListRow = (SalaryDataset.CodeListRow)lDataRowView.Row;
                try
                {
                    lSalaryDataset.TACodeList.Delete(lCodeListRow.CodeId, lCodeListRow.Period, lCodeListRow.CodeType, lCodeListRow.Description);
                }
                catch (System.Data.SqlClient.SqlException)
                {
                    // The id of a failed delete is collected for the exception thrown at the end.
                    lFailedDeletionList.Add(lCodeListRow.CodeId);

                    // mark cost centre
                    if (!(lCodeListRow.Description.StartsWith("(X)")))
                    {
                        // A failed delete keeps the row and prefixes "(X)" to its description. The
                        // StartsWith check stops repeated runs from stacking the prefix.
                        lCodeListRow.Description = "(X)" + lCodeListRow.Description;
                    }
                }
            }

            // Update writes the new rows, the refreshed descriptions and the "(X)" marks back to
            // the code-list table.
            lSalaryDataset.TACodeList.Update(lSalaryDataset.CodeList);


            if (lFailedDeletionList.Capacity > 0)
            {
                // Failed deletions are reported through the same exception type CheckEntries uses,
                // with an empty account list.
                throw new Library.Potpourri.CALLARELWrongFinancialAccounts(new List<string>(), lFailedDeletionList);
            }
        }

        /// <summary>
        /// SyncEmployeeForm
        /// </summary>
        /// <param name="pB1EmployeeID"></param>
        /// <param name="pForm"></param>
        public static void SyncEmployeeForm(string pB1EmployeeID, SwissAddonFramework.UI.Components.Form pForm)
        {
            SAPbobsCOM.EmployeesInfo lEmployeesInfoBO = (SAPbobsCOM.EmployeesInfo)SwissAddonFramework.B1Connector.GetB1Connector().Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oEmployeesInfo);
            lEmployeesInfoBO.GetByKey(int.Parse(pB1EmployeeID));
        }

        /// <summary>
        /// SyncCallarelEmployee
        /// </summary>
        /// <param name="pdtEmployees"></param>
        /// <param name="pEmployeeNumber"></param>
        /// <param name="pIdModified"></param>
        /// <returns></returns>
        public static DataTable SyncCallarelEmployee(SalaryDataset.EmployeesDataTable pdtEmployees, string pEmployeeNumber, ref string pIdModified)
        {
            bool lSyncronizeEmployee;

            DataRow lDataRow;
            DataColumn lDataColumn;
            DataTable lDataTable = new DataTable();

            // The returned table has the same columns as GetB1EmployeesToWriteToCallarel, so
            // callers can handle both results the same way.
            lDataColumn = new DataColumn(_EmployeeNumber, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);
            lDataColumn = new DataColumn(_FirstName, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);
            lDataColumn = new DataColumn(_LastName, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);
            lDataColumn = new DataColumn(_AddressLine1, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);
            lDataColumn = new DataColumn(_AddressLine2, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);
            lDataColumn = new DataColumn(_PostalCode, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);
            lDataColumn = new DataColumn(_City, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);
            lDataColumn = new DataColumn(_Phone, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);
            lDataColumn = new DataColumn(_CellPhone, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);
            lDataColumn = new DataColumn(_Email, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);
            lDataColumn = new DataColumn(_Birthday, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);
            lDataColumn = new DataColumn(_Sex, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);

            lDataColumn = new DataColumn(_EntryDate, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);
            lDataColumn = new DataColumn(_RetireDate, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);

            // Outside the actual period, the empty table with its columns is returned and nothing
            // is synced.
            if (!(Globals.Mandate.ActualPeriod))
            {
                return lDataTable;
            }

            // When this test fails, a translated message is shown and the empty table with columns
            // is returned.
            if (!(SyncEmployeesOnSameServer()))
            {
                // lower as V8
                CALLARELMessageBox.TranslateAndShow("CALLAREL.SalaryLogicB1.B1Helper", "SyncroNotSameServer", Globals.Mandate.Language, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return lDataTable;

            }

            SalaryDataset.EmployeesRow lEmployeesRow;

            // When external DB sync is off, only a debug message appears and the empty table is
            // returned.
            if (!(Globals.Mandate.SychronizeExternalDB))
            {
                CALLARELMessageBox.ShowDebug("080521_a Check Program");
                return lDataTable;

            }

            // Unlike the guards above, mandate 0999 gets a table with no columns at all.
            if (Globals.Mandate.MandateID.Trim() == "0999".Trim())
            {
                return new DataTable();
            }

            SAPbobsCOM.EmployeesInfo lEmployeesInfoBO = (SAPbobsCOM.EmployeesInfo)SwissAddonFramework.B1Connector.GetB1Connector().Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oEmployeesInfo);
            SAPbobsCOM.Recordset lRecordSet = (SAPbobsCOM.Recordset)SwissAddonFramework.B1Connector.GetB1Connector().Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);

            SynchronizeB1 lSynchronizeCallarelB1 = new SynchronizeB1(Globals.Mandate.SalaryConnectionString, Globals.Mandate.DBName, Globals.Mandate.Period);

            // The B1 database name is taken from the connector's SQL connection string and passed
            // to CheckForDifferencesB1. An empty name stops the sync with a debug message.
            string lDbName = SwissAddonFramework.B1Connector.GetB1Connector().SQLConnectionString.Database;
            if (lDbName == string.Empty)
            {
                CALLARELMessageBox.ShowDebug("090220a, ExternalDbName is empty");
                return lDataTable;
            }

            // V8
            SalaryDataReader lSalaryDataReader = new SalaryDataReader(Globals.Mandate.SalaryConnectionString, Globals.Mandate.Period, Globals.Mandate.Language);
            string lContribCodes = lSalaryDataReader.GetContributionCodes("NBUV").Rows[0].ToString();

            // The mismatch table drives the loop. A row is checked against the next one, and two
            // adjacent rows with the same InternalEmployeeNumber are treated as one employee
            // present on both sides.
            DataTable lDataTableMisMatch = lSynchronizeCallarelB1.CheckForDifferencesB1(lDbName);

            #region Loop through! Insert or delete CALLAREL-Employee. Resynchro B1_Employee! Loop through !
            bool lCreateNewCALLARELEmployee = false;
            bool lCreateNewB1Employee = false;
            bool lMatchCALLARELEmployeeNumberWithB1;
            int lFinalTableNumber = 0;
            // pIdModified is reset here. In the B1-priority branch it gets one line per employee
            // and field where a salary value was written into B1.
            pIdModified = "";
            for (int iIndex = 0; iIndex < lDataTableMisMatch.Rows.Count; iIndex++)
            {
                // All per-row flags are reset at the start of each pass, so nothing from the
                // previous mismatch row carries over.
                lCreateNewCALLARELEmployee = false;
                lCreateNewB1Employee = false;
                lMatchCALLARELEmployeeNumberWithB1 = false;
                lFinalTableNumber = 0;

                // When the next row has the same InternalEmployeeNumber, the pair is matched. The
                // next row's TableNumber is the salary EmployeeID, unless it is 0, in which case
                // the current row's is used. Example: rows (12, 0) and (12, 340) give
                // lFinalTableNumber 340.
                if (iIndex + 1 < lDataTableMisMatch.Rows.Count)
                {
                    if (lDataTableMisMatch.Rows[iIndex]["InternalEmployeeNumber"].ToString() ==
                        lDataTableMisMatch.Rows[iIndex + 1]["InternalEmployeeNumber"].ToString())
                    {
                        lMatchCALLARELEmployeeNumberWithB1 = true;
                        lFinalTableNumber = (int)lDataTableMisMatch.Rows[iIndex + 1]["TableNumber"];
                        if (lFinalTableNumber == 0)
                        {
                            lFinalTableNumber = (int)lDataTableMisMatch.Rows[iIndex]["TableNumber"];
                        }
                    }
                    else
                    {
                        // A row without a partner and with a non-zero TableNumber is skipped. A
                        // lone row with TableNumber 0 is read from B1 and returned, so the salary
                        // side can create it.
                        if (lDataTableMisMatch.Rows[iIndex]["TableNumber"].ToString() != "0")
                        {
                            continue;
                        }
                        else
                        {
                            lCreateNewB1Employee = true;
                        }
                    }
                }
                else
                {
                    // The last row has no next row to pair with, so it follows the same lone-row
                    // rule.
                    if (lDataTableMisMatch.Rows[iIndex]["TableNumber"].ToString() != "0")
                    {
                        continue;
                    }
                    else
                    {
                        lCreateNewB1Employee = true;
                    }
                }

                // This is looked up for every row that is not skipped, including lone rows where
                // lFinalTableNumber is 0. The result is used only in the pair branch.
                lEmployeesRow = pdtEmployees.FindByEmployeeIDPeriod(lFinalTableNumber, Globals.Mandate.Period);
                lSyncronizeEmployee = false;

                // Validation 1
                if (lFinalTableNumber != 0)
                {
                    // The salary employee number is compared with the internal number in
                    // five-digit form, for example 12 becomes "00012". If they match, the salary
                    // side wins only for the employee named by pEmployeeNumber; if they differ,
                    // the salary side always wins.
                    if (lEmployeesRow.EmployeeNumber == ((int)lDataTableMisMatch.Rows[iIndex]["InternalEmployeeNumber"]).ToString("00000"))
                    {
                        if (lEmployeesRow.EmployeeNumber == pEmployeeNumber)
                        {
                            lSyncronizeEmployee = true;
                        }
                    }
                    else
                    {
                        lSyncronizeEmployee = true;
                    }
                }

                #region Insert B1-Employee Record!
                // lCreateNewCALLARELEmployee is never set true in this method, so this block does
                // not run.
                if (lCreateNewCALLARELEmployee)
                {
                    if (!(lEmployeesInfoBO.GetByKey(int.Parse(lEmployeesRow.EmployeeNumber))))
                    {
                        // Insert B1-Employee Record!
                        // B1 creates new employeeNumber if  employeeNumber =  used number
                        lEmployeesInfoBO.FirstName = lEmployeesRow.FirstName.Replace("'", " ").Substring(0, Math.Min(20, lEmployeesRow.FirstName.Length));
                        lEmployeesInfoBO.LastName = lEmployeesRow.LastName.Replace("'", " ").Substring(0, Math.Min(20, lEmployeesRow.LastName.Length));

                        if (lEmployeesInfoBO.Add() != 0)
                        {
                            int lErrCode = 0;
                            string lErrMsg = "";
                            SwissAddonFramework.B1Connector.GetB1Connector().Company.GetLastError(out lErrCode, out lErrMsg);
                            lErrMsg = CALLAREL.Library.Globals.Translator.TranslateMessage("UpperGeneral", "B1ReturnError", Globals.Mandate.Language) + lErrMsg;
                            lErrMsg += "\n" + lErrCode;
                            CALLARELMessageBox.Show(lErrMsg, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return new DataTable();
                        }
                        lEmployeesInfoBO.Update();

                        lRecordSet.DoQuery("SELECT empID from OHEM WHERE firstName = '" + lEmployeesRow.FirstName.Replace("'", " ") + "' and lastName = '" + lEmployeesRow.LastName.Replace("'", " ") + "'");
                        if (lRecordSet.RecordCount >= 1)
                        {
                            lRecordSet.MoveLast();
                            lEmployeesRow.EmployeeNumber = ((int)lRecordSet.Fields.Item(_EmployeeNumber).Value).ToString("00000");
                            lEmployeesRow.AcceptChanges(); //ensure there is no modification
                        }

                        // newly created.
                        // update information
                        if (lEmployeesInfoBO.GetByKey(int.Parse(lEmployeesRow.EmployeeNumber)))
                        {
                            lEmployeesInfoBO.FirstName = lEmployeesRow.FirstName.Substring(0, Math.Min(20, lEmployeesRow.FirstName.Length));
                            lEmployeesInfoBO.LastName = lEmployeesRow.LastName.Substring(0, Math.Min(20, lEmployeesRow.LastName.Length));
                            lEmployeesInfoBO.HomeStreet = lEmployeesRow.AdressLine1;
                            lEmployeesInfoBO.HomeBlock = lEmployeesRow.AdressLine2;
                            lEmployeesInfoBO.HomeZipCode = lEmployeesRow.PostalCode;
                            lEmployeesInfoBO.HomeCity = lEmployeesRow.City;
                            lEmployeesInfoBO.HomePhone = lEmployeesRow.Phone.Substring(0, Math.Min(20, lEmployeesRow.Phone.Length));
                            lEmployeesInfoBO.MobilePhone = lEmployeesRow.CellPhone.Substring(0, Math.Min(20, lEmployeesRow.CellPhone.Length));
                            lEmployeesInfoBO.eMail = lEmployeesRow.Email;
                            lEmployeesInfoBO.DateOfBirth = lEmployeesRow.Birthday;
                            if (lEmployeesRow.Sex == "F")
                            {
                                lEmployeesInfoBO.Gender = SAPbobsCOM.BoGenderTypes.gt_Female;
                            }
                            else
                            {
                                lEmployeesInfoBO.Gender = SAPbobsCOM.BoGenderTypes.gt_Male;
                            }
                            if (!(lEmployeesRow.IsRetireDateNull()) && lEmployeesRow.EntryDate == DateTime.MinValue)
                            {
                                lEmployeesInfoBO.TerminationDate = lEmployeesRow.RetireDate;
                            }
                            lEmployeesInfoBO.StartDate = lEmployeesRow.EntryDate;
                            lEmployeesInfoBO.Update();
                        }
                    }
                    else
                    {
                        CALLARELMessageBox.ShowDebug("090220b / Record should not exist on B1");
                    }
                }
                #endregion

                #region Read B1-Employee Record!
                // Read B1-Employee Record to be written to CALLAREL!
                if (lCreateNewB1Employee)
                {
                    // For a lone row, the B1 employee is loaded by InternalEmployeeNumber and
                    // copied into the result table. An unknown id adds nothing.
                    if (lEmployeesInfoBO.GetByKey(int.Parse(lDataTableMisMatch.Rows[iIndex]["InternalEmployeeNumber"].ToString())))
                    {
                        try
                        {
                            lDataRow = lDataTable.NewRow();

                            // The B1 EmployeeID is formatted as five digits, the same form the
                            // salary side uses for employee numbers.
                            lDataRow[_EmployeeNumber] = lEmployeesInfoBO.EmployeeID.ToString("00000").Trim();
                            lDataRow[_FirstName] = lEmployeesInfoBO.FirstName;

                            lDataRow[_LastName] = lEmployeesInfoBO.LastName;

                            lDataRow[_AddressLine1] = lEmployeesInfoBO.HomeStreet;
                            lDataRow[_AddressLine2] = lEmployeesInfoBO.HomeBlock;
                            lDataRow[_PostalCode] = lEmployeesInfoBO.HomeZipCode;
                            lDataRow[_City] = lEmployeesInfoBO.HomeCity;
                            lDataRow[_Phone] = lEmployeesInfoBO.HomePhone;
                            lDataRow[_CellPhone] = lEmployeesInfoBO.MobilePhone;
                            lDataRow[_Email] = lEmployeesInfoBO.eMail;
                            // B1 birth years before 1900 count as empty and are replaced by 1
                            // January 2000. The else-if covers every other year.
                            if (lEmployeesInfoBO.DateOfBirth.Year < 1900)
                            {
                                lDataRow[_Birthday] = DateTime.Parse("Jan 1, 2000");
                            }
                            else if (lEmployeesInfoBO.DateOfBirth.Year >= 1900)
                            {
                                lDataRow[_Birthday] = lEmployeesInfoBO.DateOfBirth;
                            }
                            string lSex = string.Empty;
                            // Female maps to F; male and undefined both map to M. Any other value
                            // leaves an empty string.
                            switch (lEmployeesInfoBO.Gender)
                            {
                                case SAPbobsCOM.BoGenderTypes.gt_Female:
                                    lSex = "F";
                                    break;
                                case SAPbobsCOM.BoGenderTypes.gt_Male:
                                    lSex = "M";
                                    break;
                                case SAPbobsCOM.BoGenderTypes.gt_Undefined:
                                    lSex = "M";
                                    break;
                                default:
                                    break;
                            }
                            lDataRow[_Sex] = lSex;

                            // The retire date is copied only when B1 has one set. Otherwise the
                            // cell stays null.
                            if (lEmployeesInfoBO.TerminationDate.Year >= 1900)
                            {
                                lDataRow[_RetireDate] = lEmployeesInfoBO.TerminationDate;
                            }

                            // An empty B1 start date also becomes 1 January 2000, the same default
                            // as the birth date.
                            if (lEmployeesInfoBO.StartDate.Year < 1900)
                            {
                                lDataRow[_EntryDate] = DateTime.Parse("Jan 1, 2000");
                            }
                            else if (lEmployeesInfoBO.StartDate.Year >= 1900)
                            {
                                lDataRow[_EntryDate] = lEmployeesInfoBO.StartDate;
                            }
                            // If any assignment above throws, the empty catch drops only this
                            // employee.
                            lDataTable.Rows.Add(lDataRow);

                        }
                        catch { }
                    }
                }
                #endregion

                #region Synchro CALLAREL-Employee to B1-Employee Record!
                // Synchro CALLAREL-Employee to B1-Employee Record!
                if (lMatchCALLARELEmployeeNumberWithB1)
                {


                    // For a matched pair, the B1 employee is loaded by the salary employee number.
                    // If B1 does not have it, nothing is updated, but the partner row is still
                    // skipped.
                    if (lEmployeesInfoBO.GetByKey(int.Parse(lEmployeesRow.EmployeeNumber)))
                    {
                        if (lSyncronizeEmployee)
                        {
                            // Employee numbers shorter than five characters are replaced with B1's
                            // id in five-digit form.
                            if (lEmployeesRow.EmployeeNumber.Length < 5)
                            {
                                lEmployeesRow.EmployeeNumber = lEmployeesInfoBO.EmployeeID.ToString("00000").Trim();
                            }

                            // Salary priority: B1 fields are overwritten from the salary row.
                            // Names are cut to 20 characters only for the comparison; when they
                            // differ, the full name is assigned.
                            if (lEmployeesInfoBO.FirstName != lEmployeesRow.FirstName.Substring(0, Math.Min(20, lEmployeesRow.FirstName.Length)))
                            {
                                lEmployeesInfoBO.FirstName = lEmployeesRow.FirstName;
                            }

                            if (lEmployeesInfoBO.LastName != lEmployeesRow.LastName.Substring(0, Math.Min(20, lEmployeesRow.LastName.Length)))
                            {
                                lEmployeesInfoBO.LastName = lEmployeesRow.LastName;
                            }

                            if (lEmployeesInfoBO.HomeStreet != lEmployeesRow.AdressLine1)
                            {
                                lEmployeesInfoBO.HomeStreet = lEmployeesRow.AdressLine1;
                            }

                            if (lEmployeesInfoBO.HomeBlock != lEmployeesRow.AdressLine2)
                            {
                                lEmployeesInfoBO.HomeBlock = lEmployeesRow.AdressLine2;
                            }

                            if (lEmployeesInfoBO.HomeZipCode != lEmployeesRow.PostalCode)
                            {
                                lEmployeesInfoBO.HomeZipCode = lEmployeesRow.PostalCode;
                            }

                            if (lEmployeesInfoBO.HomeCity != lEmployeesRow.City)
                            {
                                lEmployeesInfoBO.HomeCity = lEmployeesRow.City;
                            }

                            if (lEmployeesInfoBO.HomePhone != lEmployeesRow.Phone)
                            {
                                lEmployeesInfoBO.HomePhone = lEmployeesRow.Phone;
                            }

                            if (lEmployeesInfoBO.MobilePhone != lEmployeesRow.CellPhone)
                            {
                                lEmployeesInfoBO.MobilePhone = lEmployeesRow.CellPhone;
                            }

                            if (lEmployeesInfoBO.eMail != lEmployeesRow.Email)
                            {
                                lEmployeesInfoBO.eMail = lEmployeesRow.Email;
                            }

                            if (lEmployeesInfoBO.DateOfBirth != lEmployeesRow.Birthday)
                            {
                                lEmployeesInfoBO.DateOfBirth = lEmployeesRow.Birthday;
                            }
                        }
                        else
                        {
                            // B1 priority: most fields flow from B1 into the salary row. Postal
                            // code, city and an empty B1 birth date flow the other way and are
                            // listed in pIdModified.
                            if (lEmployeesRow.EmployeeNumber.Length < 5)
                            {
                                lEmployeesRow.EmployeeNumber = lEmployeesInfoBO.EmployeeID.ToString("00000").Trim();
                            }

                            // The same 20-character comparison as above. Here the B1 name replaces
                            // the salary name.
                            if (lEmployeesInfoBO.FirstName != lEmployeesRow.FirstName.Substring(0, Math.Min(20, lEmployeesRow.FirstName.Length)))
                            {
                                lEmployeesRow.FirstName = lEmployeesInfoBO.FirstName;
                            }

                            if (lEmployeesInfoBO.LastName != lEmployeesRow.LastName.Substring(0, Math.Min(20, lEmployeesRow.LastName.Length)))
                            {
                                lEmployeesRow.LastName = lEmployeesInfoBO.LastName;
                            }

                            if (lEmployeesInfoBO.HomeStreet != lEmployeesRow.AdressLine1)
                            {
                                lEmployeesRow.AdressLine1 = lEmployeesInfoBO.HomeStreet;
                            }

                            if (lEmployeesInfoBO.HomeBlock != lEmployeesRow.AdressLine2)
                            {
                                lEmployeesRow.AdressLine2 = lEmployeesInfoBO.HomeBlock;
                            }

                            // Postal code and city are always written to B1 in this branch, so the
                            // salary address wins even though B1 otherwise has priority.
                            if (lEmployeesInfoBO.HomeZipCode != lEmployeesRow.PostalCode)
                            {
                                lEmployeesInfoBO.HomeZipCode = lEmployeesRow.PostalCode;
                                pIdModified += "\n" + lEmployeesRow.EmployeeNumber.Trim() + ", ";
                                pIdModified += Globals.Translator.TranslateMessage("CALLAREL.SalaryLogicB1.B1Helper", "B1PostalCodeModified", Globals.Mandate.Language);
                            }

                            if (lEmployeesInfoBO.HomeCity != lEmployeesRow.City)
                            {
                                lEmployeesInfoBO.HomeCity = lEmployeesRow.City;
                                pIdModified += "\n" + lEmployeesRow.EmployeeNumber.Trim() + ", ";
                                pIdModified += Globals.Translator.TranslateMessage("CALLAREL.SalaryLogicB1.B1Helper", "B1CityModified", Globals.Mandate.Language);
                            }

                            if (lEmployeesInfoBO.HomePhone != lEmployeesRow.Phone)
                            {
                                lEmployeesRow.Phone = lEmployeesInfoBO.HomePhone;
                            }

                            if (lEmployeesInfoBO.MobilePhone != lEmployeesRow.CellPhone)
                            {
                                lEmployeesRow.CellPhone = lEmployeesInfoBO.MobilePhone;
                            }

                            if (lEmployeesInfoBO.eMail != lEmployeesRow.Email)
                            {
                                lEmployeesRow.Email = lEmployeesInfoBO.eMail;
                            }

                            // A B1 birth year before 1900 counts as empty and is filled from the
                            // salary row. The next comparison then finds the two equal.
                            if (lEmployeesInfoBO.DateOfBirth.Year < 1900)
                            {
                                lEmployeesInfoBO.DateOfBirth = lEmployeesRow.Birthday;
                                pIdModified += "\n" + lEmployeesRow.EmployeeNumber.Trim() + ", ";
                                pIdModified += Globals.Translator.TranslateMessage("CALLAREL.SalaryLogicB1.B1Helper", "B1BirthdayModified", Globals.Mandate.Language);
                            }

                            // A real B1 birth date that differs replaces the salary birthday.
                            if (lEmployeesInfoBO.DateOfBirth != lEmployeesRow.Birthday)
                            {
                                lEmployeesRow.Birthday = lEmployeesInfoBO.DateOfBirth;
                            }
                        }

                        // Sex
                        // lEmployeesInfoBO: "2" = gt_Undefined ; = OLD "F", 
                        // lEmployeesRow.Sex: F/M
                        // update callarel_Employee.sex
                        string lSex = string.Empty;
                        // The B1 gender is first turned into F or M. An undefined B1 value is
                        // replaced at once with the salary row's sex.
                        switch (lEmployeesInfoBO.Gender)
                        {
                            case SAPbobsCOM.BoGenderTypes.gt_Female:
                                lSex = "F";
                                break;
                            case SAPbobsCOM.BoGenderTypes.gt_Male:
                                lSex = "M";
                                break;
                            case SAPbobsCOM.BoGenderTypes.gt_Undefined:
                                // appl. 1.1.2005 #018 !! invalid value from former B1 versions (only till B1 2004!) #001
                                if (lEmployeesRow.Sex == "F")
                                {
                                    lEmployeesInfoBO.Gender = SAPbobsCOM.BoGenderTypes.gt_Female;
                                    lSex = "F";
                                }
                                else
                                {
                                    lEmployeesInfoBO.Gender = SAPbobsCOM.BoGenderTypes.gt_Male;
                                    lSex = "M";
                                }

                                break;
                            default:
                                break;
                        }
                        // The direction again follows lSyncronizeEmployee: the salary sex
                        // overwrites the B1 gender, or the mapped B1 value overwrites the salary
                        // sex.
                        if (lSyncronizeEmployee)
                        {
                            if (lSex != lEmployeesRow.Sex)
                            {
                                if (lEmployeesRow.Sex == "F")
                                {
                                    lEmployeesInfoBO.Gender = SAPbobsCOM.BoGenderTypes.gt_Female;
                                }
                                else
                                {
                                    lEmployeesInfoBO.Gender = SAPbobsCOM.BoGenderTypes.gt_Male;
                                }
                            }
                        }
                        else
                        {
                            if (lSex != lEmployeesRow.Sex)
                            {
                                lEmployeesRow.Sex = lSex;
                            }
                        }

                        // terminationDate (B1) without value has a year before 1900
                        if (lEmployeesInfoBO.TerminationDate.Year >= 1900 || !(lEmployeesRow.IsRetireDateNull()))
                        {
                            // Three cases: B1 has a date and the salary side is null, so B1 is
                            // cleared to DateTime.MinValue; otherwise the salary retire date goes
                            // into B1 when B1 is empty or different. When both are empty the block
                            // is skipped.
                            if (lEmployeesInfoBO.TerminationDate.Year >= 1900 && (lEmployeesRow.IsRetireDateNull()))
                            {
                                lEmployeesInfoBO.TerminationDate = DateTime.MinValue;
                            }
                            else
                            {
                                if (lEmployeesInfoBO.TerminationDate.Year < 1900 || lEmployeesInfoBO.TerminationDate != lEmployeesRow.RetireDate)
                                {
                                    lEmployeesInfoBO.TerminationDate = lEmployeesRow.RetireDate;

                                    // Retire-date changes are reported only in the B1-priority
                                    // branch, where a salary value overriding B1 needs mentioning.
                                    if (!(lSyncronizeEmployee))
                                    {
                                        pIdModified += "\n" + lEmployeesRow.EmployeeNumber.Trim() + ", ";
                                        pIdModified += Globals.Translator.TranslateMessage("CALLAREL.SalaryLogicB1.B1Helper", "B1RetireDateModified", Globals.Mandate.Language);
                                    }
                                }
                            }
                        }

                        #region Update EntryDate
                        // An empty B1 start date is first filled from the salary entry date,
                        // whether or not the check below would allow it.
                        if (lEmployeesInfoBO.StartDate.Year < 1900)
                        {
                            lEmployeesInfoBO.StartDate = lEmployeesRow.EntryDate;
                        }

                        // The entry date goes to B1 only if it is not before the birthday.
                        // Example: entry 1990-05-01 with birth 1970-02-03 is written; entry
                        // 1960-01-01 with the same birth date is not.
                        if (lEmployeesInfoBO.StartDate != lEmployeesRow.EntryDate && lEmployeesRow.EntryDate >= lEmployeesRow.Birthday)
                        {
                            lEmployeesInfoBO.StartDate = lEmployeesRow.EntryDate;
                            if (!(lSyncronizeEmployee))
                            {
                                pIdModified += "\n" + lEmployeesRow.EmployeeNumber.Trim() + ", ";
                                pIdModified += Globals.Translator.TranslateMessage("CALLAREL.SalaryLogicB1.B1Helper", "B1EntryDateModified", Globals.Mandate.Language);
                            }
                        }
                        #endregion

                        // One Update commits every B1 change for this employee. On failure the B1
                        // error is shown and the whole sync ends with an empty table; employees
                        // updated earlier stay updated.
                        if (lEmployeesInfoBO.Update() != 0)
                        {
                            int lErrCode = 0;
                            string lErrMsg = "";
                            SwissAddonFramework.B1Connector.GetB1Connector().Company.GetLastError(out lErrCode, out lErrMsg);
                            lErrMsg = CALLAREL.Library.Globals.Translator.TranslateMessage("UpperGeneral", "B1ReturnError", Globals.Mandate.Language) + lErrMsg;
                            lErrMsg += "\n" + lErrCode;
                            CALLARELMessageBox.Show(lErrMsg, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return new DataTable();
                        }
                    }

                    // Skips the partner row of the pair, which was handled together with this one.
                    iIndex++;
                }
                #endregion
            }
            #endregion

            // If no B1 employees were read for creation, a table with no columns is returned
            // instead of the empty one.
            if (lDataTable.Rows.Count == 0)
            {
                return new DataTable();
            }

            return lDataTable;
        }

        /// <summary>
        /// SyncCallarelEmployeeChangeToNewB1ID
        /// </summary>
        /// <param name="callarelEmployeeRow"></param>
        /// <returns></returns>
        public static bool SyncCallarelEmployeeChangeToNewB1ID(SalaryDataset.EmployeesRow callarelEmployeeRow)
        {

            // For mandate 0999 this reports success without contacting B1.
            if (Globals.Mandate.MandateID.Trim() == "0999".Trim())
            {
                return true;
            }


            // V8
            if (Globals.Mandate.ActualPeriod == false)
            {
                // Outside the actual period, nothing is sent to B1 and true is returned.
                return true;
            }

            bool lRetorned = true;

            // Model rows are never created in B1.
            if (callarelEmployeeRow.Model)
            {
                return lRetorned;
            }

            // This fallback id is used when the salary employee number is not a positive integer.
            string lNewB1EmployeeNumber = "99999";

            if (!(Globals.Mandate.SychronizeExternalDB))
            {
                CALLARELMessageBox.ShowDebug("080521_a Check Program");
                lRetorned = false;
            }
            else
            {
                SAPbobsCOM.EmployeesInfo lEmployeesInfoBO = (SAPbobsCOM.EmployeesInfo)SwissAddonFramework.B1Connector.GetB1Connector().Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oEmployeesInfo);
                SAPbobsCOM.Recordset lRecordSet = (SAPbobsCOM.Recordset)SwissAddonFramework.B1Connector.GetB1Connector().Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);

                // use next EMPLOYEENR
                try
                {
                    // A positive salary number is reused as the B1 key to test. If parsing throws,
                    // the fallback 99999 is used.
                    if (int.Parse(callarelEmployeeRow.EmployeeNumber) > 0)
                    {
                        lNewB1EmployeeNumber = callarelEmployeeRow.EmployeeNumber;
                    }
                }
                catch
                {
                    lNewB1EmployeeNumber = "99999";
                }

                // A new B1 employee is added only when B1 has none with that id. If one exists,
                // nothing is written and true is returned.
                if (!(lEmployeesInfoBO.GetByKey(int.Parse(lNewB1EmployeeNumber))))
                {
                    // Apostrophes become spaces and names are cut to 20 characters before Add. B1
                    // assigns the id of the new record.
                    lEmployeesInfoBO.FirstName = callarelEmployeeRow.FirstName.Replace("'", " ").Substring(0, Math.Min(20, callarelEmployeeRow.FirstName.Length));
                    lEmployeesInfoBO.LastName = callarelEmployeeRow.LastName.Replace("'", " ").Substring(0, Math.Min(20, callarelEmployeeRow.LastName.Length));

                    // A failed Add shows the translated B1 error with its code and returns false;
                    // the salary row is not changed.
                    if (lEmployeesInfoBO.Add() != 0)
                    {
                        int lErrCode = 0;
                        string lErrMsg = "";
                        SwissAddonFramework.B1Connector.GetB1Connector().Company.GetLastError(out lErrCode, out lErrMsg);

                        lErrMsg = CALLAREL.Library.Globals.Translator.TranslateMessage("UpperGeneral", "B1ReturnError", Globals.Mandate.Language) + lErrMsg;
                        lErrMsg += "\n" + lErrCode;
                        CALLARELMessageBox.Show(lErrMsg, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        lRetorned = false;
                    }
                    else
                    {
                        lEmployeesInfoBO.Update();

                        // The new id is found by first and last name. MoveLast takes the last row
                        // the query returns, and its empID is written back in five-digit form.
                        lRecordSet.DoQuery("SELECT empID from OHEM WHERE firstName = '" + callarelEmployeeRow.FirstName.Replace("'", " ") + "' and lastName = '" + callarelEmployeeRow.LastName.Replace("'", " ") + "'");
                        if (lRecordSet.RecordCount >= 1)
                        {
                            lRecordSet.MoveLast();
                            // The salary row's EmployeeNumber changes here; saving that change is
                            // left to the caller.
                            callarelEmployeeRow.EmployeeNumber = ((int)lRecordSet.Fields.Item(_EmployeeNumber).Value).ToString("00000");
                            lEmployeesInfoBO.Update();
                        }
                    }
                }


            }

            return lRetorned;
        }

        /// <summary>
        /// SyncEmployeesOnSameServer
        /// </summary>
        /// <returns></returns>
        public static bool SyncEmployeesOnSameServer()
        {
            SqlServerManagement lSqlB1Management = new SqlServerManagement(SwissAddonFramework.B1Connector.GetB1Connector().SQLConnectionString.ConnectionString);
            SqlServerManagement lSqlSalaryManagement = new SqlServerManagement(CALLAREL.Library.Globals.Mandate.SalaryConnectionString);

            return true;
        }

        /// <summary>
        /// UpdateB1
        /// </summary>
        /// <param name="pBookingDate"></param>
        /// <param name="pDescription"></param>
        /// <param name="pEntriesToSendDataTable"></param>
        /// <param name="pEntriesFinancialAccounting"></param>
        public static void UpdateB1(DateTime pBookingDate, string pDescription, SalaryDataset.EntriesToSendDataTable pEntriesToSendDataTable, SalaryDataset.EntriesFinancialAccountingDataTable pEntriesFinancialAccounting)
        {
            // For mandate 0999 nothing is posted and the voucher numbers stay unchanged.
            if (Globals.Mandate.MandateID.Trim() == "0999".Trim())
            {
                return;
            }

            // V8
            if (Globals.Mandate.ActualPeriod == false)
            {
                // Outside the actual period nothing is posted.
                return;
            }


            int lFoundRow;
            string lCodeType = string.Empty;

            SalaryDataset lSalaryDataset = new SalaryDataset(Globals.Mandate.SalaryConnectionString, Globals.Mandate.Period, Globals.Mandate.Language, Globals.Mandate.User.UserID);
            lSalaryDataset.FillCodeListByType("CC%");

            DataView lCodeListView = new DataView(lSalaryDataset.CodeList);
            // Sorted by CodeId, so the entry's cost-centre id can be found, just as in
            // CheckEntries.
            lCodeListView.Sort = lSalaryDataset.CodeList.CodeIdColumn.ColumnName;

            DataView lCostCentreView = new DataView(B1Helper.GetB1CostCentres());
            lCostCentreView.Sort = _PrcCode;

            // One journal entry collects every line. The due, reference and tax dates and the memo
            // all come from the parameters.
            SAPbobsCOM.JournalEntries lJournalEntriesBO = (SAPbobsCOM.JournalEntries)SwissAddonFramework.B1Connector.GetB1Connector().Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oJournalEntries);
            lJournalEntriesBO.DueDate = pBookingDate;
            lJournalEntriesBO.ReferenceDate = pBookingDate;
            lJournalEntriesBO.TaxDate = pBookingDate;
            lJournalEntriesBO.Memo = pDescription;

            // lTransactionOpen records whether a line has been filled yet. The first line uses the
            // row the object starts with; every later line needs Lines.Add first, or it would
            // overwrite the previous one.
            bool lTransactionOpen = false;

            CALLAREL.Data.Salary.SalaryDataset.EntriesToSendRow lEntriesToSendRow;
            for (int i = 0; i < pEntriesToSendDataTable.Count; i++)
            {
                lEntriesToSendRow = pEntriesToSendDataTable[i];

                // Rows with no amount, or marked LineVirtualyAdded, are not posted.
                if (!(lEntriesToSendRow.IsAmountNull()) && !(pEntriesToSendDataTable[i].LineVirtualyAdded))
                {

                    // A row with both a debit and a credit account produces two journal lines with
                    // the same amount.
                    if (lEntriesToSendRow.Debit != string.Empty)
                    {
                        if (lTransactionOpen)
                        {
                            lJournalEntriesBO.Lines.Add();
                        }

                        lJournalEntriesBO.Lines.AccountCode = lEntriesToSendRow.Debit.Trim();
                        // The amount goes in as a double, on the debit side of this line.
                        lJournalEntriesBO.Lines.Debit = Convert.ToDouble(lEntriesToSendRow.Amount);
                        lJournalEntriesBO.Lines.LineMemo = pDescription;

                        if (lEntriesToSendRow.CostCenterDebit != string.Empty)
                        {
                            lFoundRow = lCodeListView.Find(lEntriesToSendRow.CostCenterDebit);
                            if (lFoundRow != -1)
                            {
                                // CodeType without "CC" is the B1 cost-centre code, for example
                                // CC4000 becomes 4000.
                                lCodeType = lCodeListView[lFoundRow][lSalaryDataset.CodeList.CodeTypeColumn.ColumnName].ToString().Substring(2);
                                string sDescription = lCodeListView[lFoundRow][lSalaryDataset.CodeList.DescriptionColumn.ColumnName].ToString();


                                // V8.8
                                // CALLAREL compatible to B1 Version 9
                                if (Constants.General.IsB1Version9)
                                {
                                    // On version 9, the [DimN] suffix written by SyncCostCentres
                                    // picks the costing-code field. A description with no suffix
                                    // means dimension 1.
                                    if (sDescription.Contains("[Dim1]"))
                                    {
                                        lJournalEntriesBO.Lines.CostingCode = lCodeType;
                                    }

                                    else if (sDescription.Contains("[Dim2]"))
                                    {
                                        lJournalEntriesBO.Lines.CostingCode2 = lCodeType;
                                    }

                                    else if (sDescription.Contains("[Dim3]"))
                                    {
                                        lJournalEntriesBO.Lines.CostingCode3 = lCodeType;
                                    }

                                    else if (sDescription.Contains("[Dim4]"))
                                    {
                                        lJournalEntriesBO.Lines.CostingCode4 = lCodeType;
                                    }
                                    else
                                    {
                                        lJournalEntriesBO.Lines.CostingCode = lCodeType;
                                    }
                                }
                                else
                                {
                                    lJournalEntriesBO.Lines.CostingCode = lCodeType;
                                }
                            }
                            else
                            {
                                // An unknown cost-centre id only shows a debug message. The line
                                // is still posted without a costing code.
                                CALLARELMessageBox.ShowDebug("080520a CostCenter not Found: " + lEntriesToSendRow.CostCenterDebit);
                            }
                        }

                        lTransactionOpen = true;
                    }

                    if (lEntriesToSendRow.Credit != string.Empty)
                    {
                        if (lTransactionOpen)
                        {
                            lJournalEntriesBO.Lines.Add();
                        }

                        lJournalEntriesBO.Lines.AccountCode = lEntriesToSendRow.Credit.Trim();
                        // The credit line uses the same amount as the debit line, so a row with
                        // both sides stays balanced.
                        lJournalEntriesBO.Lines.Credit = Convert.ToDouble(lEntriesToSendRow.Amount);
                        lJournalEntriesBO.Lines.LineMemo = pDescription;

                        if (lEntriesToSendRow.CostCenterCredit != string.Empty)
                        {
                            lFoundRow = lCodeListView.Find(lEntriesToSendRow.CostCenterCredit);
                            if (lFoundRow != -1)
                            {
                                lCodeType = lCodeListView[lFoundRow][lSalaryDataset.CodeList.CodeTypeColumn.ColumnName].ToString().Substring(2);
                                string sDescription = lCodeListView[lFoundRow][lSalaryDataset.CodeList.DescriptionColumn.ColumnName].ToString();


                                // V8.8
                                // Compatibility to B1 Version 9
                                if (Constants.General.IsB1Version9)
                                {

                                    // This is the same dimension choice as on the debit side, read
                                    // from the credit cost centre's description.
                                    if (sDescription.Contains("[Dim1]"))
                                    {
                                        lJournalEntriesBO.Lines.CostingCode = lCodeType;
                                    }

                                    else if (sDescription.Contains("[Dim2]"))
                                    {
                                        lJournalEntriesBO.Lines.CostingCode2 = lCodeType;
                                    }

                                    else if (sDescription.Contains("[Dim3]"))
                                    {
                                        lJournalEntriesBO.Lines.CostingCode3 = lCodeType;
                                    }

                                    else if (sDescription.Contains("[Dim4]"))
                                    {
                                        lJournalEntriesBO.Lines.CostingCode4 = lCodeType;
                                    }
                                    else
                                    {
                                        lJournalEntriesBO.Lines.CostingCode = lCodeType;
                                    }

                                }
                                else
                                {
                                    lJournalEntriesBO.Lines.CostingCode = lCodeType;
                                }
                            }
                            else
                            {
                                // As on the debit side, an unknown credit cost centre leaves the
                                // line without a costing code.
                                CALLARELMessageBox.ShowDebug("080520b CostCenter not Found: " + lEntriesToSendRow.CostCenterCredit);
                            }
                        }

                        lTransactionOpen = true;
                    }
                }
            }

            string lB1ReturnKey;
            int lErrCode;
            string lErrMsg;
            // No journal entry is added when no row produced a line.
            if (lTransactionOpen)
            {
                // Addition
                if (lJournalEntriesBO.Add() != 0)
                {
                    int lB1ErrorCode;
                    string lB1ErrorMessage;
                    SwissAddonFramework.B1Connector.GetB1Connector().Company.GetLastError(out lB1ErrorCode, out lB1ErrorMessage);
                    string lFaultMessage = Library.Globals.Translator.TranslateMessage("UpperGeneral", "B1EntriesAborted", Globals.Mandate.Language);
                    // A failed Add throws with B1's error text and code, so no voucher numbers are
                    // set.
                    throw new Library.Potpourri.CALLARELWriteFinancialEntriesException(lB1ErrorMessage + " /" + lB1ErrorCode + "\n\n" + lFaultMessage);
                }

                // Collecting Key
                SwissAddonFramework.B1Connector.GetB1Connector().Company.GetNewObjectCode(out lB1ReturnKey);

                // GetNewObjectCode gives the key of the entry just added. The entry is reloaded so
                // ContraAccount can be cleared on every line and saved again.
                if (lJournalEntriesBO.GetByKey(int.Parse(lB1ReturnKey)))
                {
                    for (int i = 0; i < lJournalEntriesBO.Lines.Count; i++)
                    {
                        lJournalEntriesBO.Lines.SetCurrentLine(i);
                        lJournalEntriesBO.Lines.ContraAccount = "";
                    }

                    // A failed follow-up update only shows a warning; the journal entry stays
                    // posted.
                    if (lJournalEntriesBO.Update() != 0)
                    {
                        SwissAddonFramework.B1Connector.GetB1Connector().Company.GetLastError(out lErrCode, out lErrMsg);
                        CALLARELMessageBox.Show(Library.Globals.Translator.TranslateMessage("UpperGeneral", "B1ReturnUpdateError", Globals.Mandate.Language), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    CALLARELMessageBox.Show(Library.Globals.Translator.TranslateMessage("UpperGeneral", "B1ReturnUpdateError", Globals.Mandate.Language), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // Every financial-accounting row gets the new key as its voucher number, even when
                // the follow-up update failed.
                foreach (SalaryDataset.EntriesFinancialAccountingRow lEntriesFinancialAccountingRow in pEntriesFinancialAccounting)
                {
                    lEntriesFinancialAccountingRow.VoucherNumber = lB1ReturnKey;
                }
            }
        }

        #region private methods
        /// <summary>
        /// GetB1CostCentres
        /// </summary>
        /// <returns></returns>
        private static DataTable GetB1CostCentres()
        {
            DataRow lDataRow;
            DataTable lDataTable = new DataTable();

            DataColumn lDataColumn = new DataColumn(_PrcCode, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);
            lDataColumn = new DataColumn(_PrcName, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);
            lDataColumn = new DataColumn(_PrcDimCode, typeof(System.String));
            lDataTable.Columns.Add(lDataColumn);
            lDataColumn = new DataColumn(_DisplayValue, typeof(System.String));
            // The display column fills itself, for example "4000 Name", for any list bound to the
            // table.
            lDataColumn.Expression = "PrcCode+ ' ' +PrcName";
            lDataTable.Columns.Add(lDataColumn);

            // Only the plugin application type reads B1. Otherwise the table has columns but no
            // rows, so every cost centre counts as missing in CheckEntries.
            if (Globals.ApplicationType == Constants.General.ApplicationType.Plugin)
            {


                SAPbobsCOM.Recordset lRecordSet = (SAPbobsCOM.Recordset)SwissAddonFramework.B1Connector.GetB1Connector().Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);


                // V8.8
                if (Constants.General.IsB1Version9)
                {
                    // These are the same queries as in SyncCostCentres, so this table and the code
                    // list see the same set of centres.
                    lRecordSet.DoQuery("SELECT DISTINCT OcrCode AS PrcCode, OcrName AS PrcName, DimCode as PrcDimCode FROM OOCR WHERE DimCode <= 1");
                }

                else
                {
                    lRecordSet.DoQuery("SELECT DISTINCT OcrCode AS PrcCode, OcrName AS PrcName FROM OOCR");
                }

                while (!(lRecordSet.EoF))
                {
                    // A failing row is skipped; MoveNext stays outside the try so the loop keeps
                    // moving.
                    try
                    {
                        lDataRow = lDataTable.NewRow();

                        lDataRow[_PrcCode] = lRecordSet.Fields.Item(_PrcCode).Value.ToString().Trim();
                        lDataRow[_PrcName] = lRecordSet.Fields.Item(_PrcName).Value.ToString().Trim();

                        if (Constants.General.IsB1Version9)
                        {
                            lDataRow[_PrcDimCode] = lRecordSet.Fields.Item(_PrcDimCode).Value.ToString().Trim();
                        }
                        else
                        {
                            // Older versions have no DimCode, so every centre is recorded as
                            // dimension 1, matching SyncCostCentres.
                            lDataRow[_PrcDimCode] = "1";
                        }

                        lDataTable.Rows.Add(lDataRow);
                    }
                    catch { }

                    lRecordSet.MoveNext();
                }
            }
            // The callers look rows up only through a view sorted on PrcCode.
            return lDataTable;
        }
        #endregion // private methods

        #endregion // methods
    }
}
