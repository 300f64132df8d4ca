/*
 * Holds two public static tuning values, a data point count and an invalid counter error limit;
 * instances carry no state.
 */
using System.Diagnostics.Contracts;
using Obrotro.Health.DataAccess;
using Obrotro.Health.Utilities;

namespace Obrotro.Health.DataProviders
{
    public class NetworkDataProvider
    {
        public NetworkDataProvider()
        {
        }

        public static int NUMBER_OF_PERFORMANCE_DATA_POINTS = 20;
        public static short MAX_INVALIDCOUNTERSERROR = 5;
    }
}
