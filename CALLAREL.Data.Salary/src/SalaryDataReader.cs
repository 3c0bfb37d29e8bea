using System.Data;
using System.Data.SqlClient;

namespace CALLAREL.Data.Salary
{
  /// <summary>
  /// Reads periods and contribution codes of one payroll database. The connection string points
  /// at that database, so the queries use two-part names (Salary.X).
  /// </summary>
  public class SalaryDataReader : CALLARELDataReader
  {
    private readonly string strPeriod;

    /// <summary>
    /// Creates a reader for the payroll database and period; the language is taken for the
    /// callers' sake, no query depends on it.
    /// </summary>
    public SalaryDataReader(string pConnectionString, string pPeriod, string pLanguage) : base(pConnectionString)
    {
      strPeriod = pPeriod;
    }

    /// <summary>Returns every period (columns Period and StartDate), the earliest first.</summary>
    public DataTable GetPeriods()
    {
      return ExecuteQuery("SELECT Period, StartDate FROM Salary.Periods ORDER BY StartDate");
    }

    /// <summary>Returns the period the payroll database marks as current, or "" when none is.</summary>
    public string GetCurrentWorkingPeriod()
    {
      // MAX always gives one row, NULL when no period is current. The flag goes in as a bit
      // parameter rather than the literal 1.
      DataTable lDataTable = ExecuteQuery(
        "SELECT MAX(Period) AS Period FROM Salary.Periods WHERE CurrentPeriod = @CurrentPeriod",
        new SqlParameter("@CurrentPeriod", SqlDbType.Bit) { Value = true });
      return lDataTable.Rows[0]["Period"].ToString();
    }

    /// <summary>
    /// Returns the contribution codes of the reader's period with the given type (e.g. "NBUV"):
    /// columns Period, ContributionType, ContributionCode.
    /// </summary>
    public DataTable GetContributionCodes(string pContributionType)
    {
      return ExecuteQuery(
        "SELECT Period, ContributionType, ContributionCode FROM Salary.Contributions " +
        "WHERE Period = @Period AND ContributionType = @ContributionType ORDER BY ContributionCode",
        new SqlParameter("@Period", SqlDbType.NVarChar, 7) { Value = strPeriod },
        new SqlParameter("@ContributionType", SqlDbType.NVarChar, 10) { Value = pContributionType });
    }
  }
}
