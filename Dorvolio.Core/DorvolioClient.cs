namespace Dorvolio.Core
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading.Tasks;

    using Autofac;
    using Dorvolio.Core.Interfaces;

    /// <summary>
    /// Facade that loads every broker connector, picks one by DorvolioClientType, and forwards each
    /// call unchanged to it, so behaviour on null or bad arguments is the connector's.
    /// </summary>
    public class DorvolioClient : IDorvolioClient
    {
        /// <summary>
        /// The inner dependency
        /// </summary>
        private IDorvolioClient InnerClient = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="DorvolioClient"/> class.
        /// </summary>
        /// <param name="clientType">Type of the client.</param>
        public DorvolioClient(DorvolioClientType clientType)
        {
            ////Loading the Dependencies
            var builder = new ContainerBuilder();

            // Assembly.LoadFrom resolves the relative path against the current working directory,
            // not the application folder, so starting the process elsewhere makes the constructor
            // throw before any broker is chosen.
            builder.RegisterAssemblyTypes(Assembly.LoadFrom(@".\DorvolioDependencies\Connectors\AzureServiceBusServer11\Dorvolio.AzureServiceBusServer.Connector.dll")).AssignableTo<IDorvolioClient>()
                .Named<IDorvolioClient>(Enum.GetName(typeof(DorvolioClientType), DorvolioClientType.AzureServiceBusServer11))
                .OwnedByLifetimeScope();

            // All three connector assemblies are loaded whatever clientType is, so a missing or
            // broken one fails construction even when a different broker is wanted.
            builder.RegisterAssemblyTypes(Assembly.LoadFrom(@".\DorvolioDependencies\Connectors\AzureServiceBusService24\Dorvolio.AzureServiceBusService.Connector.dll")).AssignableTo<IDorvolioClient>()
                .Named<IDorvolioClient>(Enum.GetName(typeof(DorvolioClientType), DorvolioClientType.AzureServiceBusService24))
                .OwnedByLifetimeScope();

            // The registration name is the enum member name, so renaming a member in
            // DorvolioClientType without changing the lookup below leaves that connector unreachable.
            builder.RegisterAssemblyTypes(Assembly.LoadFrom(@".\DorvolioDependencies\Connectors\EasyNetQ40\Dorvolio.EasyNetQ.Connector.dll")).AssignableTo<IDorvolioClient>()
                .Named<IDorvolioClient>(Enum.GetName(typeof(DorvolioClientType), DorvolioClientType.EasyNetQ40))
                .OwnedByLifetimeScope();

            // The container is a local and is never disposed; with OwnedByLifetimeScope the
            // resolved client stays tied to this container's root scope, and only Dispose below
            // releases the broker connection.
            var container = builder.Build();

            ////Initializing the Dependency Interface
            this.InnerClient = container.ResolveNamed<IDorvolioClient>(Enum.GetName(typeof(DorvolioClientType), clientType));
        }

        /// <summary>
        /// Gets the type of the broker including the version e.g "Azure Service Bus version 1.1"
        /// </summary>
        /// <value>
        /// The type of the broker.
        /// </value>
        public string BrokerType
        {
            // Every member reads or writes the inner connector, which is set once in the
            // constructor, so a failed construction leaves no usable instance.
            get { return this.InnerClient.BrokerType; }
        }

        /// <summary>
        /// Gets or sets the broker host.
        /// </summary>
        /// <value>
        /// The broker host.
        /// </value>
        public string BrokerHost
        {
            // Settings are stored only in the connector; this class keeps no copy of its own.
            get
            {
                return this.InnerClient.BrokerHost;
            }

            // Settings are plain strings forwarded as given; any parsing of ports or timeouts
            // happens inside the connector.
            set
            {
                this.InnerClient.BrokerHost = value;
            }
        }

        /// <summary>
        /// Gets or sets the namespace.
        /// </summary>
        /// <value>
        /// The namespace.
        /// </value>
        public string Namespace
        {
            get
            {
                return this.InnerClient.Namespace;
            }

            set
            {
                this.InnerClient.Namespace = value;
            }
        }

        /// <summary>
        /// Gets or sets the management port.
        /// </summary>
        /// <value>
        /// The management port.
        /// </value>
        public string ManagementPort
        {
            get
            {
                return this.InnerClient.ManagementPort;
            }

            set
            {
                this.InnerClient.ManagementPort = value;
            }
        }

        /// <summary>
        /// Gets or sets the messaging port.
        /// </summary>
        /// <value>
        /// The messaging port.
        /// </value>
        public string MessagingPort
        {
            get
            {
                return this.InnerClient.MessagingPort;
            }

            set
            {
                this.InnerClient.MessagingPort = value;
            }
        }

        /// <summary>
        /// Gets or sets the user id.
        /// </summary>
        /// <value>
        /// The user id.
        /// </value>
        public string UserId
        {
            get
            {
                return this.InnerClient.UserId;
            }

            set
            {
                this.InnerClient.UserId = value;
            }
        }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        public string Password
        {
            get
            {
                return this.InnerClient.Password;
            }

            set
            {
                this.InnerClient.Password = value;
            }
        }

        /// <summary>
        /// Gets or sets the operation timeout.
        /// </summary>
        /// <value>
        /// The operation timeout.
        /// </value>
        public string OperationTimeout
        {
            get
            {
                return this.InnerClient.OperationTimeout;
            }

            set
            {
                this.InnerClient.OperationTimeout = value;
            }
        }

        /// <summary>
        /// Defines the initialization routines for broker;
        /// e.g Create and initialize Topics, Exchanges, Queues and other broker specific resources.
        /// </summary>
        /// <param name="action">The action.</param>
        public void Initialize(Action<IDorvolioProperties> action)
        {
            // The action is handed to the connector, which chooses when to invoke it and with
            // which IDorvolioProperties instance.
            this.InnerClient.Initialize(action);
        }

        /// <summary>
        /// Enables publishing of a message to a specified broker.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Publish<T>(T message) where T : class
        {
            // Every Publish overload maps one to one onto the same overload of the connector;
            // header and topic handling is left to it.
            this.InnerClient.Publish<T>(message);
        }

        /// <summary>
        /// Enables publishing of a message with header key and value pair to a specified broker.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="headerKey">The header key.</param>
        /// <param name="headerValue">The header value.</param>
        public void Publish<T>(T message, string headerKey, object headerValue) where T : class
        {
            this.InnerClient.Publish<T>(message, headerKey, headerValue);
        }

        /// <summary>
        /// Enables publishing of a message with header key-value pair to a specified broker.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="header">The header.</param>
        public void Publish<T>(T message, KeyValuePair<string, object> header) where T : class
        {
            this.InnerClient.Publish<T>(message, header);
        }

        /// <summary>
        /// Enables publishing of a message with dictionary of header key-value pairs to a specified broker.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="headers">The headers.</param>
        public void Publish<T>(T message, IDictionary<string, object> headers) where T : class
        {
            this.InnerClient.Publish<T>(message, headers);
        }

        /// <summary>
        ///Enables publishing of a message to a specified topic/exchange of a broker.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="topicExchange">The topicExchange.</param>
        public void Publish<T>(T message, string topicExchange) where T : class
        {
            this.InnerClient.Publish<T>(message, topicExchange);
        }

        /// <summary>
        /// Enables publishing of a message with header key and value pair to a specified topic/exchange of a broker.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="headerKey">The header key.</param>
        /// <param name="headerValue">The header value.</param>
        /// <param name="topicExchange">The topicExchange.</param>
        public void Publish<T>(T message, string headerKey, object headerValue, string topicExchange) where T : class
        {
            this.InnerClient.Publish<T>(message, headerKey, headerValue, topicExchange);
        }

        /// <summary>
        /// Enables publishing of a message with header key-value pair to a specified topic/exchange of a broker.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="header">The header key value pair.</param>
        /// <param name="topicExchange">The topicExchange.</param>
        public void Publish<T>(T message, KeyValuePair<string, object> header, string topicExchange) where T : class
        {
            this.InnerClient.Publish<T>(message, header, topicExchange);
        }

        /// <summary>
        /// Enables publishing of a message with dictionary of header key-value pairs to a specified topic/exchange of a broker.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="headers">The headers.</param>
        /// <param name="topicExchange">The topicExchange.</param>
        public void Publish<T>(T message, IDictionary<string, object> headers, string topicExchange) where T : class
        {
            this.InnerClient.Publish<T>(message, headers, topicExchange);
        }

        /// <summary>
        /// Enables synchronous subscription to a queue to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="handler">The handler.</param>
        public void Subscribe<T>(string subscriptionQueue, Action<T> handler) where T : class
        {
            // Every Subscribe and SubscribeAsync overload is forwarded with its arguments in the
            // same order; the argument order differs by overload, so topicExchange comes first
            // only in the overloads that take it.
            this.InnerClient.Subscribe<T>(subscriptionQueue, handler);
        }

        /// <summary>
        /// Enables synchronous subscription to a queue to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="handler">The handler.</param>
        public void Subscribe<T>(string subscriptionQueue, RuleBinding filter, Action<T> handler) where T : class
        {
            this.InnerClient.Subscribe<T>(subscriptionQueue, filter, handler);
        }

        /// <summary>
        /// Enables synchronous subscription to a queue to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="handler">The handler.</param>
        public void Subscribe<T>(string subscriptionQueue, IEnumerable<RuleBinding> filter, Action<T> handler) where T : class
        {
            this.InnerClient.Subscribe<T>(subscriptionQueue, filter, handler);
        }

        /// <summary>
        /// Enables synchronous subscription to a queue of a specified topic/exchange to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="topicExchange">The topic exchange.</param>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="handler">The handler.</param>
        public void Subscribe<T>(string topicExchange, string subscriptionQueue, Action<T> handler) where T : class
        {
            this.InnerClient.Subscribe<T>(topicExchange, subscriptionQueue, handler);
        }

        /// <summary>
        /// Enables synchronous subscription to a queue of a specified topic/exchange to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="topicExchange">The topic exchange.</param>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="handler">The handler.</param>
        public void Subscribe<T>(string topicExchange, string subscriptionQueue, RuleBinding filter, Action<T> handler) where T : class
        {
            this.InnerClient.Subscribe<T>(topicExchange, subscriptionQueue, filter, handler);
        }

        /// <summary>
        /// Enables synchronous subscription to a queue of a specified topic/exchange to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="topicExchange">The topic exchange.</param>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="handler">The handler.</param>
        public void Subscribe<T>(string topicExchange, string subscriptionQueue, IEnumerable<RuleBinding> filter, Action<T> handler) where T : class
        {
            this.InnerClient.Subscribe<T>(topicExchange, subscriptionQueue, filter, handler);
        }

        /// <summary>
        /// Enables asynchronous subscription to a queue to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="handler">The handler.</param>
        public void SubscribeAsync<T>(string subscriptionQueue, Func<T, Task> handler)
        {
            // The async overloads carry no class constraint on T, unlike Subscribe, which matches
            // the interface they implement.
            this.InnerClient.SubscribeAsync<T>(subscriptionQueue, handler);
        }

        /// <summary>
        /// Enables asynchronous subscription to a queue to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="handler">The handler.</param>
        public void SubscribeAsync<T>(string subscriptionQueue, RuleBinding filter, Func<T, Task> handler)
        {
            this.InnerClient.SubscribeAsync<T>(subscriptionQueue, filter, handler);
        }

        /// <summary>
        /// Enables asynchronous subscription to a queue to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="handler">The handler.</param>
        public void SubscribeAsync<T>(string subscriptionQueue, IEnumerable<RuleBinding> filter, Func<T, Task> handler)
        {
            this.InnerClient.SubscribeAsync<T>(subscriptionQueue, filter, handler);
        }

        /// <summary>
        /// Enables asynchronous subscription to a queue of a specified topic/exchange to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="topicExchange">The topic exchange.</param>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="handler">The handler.</param>
        public void SubscribeAsync<T>(string topicExchange, string subscriptionQueue, Func<T, Task> handler)
        {
            this.InnerClient.SubscribeAsync<T>(topicExchange, subscriptionQueue, handler);
        }

        /// <summary>
        /// Enables asynchronous subscription to a queue of a specified topic/exchange to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="topicExchange">The topic exchange.</param>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="handler">The handler.</param>
        public void SubscribeAsync<T>(string topicExchange, string subscriptionQueue, RuleBinding filter, Func<T, Task> handler)
        {
            this.InnerClient.SubscribeAsync<T>(topicExchange, subscriptionQueue, filter, handler);
        }

        /// <summary>
        /// Enables asynchronous subscription to a queue of a specified topic/exchange to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="topicExchange">The topic exchange.</param>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="handler">The handler.</param>
        public void SubscribeAsync<T>(string topicExchange, string subscriptionQueue, IEnumerable<RuleBinding> filter, Func<T, Task> handler)
        {
            this.InnerClient.SubscribeAsync<T>(topicExchange, subscriptionQueue, filter, handler);
        }

        /// <summary>
        /// Disposes connection to a broker.
        /// </summary>
        public void Dispose()
        {
            // Disposes only the connector; the Autofac container built in the constructor is not
            // disposed here.
            this.InnerClient.Dispose();
        }
    }
}
