// Stand-in for SAP Business One: the DI API's JournalEntries business object (tables OJDT and
// JDT1). Written from the add-on's calls only.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SAPbobsCOM
{
    /// <summary>
    /// A journal entry (OJDT) with its lines (JDT1).
    /// </summary>
    public class JournalEntries
    {
        private readonly Company mCompany;

        // The OJDT row; TransId 0 until Add or GetByKey.
        private Dictionary<string, object> mHeader;

        internal JournalEntries(Company pCompany)
        {
            mCompany = pCompany;
            Clear();
        }

        /// <summary>Due date.</summary>
        public DateTime DueDate { get { return (DateTime)mHeader["DueDate"]; } set { mHeader["DueDate"] = value; } }

        /// <summary>Posting (reference) date.</summary>
        public DateTime ReferenceDate { get { return (DateTime)mHeader["RefDate"]; } set { mHeader["RefDate"] = value; } }

        /// <summary>Document (tax) date.</summary>
        public DateTime TaxDate { get { return (DateTime)mHeader["TaxDate"]; } set { mHeader["TaxDate"] = value; } }

        /// <summary>Remarks.</summary>
        public string Memo { get { return (string)mHeader["Memo"]; } set { mHeader["Memo"] = value ?? string.Empty; } }

        /// <summary>The lines; one empty current line to begin with.</summary>
        public JournalEntryLines Lines { get; private set; }

        /// <summary>
        /// Posts the entry under the next TransId; refuses an unknown or non-postable account and
        /// an unbalanced entry. 0 or an error code.
        /// </summary>
        public int Add()
        {
            return mCompany.Execute(lConnection =>
            {
                Check();

                // B1 fills each line's contra account with the first account on the other side.
                Dictionary<string, object> lFirstDebit = Lines.All.Find(l => Convert.ToDecimal(l["Debit"]) != 0);
                Dictionary<string, object> lFirstCredit = Lines.All.Find(l => Convert.ToDecimal(l["Credit"]) != 0);
                foreach (Dictionary<string, object> lLine in Lines.All)
                {
                    Dictionary<string, object> lOther = Convert.ToDecimal(lLine["Debit"]) != 0 ? lFirstCredit : lFirstDebit;
                    lLine["ContraAct"] = lOther == null ? string.Empty : lOther["Account"];
                }

                Dictionary<string, object> lHeader = new Dictionary<string, object>(mHeader, StringComparer.OrdinalIgnoreCase);
                int lTransId = Company.NextKey(lConnection, "OJDT", "TransId");
                lHeader["TransId"] = lTransId;
                Lines.All.ForEach(l => l["TransId"] = 0);
                try
                {
                    Company.Save(lConnection, "OJDT", lHeader, true);
                    SaveLines(lConnection, lTransId);
                }
                catch (SqlException)
                {
                    // No transaction (the SQL Server replacement has none), so a half-written
                    // entry is taken out again by hand.
                    Company.Run(lConnection, "DELETE FROM JDT1 WHERE TransId = @id", new SqlParameter("@id", lTransId));
                    Company.Run(lConnection, "DELETE FROM OJDT WHERE TransId = @id", new SqlParameter("@id", lTransId));
                    throw;
                }

                mHeader = lHeader;
                mCompany.SetNewObjectCode(lTransId);
            });
        }

        /// <summary>Loads the entry and its lines; false (and an empty entry) when there is none.</summary>
        public bool GetByKey(int pTransId)
        {
            Clear();
            using (SqlConnection lConnection = mCompany.Open())
            {
                List<Dictionary<string, object>> lRows = Company.Query(lConnection, "SELECT " + string.Join(", ", mHeader.Keys) + " FROM OJDT WHERE TransId = @id", new SqlParameter("@id", pTransId));
                if (lRows.Count == 0)
                {
                    return false;
                }

                Company.Fill(mHeader, lRows[0]);
                lRows = Company.Query(lConnection, "SELECT " + string.Join(", ", JournalEntryLines.NewLine().Keys) + " FROM JDT1 WHERE TransId = @id ORDER BY Line_ID", new SqlParameter("@id", pTransId));
                if (lRows.Count > 0)
                {
                    Lines = new JournalEntryLines(lRows.ConvertAll(r =>
                    {
                        Dictionary<string, object> lLine = JournalEntryLines.NewLine();
                        Company.Fill(lLine, r);
                        return lLine;
                    }));
                }

                return true;
            }
        }

        /// <summary>Writes the loaded entry (header and lines) back, under Add's rules. 0 or an error code.</summary>
        public int Update()
        {
            return mCompany.Execute(lConnection =>
            {
                if ((int)mHeader["TransId"] == 0)
                {
                    throw new RefusedException(Company.ErrorNotLoaded, "No journal entry is loaded.");
                }

                Check();
                Company.Save(lConnection, "OJDT", mHeader, false, "TransId");
                SaveLines(lConnection, (int)mHeader["TransId"]);
            });
        }

        // What B1 refuses to post: an unknown or non-postable account, an unbalanced entry.
        private void Check()
        {
            decimal lBalance = 0;
            ChartOfAccounts lAccount = new ChartOfAccounts(mCompany);
            foreach (Dictionary<string, object> lLine in Lines.All)
            {
                bool lKnown = lAccount.GetByKey((string)lLine["Account"]);
                if (!lKnown || lAccount.ActiveAccount == BoYesNoEnum.tNO)
                {
                    throw new RefusedException(Company.ErrorRefused, "Account \"" + lLine["Account"] + "\" " + (lKnown ? "is not postable." : "does not exist."));
                }

                lBalance += Convert.ToDecimal(lLine["Debit"]) - Convert.ToDecimal(lLine["Credit"]);
            }

            if (lBalance != 0)
            {
                throw new RefusedException(Company.ErrorRefused, "The entry is not balanced (debit - credit = " + lBalance + ").");
            }
        }

        // A line read from the database (TransId set) is updated, one added since is inserted.
        private void SaveLines(SqlConnection pConnection, int pTransId)
        {
            for (int i = 0; i < Lines.Count; i++)
            {
                bool lInsert = (int)Lines.All[i]["TransId"] == 0;
                if (lInsert)
                {
                    Lines.All[i]["TransId"] = pTransId;
                    Lines.All[i]["Line_ID"] = i;
                }

                Company.Save(pConnection, "JDT1", Lines.All[i], lInsert, "TransId", "Line_ID");
            }
        }

        private void Clear()
        {
            mHeader = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "TransId", 0 }, { "RefDate", DateTime.Today }, { "DueDate", DateTime.Today }, { "TaxDate", DateTime.Today }, { "Memo", string.Empty }
            };
            Lines = new JournalEntryLines(new List<Dictionary<string, object>> { JournalEntryLines.NewLine() });
        }
    }

    /// <summary>
    /// The lines of a journal entry; the properties read and write the current line.
    /// </summary>
    public class JournalEntryLines
    {
        private int mCurrent;

        internal JournalEntryLines(List<Dictionary<string, object>> pLines)
        {
            All = pLines;
        }

        internal List<Dictionary<string, object>> All { get; private set; }

        /// <summary>Number of lines.</summary>
        public int Count
        {
            get { return All.Count; }
        }

        /// <summary>Account.</summary>
        public string AccountCode { get { return Text("Account"); } set { Text("Account", value); } }

        /// <summary>Debit amount.</summary>
        public double Debit { get { return Convert.ToDouble(All[mCurrent]["Debit"]); } set { All[mCurrent]["Debit"] = Math.Round((decimal)value, 6); } }

        /// <summary>Credit amount.</summary>
        public double Credit { get { return Convert.ToDouble(All[mCurrent]["Credit"]); } set { All[mCurrent]["Credit"] = Math.Round((decimal)value, 6); } }

        /// <summary>Remarks of the line.</summary>
        public string LineMemo { get { return Text("LineMemo"); } set { Text("LineMemo", value); } }

        /// <summary>Cost centre of dimension 1 (ProfitCode).</summary>
        public string CostingCode { get { return Text("ProfitCode"); } set { Text("ProfitCode", value); } }

        /// <summary>Cost centre of dimension 2.</summary>
        public string CostingCode2 { get { return Text("OcrCode2"); } set { Text("OcrCode2", value); } }

        /// <summary>Cost centre of dimension 3.</summary>
        public string CostingCode3 { get { return Text("OcrCode3"); } set { Text("OcrCode3", value); } }

        /// <summary>Cost centre of dimension 4.</summary>
        public string CostingCode4 { get { return Text("OcrCode4"); } set { Text("OcrCode4", value); } }

        /// <summary>Contra account (ContraAct); B1 fills it on Add.</summary>
        public string ContraAccount { get { return Text("ContraAct"); } set { Text("ContraAct", value); } }

        /// <summary>Appends an empty line and makes it the current one.</summary>
        public void Add()
        {
            All.Add(NewLine());
            mCurrent = All.Count - 1;
        }

        /// <summary>Makes the line with that 0-based index the current one.</summary>
        public void SetCurrentLine(int pLineNum)
        {
            if (pLineNum < 0 || pLineNum >= All.Count)
            {
                throw new ArgumentOutOfRangeException("pLineNum");
            }

            mCurrent = pLineNum;
        }

        // An empty JDT1 row; amounts are decimals rounded to the column's scale, so that sums
        // balance without binary noise.
        internal static Dictionary<string, object> NewLine()
        {
            Dictionary<string, object> lLine = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "TransId", 0 }, { "Line_ID", 0 }, { "Debit", 0m }, { "Credit", 0m } };
            Array.ForEach(new[] { "Account", "LineMemo", "ProfitCode", "OcrCode2", "OcrCode3", "OcrCode4", "ContraAct" }, c => lLine[c] = string.Empty);
            return lLine;
        }

        private string Text(string pColumn)
        {
            return (string)All[mCurrent][pColumn];
        }

        private void Text(string pColumn, string pValue)
        {
            All[mCurrent][pColumn] = pValue ?? string.Empty;
        }
    }
}
