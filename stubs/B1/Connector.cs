// Stand-in for SAP Business One: the add-on framework's connector (SwissAddonFramework) and the
// part of the UI API (SAPbouiCOM) the add-on reads. Written from the add-on's calls only.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;

namespace SwissAddonFramework
{
    /// <summary>
    /// The add-on's link to the running B1 client: company (DI API), client (UI API) and the
    /// company database's connection.
    /// </summary>
    public class B1Connector
    {
        // The application's config names the company database under this connection string.
        private const string _ConnectionStringName = "B1Company";

        private static readonly object sLock = new object();
        private static B1Connector sConnector;

        private readonly string mConnectionString;

        private B1Connector(string pConnectionString)
        {
            mConnectionString = pConnectionString;
            Company = new SAPbobsCOM.Company(pConnectionString);
            Application = new SAPbouiCOM.Application(Company);
        }

        /// <summary>The process's one connector, made from the application's config on first use.</summary>
        public static B1Connector GetB1Connector()
        {
            lock (sLock)
            {
                if (sConnector == null)
                {
                    ConnectionStringSettings lSettings = ConfigurationManager.ConnectionStrings[_ConnectionStringName];
                    if (lSettings == null)
                    {
                        throw new ConfigurationErrorsException("The application's config has no connection string \"" + _ConnectionStringName + "\" (the B1 company database).");
                    }

                    sConnector = new B1Connector(lSettings.ConnectionString);
                }

                return sConnector;
            }
        }

        /// <summary>The B1 company (DI API).</summary>
        public SAPbobsCOM.Company Company { get; private set; }

        /// <summary>The B1 client (UI API).</summary>
        public SAPbouiCOM.Application Application { get; private set; }

        /// <summary>
        /// A closed connection to the company database; a new one each time, so a caller that
        /// opens and disposes it spoils nothing for the next.
        /// </summary>
        public SqlConnection SQLConnectionString
        {
            get { return new SqlConnection(mConnectionString); }
        }
    }
}

namespace SwissAddonFramework.UI.Components
{
    /// <summary>A B1 form wrapped by the framework; the add-on only passes it along.</summary>
    public class Form
    {
    }
}

namespace SAPbouiCOM
{
    /// <summary>The running B1 client.</summary>
    public class Application
    {
        internal Application(SAPbobsCOM.Company pCompany)
        {
            Company = new Company(pCompany);
        }

        /// <summary>The company the client is logged on to.</summary>
        public Company Company { get; private set; }
    }

    /// <summary>The client's view of the company.</summary>
    public class Company
    {
        private readonly SAPbobsCOM.Company mCompany;

        internal Company(SAPbobsCOM.Company pCompany)
        {
            mCompany = pCompany;
        }

        /// <summary>
        /// AbsEntry of the finance period (OFPR) that holds today, 0 when none does; read on each
        /// call so a long-running client follows the calendar.
        /// </summary>
        public int CurrentPeriod
        {
            get
            {
                List<Dictionary<string, object>> lRows = mCompany.Query("SELECT AbsEntry FROM OFPR WHERE F_RefDate <= @today AND T_RefDate >= @today ORDER BY AbsEntry", SAPbobsCOM.Company.DateParameter("@today", DateTime.Today));
                return lRows.Count == 0 ? 0 : Convert.ToInt32(lRows[0]["AbsEntry"]);
            }
        }
    }
}
