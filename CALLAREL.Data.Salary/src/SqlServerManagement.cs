namespace CALLAREL.Data.Potpurri
{
  /// <summary>
  /// Management of one SQL Server connection. Only the construction is used.
  /// </summary>
  public class SqlServerManagement
  {
    private readonly string strConnectionString;

    /// <summary>Keeps the connection string of the server.</summary>
    public SqlServerManagement(string pConnectionString)
    {
      strConnectionString = pConnectionString;
    }
  }
}
