using System;
using System.Collections.Generic;

namespace CALLAREL.Library.Potpourri
{
    /// <summary>
    /// Financial accounts or cost centres that B1 does not know or does not accept
    /// </summary>
    public class CALLARELWrongFinancialAccounts : Exception
    {
        /// <summary>
        /// The wrong financial account codes
        /// </summary>
        public List<string> FinancialAccounts { get; private set; }

        /// <summary>
        /// The code list ids of the wrong cost centres
        /// </summary>
        public List<int> CostCentres { get; private set; }

        public CALLARELWrongFinancialAccounts(List<string> pFinancialAccounts, List<int> pCostCentres)
            : base("Wrong financial accounts: " + string.Join(", ", pFinancialAccounts) + "; wrong cost centres: " + string.Join(", ", pCostCentres))
        {
            FinancialAccounts = pFinancialAccounts;
            CostCentres = pCostCentres;
        }
    }

    /// <summary>
    /// B1 refused to write the financial entries
    /// </summary>
    public class CALLARELWriteFinancialEntriesException : Exception
    {
        public CALLARELWriteFinancialEntriesException(string pMessage) : base(pMessage)
        {
        }
    }
}
