// Stand-in for SAP Business One: the DI API's EmployeesInfo business object (table OHEM).
// Written from the add-on's calls only.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SAPbobsCOM
{
    /// <summary>
    /// An employee (OHEM). Empty dates read 1899-12-30; DateTime.MinValue clears a date.
    /// </summary>
    public class EmployeesInfo
    {
        private static readonly string[] _Texts = { "firstName", "lastName", "homeStreet", "homeBlock", "homeZip", "homeCity", "homeTel", "mobile", "email", "sex" };
        private static readonly string[] _Dates = { "birthDate", "startDate", "termDate" };

        private readonly Company mCompany;

        // The OHEM row the object holds; mLoaded when it is a stored one (GetByKey, Add), which
        // is what Update and Remove work on.
        private Dictionary<string, object> mRow;
        private bool mLoaded;

        internal EmployeesInfo(Company pCompany)
        {
            mCompany = pCompany;
            Clear();
        }

        /// <summary>Key (empID); B1 picks it on Add.</summary>
        public int EmployeeID { get { return (int)mRow["empID"]; } }

        /// <summary>First name.</summary>
        public string FirstName { get { return Text("firstName"); } set { Text("firstName", value); } }

        /// <summary>Last name; B1 refuses an employee without one.</summary>
        public string LastName { get { return Text("lastName"); } set { Text("lastName", value); } }

        /// <summary>Home street.</summary>
        public string HomeStreet { get { return Text("homeStreet"); } set { Text("homeStreet", value); } }

        /// <summary>Home block (second address line).</summary>
        public string HomeBlock { get { return Text("homeBlock"); } set { Text("homeBlock", value); } }

        /// <summary>Home postal code.</summary>
        public string HomeZipCode { get { return Text("homeZip"); } set { Text("homeZip", value); } }

        /// <summary>Home city.</summary>
        public string HomeCity { get { return Text("homeCity"); } set { Text("homeCity", value); } }

        /// <summary>Home phone.</summary>
        public string HomePhone { get { return Text("homeTel"); } set { Text("homeTel", value); } }

        /// <summary>Mobile phone.</summary>
        public string MobilePhone { get { return Text("mobile"); } set { Text("mobile", value); } }

        /// <summary>E-mail address.</summary>
        public string eMail { get { return Text("email"); } set { Text("email", value); } }

        /// <summary>Birth date.</summary>
        public DateTime DateOfBirth { get { return (DateTime)mRow["birthDate"]; } set { Date("birthDate", value); } }

        /// <summary>Start date.</summary>
        public DateTime StartDate { get { return (DateTime)mRow["startDate"]; } set { Date("startDate", value); } }

        /// <summary>Termination date.</summary>
        public DateTime TerminationDate { get { return (DateTime)mRow["termDate"]; } set { Date("termDate", value); } }

        /// <summary>Gender (sex 'F', 'M', or empty for undefined).</summary>
        public BoGenderTypes Gender
        {
            get
            {
                string lSex = Text("sex").Trim();
                return lSex == "F" ? BoGenderTypes.gt_Female : lSex == "M" ? BoGenderTypes.gt_Male : BoGenderTypes.gt_Undefined;
            }

            set { Text("sex", value == BoGenderTypes.gt_Female ? "F" : value == BoGenderTypes.gt_Male ? "M" : string.Empty); }
        }

        /// <summary>Loads the employee; false (and an empty object) when there is none.</summary>
        public bool GetByKey(int pEmployeeID)
        {
            Clear();
            List<Dictionary<string, object>> lRows = mCompany.Query("SELECT " + string.Join(", ", mRow.Keys) + " FROM OHEM WHERE empID = @empID", new SqlParameter("@empID", pEmployeeID));
            if (lRows.Count == 0)
            {
                return false;
            }

            Company.Fill(mRow, lRows[0]);
            mLoaded = true;
            return true;
        }

        /// <summary>Adds the employee under the next free empID; the object then holds it. 0 or an error code.</summary>
        public int Add()
        {
            return mCompany.Execute(lConnection =>
            {
                CheckLastName();
                Dictionary<string, object> lRow = new Dictionary<string, object>(mRow, StringComparer.OrdinalIgnoreCase);
                lRow["empID"] = Company.NextKey(lConnection, "OHEM", "empID");
                Company.Save(lConnection, "OHEM", lRow, true);
                mRow = lRow;
                mLoaded = true;
                mCompany.SetNewObjectCode(lRow["empID"]);
            });
        }

        /// <summary>Writes the loaded employee back. 0 or an error code.</summary>
        public int Update()
        {
            return mCompany.Execute(lConnection =>
            {
                CheckLoaded();
                CheckLastName();
                if (Company.Save(lConnection, "OHEM", mRow, false, "empID") == 0)
                {
                    throw new RefusedException(Company.ErrorNotLoaded, "Employee " + EmployeeID + " no longer exists.");
                }
            });
        }

        /// <summary>Deletes the loaded employee and empties the object. 0 or an error code.</summary>
        public int Remove()
        {
            return mCompany.Execute(lConnection =>
            {
                CheckLoaded();
                Company.Run(lConnection, "DELETE FROM OHEM WHERE empID = @empID", new SqlParameter("@empID", EmployeeID));
                Clear();
            });
        }

        private string Text(string pColumn)
        {
            return (string)mRow[pColumn];
        }

        private void Text(string pColumn, string pValue)
        {
            mRow[pColumn] = pValue ?? string.Empty;
        }

        private void Date(string pColumn, DateTime pValue)
        {
            mRow[pColumn] = pValue <= Company.EmptyDate ? Company.EmptyDate : pValue;
        }

        private void CheckLastName()
        {
            if (string.IsNullOrWhiteSpace(LastName))
            {
                throw new RefusedException(Company.ErrorRefused, "The employee has no last name.");
            }
        }

        private void CheckLoaded()
        {
            if (!mLoaded)
            {
                throw new RefusedException(Company.ErrorNotLoaded, "No employee is loaded.");
            }
        }

        private void Clear()
        {
            mLoaded = false;
            mRow = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "empID", 0 } };
            Array.ForEach(_Texts, c => mRow[c] = string.Empty);
            Array.ForEach(_Dates, c => mRow[c] = Company.EmptyDate);
        }
    }
}
