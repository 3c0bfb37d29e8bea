using System.Data;
using System.Data.SqlClient;

namespace CALLAREL.Data
{
  /// <summary>
  /// Base of the readers: runs a query against one SQL Server connection and hands the result
  /// back as a DataTable.
  /// </summary>
  public class CALLARELDataReader
  {
    private readonly string strConnectionString;

    /// <summary>
    /// Creates a reader for the given connection string. Nothing is opened here; every query opens
    /// and closes its own connection.
    /// </summary>
    public CALLARELDataReader(string pServerConnectionString)
    {
      strConnectionString = pServerConnectionString;
    }

    /// <summary>
    /// Doubles ] for use inside a bracketed identifier, e.g. "a]b" becomes "a]]b".
    /// </summary>
    protected static string EscapeName(string pName)
    {
      return pName == null ? null : pName.Replace("]", "]]");
    }

    /// <summary>Runs the statement and returns its first result as a DataTable.</summary>
    public DataTable ExecuteQuery(string pSql)
    {
      return ExecuteQuery(pSql, new SqlParameter[0]);
    }

    /// <summary>
    /// Runs the statement with the parameters and returns its first result as a DataTable. Values
    /// go in as parameters so that they never have to be escaped into the text.
    /// </summary>
    protected DataTable ExecuteQuery(string pSql, params SqlParameter[] pParameters)
    {
      DataTable lDataTable = new DataTable();
      using (SqlConnection lConnection = new SqlConnection(strConnectionString))
      using (SqlCommand lCommand = new SqlCommand(pSql, lConnection))
      using (SqlDataAdapter lAdapter = new SqlDataAdapter(lCommand))
      {
        lCommand.Parameters.AddRange(pParameters);
        // Fill opens and closes the connection itself.
        lAdapter.Fill(lDataTable);
      }
      return lDataTable;
    }
  }
}
