/*
 * Connects typed publishers and subscribers to a service bus namespace through one messaging
 * factory and one topology configurator. Callers set the connection properties first. Initialize
 * then freezes them and builds both objects from a single connection string, and Send and every
 * subscribe method need those objects. Publish overloads default the topic to the message type's
 * name and all end in Send, which creates the topic and caches a TopicClient on first use.
 * Subscribe overloads default the topic, use a match-all rule when given no filter, OR-combine
 * filter lists, and end in two methods that create the topic and subscription and start a message
 * pump. Dispose closes all clients, then the factory and configurator.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using Dorvolio.Core;
using Dorvolio.Core.Interfaces;

namespace Dorvolio.AzureServiceBus.Connector
{
    public class AzureServiceBusClient : IDorvolioClient
    {
        /// <summary>
        /// True until Initialize runs, and every property setter below throws
        /// InvalidOperationException once it is false. Settings can therefore change only before
        /// Initialize or inside its callback.
        /// </summary>
        private bool _canInitialize = true;
        private string _BrokerHost = "localhost";
        private string _Namespace = "ServiceBusDefaultNamespace";
        private string _ManagementPort = "9355";
        private string _MessagingPort = "9354";
        private string _UserId = String.Empty;
        private string _Password = String.Empty;
        /// <summary>
        /// Kept as text and parsed by TimeSpan.Parse only in Initialize, so a malformed value fails
        /// there and not when assigned; the default reads "00:01:00".
        /// </summary>
        private string _OperationTimeout = TimeSpan.FromMinutes(1).ToString();

        /// <summary>
        /// Holds one TopicClient per topic path. Send fills it on first use of a path and Dispose
        /// empties it.
        /// </summary>
        private readonly ConcurrentDictionary<string, TopicClient> TopicClients = new ConcurrentDictionary<string, TopicClient>();
        /// <summary>
        /// Holds every subscription client the subscribe methods register, so that Dispose can
        /// close each one.
        /// </summary>
        private readonly ConcurrentBag<SubscriptionClient> SubscriptionClients = new ConcurrentBag<SubscriptionClient>();

        /// <summary>
        /// Both stay null until Initialize assigns them, and Send and the subscribe methods depend
        /// on them.
        /// </summary>
        private MessagingFactory MessagingFactory = null;
        private TopologyConfigurator TopologyConfigurator = null;

        #region IDorvolioProperties Interface Members

        public string BrokerType
        {
            get
            {
                return "Azure Service Bus version 1.1";
            }
        }

        /// <summary>
        /// Initialize replaces the value "localhost" with this machine's fully qualified name
        /// before building the endpoints.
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
        /// Appends the domain only when one is set: host "srv01" in domain "corp.local" gives
        /// "srv01.corp.local", and with no domain the result is just "srv01".
        /// </summary>
        private string GetLocalhostFqdn
        {
            get
            {
                System.Net.NetworkInformation.IPGlobalProperties ipp = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
                string hostName = ipp.HostName;
                if (!String.IsNullOrWhiteSpace(ipp.DomainName))
                    hostName = hostName + "." + ipp.DomainName;
                return hostName;
            }
        }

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

        /// <summary>
        /// Parsed to int in Initialize and used twice: as the builder's ManagementPort and as the
        /// port of the https STS endpoint.
        /// </summary>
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

        /// <summary>
        /// Parsed to int in Initialize and used twice: as the RuntimePort and as the port of the sb
        /// endpoint.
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

        /// <summary>
        /// While this is empty, Initialize puts no OAuth credentials into the connection string and
        /// ignores Password.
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

        /// <summary>
        /// The whole method runs under the configurator's lock, so topic creation, client creation
        /// and sending are serialized with each other and with the subscribe methods on this
        /// instance. The GetOrAdd factory runs only for a path not yet cached, and it creates the
        /// topic on the broker before opening its client.
        /// </summary>
        public void Send<T>(string topicPath, T message, IDictionary<string, object> properties)
        {
            lock (TopologyConfigurator.ConfiguratorLock)
            {
                TopicClient topicClient = TopicClients.GetOrAdd(topicPath, (path) =>
                {
                    TopologyConfigurator.CreateTopic(topicPath);
                    return MessagingFactory.CreateTopicClient(topicPath);
                });

                // Subscribers read the body back with GetBody<T>, so the subscribing type must
                // match what was published. With null properties the message carries no
                // application properties.
                BrokeredMessage brokeredMessage = new BrokeredMessage(message);
                if (properties != null)
                {
                    foreach(var item in properties)
                    {
                        brokeredMessage.Properties.Add(item);
                    }
                }

                // Waited on, so a send the broker refuses throws here instead of being lost.
                topicClient.SendAsync(brokeredMessage).GetAwaiter().GetResult();
            }
        }

        #region IDorvolioPublisher Members

        /// <summary>
        /// The topic is the type's simple name: publishing an OrderPlaced goes to topic
        /// "OrderPlaced". The namespace is not part of it, so two types with the same name share a
        /// topic.
        /// </summary>
        public void Publish<T>(T message) where T : class
        {
            string topicExchange = typeof(T).Name;
            Send<T>(topicExchange, message, null);
        }

        public void Publish<T>(T message, string headerKey, object headerValue) where T : class
        {
            Publish<T>(message, headerKey, headerValue, typeof(T).Name);
        }

        public void Publish<T>(T message, KeyValuePair<string, object> header) where T : class
        {
            Publish<T>(message, header, typeof(T).Name);
        }

        public void Publish<T>(T message, IDictionary<string, object> headers) where T : class
        {
            Send<T>(typeof(T).Name, message, headers);
        }

        public void Publish<T>(T message, string topicExchange) where T : class
        {
            Send<T>(topicExchange, message, null);
        }

        public void Publish<T>(T message, string headerKey, object headerValue, string topicExchange) where T : class
        {
            Publish<T>(message, new KeyValuePair<string, object>(headerKey, headerValue), topicExchange);
        }

        /// <summary>
        /// The single header is wrapped in a one-entry dictionary so that Send handles it like any
        /// header set.
        /// </summary>
        public void Publish<T>(T message, KeyValuePair<string, object> header, string topicExchange) where T : class
        {
            Send<T>(topicExchange, message, new Dictionary<string, object>() { { header.Key, header.Value } });
        }

        public void Publish<T>(T message, IDictionary<string, object> headers, string topicExchange) where T : class
        {
            Send<T>(topicExchange, message, headers);
        }

        #endregion

        /// <summary>
        /// Closes each cached client and then clears the cache.
        /// </summary>
        private void DisposeTopicClients()
        {
            foreach (TopicClient topicClient in TopicClients.Values)
            {
                    topicClient.Close();
            }
            TopicClients.Clear();
        }

        #region IDorvolioSubscriber Members

        /// <summary>
        /// Each overload fills in a missing piece and passes on: no topic means the type name, no
        /// filter means a rule named $Default with RuleBinding.MatchAll, and a filter list goes
        /// through AnyOf.
        /// </summary>
        public void Subscribe<T>(string subscriptionQueue, Action<T> handler) where T : class
        {
            string topicExchange = typeof(T).Name;
            Subscribe<T>(topicExchange, subscriptionQueue, handler);
        }

        public void Subscribe<T>(string subscriptionQueue, RuleBinding filter, Action<T> handler) where T : class
        {
            Subscribe<T>(typeof(T).Name, subscriptionQueue, filter, handler);
        }

        public void Subscribe<T>(string subscriptionQueue, IEnumerable<RuleBinding> filter, Action<T> handler) where T : class
        {
            Subscribe<T>(typeof(T).Name, subscriptionQueue, filter, handler);
        }

        public void Subscribe<T>(string topicExchange, string subscriptionQueue, Action<T> handler) where T : class
        {
            RuleBinding filter = AzureRuleBinding.Create(AzureRuleBinding.DefaultName, RuleBinding.MatchAll);
            Subscribe<T>(topicExchange, subscriptionQueue, filter, handler);
        }

        /// <summary>
        /// The topic and subscription are created with the filter string while the lock is held.
        /// The subscription client then gets a pump with AutoComplete and MaxConcurrentCalls = 1,
        /// so this client hands messages to the handler one at a time.
        /// </summary>
        public void Subscribe<T>(string topicExchange, string subscriptionQueue, RuleBinding filter, Action<T> handler) where T : class
        {
            lock (TopologyConfigurator.ConfiguratorLock)
            {
                var filterString = filter.FilterString;

                SubscriptionClient subscriptionClient = MessagingFactory.CreateSubscriptionClient(
                    topicPath: topicExchange,
                    name: subscriptionQueue);

                TopologyConfigurator.CreateTopicAndSubscription(topicExchange, subscriptionQueue, filterString);

                OnMessageOptions onMessageOptions = new OnMessageOptions() { AutoComplete = true, MaxConcurrentCalls = 1 };
                subscriptionClient.OnMessage((msg) =>
                {
                    handler.Invoke(msg.GetBody<T>());
                },
                onMessageOptions);

                // Each call adds a new client and pump, so subscribing twice to the same queue
                // starts two pumps on it.
                SubscriptionClients.Add(subscriptionClient);
            }
        }

        public void Subscribe<T>(string topicExchange, string subscriptionQueue, IEnumerable<RuleBinding> filter, Action<T> handler) where T : class
        {
            Subscribe<T>(topicExchange, subscriptionQueue, AnyOf(filter), handler);
        }

        /// <summary>
        /// These overloads mirror the synchronous Subscribe defaults: the type name as topic, the
        /// match-all $Default rule, and AnyOf for lists.
        /// </summary>
        public void SubscribeAsync<T>(string subscriptionQueue, Func<T, Task> handler)
        {
            SubscribeAsync<T>(typeof(T).Name, subscriptionQueue, handler);
        }

        public void SubscribeAsync<T>(string subscriptionQueue, RuleBinding filter, Func<T, Task> handler)
        {
            SubscribeAsync<T>(typeof(T).Name, subscriptionQueue, filter, handler);
        }

        public void SubscribeAsync<T>(string subscriptionQueue, IEnumerable<RuleBinding> filter, Func<T, Task> handler)
        {
            SubscribeAsync<T>(typeof(T).Name, subscriptionQueue, filter, handler);
        }

        public void SubscribeAsync<T>(string topicExchange, string subscriptionQueue, Func<T, Task> handler)
        {
            SubscribeAsync<T>(topicExchange, subscriptionQueue, AzureRuleBinding.Create(AzureRuleBinding.DefaultName, RuleBinding.MatchAll), handler);
        }

        /// <summary>
        /// Follows the same steps as the synchronous core, but hands the handler's Task to the
        /// pump.
        /// </summary>
        public void SubscribeAsync<T>(string topicExchange, string subscriptionQueue, RuleBinding filter, Func<T, Task> handler)
        {
            lock (TopologyConfigurator.ConfiguratorLock)
            {
                SubscriptionClient subscriptionClient = MessagingFactory.CreateSubscriptionClient(
                    topicPath: topicExchange,
                    name: subscriptionQueue);

                TopologyConfigurator.CreateTopicAndSubscription(topicExchange, subscriptionQueue, filter.FilterString);

                // The message is completed once the handler's task has ended.
                OnMessageOptions onMessageOptions = new OnMessageOptions() { AutoComplete = true, MaxConcurrentCalls = 1 };
                subscriptionClient.OnMessageAsync((msg) => handler.Invoke(msg.GetBody<T>()), onMessageOptions);

                SubscriptionClients.Add(subscriptionClient);
            }
        }

        public void SubscribeAsync<T>(string topicExchange, string subscriptionQueue, IEnumerable<RuleBinding> filter, Func<T, Task> handler)
        {
            SubscribeAsync<T>(topicExchange, subscriptionQueue, AnyOf(filter), handler);
        }

        /// <summary>
        /// One rule that takes a message any of the filters takes: "(a) OR (b)".
        /// </summary>
        private static RuleBinding AnyOf(IEnumerable<RuleBinding> filter)
        {
            // For example, filters "Region = 'EU'" and "Priority > 5" become "(Region = 'EU') OR
            // (Priority > 5)", and a single filter "x" becomes "(x)".
            return AzureRuleBinding.Create(AzureRuleBinding.DefaultName, String.Join(" OR ", filter.Select(rule => "(" + rule.FilterString + ")")));
        }

        #endregion

        /// <summary>
        /// Takes clients out one at a time until the bag is empty and closes any that are still
        /// open.
        /// </summary>
        private void DisposeSubscriptionClients()
        {
            while (!SubscriptionClients.IsEmpty)
            {
                SubscriptionClient subscriptionClient = null;
                SubscriptionClients.TryTake(out subscriptionClient);
                if (!subscriptionClient.IsClosed)
                    subscriptionClient.Close();
            }
        }

        #region IDorvolioInitializer Members

        /// <summary>
        /// The callback receives this object while _canInitialize is still true, so its property
        /// assignments succeed. A later call whose callback sets any property throws, because the
        /// first call froze them.
        /// </summary>
        public void Initialize(Action<IDorvolioProperties> action)
        {
            action(this);
            Initialize();
        }

        private void Initialize()
        {
            // Cleared before any parsing, so the properties stay frozen even when a parse below
            // throws FormatException.
            _canInitialize = false;

            ServiceBusConnectionStringBuilder builder = new ServiceBusConnectionStringBuilder();
            builder.OperationTimeout = TimeSpan.Parse(OperationTimeout);
            builder.ManagementPort = int.Parse(ManagementPort);
            builder.RuntimePort = int.Parse(MessagingPort);
            // NetworkCredential turns the plain password string into the SecureString that the
            // builder expects.
            if (!String.IsNullOrEmpty(UserId))
            {
                builder.OAuthUsername = UserId;
                builder.OAuthPassword = new System.Net.NetworkCredential(UserId, Password).SecurePassword;
            }

            // The default host, localhost, stands for this machine under its full name.
            string host = BrokerHost == "localhost" ? GetLocalhostFqdn : BrokerHost;
            Uri serviceBusUri = new UriBuilder()
            {
                Scheme = "sb",
                Host = host,
                Port = int.Parse(MessagingPort),
                Path = Namespace
            }.Uri;
            builder.Endpoints.Add(serviceBusUri);

            Uri managementUri = new UriBuilder()
            {
                Scheme = Uri.UriSchemeHttps,
                Host = host,
                Port = int.Parse(ManagementPort),
                Path = Namespace
            }.Uri;
            builder.StsEndpoints.Add(managementUri);

            // A second Initialize keeps the factory and configurator that the first one built.
            if (MessagingFactory == null)
                MessagingFactory = MessagingFactory.CreateFromConnectionString(builder.ToString());

            // The configurator wraps a NamespaceManager built from the same connection string, and
            // Send and the subscribe methods use it to create topics and subscriptions.
            if (TopologyConfigurator == null)
                TopologyConfigurator = TopologyConfigurator.Create(NamespaceManager.CreateFromConnectionString(builder.ToString()));
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Closes clients before the factory that created them, then the configurator. The fields
        /// are set back to null, so a later Initialize would build new objects from the frozen
        /// settings. A second Dispose finds empty collections and null fields.
        /// </summary>
        public void Dispose()
        {
            DisposeTopicClients();
            DisposeSubscriptionClients();

            if (MessagingFactory != null && !MessagingFactory.IsClosed)
                MessagingFactory.Close();
            MessagingFactory = null;

            if (TopologyConfigurator != null)
                TopologyConfigurator.Dispose();
            TopologyConfigurator = null;
        }

        #endregion
    }
}
