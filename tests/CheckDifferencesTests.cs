/*
 * Checks how CheckDifferences compares a mandate's payroll settings with the demo database: wage
 * types, wage type cumulations and insurances. The demo gets two periods and the mandate gets two
 * periods, and the checker is built for the mandate's later period, while the demo's period is
 * taken from its latest contributions. Each result row carries a TableName of 0 for a demo row and
 * 1 for a mandate row, and the tests read the rows back as slash-joined strings.
 */
using System.Data;
using System.Linq;

using CALLAREL.Data.Salary;
using Xunit;

namespace CALLAREL.Tests
{
    public class CheckDifferencesTests
    {
        /// <summary>
        /// Seventeen columns, in the order of the array that WageType builds.
        /// </summary>
        private const string _WageTypeColumns = "WageTypeID, Period, WageTypeNumber, SignNumber, SignBase, Operator, Min, Max, Round, WageCertificate, AuxiliaryWT, ResetWT, ProRata, StatisticCategory, InsuranceCategory, Classification, BaseWageType";

        private readonly CheckDifferences mCheckDifferences;

        public CheckDifferencesTests()
        {
            Db.Clear();
            // The demo period is the latest period of the demo's contributions.
            Db.Insert(Db.Demo + ".Salary.Contributions", "Period, ContributionType, ContributionCode", new object[] { "2026-11", "NBUV", "A1" }, new object[] { "2026-12", "NBUV", "A1" });

            // 1000 is the same everywhere. 1100 has the base wage type 1000, which has other ids in
            // the two databases. 7000 has an insurance category, so its differing operator, min and
            // max do not count.
            Db.Insert(Db.Demo + ".Salary.WageTypes", _WageTypeColumns,
                WageType(1, "2026-12", "1000", "*", 0m, null, false, ""),
                WageType(2, "2026-12", "1100", "*", 0m, 1, false, ""),
                WageType(3, "2026-12", "5000", "*", 0m, null, false, ""),
                WageType(4, "2026-12", "7000", "*", 0m, null, false, "AHV"),
                WageType(5, "2026-11", "1000", "*", 0m, null, false, ""));
            // In the later mandate period, 1100 is pro rata, 6000 is new and 5000 is missing; in
            // the earlier period every wage type matches the demo.
            Db.Insert(Db.Mandate + ".Salary.WageTypes", _WageTypeColumns,
                WageType(11, "2026-12", "1000", "*", 0m, null, false, ""),
                WageType(12, "2026-12", "1100", "*", 0m, 11, true, ""),
                WageType(14, "2026-12", "7000", "+", 10m, null, false, "AHV"),
                WageType(16, "2026-12", "6000", "*", 0m, null, false, ""),
                WageType(21, "2026-11", "1000", "*", 0m, null, false, ""),
                WageType(22, "2026-11", "1100", "*", 0m, 21, false, ""),
                WageType(23, "2026-11", "5000", "*", 0m, null, false, ""),
                WageType(24, "2026-11", "7000", "*", 0m, null, false, "AHV"));

            // Cumulations go by wage type number: 1000 into 7000 is the same on both sides.
            Db.Insert(Db.Demo + ".Salary.WageTypeCumulations", "Period, WageTypeID, Cumulative", new object[] { "2026-12", 1, 4 }, new object[] { "2026-12", 2, 4 });
            // In the later mandate period, 1100 cumulates into 1000 where the demo's 1100
            // cumulates into 7000; 1000 into 7000 matches, even though the ids differ.
            Db.Insert(Db.Mandate + ".Salary.WageTypeCumulations", "Period, WageTypeID, Cumulative", new object[] { "2026-12", 11, 14 }, new object[] { "2026-12", 12, 11 }, new object[] { "2026-11", 21, 24 }, new object[] { "2026-11", 22, 24 });

            Db.Insert(Db.Demo + ".Salary.Insurances", "Period, InsuranceType, InsuranceID, CustomerID, ContractID, CompanyName", new object[] { "2026-12", "UVG", "U1", "C1", "K1", "Demo Insurance" }, new object[] { "2026-11", "UVG", "U0", "C0", "K0", "Old Insurance" });
            Db.Insert(Db.Mandate + ".Salary.Insurances", "Period, InsuranceType, InsuranceID, CustomerID, ContractID, CompanyName", new object[] { "2026-12", "KTG", "K7", "C7", "K7", "Mandate Insurance" });

            // The mandate period passed here can be changed later through PeriodMandate.
            mCheckDifferences = new CheckDifferences(Db.SystemConnectionString, Db.Mandate, Db.Demo, "2026-12");
        }

        private static object[] WageType(int pId, string pPeriod, string pNumber, string pOperator, decimal pMin, int? pBase, bool pProRata, string pInsuranceCategory)
        {
            // All other columns are fixed, so only the number, operator, minimum, base, pro rata
            // and insurance category can make two wage types differ.
            return new object[] { pId, pPeriod, pNumber, 1, 1, pOperator, pMin, 100m, 0.05m, "A", false, false, pProRata, "L", pInsuranceCategory, "G", pBase };
        }

        private static string[] Rows(DataTable pDataTable, params string[] pColumns)
        {
            // DBNull prints as an empty string, so a missing value leaves an empty field between
            // the slashes.
            return pDataTable.Rows.Cast<DataRow>().Select(r => string.Join("/", pColumns.Select(c => r[c].ToString()))).ToArray();
        }

        [Fact]
        public void GetWageTypesTagsTheRowsWithoutAnIdenticalPartner()
        {
            // Each wage type that differs appears once per side that has it: 1100 from both, 5000
            // only from the demo and 6000 only from the mandate, while 7000 counts as equal.
            Assert.Equal(new[] { "0/1100", "1/1100", "0/5000", "1/6000" }, Rows(mCheckDifferences.GetWageTypes(), "TableName", "WageTypeNumber"));
        }

        [Fact]
        public void GetWageTypesComparesTheChangedMandatePeriod()
        {
            // The earlier mandate period matches the demo's latest period row for row, so no
            // differences remain.
            mCheckDifferences.PeriodMandate = "2026-11";

            Assert.Empty(mCheckDifferences.GetWageTypes().Rows);
        }

        [Fact]
        public void GetWageTypeCumulationsComparesByWageTypeNumber()
        {
            Assert.Equal(new[] { "0/1100/7000", "1/1100/1000" }, Rows(mCheckDifferences.GetWageTypeCumulations(), "TableName", "WageTypeNumber", "Cumul"));

            mCheckDifferences.PeriodMandate = "2026-11";
            // The earlier period's cumulations, 1000 and 1100 into 7000, match the demo's.
            Assert.Empty(mCheckDifferences.GetWageTypeCumulations().Rows);
        }

        [Fact]
        public void GetInsuranceReturnsOneDatabasesRowsOfItsPeriod()
        {
            // The demo returns only the insurance of its latest period and the mandate only its
            // own; the two are not compared.
            Assert.Equal(new[] { "UVG/U1/Demo Insurance" }, Rows(mCheckDifferences.GetInsurance(true), "InsuranceType", "InsuranceID", "CompanyName"));
            Assert.Equal(new[] { "KTG/K7/Mandate Insurance" }, Rows(mCheckDifferences.GetInsurance(false), "InsuranceType", "InsuranceID", "CompanyName"));
        }
    }
}
