using System;
using System.Net.NetworkInformation;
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
    /// <summary>
    /// Properties are fixed once Initialize runs. Send and Subscribe need the factory and
    /// configurator that Initialize builds, and both are null until then.
    /// </summary>
    public class AzureServiceBusClient : IDorvolioClient, IDorvolioProperties, IDorvolioInitializer
    {
        /// <summary>
        /// Values used during client Initialization.
        /// DORVOLIO Property values can only be assigned prior to calling Initialize()
        /// i.e. Initialize() freezes all Property Values.
        /// </summary>
        private bool _canInitialize = true;
        /// <summary>
        /// These defaults stand for any property that the Initialize action leaves unassigned.
        /// </summary>
        private string _BrokerHost = "localhost";
        private string _Namespace = "ServiceBusDefaultNamespace";
        /// <summary>
        /// Ports and the timeout are kept as strings and parsed only in Initialize, so a malformed
        /// value is rejected there, not when it is assigned.
        /// </summary>
        private string _ManagementPort = "9355";
        private string _MessagingPort = "9354";
        private string _UserId = string.Empty;
        private string _Password = string.Empty;
        /// <summary>
        /// Parsed with TimeSpan.Parse, so "00:01:00" is one minute.
        /// </summary>
        private string _OperationTimeout = "00:01:00";

        // DORVOLIO must keep a registry of every TopicClient created
        // as a means to cleanly dispose of them when client is disposed.
        // This is not a wise decision and may cause blocking issues in distributed systems.
        private readonly ConcurrentDictionary<string, TopicClient> TopicClients = new ConcurrentDictionary<string, TopicClient>();

        // DORVOLIO must keep a reference to every SubscriptionClient created
        // as a means to cleanly dispose of them when client is disposed.
        // This is not a wise decision and may cause blocking issues in distributed systems.
        private readonly ConcurrentBag<SubscriptionClient> SubscriptionClients = new ConcurrentBag<SubscriptionClient>();

        /// <summary>
        /// An Azure Service Bus MessagingFactory
        /// </summary>
        private MessagingFactory MessagingFactory = null;

        /// <summary>
        /// Azure Service Bus Topology Generator (Namespace Manager)
        /// </summary>
        private TopologyConfigurator TopologyConfigurator = null;

        /// <summary>
        /// The underlying message broker protocol.
        /// </summary>
        public string BrokerType
        {
            get { return "Azure Service Bus version 2.4"; }
        }

        /// <summary>
        /// The host where the message broker servie is to be found.
        /// Defaults to the localhost, which keeps the namespace's cloud endpoint.
        /// </summary>
        public string BrokerHost
        {
            get { return _BrokerHost; }
            set
            {
                // The factory is built from the stored values during Initialize, so assignment
                // after that throws instead of having no effect.
                if (_canInitialize) _BrokerHost = value;
                else throw new InvalidOperationException("Properties can only be assigned prior to initialization.");
            }
        }

        /// <summary>
        /// Host name plus domain: host "node1" in domain "corp.local" gives "node1.corp.local", and
        /// a blank domain leaves just "node1".
        /// </summary>
        private string GetLocalhostFqdn
        {
            get
            {
                IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();
                string fqdn = ipProperties.HostName;
                if (!string.IsNullOrWhiteSpace(ipProperties.DomainName)) fqdn += ("." + ipProperties.DomainName);
                return fqdn;
            }
        }

        /// <summary>
        /// The Namespace in which DORVOLIO will define exchanges and queus to manage topology.
        /// 
        /// Azure ServiceBus does not allow us to define Topics or Subscriptions explicitly,
        /// rather Namespaces map to a variety of Durable and Temporary Topics and 
        /// Subscriptions created during execution.
        /// 
        /// DORVOLIO of the default namespace before the ServiceBus service is deployed.
        /// i.e. Client addesses to unpublized Namespaces will throw exceptions.
        /// </summary>
        public string Namespace
        {
            get { return _Namespace; }
            set
            {
                if (_canInitialize) _Namespace = value;
                else throw new InvalidOperationException("Properties can only be assigned prior to initialization.");
            }
        }

        /// <summary>
        /// Every Azure ServiceBus instance exposes two network ports
        /// One is the local management port
        /// The other is the messaging port
        /// 
        /// The management port is configurable through the ServiceBus console app
        /// </summary>
        public string ManagementPort
        {
            get { return _ManagementPort; }
            set
            {
                if (_canInitialize) _ManagementPort = value;
                else throw new InvalidOperationException("Properties can only be assigned prior to initialization.");
            }
        }

        public string MessagingPort
        {
            get { return _MessagingPort; }
            set
            {
                if (_canInitialize) _MessagingPort = value;
                else throw new InvalidOperationException("Properties can only be assigned prior to initialization.");
            }
        }

        public string UserId
        {
            get { return _UserId; }
            set
            {
                if (_canInitialize) _UserId = value;
                else throw new InvalidOperationException("Properties can only be assigned prior to initialization.");
            }
        }

        public string Password
        {
            get { return _Password; }
            set
            {
                if (_canInitialize) _Password = value;
                else throw new InvalidOperationException("Properties can only be assigned prior to initialization.");
            }
        }

        public string OperationTimeout
        {
            get { return _OperationTimeout; }
            set
            {
                if (_canInitialize) _OperationTimeout = value;
                else throw new InvalidOperationException("Properties can only be assigned prior to initialization.");
            }
        }

        public void Send<T>(String topicPath, T message, IDictionary<string, object> properties)
        {
            // Get or create the TopicClient using a thread safe Dictionary and Delegate.
            TopicClient azureTopicClient;

            // The lock is static, so sends and subscribes across every client in the process run
            // one at a time. Holding it also means the GetOrAdd factory runs at most once per
            // path, so the topic is created before the first TopicClient for that path and never
            // twice from here.
            lock (TopologyConfigurator.ConfiguratorLock)
            {
                azureTopicClient = TopicClients.GetOrAdd(topicPath, (path) => {
                    // CreateTopic takes the same lock again, which is allowed because Monitor
                    // locks are reentrant.
                    this.TopologyConfigurator.CreateTopic(topicPath);
                    return MessagingFactory.CreateTopicClient(topicPath);

                }); // End of lambda

                // The body is serialized from message. Subscribers read it back with GetBody<T>,
                // so both sides must use the same T.
                BrokeredMessage azureMessage = new BrokeredMessage(message);
                if (properties != null)
                {
                    // Add additional Dictionary entries to the BrokeredMessage.
                    // Use these entries to set Rules for Subscribers.
                    foreach (var kvp in properties) azureMessage.Properties.Add(kvp);
                }

                // Waited on, so a send the broker refuses throws here instead of being lost.
                azureTopicClient.SendAsync(azureMessage).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// The topic path is the simple type name, so Publish(new OrderPlaced()) goes to topic
        /// "OrderPlaced". Subscribe&lt;T&gt;(queue) derives the same name, which is what pairs the
        /// two. Types with equal names in different namespaces share one topic.
        /// </summary>
        public void Publish<T>(T message) where T : class
        {
            var defaultExchange = typeof(T).Name;
            Send(defaultExchange, message, null);
        }

        public void Publish<T>(T message, string headerKey, object headerValue) where T : class
        {
            Publish(message, headerKey, headerValue, typeof(T).Name);
        }

        public void Publish<T>(T message, KeyValuePair<string, object> header) where T : class
        {
            Publish(message, header, typeof(T).Name);
        }

        public void Publish<T>(T message, IDictionary<string, object> headers) where T : class
        {
            Send(typeof(T).Name, message, headers);
        }

        public void Publish<T>(T message, string topicExchange) where T : class
        {
            Send(topicExchange, message, null);
        }

        public void Publish<T>(T message, string headerKey, object headerValue, string topicExchange) where T : class
        {
            Publish(message, new KeyValuePair<string, object>(headerKey, headerValue), topicExchange);
        }

        public void Publish<T>(T message, KeyValuePair<string, object> header, string topicExchange) where T : class
        {
            Send(topicExchange, message, new Dictionary<string, object> { { header.Key, header.Value } });
        }

        public void Publish<T>(T message, IDictionary<string, object> headers, string topicExchange) where T : class
        {
            Send(topicExchange, message, headers);
        }

        /// <summary>
        /// DisposeTopicClients()
        /// 
        /// DORVOLIO keeps a reference to every TopicClient created.
        /// During client disposal, dispose all TopicClients gracefully.
        /// </summary>
        private void DisposeTopicClients()
        {
            // Close every TopicClient so the client's Dispose() will not throw.
            foreach (var topicClient in TopicClients.Values) { topicClient.Close(); }
            TopicClients.Clear();
        }

        public void Subscribe<T>(string subscriptionQueue, Action<T> handler) where T : class
        {
            var defaultExchange = typeof(T).Name;
            Subscribe(defaultExchange, subscriptionQueue, handler);
        }

        public void Subscribe<T>(string subscriptionQueue, RuleBinding filter, Action<T> handler) where T : class
        {
            Subscribe(typeof(T).Name, subscriptionQueue, filter, handler);
        }

        public void Subscribe<T>(string subscriptionQueue, IEnumerable<RuleBinding> filter, Action<T> handler) where T : class
        {
            Subscribe(typeof(T).Name, subscriptionQueue, filter, handler);
        }

        public void Subscribe<T>(string topicExchange, string subscriptionQueue, Action<T> handler) where T : class
        {
            // Uses the "$Default" rule name with RuleBinding.MatchAll as its filter string.
            var filter = AzureRuleBinding.Create(AzureRuleBinding.DefaultName, AzureRuleBinding.MatchAll);
            Subscribe(topicExchange, subscriptionQueue, filter, handler);
        }

        /// <summary>
        /// Namespaces map to Topic Exchanges
        /// Subscriptions map to Queues
        /// Azure Service Bus Message Filter (Rules) are authored with SQL
        /// 
        /// Both Rules and Filters are optional in the Azure Service Bus 
        /// If no Filter is provided, a default filter, which matches all Events is applied 
        /// and the subscriber with be notified of every event (i.e. all "Truths")
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="topicExchange"></param>
        /// <param name="subscriptionQueue"></param>
        /// <param name="filter"></param>
        /// <param name="handler"></param>
        public void Subscribe<T>(string topicExchange, string subscriptionQueue, RuleBinding filter, Action<T> handler) where T : class
        {
            // filter must not be null. Its filter string takes effect only when the subscription
            // is first created, and an existing subscription keeps the rule it already has.
            lock (TopologyConfigurator.ConfiguratorLock)
            {
                var sqlFilterString           = filter.FilterString;
                var azureSubscriptionClient   = MessagingFactory.CreateSubscriptionClient(topicExchange, subscriptionQueue);
                // The topic and subscription are created before OnMessage starts pulling messages
                // from them.
                this.TopologyConfigurator.CreateTopicAndSubscription(topicExchange, subscriptionQueue, sqlFilterString);
                // AutoComplete completes each message after the handler returns, and a handler
                // exception abandons the message for redelivery. MaxConcurrentCalls = 1 hands over
                // one message at a time per subscription, so the handler needs no locking for that
                // subscription alone.
                var onMessageOptions          = new OnMessageOptions { AutoComplete = true, MaxConcurrentCalls = 1 };
                azureSubscriptionClient.OnMessage(
                    msg => handler.Invoke(msg.GetBody<T>()), onMessageOptions);
                // Kept so that Dispose can close it, which stops its message pump.
                SubscriptionClients.Add(azureSubscriptionClient);
            }
        }

        public void Subscribe<T>(string topicExchange, string subscriptionQueue, IEnumerable<RuleBinding> filter, Action<T> handler) where T : class
        {
            Subscribe(topicExchange, subscriptionQueue, AnyOf(filter), handler);
        }

        public void SubscribeAsync<T>(string subscriptionQueue, Func<T, Task> handler)
        {
            SubscribeAsync(typeof(T).Name, subscriptionQueue, handler);
        }

        public void SubscribeAsync<T>(string subscriptionQueue, RuleBinding filter, Func<T, Task> handler)
        {
            SubscribeAsync(typeof(T).Name, subscriptionQueue, filter, handler);
        }

        public void SubscribeAsync<T>(string subscriptionQueue, IEnumerable<RuleBinding> filter, Func<T, Task> handler)
        {
            SubscribeAsync(typeof(T).Name, subscriptionQueue, filter, handler);
        }

        public void SubscribeAsync<T>(string topicExchange, string subscriptionQueue, Func<T, Task> handler)
        {
            SubscribeAsync(topicExchange, subscriptionQueue, AzureRuleBinding.Create(AzureRuleBinding.DefaultName, AzureRuleBinding.MatchAll), handler);
        }

        public void SubscribeAsync<T>(string topicExchange, string subscriptionQueue, RuleBinding filter, Func<T, Task> handler)
        {
            lock (TopologyConfigurator.ConfiguratorLock)
            {
                var azureSubscriptionClient   = MessagingFactory.CreateSubscriptionClient(topicExchange, subscriptionQueue);
                this.TopologyConfigurator.CreateTopicAndSubscription(topicExchange, subscriptionQueue, filter.FilterString);
                // The message is completed once the handler's task has ended.
                var onMessageOptions          = new OnMessageOptions { AutoComplete = true, MaxConcurrentCalls = 1 };
                azureSubscriptionClient.OnMessageAsync(
                    msg => handler.Invoke(msg.GetBody<T>()), onMessageOptions);
                SubscriptionClients.Add(azureSubscriptionClient);
            }
        }

        public void SubscribeAsync<T>(string topicExchange, string subscriptionQueue, IEnumerable<RuleBinding> filter, Func<T, Task> handler)
        {
            SubscribeAsync(topicExchange, subscriptionQueue, AnyOf(filter), handler);
        }

        /// <summary>
        /// Several rules make one, which takes a message any of them takes: "(a) OR (b)".
        /// </summary>
        private static RuleBinding AnyOf(IEnumerable<RuleBinding> filter)
        {
            return AzureRuleBinding.Create(AzureRuleBinding.DefaultName, String.Join(" OR ", filter.Select(rule => "(" + rule.FilterString + ")")));
        }

        private void DisposeSubscriptionClients()
        {
            // Drains the bag so every client is taken and closed once, skipping clients that are
            // already closed.
            while (!SubscriptionClients.IsEmpty) 
            { 
                SubscriptionClient sc = null; 
                SubscriptionClients.TryTake(out sc);
                if (!sc.IsClosed) sc.Close();
            }            
        }

        /// <summary>
        /// Initialize() which takes no arguments is the client's executive function.
        /// </summary>
        private void Initialize()
        {
            // Cleared first, so setters throw from here on, even if a parse below fails and leaves
            // the client without a factory.
            _canInitialize = false;

            var serviceBuilder = new ServiceBusConnectionStringBuilder();
            serviceBuilder.OperationTimeout = TimeSpan.Parse(OperationTimeout);
            // Int32.Parse and TimeSpan.Parse throw FormatException on malformed text and
            // OverflowException on out-of-range numbers.
            serviceBuilder.ManagementPort   = Int32.Parse(ManagementPort);
            serviceBuilder.RuntimePort      = Int32.Parse(MessagingPort);
            serviceBuilder.SharedSecretIssuerName    = UserId;
            serviceBuilder.SharedSecretIssuerSecret  = Password;

            // The default host, localhost, keeps the namespace's cloud endpoint; an assigned host is
            // reached on the messaging port, with the namespace as its path.
            var endpoint = BrokerHost == "localhost"
                ? new UriBuilder { Scheme = "sb", Host = String.Format("{0}.servicebus.windows.net", Namespace) }
                : new UriBuilder { Scheme = "sb", Host = BrokerHost, Port = Int32.Parse(MessagingPort), Path = Namespace };
            serviceBuilder.Endpoints.Add(endpoint.Uri);

            // Messaging and management share one connection string, so both reach the same
            // namespace with the same credentials. A second Initialize keeps the ones the first built.
            if (MessagingFactory == null) MessagingFactory = MessagingFactory.CreateFromConnectionString(serviceBuilder.ToString());
            if (this.TopologyConfigurator == null) this.TopologyConfigurator = TopologyConfigurator.Create(NamespaceManager.CreateFromConnectionString(serviceBuilder.ToString()));
        }

        public void Initialize(Action<IDorvolioProperties> action)
        {
            // The action receives this client and may assign properties. A second Initialize call
            // throws as soon as its action assigns one.
            action.Invoke(this);
            Initialize();
        }

        /// <summary>
        ///  IDisposable applies to the client
        /// </summary>
        public void Dispose()
        {
            // Clients are closed before the factory that created them. Before Initialize nothing
            // is registered, and the null checks skip the rest.
            DisposeTopicClients();
            DisposeSubscriptionClients();
            if (MessagingFactory != null && !MessagingFactory.IsClosed) MessagingFactory.Close();
            MessagingFactory = null;
            if (this.TopologyConfigurator != null) this.TopologyConfigurator.Dispose();
            this.TopologyConfigurator = null;
        }
    }
}
