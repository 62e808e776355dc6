using System;
using System.Collections.Generic;

namespace Zaltavex.GarviTra.Interfaces
{
    public interface ITestable
    {
        /// <summary>
        /// Metoda provede testovani samu sebe s danym vstupem.
        /// </summary>
        /// <param name="input">refereceene do vstupnu parametru</param>
        /// <returns>bool - provedl se test || list - result string</returns>
        Other.Tuple<bool, List<string>> PerformTest(Object input);
    }
}
