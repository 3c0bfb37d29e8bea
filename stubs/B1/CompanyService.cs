// Stand-in for SAP Business One: the DI API's CompanyService and what it hands out (company info
// from CINF, finance periods from OFPR). Written from the add-on's calls only.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SAPbobsCOM
{
    /// <summary>Data interfaces of CompanyService.GetDataInterface.</summary>
    public enum CompanyServiceDataInterfaces
    {
        csdiFinancePeriodParams
    }

    /// <summary>
    /// The company's services.
    /// </summary>
    public class CompanyService
    {
        private readonly Company mCompany;

        internal CompanyService(Company pCompany)
        {
            mCompany = pCompany;
        }

        /// <summary>The company's info; the version is kept in CINF, so a test can choose it.</summary>
        public CompanyInfo GetCompanyInfo()
        {
            List<Dictionary<string, object>> lRows = mCompany.Query("SELECT Version FROM CINF");
            return new CompanyInfo { Version = lRows.Count == 0 ? 0 : Convert.ToInt32(lRows[0]["Version"]) };
        }

        /// <summary>A new, empty parameter object of the given kind.</summary>
        public object GetDataInterface(CompanyServiceDataInterfaces pInterface)
        {
            return new FinancePeriodParams();
        }

        /// <summary>The finance period (OFPR) with that AbsoluteEntry; throws when there is none.</summary>
        public FinancePeriod GetFinancePeriod(FinancePeriodParams pParams)
        {
            List<Dictionary<string, object>> lRows = mCompany.Query("SELECT F_RefDate, T_RefDate FROM OFPR WHERE AbsEntry = @entry", new SqlParameter("@entry", pParams.AbsoluteEntry));
            if (lRows.Count == 0)
            {
                throw new InvalidOperationException("There is no finance period " + pParams.AbsoluteEntry + ".");
            }

            return new FinancePeriod { PostingDateFrom = (DateTime)lRows[0]["F_RefDate"], PostingDateTo = (DateTime)lRows[0]["T_RefDate"] };
        }
    }

    /// <summary>Company info.</summary>
    public class CompanyInfo
    {
        /// <summary>B1 version number (CINF.Version).</summary>
        public int Version { get; set; }
    }

    /// <summary>Which finance period GetFinancePeriod returns.</summary>
    public class FinancePeriodParams
    {
        /// <summary>The period's AbsEntry.</summary>
        public int AbsoluteEntry { get; set; }
    }

    /// <summary>A finance period (OFPR).</summary>
    public class FinancePeriod
    {
        /// <summary>First posting date (F_RefDate).</summary>
        public DateTime PostingDateFrom { get; set; }

        /// <summary>Last posting date (T_RefDate).</summary>
        public DateTime PostingDateTo { get; set; }
    }
}
