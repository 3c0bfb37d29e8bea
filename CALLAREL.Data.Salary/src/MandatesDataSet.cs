using System.Data;
using System.Data.SqlClient;

namespace CALLAREL.Data.Mandate
{
  /// <summary>
  /// Typed DataSet over the mandates registry (dbo.Mandates of the system database).
  /// </summary>
  public class MandatesDataSet : DataSet
  {
    private readonly MandatesDataTable tableMandates = new MandatesDataTable();

    /// <summary>Reads every mandate from the system database of the connection string.</summary>
    public MandatesDataSet(string pConnectionString)
    {
      DataSetName = "MandatesDataSet";
      Tables.Add(tableMandates);
      using (SqlDataAdapter lAdapter = new SqlDataAdapter(
        "SELECT MandateID, DBName, Language, SychronizeExternalDB FROM dbo.Mandates", pConnectionString))
      {
        lAdapter.Fill(tableMandates);
      }
    }

    /// <summary>The mandates.</summary>
    public MandatesDataTable Mandates => tableMandates;

    /// <summary>The mandates, keyed by MandateID.</summary>
    public class MandatesDataTable : TypedTableBase<MandatesRow>
    {
      internal MandatesDataTable()
      {
        TableName = "Mandates";
        PrimaryKey = new DataColumn[] { Columns.Add("MandateID", typeof(string)) };
        Columns.Add("DBName", typeof(string));
        Columns.Add("Language", typeof(string));
        Columns.Add("SychronizeExternalDB", typeof(bool));
      }

      /// <summary>The mandate with the id, or null.</summary>
      public MandatesRow FindByMandateID(string pMandateID)
      {
        return (MandatesRow)Rows.Find(pMandateID);
      }

      protected override DataRow NewRowFromBuilder(DataRowBuilder pBuilder)
      {
        return new MandatesRow(pBuilder);
      }
    }

    /// <summary>A row of Mandates.</summary>
    public class MandatesRow : DataRow
    {
      internal MandatesRow(DataRowBuilder pBuilder) : base(pBuilder)
      {
      }

      /// <summary>The mandate's id, e.g. "0001".</summary>
      public string MandateID => (string)this["MandateID"];

      /// <summary>The name of the mandate's payroll database.</summary>
      public string DBName => (string)this["DBName"];

      /// <summary>The mandate's language, e.g. "DE".</summary>
      public string Language => (string)this["Language"];

      /// <summary>Whether employees are synchronised with B1.</summary>
      public bool SychronizeExternalDB => (bool)this["SychronizeExternalDB"];
    }
  }
}
