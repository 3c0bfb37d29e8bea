using System.Data;
using System.Data.SqlClient;

namespace CALLAREL.Data.Salary.SalaryDatasetTableAdapters
{
  /// <summary>
  /// Table adapter of SalaryDataset.CodeList. Rows are found by all their original values, as the
  /// designer does, so that a row changed by someone else in between is not overwritten.
  /// </summary>
  public class CodeListTableAdapter
  {
    private const string _Where = " WHERE CodeId = @Original_CodeId AND Period = @Original_Period " +
                                  "AND CodeType = @Original_CodeType AND Description = @Original_Description";
    private readonly string strConnectionString;

    internal CodeListTableAdapter(string pConnectionString)
    {
      strConnectionString = pConnectionString;
    }

    /// <summary>
    /// Deletes the code straight in the database and returns the rows affected. A code that is
    /// still referenced (Salary.Employees.CostCentre) fails with SqlException 547.
    /// </summary>
    public int Delete(int pOriginalCodeId, string pOriginalPeriod, string pOriginalCodeType, string pOriginalDescription)
    {
      using (SqlConnection lConnection = new SqlConnection(strConnectionString))
      using (SqlCommand lCommand = CreateCommand("DELETE FROM Salary.CodeList" + _Where, lConnection, false, true))
      {
        lCommand.Parameters["@Original_CodeId"].Value = pOriginalCodeId;
        lCommand.Parameters["@Original_Period"].Value = pOriginalPeriod;
        lCommand.Parameters["@Original_CodeType"].Value = pOriginalCodeType;
        lCommand.Parameters["@Original_Description"].Value = pOriginalDescription;
        lConnection.Open();
        return lCommand.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Writes the added and changed rows of the table and returns the rows affected. Columns not in
    /// the database (such as a caller's temporary "Synced") are ignored. Added rows keep their
    /// negative CodeId in the table; the database assigns the real one.
    /// </summary>
    public int Update(SalaryDataset.CodeListDataTable pDataTable)
    {
      using (SqlConnection lConnection = new SqlConnection(strConnectionString))
      using (SqlDataAdapter lAdapter = new SqlDataAdapter())
      {
        // The parameters take their values from the columns they name, so other columns are
        // never read.
        lAdapter.InsertCommand = CreateCommand("INSERT INTO Salary.CodeList (Period, CodeType, Description) " +
          "VALUES (@Period, @CodeType, @Description)", lConnection, true, false);
        lAdapter.UpdateCommand = CreateCommand("UPDATE Salary.CodeList SET Period = @Period, CodeType = @CodeType, " +
          "Description = @Description" + _Where, lConnection, true, true);
        return lAdapter.Update(pDataTable);
      }
    }

    // The current values go to @Period etc., the original ones to @Original_CodeId etc.
    private static SqlCommand CreateCommand(string pSql, SqlConnection pConnection, bool pCurrent, bool pOriginal)
    {
      SqlCommand lCommand = new SqlCommand(pSql, pConnection);
      if (pCurrent)
      {
        AddParameters(lCommand, "@", DataRowVersion.Current);
      }
      if (pOriginal)
      {
        lCommand.Parameters.Add("@Original_CodeId", SqlDbType.Int, 0, "CodeId").SourceVersion = DataRowVersion.Original;
        AddParameters(lCommand, "@Original_", DataRowVersion.Original);
      }
      return lCommand;
    }

    private static void AddParameters(SqlCommand pCommand, string pPrefix, DataRowVersion pVersion)
    {
      pCommand.Parameters.Add(pPrefix + "Period", SqlDbType.NVarChar, 7, "Period").SourceVersion = pVersion;
      pCommand.Parameters.Add(pPrefix + "CodeType", SqlDbType.NVarChar, 20, "CodeType").SourceVersion = pVersion;
      pCommand.Parameters.Add(pPrefix + "Description", SqlDbType.NVarChar, 100, "Description").SourceVersion = pVersion;
    }
  }
}
