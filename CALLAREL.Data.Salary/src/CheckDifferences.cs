/*
 * Compares the payroll setup of a mandate database with a demo database on one SQL Server
 * connection. The constructor fixes both database names and the mandate period, and it reads the
 * demo period once from the newest contribution period. The two comparison methods stack rows from
 * both databases, tagged '0' for demo and '1' for mandate. They then group on every compared
 * column and keep only groups with a single row, so only rows with no identical match on the other
 * side come back. GetInsurance instead returns one side's insurances as they are.
 */
using System.Data;
using CALLAREL.Data;

namespace CALLAREL.Data.Salary
{
  /// <summary>
  /// This class checks the differences between a mandate and the demo database
  /// </summary>	
  public class CheckDifferences : CALLARELDataReader
  {
    /// <summary>
    /// Names are passed through EscapeName once here and later spliced between brackets. Periods
    /// are escaped with EscapeLiteral each time a query is built.
    /// </summary>
    private string strDBName;
    private string strDBPeriod;
    private string strDemoName;
    private string strDemoPeriod;

    public CheckDifferences(
      string pServerConnectionString,
      string pMandateDBName,
      string pDemoDBName,
      string pMandatePeriod) : base(pServerConnectionString)
    {
      strDBName = EscapeName(pMandateDBName);
      strDBPeriod = pMandatePeriod;
      strDemoName = EscapeName(pDemoDBName);

      // MAX with no GROUP BY always yields exactly one row, even when the table is empty, so
      // Rows[0] below exists.
      string GetDemoPeriod = "SELECT MAX(Period) as Period FROM [" + EscapeName(pDemoDBName) + "].Salary.Contributions ";
      strDemoPeriod = ExecuteQuery(GetDemoPeriod).Rows[0]["Period"].ToString();
    }

    /// <summary>
    /// Changing this affects only queries built afterwards; the demo period stays as read in the
    /// constructor.
    /// </summary>
    public string PeriodMandate
    {
        get { return strDBPeriod; }
        set { strDBPeriod = value; }
    }

    private static string EscapeLiteral(string pValue)
    {
        // Doubling single quotes lets a value sit inside a '...' SQL literal. Null passes through
        // as null.
        return pValue == null ? null : pValue.Replace("'", "''");
    }

    // WageType has to be exactly the same; all parameter have to be the same, including type of data
    public DataTable GetWageTypes()
    {
      // A wage type equal in both databases forms one group of two rows and is dropped. If wage
      // type 1000 differs only in Round, each side forms its own group of one, so both rows are
      // returned, with the demo row first. ISNULL turns NULL into '' so NULL and empty text
      // compare equal. Operator, Min and Max are blanked when an InsuranceCategory is set, so they
      // cannot cause a difference then. BaseWageType is compared by wage type number through the
      // self-join, because IDs differ between databases.
      string strSQL = @"SELECT MIN(TableName) AS TableName, WageTypeNumber, SignNumber, SignBase, Operator, Min, Max, Round, WageCertificate, AuxiliaryWT, ResetWT, ProRata, StatisticCategory, InsuranceCategory, Classification, BaseWageType 
                        FROM ( SELECT '0' AS TableName, t1.WageTypeNumber, ISNULL(t1.WageCertificate,'' ) AS WageCertificate, t1.SignNumber, t1.SignBase, (CASE WHEN t1.InsuranceCategory IS NULL OR t1.InsuranceCategory = '' THEN t1.Operator ELSE NULL END) AS Operator, (CASE WHEN t1.InsuranceCategory IS NULL OR t1.InsuranceCategory = '' THEN t1.Min ELSE NULL END) AS Min, (CASE WHEN t1.InsuranceCategory IS NULL OR t1.InsuranceCategory = '' THEN t1.Max ELSE NULL END) AS Max, t1.Round, t1.AuxiliaryWT, t1.ResetWT, t1.ProRata, ISNULL(t1.StatisticCategory, '') AS StatisticCategory, ISNULL(t1.InsuranceCategory, '') AS InsuranceCategory, ISNULL(t1.Classification, '') AS Classification, (CASE WHEN T1.BaseWageType IS NOT NULL THEN t2.WageTypeNumber ELSE NULL END) AS BaseWageType
                        FROM [" + strDemoName + "].Salary.WageTypes AS t1 LEFT JOIN [" + strDemoName + "].Salary.WageTypes AS t2 ON t2.WageTypeID = t1.BaseWageType WHERE t1.Period = '"+ EscapeLiteral(strDemoPeriod) + "' " +
                        "UNION ALL " +
                        @"SELECT '1' AS TableName, t1.WageTypeNumber, ISNULL(t1.WageCertificate,'' ) AS WageCertificate, t1.SignNumber, t1.SignBase, (CASE WHEN t1.InsuranceCategory IS NULL OR t1.InsuranceCategory = '' THEN t1.Operator ELSE NULL END) AS Operator, (CASE WHEN t1.InsuranceCategory IS NULL OR t1.InsuranceCategory = '' THEN t1.Min ELSE NULL END) AS Min, (CASE WHEN t1.InsuranceCategory IS NULL OR t1.InsuranceCategory = '' THEN t1.Max ELSE NULL END) AS Max, t1.Round, t1.AuxiliaryWT, t1.ResetWT, t1.ProRata, ISNULL(t1.StatisticCategory, '') AS StatisticCategory, ISNULL(t1.InsuranceCategory, '') AS InsuranceCategory, ISNULL(t1.Classification, '') AS Classification, (CASE WHEN T1.BaseWageType IS NOT NULL THEN t2.WageTypeNumber ELSE NULL END) AS BaseWageType 
                        FROM [" + strDBName + "].Salary.WageTypes AS t1 " + 
                        "LEFT JOIN [" + strDBName + "].Salary.WageTypes AS t2 ON t2.WageTypeID = t1.BaseWageType WHERE t1.Period = '" + EscapeLiteral(strDBPeriod) + "' ) tmp " +
                        "GROUP BY WageTypeNumber, SignNumber, SignBase, Operator, Min, Max, Round, WageCertificate, AuxiliaryWT, ResetWT, ProRata, StatisticCategory,  InsuranceCategory, Classification, BaseWageType " +
                        "HAVING COUNT(*) = 1 " +
                        "ORDER BY WageTypeNumber, TableName";
      return ExecuteQuery(strSQL);      
    }

    // Cumul has to be exactly the same
    public DataTable GetWageTypeCumulations() 
    {
      // Each cumulation is compared as a pair of wage type numbers, resolved from IDs by the two
      // joins. The inner joins drop cumulations whose IDs match no wage type.
      string strSQL = @"SELECT MIN(TableName) AS TableName, WageTypeNumber, Cumul 
                        FROM ( SELECT '0' AS TableName, t2.WageTypeNumber, t3.WageTypeNumber as Cumul FROM [" + strDemoName + "].Salary.WageTypeCumulations AS t1 " +
                        "INNER JOIN [" + strDemoName + "].Salary.WageTypes AS t2 ON t1.WageTypeID = t2.WageTypeID " +
                        "INNER JOIN [" + strDemoName + "].Salary.WageTypes AS t3 ON t1.Cumulative = t3.WageTypeID WHERE t1.Period = '" + EscapeLiteral(strDemoPeriod) + "' " +
                        "UNION ALL " +
                        "SELECT '1' AS TableName, t2.WageTypeNumber, t3.WageTypeNumber as Cumul FROM [" + strDBName + "].Salary.WageTypeCumulations AS t1 " +
                        "INNER JOIN [" + strDBName + "].Salary.WageTypes AS t2 ON t1.WageTypeID = t2.WageTypeID " +
                        "INNER JOIN [" + strDBName + "].Salary.WageTypes AS t3 ON t1.Cumulative = t3.WageTypeID WHERE t1.Period = '" + EscapeLiteral(strDBPeriod) + "' ) tmp " +
                        "GROUP BY WageTypeNumber, Cumul " +
                        "HAVING COUNT(*) = 1 " +
                        "ORDER BY WageTypeNumber, TableName";
      return ExecuteQuery(strSQL);      
    }

    /// <summary>
    /// pFromDemo chooses the demo database and its period; otherwise the mandate database and
    /// PeriodMandate are used.
    /// </summary>
    public DataTable GetInsurance(bool pFromDemo)
    {
        string zDBName, zPeriod;
        if (pFromDemo)
        {
            zDBName = strDemoName;
            zPeriod = strDemoPeriod;
        }
        else
        {
            zDBName = strDBName;
            zPeriod = strDBPeriod;
        }

        string strSQL = "SELECT t1.InsuranceType, t1.InsuranceID, t1.CustomerID, t1.ContractID, t1.CompanyName FROM [" + zDBName + "].Salary.Insurances AS t1 WHERE t1.Period = '" + EscapeLiteral(zPeriod) + "'";
        return ExecuteQuery(strSQL);
    }

  }
}
