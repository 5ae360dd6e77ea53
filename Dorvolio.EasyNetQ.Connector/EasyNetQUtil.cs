using System;
using System.Diagnostics;
using System.Threading;
using EasyNetQ;

namespace Dorvolio.EasyNetQ.Connector
{
    public static class EasyNetQUtil
    {
        /// <summary>
        /// Returns once the bus has connected; throws TimeoutException when the time runs out first.
        /// </summary>
        public static void WaitUntilConnected(IBus bus, TimeSpan timeout)
        {
            Stopwatch elapsed = Stopwatch.StartNew();
            while (!bus.IsConnected)
            {
                if (elapsed.Elapsed >= timeout)
                    throw new TimeoutException(string.Format("The bus did not connect within {0}.", timeout));
                Thread.Sleep(100);
            }
        }
    }
}
