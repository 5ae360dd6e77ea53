/*
 * Wraps an EasyNetQ bus behind the Dorvolio client interfaces. Connection settings are string
 * properties that accept writes only until initialization; Initialize(action) lets the caller
 * assign them, then locks them, checks the RabbitMQ Windows service, builds a connection string,
 * creates the shared bus and waits for it to connect within the operation timeout. Every Publish,
 * Subscribe and SubscribeAsync overload funnels into one full overload of its kind, which throws
 * NotImplementedException when a topic or exchange is given and otherwise calls the bus.
 * Publishing and subscribing use the bus that Initialize creates, so Initialize must run first,
 * and Dispose releases that bus.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Dorvolio.Core;
using Dorvolio.Core.Interfaces;
using EasyNetQ;

namespace Dorvolio.EasyNetQ.Connector
{
    public class EasyNetQClient : IDorvolioClient
    {
        #region IDorvolioProperties implementation

        /// <summary>
        /// Starts true and is set false at the start of the private Initialize, after which every
        /// property setter throws InvalidOperationException; nothing sets it back, so settings stay
        /// frozen for the object's lifetime.
        /// </summary>
        private bool _canInitialize = true;

        public string BrokerType { get { return "EasyNetQ version 0.40"; } }

        private string _BrokerHost = "localhost";
        /// <summary>
        /// Becomes the host= entry of the connection string built in Initialize.
        /// </summary>
        public string BrokerHost
        {
            get { return _BrokerHost; }
            set
            {
                if (_canInitialize)
                    _BrokerHost = value;
                else
                    throw new InvalidOperationException("Properties can only be assigned prior to initialization.");
            }
        }

        /// <summary>
        /// Appends the domain only when it is not blank, so host "web01" with domain "corp.local"
        /// gives "web01.corp.local", and with no domain just "web01".
        /// </summary>
        private string GetLocalhostFqdn
        {
            get
            {
                IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
                string result = properties.HostName;
                if (!string.IsNullOrWhiteSpace(properties.DomainName)) result += "." + properties.DomainName;
                return result;
            }
        }

        private string _Namespace = "/";
        /// <summary>
        /// Becomes virtualHost= in the connection string; the default "/" is the RabbitMQ default
        /// virtual host.
        /// </summary>
        public string Namespace
        {
            get { return _Namespace; }
            set
            {
                if (_canInitialize)
                    _Namespace = value;
                else
                    throw new InvalidOperationException("Properties can only be assigned prior to initialization.");
            }
        }

        private string _ManagementPort = "15672";
        public string ManagementPort
        {
            get { return _ManagementPort; }
            set
            {
                if (_canInitialize)
                    _ManagementPort = value;
                else
                    throw new InvalidOperationException("Properties can only be assigned prior to initialization.");
            }
        }

        private string _MessagingPort = "5672";
        /// <summary>
        /// Becomes port= in the connection string, the AMQP port rather than the management port.
        /// </summary>
        public string MessagingPort
        {
            get { return _MessagingPort; }
            set
            {
                if (_canInitialize)
                    _MessagingPort = value;
                else
                    throw new InvalidOperationException("Properties can only be assigned prior to initialization.");
            }
        }

        private string _UserId = string.Empty;
        /// <summary>
        /// UserId and Password are inserted into the connection string as given, so an empty
        /// default yields "username=;password=".
        /// </summary>
        public string UserId
        {
            get { return _UserId; }
            set
            {
                if (_canInitialize)
                    _UserId = value;
                else
                    throw new InvalidOperationException("Properties can only be assigned prior to initialization.");
            }
        }

        private string _Password = string.Empty;
        public string Password
        {
            get { return _Password; }
            set
            {
                if (_canInitialize)
                    _Password = value;
                else
                    throw new InvalidOperationException("Properties can only be assigned prior to initialization.");
            }
        }

        private string _OperationTimeout = "00:01:00";
        /// <summary>
        /// Accepted either as whole seconds ("60") or as TimeSpan text ("00:01:00"); Initialize
        /// decides which by trying an integer parse first.
        /// </summary>
        public string OperationTimeout
        {
            get { return _OperationTimeout; }
            set
            {
                if (_canInitialize)
                    _OperationTimeout = value;
                else
                    throw new InvalidOperationException("Properties can only be assigned prior to initialization.");
            }
        }

        #endregion
        #region IDorvolioPublisher implementation

        public void Publish<T>(T message)
            where T : class
        {
            // The cast picks the dictionary overload, since a bare null would match both the
            // string-topic and dictionary overloads.
            Publish<T>(message, (IDictionary<string, object>)null);
        }

        public void Publish<T>(T message, string headerKey, object headerValue)
            where T : class
        {
            // The single header is turned into a pair and then into a one-entry dictionary by the
            // next overload.
            Publish<T>(message, new KeyValuePair<string, object>(headerKey, headerValue));
        }

        public void Publish<T>(T message, KeyValuePair<string, object> header)
            where T : class
        {
            IDictionary<string, object> headers = new Dictionary<string, object>()
            {
                { header.Key, header.Value }
            };
            Publish<T>(message, headers);
        }

        public void Publish<T>(T message, IDictionary<string, object> headers)
            where T : class
        {
            // Passing a null topic keeps the final overload from throwing.
            Publish<T>(message, headers, null);
        }

        // Not supported
        public void Publish<T>(T message, string topic)
            where T : class
        {
            // Any non-null topic reaches the final overload and makes it throw
            // NotImplementedException.
            Publish<T>(message, (IDictionary<string, object>)null, topic);
        }

        // Not supported
        public void Publish<T>(T message, string headerKey, object headerValue, string topic)
            where T : class
        {
            Publish<T>(message, new KeyValuePair<string, object>(headerKey, headerValue), topic);
        }

        // Not supported
        public void Publish<T>(T message, KeyValuePair<string, object> header, string topic)
            where T : class
        {
            // Wraps the one header in a dictionary so all header forms reach the same code path.
            IDictionary<string, object> headers = new Dictionary<string, object>()
            {
                { header.Key, header.Value }
            };
            Publish<T>(message, headers, topic);
        }

        // BEWARE: The EasyNetQ client does not support the specification of an destination Exchange on a per-publish basis.  The property must be
        //         specified on the INBOUND message in order for the EasyNetQ client to direct the message to the destination Exchage!
        public void Publish<T>(T message, IDictionary<string, object> headers, string topic)
            where T : class
        {
            // The EasyNetQ client does not support the specification of an destination Exchange on a per-publish basis.  The property must be
            // specified on the INBOUND message in order for the EasyNetQ client to direct the message to the destination Exchage!
            if (topic != null)
                throw new NotImplementedException("EasyNetQ does not support publishing to a specified Exchange. The Exchange name is auto-generated via a coded naming convention derived from the type name of the message being published.");

            try
            {
                // Null or empty headers mean a plain publish with no topic.
                if (headers == null || headers.Count < 1)
                {
                    bus.Publish<T>(message);
                }
                else
                {
                    // An "AgencyCode" entry reaches EasyNetQ as the topic that routes the message;
                    // without one the message goes without a topic. Any other keys are ignored.
                    object agencyCode;
                    // For example, headers {"AgencyCode": 42} publish with topic "42", while
                    // {"Region": "x"} publishes with no topic.
                    if (headers.TryGetValue("AgencyCode", out agencyCode))
                        bus.Publish<T>(message, agencyCode.ToString());
                    else
                        bus.Publish<T>(message);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion
        #region IDorvolioSubscriber implementation

        public void Subscribe<T>(string queue, Action<T> handler)
            where T : class
         {
             // The null topic lets the full overload skip its NotImplementedException check.
             Subscribe<T>(null, queue, handler);
         }

        public void Subscribe<T>(string queue, RuleBinding filter, Action<T> handler)
            where T : class
        {
            Subscribe<T>(null, queue, filter, handler);
        }

        public void Subscribe<T>(string queue, IEnumerable<RuleBinding> filter, Action<T> handler)
            where T : class
        {
            Subscribe<T>(null, queue, filter, handler);
        }

        // Not supported
        public void Subscribe<T>(string topic, string queue, Action<T> handler)
            where T : class
        {
            // A match-all filter is built only to fill the parameter; the full overload does not
            // use any filter.
            RuleBinding filter = RuleBinding.Create(RuleBinding.MatchAll);
            Subscribe<T>(topic, queue, filter, handler);
        }

        // Not supported
        public void Subscribe<T>(string topic, string queue, RuleBinding filter, Action<T> handler)
             where T : class
        {
            // The EasyNetQ client does not support the specification of an source Exchange on a per-subscription basis.  The property must be
            // specified on the INBOUND message in order for the EasyNetQ client to receive callbacks for that Exchange in addition to the queue name.
            if (topic != null)
                throw new NotImplementedException("EasyNetQ does not support subscribing to a specified Exchange. The Exchange name is auto-generated via a coded naming convention derived from the type name of the message being subscribed to.");

            // The queue argument goes to EasyNetQ as the subscription id, so subscribers that
            // share it and the message type share one queue.
            bus.Subscribe<T>(queue, handler);
        }

        // Not supported
        public void Subscribe<T>(string topic, string queue, IEnumerable<RuleBinding> filter, Action<T> handler)
           where T : class
        {
            // The filter is not applied, as in the single-rule overload.
            Subscribe<T>(topic, queue, RuleBinding.Create(RuleBinding.MatchAll), handler);
        }

        public void SubscribeAsync<T>(string subscriptionQueue, Func<T, Task> handler)
        {
            // A null exchange routes to the full overload without triggering its exception.
            SubscribeAsync<T>(null, subscriptionQueue, handler);
        }

        public void SubscribeAsync<T>(string subscriptionQueue, RuleBinding filter, Func<T, Task> handler)
        {
            SubscribeAsync<T>(null, subscriptionQueue, filter, handler);
        }

        public void SubscribeAsync<T>(string subscriptionQueue, IEnumerable<RuleBinding> filter, Func<T, Task> handler)
        {
            SubscribeAsync<T>(null, subscriptionQueue, filter, handler);
        }

        // Not supported
        public void SubscribeAsync<T>(string topicExchange, string subscriptionQueue, Func<T, Task> handler)
        {
            // As with Subscribe, a non-null exchange makes the full overload throw.
            SubscribeAsync<T>(topicExchange, subscriptionQueue, RuleBinding.Create(RuleBinding.MatchAll), handler);
        }

        // Not supported
        public void SubscribeAsync<T>(string topicExchange, string subscriptionQueue, RuleBinding filter, Func<T, Task> handler)
        {
            // Same rule as Subscribe: only a null exchange is accepted, and subscriptionQueue
            // becomes the EasyNetQ subscription id.
            if (topicExchange != null)
                throw new NotImplementedException("EasyNetQ does not support subscribing to a specified Exchange. The Exchange name is auto-generated via a coded naming convention derived from the type name of the message being subscribed to.");

            // As in Subscribe, the filter is not applied.
            bus.SubscribeAsync<T>(subscriptionQueue, handler);
        }

        // Not supported
        public void SubscribeAsync<T>(string topicExchange, string subscriptionQueue, IEnumerable<RuleBinding> filter, Func<T, Task> handler)
        {
            // The filter list is replaced by a match-all rule because no filter reaches the bus.
            SubscribeAsync<T>(topicExchange, subscriptionQueue, RuleBinding.Create(RuleBinding.MatchAll), handler);
        }

        #endregion

        #region IDorvolioInitializer implementation

        /// <summary>
        /// The service name checked before the bus is created.
        /// </summary>
        public static string BusWindowsServiceName { get { return "RabbitMQ"; } }

        /// <summary>
        /// The action receives this object as IDorvolioProperties while setters still work; if the
        /// action throws, the private Initialize never runs and the properties stay writable.
        /// </summary>
        public void Initialize(Action<IDorvolioProperties> action)
        {
            action(this);

            //  Now that we've made our assignments, we won't allow any changes to the properties!
            Initialize();
        }

        /// <summary>
        /// The order matters: settings are locked before the service check, so a failed check
        /// leaves the properties frozen and no bus created.
        /// </summary>
        private void Initialize()
        {
            // Cannot publish properties once initialized.
            _canInitialize = false;

            // Sent as persistentMessages=true so published messages are marked persistent.
            string isPersistentMessage = "true";

            // With the defaults this yields
            // "host=localhost;port=5672;virtualHost=/;username=;password=;requestedHeartbeat=10;persistentMessages=true".
            string connectionString = string.Format("host={0};port={1};virtualHost={2};username={3};password={4};requestedHeartbeat=10;persistentMessages={5}",
                                BrokerHost, MessagingPort, Namespace, UserId, Password, isPersistentMessage);

            // Throws ApplicationException before any bus is created when the service is missing or
            // stopped.
            PerformPreInitializationBusChecks();

            EasyNetQNullLogger logger = new EasyNetQNullLogger();
            // This registration replaces the logger EasyNetQ would otherwise resolve for
            // IEasyNetQLogger. A second Initialize keeps the bus the first one created.
            if (bus == null)
                bus = RabbitHutch.CreateBus(connectionString, sr => sr.Register<IEasyNetQLogger>(log => logger));

            int timeoutSeconds;
            // "60" parses as an integer and gives 60 seconds; "00:01:00" fails the integer parse
            // and goes to TimeSpan.Parse, giving one minute. The integer path keeps "5" as five
            // seconds, where TimeSpan.Parse would read it as five days.
            TimeSpan timeout = Int32.TryParse(OperationTimeout, out timeoutSeconds)
                ? TimeSpan.FromSeconds(timeoutSeconds)
                : TimeSpan.Parse(OperationTimeout);
            // Receives the bus and the parsed timeout after the bus exists, so the check applies
            // to a bus already configured.
            EasyNetQUtil.WaitUntilConnected(bus, timeout);
        }

        #endregion
        #region IDorvolioClient implementation

        #endregion
        #region EasyNetQ specific implementation

        /// <summary>
        /// Shared by all publish and subscribe calls; assigned only once, in the private
        /// Initialize.
        /// </summary>
        private IBus bus = null;

        /// <summary>
        /// The installed check comes first, so a missing service reports "not installed" rather
        /// than "not running".
        /// </summary>
        private void PerformPreInitializationBusChecks()
        {
            if (!WindowsServiceChecker.IsServiceInstalled(BusWindowsServiceName)) throw new ApplicationException(string.Format("{0} Windows service is not installed!", BusWindowsServiceName));
            if (!WindowsServiceChecker.IsServiceRunning(BusWindowsServiceName)) throw new ApplicationException(string.Format("{0} Windows service is not running!", BusWindowsServiceName));
        }

        #endregion

        #region IDisposable implementation

        #region IDisposable Members

        /// <summary>
        /// Does nothing when Initialize never created a bus; the field is not cleared, so a second
        /// Dispose calls the bus's Dispose again.
        /// </summary>
        public void Dispose()
        {
            if (bus != null)
                bus.Dispose();
        }
        #endregion

        #endregion
    }
}
