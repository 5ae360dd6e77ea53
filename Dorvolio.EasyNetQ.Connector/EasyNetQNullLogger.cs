using EasyNetQ;

namespace Dorvolio.EasyNetQ.Connector
{
    /// <summary>
    /// Drops every log line of the bus, so registering it keeps EasyNetQ silent.
    /// </summary>
    public class EasyNetQNullLogger : IEasyNetQLogger
    {
        public void DebugWrite(string format, params object[] args)
        {
        }

        public void InfoWrite(string format, params object[] args)
        {
        }

        public void ErrorWrite(string format, params object[] args)
        {
        }
    }
}
