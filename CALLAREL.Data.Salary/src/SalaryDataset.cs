using System;
using System.Data;
using System.Data.SqlClient;
using CALLAREL.Data.Salary.SalaryDatasetTableAdapters;

namespace CALLAREL.Data.Salary
{
  /// <summary>
  /// Typed DataSet of a payroll database and period, by hand in the designer's shape.
  /// </summary>
  public class SalaryDataset : DataSet
  {
    private readonly string strConnectionString;
    private readonly string strPeriod;
    private readonly CodeListDataTable tableCodeList = new CodeListDataTable();
    private readonly EntriesToSendDataTable tableEntriesToSend = new EntriesToSendDataTable();
    private readonly EntriesFinancialAccountingDataTable tableEntriesFinancialAccounting = new EntriesFinancialAccountingDataTable();
    private readonly EmployeesDataTable tableEmployees = new EmployeesDataTable();
    private CodeListTableAdapter taCodeList;

    /// <summary>
    /// Creates the empty DataSet for the payroll database and period. Language and user are taken
    /// for the callers' sake; no query depends on them.
    /// </summary>
    public SalaryDataset(string pConnectionString, string pPeriod, string pLanguage, string pUserID)
    {
      strConnectionString = pConnectionString;
      strPeriod = pPeriod;
      DataSetName = "SalaryDataset";
      Tables.Add(tableCodeList);
      Tables.Add(tableEntriesToSend);
      Tables.Add(tableEntriesFinancialAccounting);
      Tables.Add(tableEmployees);
    }

    #region properties
    /// <summary>The period the DataSet is filled for.</summary>
    public string Period => strPeriod;

    /// <summary>The code list (cost centres and other codes).</summary>
    public CodeListDataTable CodeList => tableCodeList;

    /// <summary>The payroll entries to post to the financial accounting.</summary>
    public EntriesToSendDataTable EntriesToSend => tableEntriesToSend;

    /// <summary>The posted entries, which receive the voucher number.</summary>
    public EntriesFinancialAccountingDataTable EntriesFinancialAccounting => tableEntriesFinancialAccounting;

    /// <summary>The employees of the period.</summary>
    public EmployeesDataTable Employees => tableEmployees;

    /// <summary>The table adapter of the code list, on the DataSet's connection string.</summary>
    public CodeListTableAdapter TACodeList => taCodeList ?? (taCodeList = new CodeListTableAdapter(strConnectionString));
    #endregion // properties

    #region fill
    /// <summary>Fills CodeList with the period's codes whose CodeType is LIKE the pattern, e.g. "CC%".</summary>
    public void FillCodeListByType(string pCodeTypePattern)
    {
      Fill(tableCodeList, "SELECT CodeId, Period, CodeType, Description FROM Salary.CodeList " +
        "WHERE Period = @Period AND CodeType LIKE @CodeType",
        new SqlParameter("@CodeType", SqlDbType.NVarChar, 20) { Value = pCodeTypePattern });
    }

    /// <summary>Fills Employees with the employees of the period.</summary>
    public void FillEmployees()
    {
      Fill(tableEmployees, "SELECT EmployeeID, Period, EmployeeNumber, FirstName, LastName, AdressLine1, AdressLine2, " +
        "PostalCode, City, Phone, CellPhone, Email, Sex, Birthday, EntryDate, RetireDate, Model " +
        "FROM Salary.Employees WHERE Period = @Period");
    }

    // Clears the table first, as the designer's ClearBeforeFill does; @Period is always passed.
    private void Fill(DataTable pDataTable, string pSql, params SqlParameter[] pParameters)
    {
      pDataTable.Clear();
      using (SqlConnection lConnection = new SqlConnection(strConnectionString))
      using (SqlCommand lCommand = new SqlCommand(pSql, lConnection))
      using (SqlDataAdapter lAdapter = new SqlDataAdapter(lCommand))
      {
        lCommand.Parameters.Add("@Period", SqlDbType.NVarChar, 7).Value = strPeriod;
        lCommand.Parameters.AddRange(pParameters);
        lAdapter.Fill(pDataTable);
      }
    }

    // Reads a nullable column the way the designer does: NULL is an error, IsXxxNull() asks first.
    private static T GetNullable<T>(DataRow pDataRow, string pName)
    {
      if (pDataRow.IsNull(pName))
      {
        throw new StrongTypingException("The value for column '" + pName + "' is DBNull.", null);
      }
      return (T)pDataRow[pName];
    }
    #endregion // fill

    #region CodeList
    /// <summary>The code list: CodeId (identity), Period, CodeType, Description.</summary>
    public class CodeListDataTable : TypedTableBase<CodeListRow>
    {
      private readonly DataColumn columnCodeId;
      private readonly DataColumn columnCodeType;
      private readonly DataColumn columnDescription;

      internal CodeListDataTable()
      {
        TableName = "CodeList";
        columnCodeId = Columns.Add("CodeId", typeof(int));
        // The database assigns the identity; rows added here count down from -1 so that they can
        // never collide with an id read from the database.
        columnCodeId.AutoIncrement = true;
        columnCodeId.AutoIncrementSeed = -1;
        columnCodeId.AutoIncrementStep = -1;
        columnCodeId.ReadOnly = true;
        Columns.Add("Period", typeof(string));
        columnCodeType = Columns.Add("CodeType", typeof(string));
        columnDescription = Columns.Add("Description", typeof(string));
        PrimaryKey = new DataColumn[] { columnCodeId };
      }

      /// <summary>The CodeId column.</summary>
      public DataColumn CodeIdColumn => columnCodeId;

      /// <summary>The CodeType column.</summary>
      public DataColumn CodeTypeColumn => columnCodeType;

      /// <summary>The Description column.</summary>
      public DataColumn DescriptionColumn => columnDescription;

      /// <summary>Creates a detached row of the table.</summary>
      public CodeListRow NewCodeListRow()
      {
        return (CodeListRow)NewRow();
      }

      /// <summary>Adds the row to the table.</summary>
      public void AddCodeListRow(CodeListRow pRow)
      {
        Rows.Add(pRow);
      }

      protected override DataRow NewRowFromBuilder(DataRowBuilder pBuilder)
      {
        return new CodeListRow(pBuilder);
      }
    }

    /// <summary>A row of CodeList.</summary>
    public class CodeListRow : DataRow
    {
      internal CodeListRow(DataRowBuilder pBuilder) : base(pBuilder)
      {
      }

      /// <summary>The identity; negative for a row not yet read from the database.</summary>
      public int CodeId => (int)this["CodeId"];

      /// <summary>The period.</summary>
      public string Period { get => (string)this["Period"]; set => this["Period"] = value; }

      /// <summary>The code type, e.g. "CC4100" for the B1 cost centre 4100.</summary>
      public string CodeType { get => (string)this["CodeType"]; set => this["CodeType"] = value; }

      /// <summary>The description.</summary>
      public string Description { get => (string)this["Description"]; set => this["Description"] = value; }
    }
    #endregion // CodeList

    #region EntriesToSend
    /// <summary>The payroll entries to post.</summary>
    public class EntriesToSendDataTable : TypedTableBase<EntriesToSendRow>
    {
      internal EntriesToSendDataTable()
      {
        TableName = "EntriesToSend";
        // A missing account or cost centre is "" (what the callers test for), hence the default.
        foreach (string lName in new string[] { "Debit", "Credit", "CostCenterDebit", "CostCenterCredit" })
        {
          Columns.Add(lName, typeof(string)).DefaultValue = string.Empty;
        }
        Columns.Add("Amount", typeof(decimal));
        Columns.Add("LineVirtualyAdded", typeof(bool)).DefaultValue = false;
      }

      /// <summary>The number of rows.</summary>
      public int Count => Rows.Count;

      /// <summary>The row at the index.</summary>
      public EntriesToSendRow this[int pIndex] => (EntriesToSendRow)Rows[pIndex];

      protected override DataRow NewRowFromBuilder(DataRowBuilder pBuilder)
      {
        return new EntriesToSendRow(pBuilder);
      }
    }

    /// <summary>A row of EntriesToSend.</summary>
    public class EntriesToSendRow : DataRow
    {
      internal EntriesToSendRow(DataRowBuilder pBuilder) : base(pBuilder)
      {
      }

      /// <summary>The debit account, or "".</summary>
      public string Debit => (string)this["Debit"];

      /// <summary>The credit account, or "".</summary>
      public string Credit => (string)this["Credit"];

      /// <summary>The CodeId (as text) of the debit cost centre in the code list, or "".</summary>
      public string CostCenterDebit => (string)this["CostCenterDebit"];

      /// <summary>The CodeId (as text) of the credit cost centre in the code list, or "".</summary>
      public string CostCenterCredit => (string)this["CostCenterCredit"];

      /// <summary>The amount; NULL throws StrongTypingException (see IsAmountNull).</summary>
      public decimal Amount => GetNullable<decimal>(this, "Amount");

      /// <summary>True for a line that is shown but not posted.</summary>
      public bool LineVirtualyAdded => (bool)this["LineVirtualyAdded"];

      /// <summary>Whether Amount is NULL.</summary>
      public bool IsAmountNull()
      {
        return IsNull("Amount");
      }
    }
    #endregion // EntriesToSend

    #region EntriesFinancialAccounting
    /// <summary>The posted entries.</summary>
    public class EntriesFinancialAccountingDataTable : TypedTableBase<EntriesFinancialAccountingRow>
    {
      internal EntriesFinancialAccountingDataTable()
      {
        TableName = "EntriesFinancialAccounting";
        Columns.Add("VoucherNumber", typeof(string)).DefaultValue = string.Empty;
      }

      protected override DataRow NewRowFromBuilder(DataRowBuilder pBuilder)
      {
        return new EntriesFinancialAccountingRow(pBuilder);
      }
    }

    /// <summary>A row of EntriesFinancialAccounting.</summary>
    public class EntriesFinancialAccountingRow : DataRow
    {
      internal EntriesFinancialAccountingRow(DataRowBuilder pBuilder) : base(pBuilder)
      {
      }

      /// <summary>The voucher number: the key of B1's journal entry.</summary>
      public string VoucherNumber { get => (string)this["VoucherNumber"]; set => this["VoucherNumber"] = value; }
    }
    #endregion // EntriesFinancialAccounting

    #region Employees
    /// <summary>The employees, keyed by (EmployeeID, Period).</summary>
    public class EmployeesDataTable : TypedTableBase<EmployeesRow>
    {
      internal EmployeesDataTable()
      {
        TableName = "Employees";
        DataColumn lEmployeeID = Columns.Add("EmployeeID", typeof(int));
        DataColumn lPeriod = Columns.Add("Period", typeof(string));
        foreach (string lName in new string[] { "EmployeeNumber", "FirstName", "LastName", "AdressLine1", "AdressLine2",
          "PostalCode", "City", "Phone", "CellPhone", "Email", "Sex" })
        {
          Columns.Add(lName, typeof(string));
        }
        Columns.Add("Birthday", typeof(DateTime));
        Columns.Add("EntryDate", typeof(DateTime));
        Columns.Add("RetireDate", typeof(DateTime));
        Columns.Add("Model", typeof(bool));
        PrimaryKey = new DataColumn[] { lEmployeeID, lPeriod };
      }

      /// <summary>The row with the key, or null.</summary>
      public EmployeesRow FindByEmployeeIDPeriod(int pEmployeeID, string pPeriod)
      {
        return (EmployeesRow)Rows.Find(new object[] { pEmployeeID, pPeriod });
      }

      protected override DataRow NewRowFromBuilder(DataRowBuilder pBuilder)
      {
        return new EmployeesRow(pBuilder);
      }
    }

    /// <summary>A row of Employees.</summary>
    public class EmployeesRow : DataRow
    {
      internal EmployeesRow(DataRowBuilder pBuilder) : base(pBuilder)
      {
      }

      /// <summary>The employee's number as text of five digits, e.g. "00012"; B1's empID is its int.</summary>
      public string EmployeeNumber { get => (string)this["EmployeeNumber"]; set => this["EmployeeNumber"] = value; }

      /// <summary>First name.</summary>
      public string FirstName { get => (string)this["FirstName"]; set => this["FirstName"] = value; }

      /// <summary>Last name.</summary>
      public string LastName { get => (string)this["LastName"]; set => this["LastName"] = value; }

      /// <summary>First address line.</summary>
      public string AdressLine1 { get => (string)this["AdressLine1"]; set => this["AdressLine1"] = value; }

      /// <summary>Second address line.</summary>
      public string AdressLine2 { get => (string)this["AdressLine2"]; set => this["AdressLine2"] = value; }

      /// <summary>Postal code.</summary>
      public string PostalCode => (string)this["PostalCode"];

      /// <summary>City.</summary>
      public string City => (string)this["City"];

      /// <summary>Phone.</summary>
      public string Phone { get => (string)this["Phone"]; set => this["Phone"] = value; }

      /// <summary>Cell phone.</summary>
      public string CellPhone { get => (string)this["CellPhone"]; set => this["CellPhone"] = value; }

      /// <summary>E-mail address.</summary>
      public string Email { get => (string)this["Email"]; set => this["Email"] = value; }

      /// <summary>"F" or "M".</summary>
      public string Sex { get => (string)this["Sex"]; set => this["Sex"] = value; }

      /// <summary>Birthday.</summary>
      public DateTime Birthday { get => (DateTime)this["Birthday"]; set => this["Birthday"] = value; }

      /// <summary>Entry date.</summary>
      public DateTime EntryDate => (DateTime)this["EntryDate"];

      /// <summary>Retire date; NULL throws StrongTypingException (see IsRetireDateNull).</summary>
      public DateTime RetireDate => GetNullable<DateTime>(this, "RetireDate");

      /// <summary>True for a model (template) employee, which is never synchronised.</summary>
      public bool Model => (bool)this["Model"];

      /// <summary>Whether RetireDate is NULL.</summary>
      public bool IsRetireDateNull()
      {
        return IsNull("RetireDate");
      }
    }
    #endregion // Employees
  }
}
