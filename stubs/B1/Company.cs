// Stand-in for SAP Business One: the DI API's company (SAPbobsCOM.Company), its enums, and the
// database helpers its business objects share. Written from the add-on's calls only; everything
// is read from and written to the B1 company database through SqlClient.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SAPbobsCOM
{
    /// <summary>Business object types of GetBusinessObject.</summary>
    public enum BoObjectTypes
    {
        oChartOfAccounts,
        oEmployeesInfo,
        oJournalEntries,
        BoRecordset
    }

    /// <summary>Yes/no flags.</summary>
    public enum BoYesNoEnum
    {
        tNO,
        tYES
    }

    /// <summary>An employee's gender (OHEM.sex 'F', 'M', or empty).</summary>
    public enum BoGenderTypes
    {
        gt_Female,
        gt_Male,
        gt_Undefined
    }

    /// <summary>
    /// The B1 company: hands out business objects and keeps the outcome of their last write.
    /// </summary>
    public class Company
    {
        // How the DI API shows an empty date (NULL in the database).
        internal static readonly DateTime EmptyDate = new DateTime(1899, 12, 30);

        // Codes of the stand-in's own refusals; database errors keep SQL Server's number.
        internal const int ErrorRefused = -10;
        internal const int ErrorNotLoaded = -20;

        private readonly string mConnectionString;
        private int mLastErrorCode;
        private string mLastErrorMessage = string.Empty;
        private string mNewObjectCode = string.Empty;

        internal Company(string pConnectionString)
        {
            mConnectionString = pConnectionString;
        }

        /// <summary>A new, empty business object of the given type.</summary>
        public object GetBusinessObject(BoObjectTypes pObjectType)
        {
            switch (pObjectType)
            {
                case BoObjectTypes.oChartOfAccounts:
                    return new ChartOfAccounts(this);
                case BoObjectTypes.oEmployeesInfo:
                    return new EmployeesInfo(this);
                case BoObjectTypes.oJournalEntries:
                    return new JournalEntries(this);
                case BoObjectTypes.BoRecordset:
                default:
                    return new Recordset(this);
            }
        }

        /// <summary>The company's services.</summary>
        public CompanyService GetCompanyService()
        {
            return new CompanyService(this);
        }

        /// <summary>Code and text of the last Add, Update or Remove of any object (0 and "" after a success).</summary>
        public void GetLastError(out int pErrCode, out string pErrMsg)
        {
            pErrCode = mLastErrorCode;
            pErrMsg = mLastErrorMessage;
        }

        /// <summary>Key of the object added last (empID, TransId) as text.</summary>
        public void GetNewObjectCode(out string pNewObjectCode)
        {
            pNewObjectCode = mNewObjectCode;
        }

        internal void SetNewObjectCode(object pKey)
        {
            mNewObjectCode = pKey.ToString();
        }

        // Runs a write on an open connection and turns its outcome into the DI API's return
        // code: 0, or the error that GetLastError then reports.
        internal int Execute(Action<SqlConnection> pWork)
        {
            try
            {
                using (SqlConnection lConnection = Open())
                {
                    pWork(lConnection);
                }

                mLastErrorCode = 0;
                mLastErrorMessage = string.Empty;
            }
            catch (RefusedException ex)
            {
                mLastErrorCode = ex.Code;
                mLastErrorMessage = ex.Message;
            }
            catch (SqlException ex)
            {
                // The first error's own text: Mono's SqlException.Message repeats it.
                mLastErrorCode = ex.Number != 0 ? ex.Number : ErrorRefused;
                mLastErrorMessage = ex.Errors.Count > 0 ? ex.Errors[0].Message : ex.Message;
            }

            return mLastErrorCode;
        }

        internal SqlConnection Open()
        {
            SqlConnection lConnection = new SqlConnection(mConnectionString);
            lConnection.Open();
            return lConnection;
        }

        internal List<Dictionary<string, object>> Query(string pSql, params SqlParameter[] pParameters)
        {
            using (SqlConnection lConnection = Open())
            {
                return Query(lConnection, pSql, pParameters);
            }
        }

        // Rows as column -> value; names ignore case like SQL Server's (the server behind may
        // answer in lower case), and values are never DBNull, like the DI API's.
        internal static List<Dictionary<string, object>> Query(SqlConnection pConnection, string pSql, params SqlParameter[] pParameters)
        {
            List<Dictionary<string, object>> lRows = new List<Dictionary<string, object>>();
            using (SqlCommand lCommand = new SqlCommand(pSql, pConnection))
            {
                lCommand.Parameters.AddRange(pParameters);
                using (SqlDataReader lReader = lCommand.ExecuteReader())
                {
                    while (lReader.Read())
                    {
                        Dictionary<string, object> lRow = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < lReader.FieldCount; i++)
                        {
                            Type lType = lReader.GetFieldType(i);
                            lRow[lReader.GetName(i)] = !lReader.IsDBNull(i) ? lReader.GetValue(i)
                                : lType == typeof(DateTime) ? EmptyDate
                                : lType.IsValueType ? Activator.CreateInstance(lType) : string.Empty;
                        }

                        lRows.Add(lRow);
                    }
                }
            }

            return lRows;
        }

        // Inserts the row, or updates it by its key columns; column names come from the
        // stand-in's own lists, values always go as parameters. Returns the rows affected.
        internal static int Save(SqlConnection pConnection, string pTable, Dictionary<string, object> pRow, bool pInsert, params string[] pKeys)
        {
            List<string> lColumns = new List<string>(pRow.Keys);
            string lSql = pInsert
                ? "INSERT INTO " + pTable + " (" + string.Join(", ", lColumns) + ") VALUES (@" + string.Join(", @", lColumns) + ")"
                : "UPDATE " + pTable + " SET " + string.Join(", ", lColumns.ConvertAll(c => c + " = @" + c)) + " WHERE " + string.Join(" AND ", Array.ConvertAll(pKeys, k => k + " = @" + k));
            using (SqlCommand lCommand = new SqlCommand(lSql, pConnection))
            {
                foreach (KeyValuePair<string, object> lPair in pRow)
                {
                    lCommand.Parameters.Add(lPair.Value is DateTime ? DateParameter("@" + lPair.Key, (DateTime)lPair.Value) : new SqlParameter("@" + lPair.Key, lPair.Value));
                }

                return lCommand.ExecuteNonQuery();
            }
        }

        internal static void Run(SqlConnection pConnection, string pSql, params SqlParameter[] pParameters)
        {
            using (SqlCommand lCommand = new SqlCommand(pSql, pConnection))
            {
                lCommand.Parameters.AddRange(pParameters);
                lCommand.ExecuteNonQuery();
            }
        }

        // B1 numbers new objects itself: highest key + 1.
        internal static int NextKey(SqlConnection pConnection, string pTable, string pColumn)
        {
            return Convert.ToInt32(Query(pConnection, "SELECT COALESCE(MAX(" + pColumn + "), 0) + 1 AS NextKey FROM " + pTable)[0]["NextKey"]);
        }

        // Copies the template's columns from a loaded row, keeping the template's spelling.
        internal static void Fill(Dictionary<string, object> pTemplate, Dictionary<string, object> pRow)
        {
            foreach (string lColumn in new List<string>(pTemplate.Keys))
            {
                pTemplate[lColumn] = pRow[lColumn];
            }
        }

        // The empty date and anything before it (DateTime.MinValue clears a date) is NULL.
        internal static SqlParameter DateParameter(string pName, DateTime pValue)
        {
            SqlParameter lParameter = new SqlParameter(pName, SqlDbType.DateTime);
            lParameter.Value = pValue <= EmptyDate ? (object)DBNull.Value : pValue;
            return lParameter;
        }
    }

    /// <summary>
    /// An account (OACT).
    /// </summary>
    public class ChartOfAccounts
    {
        private readonly Company mCompany;

        internal ChartOfAccounts(Company pCompany)
        {
            mCompany = pCompany;
        }

        /// <summary>tYES when entries may post to the account (Postable 'Y').</summary>
        public BoYesNoEnum ActiveAccount { get; private set; }

        /// <summary>Loads the account; false (and tNO) when there is none.</summary>
        public bool GetByKey(string pAccountCode)
        {
            List<Dictionary<string, object>> lRows = mCompany.Query("SELECT Postable FROM OACT WHERE AcctCode = @code", new SqlParameter("@code", pAccountCode ?? string.Empty));
            ActiveAccount = lRows.Count > 0 && lRows[0]["Postable"].ToString().Trim() == "Y" ? BoYesNoEnum.tYES : BoYesNoEnum.tNO;
            return lRows.Count > 0;
        }
    }

    // A write that B1 refuses because the data break one of its rules.
    internal class RefusedException : Exception
    {
        internal RefusedException(int pCode, string pMessage)
            : base(pMessage)
        {
            Code = pCode;
        }

        internal int Code { get; private set; }
    }
}
