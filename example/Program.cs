/*
 * Runs one mandate's payroll jobs from the command line and prints what each returns. Main checks
 * for two arguments (mandate ID and user), looks the mandate up in the system database, then
 * builds the mandate's own connection string and passes it to SetMandate. The B1 helper calls and
 * the SalaryDataset that follow read Globals.Mandate, so SetMandate has to run before them. Each
 * DataTable result goes to Print.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Data;

using CALLAREL.Constants;
using CALLAREL.Data.Mandate;
using CALLAREL.Data.Salary;
using CALLAREL.Library;
using CALLAREL.Library.Potpourri;
using CALLAREL.SalaryLogicB1;

namespace CALLAREL.Example
{
    /// <summary>
    /// The start: does the host's part (B1 runs the add-on inside its client) and runs on one
    /// mandate the jobs that need nothing more from a user, printing what each returns.
    /// Usage: Example.exe MANDATE USER
    /// </summary>
    public static class Program
    {
        public static int Main(string[] pArgs)
        {
            if (pArgs.Length != 2)
            {
                Console.WriteLine("usage: Example.exe MANDATE USER");
                // Exit code 2 marks wrong usage; a full run returns 0.
                return 2;
            }

            Globals.ApplicationType = General.ApplicationType.Plugin;
            string lSystemConnectionString = ConfigurationManager.ConnectionStrings["CALLARELSystem"].ConnectionString;
            MandatesDataSet.MandatesRow lMandatesRow = new MandatesDataSet(lSystemConnectionString).Mandates.FindByMandateID(pArgs[0]);

            // SetMandate reads the periods from the mandate's own payroll database.
            System.Data.SqlClient.SqlConnectionStringBuilder lBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder(lSystemConnectionString);
            // Only the catalog changes, so the server and credentials of the system connection
            // string carry over to the mandate's database.
            lBuilder.InitialCatalog = lMandatesRow.DBName;
            B1Helper.SetMandate(lMandatesRow, pArgs[1], lBuilder.ConnectionString);
            Console.WriteLine("Mandate " + Globals.Mandate.MandateID + ", period " + Globals.Mandate.Period + ", actual period: " + Globals.Mandate.ActualPeriod);

            SAPbobsCOM.FinancePeriod lFinancePeriod = B1Helper.GetActualPeriod();
            Console.WriteLine("B1 finance period: " + lFinancePeriod.PostingDateFrom.ToShortDateString() + " - " + lFinancePeriod.PostingDateTo.ToShortDateString());

            Print("Postable accounts", B1Helper.GetB1FianancialAccounts());

            // A wrong-accounts exception is printed and the run goes on; its message lists the
            // wrong account codes and the code list ids of the wrong cost centres.
            try
            {
                B1Helper.SyncCostCentres();
            }
            catch (CALLARELWrongFinancialAccounts lException)
            {
                Console.WriteLine("Cost centre sync: " + lException.Message);
            }
            SalaryDataset lSalaryDataset = new SalaryDataset(Globals.Mandate.SalaryConnectionString, Globals.Mandate.Period, Globals.Mandate.Language, pArgs[1]);
            lSalaryDataset.FillCodeListByType("CC%");
            Print("Cost centres in the code list", lSalaryDataset.CodeList);

            // The payroll employees are the B1 employees already written to payroll.
            lSalaryDataset.FillEmployees();
            SortedList lSynchedB1Employees = new SortedList();
            foreach (SalaryDataset.EmployeesRow lEmployeesRow in lSalaryDataset.Employees)
            {
                // The key is the employee number parsed as an int, so "007" and "7" land on the
                // same key 7, and a non-numeric number throws FormatException.
                lSynchedB1Employees[int.Parse(lEmployeesRow.EmployeeNumber)] = lEmployeesRow.EmployeeNumber;
            }
            Print("B1 employees not yet in payroll", B1Helper.GetB1EmployeesToWriteToCallarel(lSynchedB1Employees));

            // SyncCallarelEmployee may set this through ref; while it stays empty, the next lines
            // print " none".
            string lIdModified = string.Empty;
            Print("Employee sync: B1 employees to write to payroll", B1Helper.SyncCallarelEmployee(lSalaryDataset.Employees, string.Empty, ref lIdModified));
            Console.WriteLine("Changes made in B1:" + (lIdModified == string.Empty ? " none" : lIdModified));

            CheckDifferences lCheckDifferences = new CheckDifferences(lSystemConnectionString, Globals.Mandate.DBName, ConfigurationManager.AppSettings["DemoDBName"], Globals.Mandate.Period);
            Print("Wage type differences (0 = demo, 1 = mandate)", lCheckDifferences.GetWageTypes());
            return 0;
        }

        /// <summary>
        /// Prints a blank line, the title with its row count, and then each row's values joined by
        /// " | ".
        /// </summary>
        private static void Print(string pTitle, DataTable pDataTable)
        {
            Console.WriteLine();
            Console.WriteLine(pTitle + ": " + pDataTable.Rows.Count + " row(s)");
            foreach (DataRow lDataRow in pDataTable.Rows)
            {
                // string.Join prints a DBNull or null value as an empty field.
                Console.WriteLine("  " + string.Join(" | ", lDataRow.ItemArray));
            }
        }
    }
}
