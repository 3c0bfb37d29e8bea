using System.Data;
using System.Data.SqlClient;

namespace CALLAREL.Data.Salary
{
  /// <summary>
  /// Compares the employees of a payroll database with those of a B1 company database on the same
  /// server.
  /// </summary>
  public class SynchronizeB1 : CALLARELDataReader
  {
    private readonly string strSalaryDBName;
    private readonly string strPeriod;

    /// <summary>
    /// Creates the comparison for the payroll database and period; the connection string may point
    /// at any database of the server, as the query names both databases.
    /// </summary>
    public SynchronizeB1(string pConnectionString, string pSalaryDBName, string pPeriod) : base(pConnectionString)
    {
      strSalaryDBName = EscapeName(pSalaryDBName);
      strPeriod = pPeriod;
    }

    /// <summary>
    /// Returns the employees that differ (int columns InternalEmployeeNumber, TableNumber), ordered
    /// by number and tag: a changed employee gives two neighbouring rows (B1's tagged 0, then the
    /// payroll one tagged with its EmployeeID), an employee on one side only a lone row.
    /// </summary>
    public DataTable CheckForDifferencesB1(string pB1DBName)
    {
      // Same tag-and-group comparison as CheckDifferences: grouping on the number and every
      // synchronised field keeps (HAVING COUNT(*) = 1) only rows without an identical partner, and
      // MAX returns the tag of that single row. The payroll number "00012" is compared as the int
      // 12, B1's empID. Text goes through ISNULL(x, '') on both sides so that NULL and '' are
      // equal; NULL dates group together anyway.
      string lSql = @"SELECT InternalEmployeeNumber, MAX(TableNumber) AS TableNumber
                      FROM ( SELECT CAST(EmployeeNumber AS INT) AS InternalEmployeeNumber, EmployeeID AS TableNumber, ISNULL(FirstName, '') AS FirstName, ISNULL(LastName, '') AS LastName, ISNULL(AdressLine1, '') AS AdressLine1, ISNULL(AdressLine2, '') AS AdressLine2, ISNULL(PostalCode, '') AS PostalCode, ISNULL(City, '') AS City, ISNULL(Phone, '') AS Phone, ISNULL(CellPhone, '') AS CellPhone, ISNULL(Email, '') AS Email, ISNULL(Sex, '') AS Sex, Birthday, EntryDate, RetireDate
                      FROM [" + strSalaryDBName + @"].Salary.Employees WHERE Period = @Period
                      UNION ALL
                      SELECT empID, 0, ISNULL(firstName, ''), ISNULL(lastName, ''), ISNULL(homeStreet, ''), ISNULL(homeBlock, ''), ISNULL(homeZip, ''), ISNULL(homeCity, ''), ISNULL(homeTel, ''), ISNULL(mobile, ''), ISNULL(email, ''), ISNULL(sex, ''), birthDate, startDate, termDate
                      FROM [" + EscapeName(pB1DBName) + @"].dbo.OHEM ) tmp
                      GROUP BY InternalEmployeeNumber, FirstName, LastName, AdressLine1, AdressLine2, PostalCode, City, Phone, CellPhone, Email, Sex, Birthday, EntryDate, RetireDate
                      HAVING COUNT(*) = 1
                      ORDER BY InternalEmployeeNumber, TableNumber";
      return ExecuteQuery(lSql, new SqlParameter("@Period", SqlDbType.NVarChar, 7) { Value = strPeriod });
    }
  }
}
