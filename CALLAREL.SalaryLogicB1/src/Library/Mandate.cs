using System.Configuration;
using System.Data.SqlClient;

using CALLAREL.Data.Mandate;
using CALLAREL.Data.Salary;

namespace CALLAREL.Library.Mandate
{
    /// <summary>
    /// The mandate being worked on: its payroll database and the period chosen
    /// </summary>
    public class Mandate
    {
        // Name of the registry's connection string in the application's config.
        private const string _SystemConnectionName = "CALLARELSystem";

        public string MandateID { get; private set; }
        public string Period { get; private set; }
        public User User { get; private set; }
        public string DBName { get; private set; }
        public string Language { get; private set; }
        public bool SychronizeExternalDB { get; private set; }

        /// <summary>
        /// Connection string of the mandate's payroll database
        /// </summary>
        public string SalaryConnectionString { get; private set; }

        /// <summary>
        /// True when Period is the payroll database's current working period
        /// </summary>
        public bool ActualPeriod { get; private set; }

        /// <summary>
        /// Reads the mandate from the registry of the system database
        /// </summary>
        public Mandate(string pMandateID, string pPeriod, string pUserID, string pModule)
        {
            string lSystemConnectionString = ConfigurationManager.ConnectionStrings[_SystemConnectionName].ConnectionString;
            MandatesDataSet.MandatesRow lMandatesRow = new MandatesDataSet(lSystemConnectionString).Mandates.FindByMandateID(pMandateID);

            MandateID = lMandatesRow.MandateID;
            Period = pPeriod;
            User = new User(pUserID);
            DBName = lMandatesRow.DBName;
            Language = lMandatesRow.Language;
            SychronizeExternalDB = lMandatesRow.SychronizeExternalDB;

            // The payroll database sits on the registry's server.
            SqlConnectionStringBuilder lBuilder = new SqlConnectionStringBuilder(lSystemConnectionString);
            lBuilder.InitialCatalog = DBName;
            SalaryConnectionString = lBuilder.ConnectionString;

            ActualPeriod = Period == new SalaryDataReader(SalaryConnectionString, Period, Language).GetCurrentWorkingPeriod();
        }
    }

    /// <summary>
    /// The user working on a mandate
    /// </summary>
    public class User
    {
        public string UserID { get; private set; }

        public User(string pUserID)
        {
            UserID = pUserID;
        }
    }
}
