// Stand-in for SAP Business One: the DI API's Recordset, which runs SQL on the company database.
// Written from the add-on's calls only.
using System;
using System.Collections.Generic;

namespace SAPbobsCOM
{
    /// <summary>
    /// The result of a query, read whole so that RecordCount and MoveLast work.
    /// </summary>
    public class Recordset
    {
        private readonly Company mCompany;
        private List<Dictionary<string, object>> mRows = new List<Dictionary<string, object>>();
        private int mPosition;

        internal Recordset(Company pCompany)
        {
            mCompany = pCompany;
            Fields = new Fields(this);
        }

        /// <summary>The fields of the current record.</summary>
        public Fields Fields { get; private set; }

        /// <summary>Number of records of the last query.</summary>
        public int RecordCount
        {
            get { return mRows.Count; }
        }

        /// <summary>True when there is no current record.</summary>
        public bool EoF
        {
            get { return mPosition >= mRows.Count; }
        }

        /// <summary>Runs the SQL as given and moves to the first record; a failing statement throws.</summary>
        public void DoQuery(string pQueryStr)
        {
            mRows = mCompany.Query(pQueryStr);
            mPosition = 0;
        }

        /// <summary>Moves to the next record.</summary>
        public void MoveNext()
        {
            mPosition = Math.Min(mPosition + 1, mRows.Count);
        }

        /// <summary>Moves to the last record.</summary>
        public void MoveLast()
        {
            mPosition = Math.Max(0, mRows.Count - 1);
        }

        internal object Value(string pName)
        {
            object lValue;
            if (EoF)
            {
                throw new InvalidOperationException("The recordset has no current record.");
            }

            if (!mRows[mPosition].TryGetValue(pName, out lValue))
            {
                throw new ArgumentException("The recordset has no field \"" + pName + "\".", "pName");
            }

            return lValue;
        }
    }

    /// <summary>
    /// The fields of a recordset's current record.
    /// </summary>
    public class Fields
    {
        private readonly Recordset mRecordset;

        internal Fields(Recordset pRecordset)
        {
            mRecordset = pRecordset;
        }

        /// <summary>The field with that column name (case ignored).</summary>
        public Field Item(string pName)
        {
            return new Field(mRecordset.Value(pName));
        }
    }

    /// <summary>
    /// One field of the current record.
    /// </summary>
    public class Field
    {
        internal Field(object pValue)
        {
            Value = pValue;
        }

        /// <summary>The value; never DBNull (empty date 1899-12-30, "", 0).</summary>
        public object Value { get; private set; }
    }
}
