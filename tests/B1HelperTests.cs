/*
 * Runs the B1 helper jobs against seeded rows in the system mandate list, the mandate's payroll
 * database and the B1 company tables, then queries those tables back to check what changed. Every
 * instance resets the static Globals and reseeds the databases, so each test starts from the same
 * state. Most tests call the local SetMandate first, because the jobs and Dataset read the mandate
 * and period that B1Helper.SetMandate stores in Globals. Column turns the rows read back into
 * slash-joined strings, and MessageBoxes closes any message box a job opens so the test can go on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;

using CALLAREL.Constants;
using CALLAREL.Data.Mandate;
using CALLAREL.Data.Salary;
using CALLAREL.Library;
using CALLAREL.Library.Potpourri;
using CALLAREL.SalaryLogicB1;
using Xunit;

namespace CALLAREL.Tests
{
    /// <summary>
    /// The B1 jobs, run as the add-on runs them: B1Helper.SetMandate first, then the job, on
    /// data in the registry, the mandate's payroll database and the B1 company database.
    /// </summary>
    public class B1HelperTests
    {
        /// <summary>
        /// The order must match the object arrays inserted into Salary.Employees: eighteen columns,
        /// ending with the cost centre, which holds a code list id or null.
        /// </summary>
        private const string _EmployeeColumns = "EmployeeID, Period, EmployeeNumber, FirstName, LastName, AdressLine1, AdressLine2, PostalCode, City, Phone, CellPhone, Email, Sex, Birthday, EntryDate, RetireDate, Model, CostCentre";
        /// <summary>
        /// The order must match the fourteen-value arrays inserted into OHEM; note that sex and
        /// birth date come in the reverse order of the payroll columns.
        /// </summary>
        private const string _OhemColumns = "empID, firstName, lastName, homeStreet, homeBlock, homeZip, homeCity, homeTel, mobile, email, birthDate, sex, startDate, termDate";

        // The month of today is B1's finance period; the payroll database marks the month before
        // as its working period.
        private readonly DateTime mMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        /// <summary>
        /// Both are "yyyy-MM" strings; in January AddMonths(-1) crosses the year, so the working
        /// period is December of the year before.
        /// </summary>
        private readonly string mWorkingPeriod;
        private readonly string mFinancePeriod;
        /// <summary>
        /// Maps a code type such as "CC900" to its CodeId as a string; the ids are assigned by the
        /// database, so they are read back after the insert rather than written by the test.
        /// </summary>
        private readonly Hashtable mCodeIds = new Hashtable();

        public B1HelperTests()
        {
            mWorkingPeriod = mMonth.AddMonths(-1).ToString("yyyy-MM");
            mFinancePeriod = mMonth.ToString("yyyy-MM");
            // Globals is static, so this value, and the one the accounts test changes, are reset
            // here for every test.
            Globals.ApplicationType = General.ApplicationType.Plugin;

            Db.Clear();
            // Both mandates use the same payroll database; 0999 is the mandate for which the last
            // test expects every B1 job to do nothing.
            Db.Insert("CALLARELSystem.dbo.Mandates", "MandateID, DBName, Language, SychronizeExternalDB", new object[] { "0001", Db.Mandate, "EN", true }, new object[] { "0999", Db.Mandate, "EN", true });
            // Only the working period is flagged current; on old B1 versions SetMandate is
            // expected to switch to the finance period row instead.
            Db.Insert(Db.Mandate + ".Salary.Periods", "Period, StartDate, EndDate, CurrentPeriod",
                new object[] { mWorkingPeriod, mMonth.AddMonths(-1), mMonth.AddDays(-1), true },
                new object[] { mFinancePeriod, mMonth, mMonth.AddMonths(1).AddDays(-1), false });
            Db.Insert(Db.Mandate + ".Salary.Contributions", "Period, ContributionType, ContributionCode", new object[] { mWorkingPeriod, "NBUV", "A1" });
            // CC100 and CC300 carry descriptions that differ from B1's, CC800 has no B1 centre,
            // and CC900 has no B1 centre but is the cost centre of employee 1; the cost centre
            // sync test depends on each of these.
            foreach (string[] lCode in new[] { new[] { "CCPERS", "Personnel" }, new[] { "CCNone", "None" }, new[] { "CC100", "100 Old name" }, new[] { "CC300", "300 Projects [Dim2]" }, new[] { "CC800", "800 Gone" }, new[] { "CC900", "900 Closed" } })
            {
                Db.Insert(Db.Mandate + ".Salary.CodeList", "Period, CodeType, Description", new object[] { mWorkingPeriod, lCode[0], lCode[1] });
            }
            // The query has no period filter; this is fine because the code list was just filled
            // for the working period only.
            foreach (DataRow lDataRow in Db.Query("SELECT CodeId, CodeType FROM " + Db.Mandate + ".Salary.CodeList").Rows)
            {
                mCodeIds[lDataRow["CodeType"]] = lDataRow["CodeId"].ToString();
            }

            // Anna's postal code and Beat's phone and postal code differ between payroll and B1;
            // Carla is only in B1 and Dora only in payroll.
            Db.Insert(Db.Mandate + ".Salary.Employees", _EmployeeColumns,
                new object[] { 1, mWorkingPeriod, "00001", "Anna", "Muster", "Bahnhofstrasse 1", "", "8001", "Zuerich", "044 111 11 11", "", "anna@example.ch", "F", new DateTime(1980, 4, 2), new DateTime(2010, 1, 1), null, false, int.Parse((string)mCodeIds["CC900"]) },
                new object[] { 2, mWorkingPeriod, "00002", "Beat", "Beispiel", "Seeweg 5", "", "6003", "Luzern", "", "", "beat@example.ch", "M", new DateTime(1975, 9, 15), new DateTime(2015, 3, 1), null, false, null },
                new object[] { 4, mWorkingPeriod, "00009", "Dora", "Zeh", "Gasse 9", "", "4000", "Basel", "", "", "", "F", new DateTime(1999, 1, 1), new DateTime(2020, 1, 1), null, false, null });
            Db.Insert("SBOCompany.dbo.OHEM", _OhemColumns,
                new object[] { 1, "Anna", "Muster", "Bahnhofstrasse 1", "", "8002", "Zuerich", "044 111 11 11", "", "anna@example.ch", new DateTime(1980, 4, 2), "F", new DateTime(2010, 1, 1), null },
                new object[] { 2, "Beat", "Beispiel", "Seeweg 5", "", "6004", "Luzern", "079 333 33 33", "", "beat@example.ch", new DateTime(1975, 9, 15), "M", new DateTime(2015, 3, 1), null },
                new object[] { 3, "Carla", "Neu", "Dorfstrasse 3", "", "3000", "Bern", "", "", "carla@example.ch", new DateTime(1990, 6, 30), "F", null, null });

            // This version is not below the 8000 limit, so SetMandate keeps the working period
            // until a test lowers it to 7000.
            Db.Insert("SBOCompany.dbo.CINF", "Version", new object[] { 900000 });
            // The finance period covers the whole current month, from its first day to the day
            // before the next month starts.
            Db.Insert("SBOCompany.dbo.OFPR", "AbsEntry, Code, F_RefDate, T_RefDate", new object[] { 7, mFinancePeriod, mMonth, mMonth.AddMonths(1).AddDays(-1) });
            // Account 5900 is not postable, so it is missing from the account list and
            // CheckEntries reports it.
            Db.Insert("SBOCompany.dbo.OACT", "AcctCode, AcctName, Postable", new object[] { "1020", "Bank", "Y" }, new object[] { "5000", "Wages", "Y" }, new object[] { "5900", "Old wages", "N" });
            // Centres 100 and 200 are in dimension 1 and 300 in dimension 0; the posting test
            // expects them to land in different costing code columns.
            Db.Insert("SBOCompany.dbo.OOCR", "OcrCode, OcrName, DimCode", new object[] { "100", "Production", 1 }, new object[] { "200", "Sales", 1 }, new object[] { "300", "Projects", 0 });
        }

        /// <summary>
        /// Builds a connection string with the system server and credentials but the mandate's
        /// database as initial catalog; the id must be one of the seeded mandates, as
        /// FindByMandateID returns no row otherwise.
        /// </summary>
        private static void SetMandate(string pMandateID)
        {
            MandatesDataSet.MandatesRow lMandatesRow = new MandatesDataSet(Db.SystemConnectionString).Mandates.FindByMandateID(pMandateID);
            SqlConnectionStringBuilder lBuilder = new SqlConnectionStringBuilder(Db.SystemConnectionString);
            lBuilder.InitialCatalog = lMandatesRow.DBName;
            B1Helper.SetMandate(lMandatesRow, "tester", lBuilder.ConnectionString);
        }

        private SalaryDataset Dataset()
        {
            // Uses Globals.Mandate, so this works only after SetMandate has run.
            return new SalaryDataset(Globals.Mandate.SalaryConnectionString, Globals.Mandate.Period, "EN", "tester");
        }

        // Each entry: debit, credit, cost centre debit, cost centre credit, amount, virtually added.
        private SalaryDataset.EntriesToSendDataTable Entries(params object[][] pEntries)
        {
            // A fresh dataset supplies the typed table, so the rows get its columns and types.
            SalaryDataset.EntriesToSendDataTable lEntries = Dataset().EntriesToSend;
            foreach (object[] lEntry in pEntries)
            {
                DataRow lDataRow = lEntries.NewRow();
                string[] lNames = { "Debit", "Credit", "CostCenterDebit", "CostCenterCredit", "Amount", "LineVirtualyAdded" };
                for (int i = 0; i < lNames.Length; i++)
                {
                    // A null in the entry becomes DBNull, which is how the costing test passes a
                    // row without an amount.
                    lDataRow[lNames[i]] = lEntry[i] ?? DBNull.Value;
                }
                lEntries.Rows.Add(lDataRow);
            }
            return lEntries;
        }

        private static string[] Column(string pSql, params object[] pValues)
        {
            // Decimals print with two places, so 1250.5 reads "1250.50"; DBNull prints as an empty
            // string, which leaves a trailing "/" for an empty last column. The values are bound
            // as @p0, @p1 and so on.
            return Db.Query(pSql, pValues).Rows.Cast<DataRow>().Select(r => string.Join("/", r.ItemArray.Select(v => v is decimal ? ((decimal)v).ToString("0.00") : v.ToString()))).ToArray();
        }

        // Runs a job and closes each message box that it opens; the captions of the boxes.
        private static string[] MessageBoxes(Action pJob)
        {
            List<string> lCaptions = new List<string>();
            // A Windows Forms timer ticks on the message loop, and a modal message box runs its
            // own loop, so the tick fires while the job is blocked inside the box.
            using (Timer lTimer = new Timer { Interval = 100 })
            {
                lTimer.Tick += (s, e) =>
                {
                    // The open forms are copied to a list first, since closing a form changes
                    // Application.OpenForms during the loop.
                    foreach (Form lForm in Application.OpenForms.Cast<Form>().ToList())
                    {
                        lCaptions.Add(lForm.Text);
                        lForm.Close();
                    }
                };
                lTimer.Start();
                // The using block disposes the timer when the job returns, so no tick fires after
                // the captions are read.
                pJob();
            }
            return lCaptions.ToArray();
        }

        [Fact]
        public void SetMandateTakesTheWorkingPeriodAndOnOldB1TheFinancePeriod()
        {
            SetMandate("0001");
            Assert.Equal(mWorkingPeriod, Globals.Mandate.Period);
            Assert.True(Globals.Mandate.ActualPeriod);
            Assert.Equal("0001", Globals.CurrentB1Mandate);

            // Below version 8000 the payroll period that starts inside B1's finance period wins.
            Db.Query("UPDATE SBOCompany.dbo.CINF SET Version = 7000");
            SetMandate("0001");
            Assert.Equal(mFinancePeriod, Globals.Mandate.Period);
            Assert.False(Globals.Mandate.ActualPeriod);
        }

        [Fact]
        public void GetActualPeriodReadsTheFinancePeriodOfToday()
        {
            // No SetMandate is needed; the period is found from today's date in OFPR.
            SAPbobsCOM.FinancePeriod lFinancePeriod = B1Helper.GetActualPeriod();

            Assert.Equal(mMonth, lFinancePeriod.PostingDateFrom);
            Assert.Equal(mMonth.AddMonths(1).AddDays(-1), lFinancePeriod.PostingDateTo);
        }

        [Fact]
        public void GetB1FianancialAccountsListsThePostableAccountsOnlyAsPlugin()
        {
            DataTable lAccounts = B1Helper.GetB1FianancialAccounts();
            // The blank entry comes first and the non-postable 5900 is absent; sorting makes the
            // check independent of the order B1Helper returns.
            Assert.Equal(new[] { " ", "1020 Bank", "5000 Wages" }, lAccounts.Rows.Cast<DataRow>().Select(r => r["DisplayValue"].ToString()).OrderBy(s => s).ToArray());

            Globals.ApplicationType = General.ApplicationType.Standalone;
            // In standalone mode the table has a single row and no B1 accounts.
            Assert.Single(B1Helper.GetB1FianancialAccounts().Rows);
        }

        [Fact]
        public void CheckEntriesAcceptsKnownAccountsAndCostCentres()
        {
            SetMandate("0001");
            // Cost centres are passed as code list ids, not as B1 centre codes; both resolve to
            // centres present in OOCR, so no exception is expected.
            B1Helper.CheckEntries(Entries(new object[] { "5000", "1020", mCodeIds["CC100"], mCodeIds["CC300"], 10m, false }));
        }

        [Fact]
        public void CheckEntriesNamesEachWrongAccountAndCostCentreOnce()
        {
            SetMandate("0001");
            // Account 9999 and centre CC900 appear in both rows but must be reported once; the
            // empty cost centre of the first row is not reported.
            CALLARELWrongFinancialAccounts lException = Assert.Throws<CALLARELWrongFinancialAccounts>(() => B1Helper.CheckEntries(Entries(
                new object[] { "9999", "5900", mCodeIds["CC900"], "", 10m, false },
                new object[] { "9999", "1020", mCodeIds["CC900"], "99999", 10m, false })));

            Assert.Equal(new[] { "9999", "5900" }, lException.FinancialAccounts);
            // Cost centres are reported as numbers, so an unknown id such as "99999" comes back as
            // the int 99999.
            Assert.Equal(new[] { int.Parse((string)mCodeIds["CC900"]), 99999 }, lException.CostCentres);
        }

        [Fact]
        public void UpdateB1PostsOneJournalEntryAndSetsTheVoucherNumbers()
        {
            SetMandate("0001");
            SalaryDataset.EntriesFinancialAccountingDataTable lAccounting = Dataset().EntriesFinancialAccounting;
            // An empty accounting row is added so that UpdateB1 has a row to write the voucher
            // number into.
            lAccounting.Rows.Add(lAccounting.NewRow());

            B1Helper.UpdateB1(mMonth, "Wages", Entries(new object[] { "5000", "1020", "", "", 1250.5m, false }), lAccounting);

            string lTransId = Column("SELECT TransId FROM SBOCompany.dbo.OJDT WHERE Memo = 'Wages'").Single();
            Assert.Equal(lTransId, ((SalaryDataset.EntriesFinancialAccountingRow)lAccounting.Rows[0]).VoucherNumber);
            // One entry row gives two journal lines, debit first and credit second, each with the
            // amount on its own side and no contra account.
            Assert.Equal(new[] { "5000/1250.50/0.00/", "1020/0.00/1250.50/" }, Column("SELECT Account, Debit, Credit, ContraAct FROM SBOCompany.dbo.JDT1 ORDER BY Line_ID"));
        }

        [Fact]
        public void UpdateB1ChoosesTheCostingCodeByDimensionAndSkipsRowsWithoutAmount()
        {
            SetMandate("0001");
            // Only the first entry should produce lines; the row with a null amount and the
            // virtually added row produce none.
            B1Helper.UpdateB1(mMonth, "Wages", Entries(
                new object[] { "5000", "1020", mCodeIds["CC100"], mCodeIds["CC300"], 100m, false },
                new object[] { "5000", "1020", "", "", null, false },
                new object[] { "5000", "1020", "", "", 7m, true }), Dataset().EntriesFinancialAccounting);

            // The debit centre 100 lands in ProfitCode and the credit centre 300 in OcrCode2.
            Assert.Equal(new[] { "5000/100/", "1020//300" }, Column("SELECT Account, ProfitCode, OcrCode2 FROM SBOCompany.dbo.JDT1 ORDER BY Line_ID"));
        }

        [Fact]
        public void UpdateB1ThrowsWhenB1RefusesTheEntry()
        {
            SetMandate("0001");
            // An empty credit account makes B1 refuse the entry; no journal header must be left
            // behind.
            Assert.Throws<CALLARELWriteFinancialEntriesException>(() => B1Helper.UpdateB1(mMonth, "Wages", Entries(new object[] { "5000", "", "", "", 10m, false }), Dataset().EntriesFinancialAccounting));
            Assert.Empty(Db.Query("SELECT TransId FROM SBOCompany.dbo.OJDT").Rows);
        }

        [Fact]
        public void SyncCostCentresCopiesB1sCentresIntoTheCodeList()
        {
            SetMandate("0001");

            // CC900 is still used by an employee: it is marked instead of deleted, and reported.
            CALLARELWrongFinancialAccounts lException = Assert.Throws<CALLARELWrongFinancialAccounts>(() => B1Helper.SyncCostCentres());

            Assert.Equal(new[] { int.Parse((string)mCodeIds["CC900"]) }, lException.CostCentres);
            // B1 renames CC100, adds CC200, rewrites the dimension of CC300, drops CC800, prefixes
            // the still-used CC900 with "(X)", and keeps the two codes that are not numbered
            // centres.
            Assert.Equal(new[] { "CC100/100 Production", "CC200/200 Sales", "CC300/300 Projects [Dim0]", "CC900/(X)900 Closed", "CCNone/None", "CCPERS/Personnel" },
                Column("SELECT CodeType, Description FROM " + Db.Mandate + ".Salary.CodeList ORDER BY CodeType"));
        }

        [Fact]
        public void GetB1EmployeesToWriteToCallarelReturnsB1EmployeesNotInTheList()
        {
            SetMandate("0001");
            // B1 employees 1 and 2 are already in the list; employee 3 is in neither its keys nor
            // its values.
            SortedList lSynched = new SortedList { { 1, 1 }, { 2, 2 }, { 9, 4 } };

            DataTable lEmployees = B1Helper.GetB1EmployeesToWriteToCallarel(lSynched);

            Assert.Equal(new[] { "3/Carla/Neu" }, lEmployees.Rows.Cast<DataRow>().Select(r => r["empID"] + "/" + r["firstName"] + "/" + r["lastName"]).ToArray());
        }

        [Fact]
        public void SyncCallarelEmployeeLetsPayrollWinForTheEmployeeAskedForAndB1ForTheOthers()
        {
            SetMandate("0001");
            SalaryDataset lDataset = Dataset();
            lDataset.FillEmployees();
            string lIdModified = null;

            // Employee "00001" is the one asked for, so payroll's postal code 8001 replaces B1's
            // 8002.
            DataTable lNew = B1Helper.SyncCallarelEmployee(lDataset.Employees, "00001", ref lIdModified);

            Assert.Equal(new[] { "00003/Carla/Neu" }, lNew.Rows.Cast<DataRow>().Select(r => r["empID"] + "/" + r["firstName"] + "/" + r["lastName"]).ToArray());
            // Employee 2 gets payroll's postal code in B1 but keeps B1's phone, and employee 4,
            // who exists only in payroll, is not created in B1.
            Assert.Equal(new[] { "1/8001/044 111 11 11", "2/6003/079 333 33 33", "3/3000/" }, Column("SELECT empID, homeZip, homeTel FROM SBOCompany.dbo.OHEM ORDER BY empID"));
            Assert.Equal("079 333 33 33", lDataset.Employees.FindByEmployeeIDPeriod(2, mWorkingPeriod).Phone);
            // The message starts with a newline and names the employee number and the field that
            // changed.
            Assert.Equal("\n00002, postal code changed in B1", lIdModified);
        }

        [Fact]
        public void SyncCallarelEmployeeWarnsAndStopsWhenB1RefusesTheUpdate()
        {
            SetMandate("0001");
            // The blank last name makes B1 refuse the update for employee 1.
            Db.Query("UPDATE " + Db.Mandate + ".Salary.Employees SET LastName = '' WHERE EmployeeID = 1");
            SalaryDataset lDataset = Dataset();
            lDataset.FillEmployees();
            string lIdModified = null;
            DataTable lNew = null;

            // Payroll wins for Anna, and B1 refuses an employee without last name.
            Assert.Equal(new[] { "CALLAREL" }, MessageBoxes(() => lNew = B1Helper.SyncCallarelEmployee(lDataset.Employees, "00001", ref lIdModified)));
            // After the refusal the job returns an empty table with no columns.
            Assert.Empty(lNew.Columns);
            // B1 keeps its old postal code 8002, so nothing of the refused update is written.
            Assert.Equal(new[] { "1/Muster/8002" }, Column("SELECT empID, lastName, homeZip FROM SBOCompany.dbo.OHEM WHERE empID = @p0", 1));
        }

        [Fact]
        public void SyncCallarelEmployeeChangeToNewB1IDCreatesTheB1Employee()
        {
            SetMandate("0001");
            SalaryDataset lDataset = Dataset();
            lDataset.FillEmployees();
            SalaryDataset.EmployeesRow lDora = lDataset.Employees.FindByEmployeeIDPeriod(4, mWorkingPeriod);

            // B1 already has ids 1 to 3, so the new employee is expected to get id 4.
            Assert.True(B1Helper.SyncCallarelEmployeeChangeToNewB1ID(lDora));

            // B1 takes the next free number, and the payroll employee takes it over.
            Assert.Equal("00004", lDora.EmployeeNumber);
            Assert.Equal(new[] { "4/Dora/Zeh" }, Column("SELECT empID, firstName, lastName FROM SBOCompany.dbo.OHEM WHERE empID = @p0", 4));
        }

        [Fact]
        public void DeleteB1EmployeeRemovesTheEmployee()
        {
            SetMandate("0001");

            // Employee 3 exists only in B1, so deleting it touches no payroll row.
            Assert.True(B1Helper.DeleteB1Employee(3));
            Assert.Empty(Column("SELECT empID FROM SBOCompany.dbo.OHEM WHERE empID = @p0", 3));
        }

        [Fact]
        public void SyncEmployeeFormLoadsTheEmployeeOnTheSameServer()
        {
            SetMandate("0001");

            B1Helper.SyncEmployeeForm("1", new SwissAddonFramework.UI.Components.Form());
            // The seeded payroll and B1 databases share one server, so this check returns true.
            Assert.True(B1Helper.SyncEmployeesOnSameServer());
        }

        [Fact]
        public void MandateZeroNineNineNineAndAPeriodNotWorkedOnLeaveB1Alone()
        {
            SetMandate("0999");
            // With mandate 0999 none of these calls touch B1: no exception for an unknown account,
            // true from the delete, and an empty table without columns.
            B1Helper.CheckEntries(Entries(new object[] { "9999", "", "", "", 10m, false }));
            Assert.True(B1Helper.DeleteB1Employee(3));
            Assert.Empty(B1Helper.GetB1EmployeesToWriteToCallarel(new SortedList()).Columns);

            Db.Query("UPDATE SBOCompany.dbo.CINF SET Version = 7000");
            // With the version lowered, mandate 0001 gets the finance period, which is not its
            // working period, so neither the cost centre sync nor the posting changes anything or
            // throws.
            SetMandate("0001");
            B1Helper.SyncCostCentres();
            B1Helper.UpdateB1(mMonth, "Wages", Entries(new object[] { "5000", "1020", "", "", 10m, false }), Dataset().EntriesFinancialAccounting);

            // All three B1 employees, including the one "deleted" under 0999, must still be there.
            Assert.Equal(3, Db.Query("SELECT empID FROM SBOCompany.dbo.OHEM").Rows.Count);
            Assert.Empty(Db.Query("SELECT TransId FROM SBOCompany.dbo.OJDT").Rows);
            Assert.Equal(6, Db.Query("SELECT CodeId FROM " + Db.Mandate + ".Salary.CodeList").Rows.Count);
        }
    }
}
