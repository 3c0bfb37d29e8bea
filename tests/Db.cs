using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

// Every test works on the same databases, so the tests run one after the other.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CALLAREL.Tests
{
    /// <summary>
    /// Test data in the databases that run.sh creates: the registry, the mandate and demo
    /// payroll databases and the B1 company database.
    /// </summary>
    internal static class Db
    {
        public const string Mandate = "CALLAREL0001";
        public const string Demo = "CALLARELDemo";

        public static string SystemConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["CALLARELSystem"].ConnectionString; }
        }

        /// <summary>
        /// Runs one statement with the values as parameters @p0, @p1, ...
        /// </summary>
        public static DataTable Query(string pSql, params object[] pValues)
        {
            using (SqlConnection lConnection = new SqlConnection(SystemConnectionString))
            using (SqlCommand lCommand = new SqlCommand(pSql, lConnection))
            {
                for (int i = 0; i < pValues.Length; i++)
                {
                    lCommand.Parameters.AddWithValue("@p" + i, pValues[i] ?? DBNull.Value);
                }
                DataTable lDataTable = new DataTable();
                new SqlDataAdapter(lCommand).Fill(lDataTable);
                return lDataTable;
            }
        }

        /// <summary>
        /// Inserts rows of values into the named columns of a table
        /// </summary>
        public static void Insert(string pTable, string pColumns, params object[][] pRows)
        {
            string lValues = string.Join(", ", pColumns.Split(',').Select((c, i) => "@p" + i));
            foreach (object[] lRow in pRows)
            {
                Query("INSERT INTO " + pTable + " (" + pColumns + ") VALUES (" + lValues + ")", lRow);
            }
        }

        /// <summary>
        /// Empties every table of the test databases
        /// </summary>
        public static void Clear()
        {
            foreach (string lTable in new[] { "CALLARELSystem.dbo.Mandates", "SBOCompany.dbo.CINF", "SBOCompany.dbo.OHEM", "SBOCompany.dbo.OACT", "SBOCompany.dbo.OOCR", "SBOCompany.dbo.OFPR", "SBOCompany.dbo.JDT1", "SBOCompany.dbo.OJDT" })
            {
                Query("DELETE FROM " + lTable);
            }
            foreach (string lDatabase in new[] { Mandate, Demo })
            {
                foreach (string lTable in new[] { "Periods", "Employees", "CodeList", "Contributions", "WageTypeCumulations", "WageTypes", "Insurances" })
                {
                    Query("DELETE FROM " + lDatabase + ".Salary." + lTable);
                }
            }
        }
    }
}
