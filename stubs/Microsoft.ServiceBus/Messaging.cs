// Stand-in for the Azure Service Bus client SDK: the messaging calls of the Dorvolio connectors, over
// the in-process broker of stubs/Microsoft.ServiceBus/Broker.cs.
namespace Microsoft.ServiceBus.Messaging
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Threading;
    using System.Threading.Tasks;

    public class MessagingFactory
    {
        private readonly Broker broker;

        private MessagingFactory(Broker broker)
        {
            this.broker = broker;
        }

        public bool IsClosed { get; private set; }

        public static MessagingFactory CreateFromConnectionString(string connectionString)
        {
            return new MessagingFactory(Broker.ForConnectionString(connectionString));
        }

        public TopicClient CreateTopicClient(string path)
        {
            return new TopicClient(broker, path);
        }

        /// <summary>
        /// The subscription need not exist yet; it is looked up once messages are asked for.
        /// </summary>
        public SubscriptionClient CreateSubscriptionClient(string topicPath, string name)
        {
            return new SubscriptionClient(broker, topicPath, name);
        }

        public void Close()
        {
            // Closing only sets the flag; in the SDK, closing the factory also closes the clients
            // it created.
            IsClosed = true;
        }
    }

    public class TopicClient
    {
        private readonly Broker broker;
        private readonly string path;

        internal TopicClient(Broker broker, string path)
        {
            this.broker = broker;
            this.path = path;
        }

        /// <summary>
        /// Delivers the message before it returns, so sends stay in order; a refusal faults the task.
        /// </summary>
        public Task SendAsync(BrokeredMessage message)
        {
            try
            {
                broker.Send(path, message);
                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// This Close does nothing, so the client goes on sending afterwards; the SDK's client
        /// refuses further sends once it is closed.
        /// </summary>
        public void Close()
        {
        }
    }

    public class OnMessageOptions
    {
        /// <summary>
        /// A message is completed, and so removed, when the callback returns.
        /// </summary>
        public bool AutoComplete { get; set; }

        public int MaxConcurrentCalls { get; set; }
    }

    public class SubscriptionClient
    {
        /// <summary>
        /// A message whose callback throws is delivered again, this many times in all at most.
        /// </summary>
        private const int MaxDeliveryCount = 10;

        private readonly Broker broker;
        private readonly string topicPath;
        private readonly string name;
        private readonly CancellationTokenSource closing = new CancellationTokenSource();

        internal SubscriptionClient(Broker broker, string topicPath, string name)
        {
            this.broker = broker;
            this.topicPath = topicPath;
            this.name = name;
        }

        public bool IsClosed { get; private set; }

        public static string FormatSubscriptionPath(string topicPath, string subscriptionName)
        {
            return topicPath + "/Subscriptions/" + subscriptionName;
        }

        public void OnMessage(Action<BrokeredMessage> callback, OnMessageOptions options)
        {
            OnMessageAsync(message =>
            {
                callback(message);
                return Task.FromResult(0);
            }, options);
        }

        /// <summary>
        /// Hands the subscription's messages to the callback on background threads, at most
        /// MaxConcurrentCalls at a time, until Close; a message is done when its task has ended.
        /// </summary>
        public void OnMessageAsync(Func<BrokeredMessage, Task> callback, OnMessageOptions options)
        {
            Subscription subscription = broker.FindSubscription(topicPath, name);
            if (subscription == null)
                throw new InvalidOperationException(string.Format("The subscription '{0}' does not exist.", FormatSubscriptionPath(topicPath, name)));

            for (int i = 0; i < options.MaxConcurrentCalls; i++)
            {
                new Thread(() =>
                {
                    try
                    {
                        // options.AutoComplete is never read: a message leaves the queue as soon
                        // as a thread takes it and is done when its task ends, whereas with
                        // AutoComplete false the SDK waits for an explicit Complete.
                        foreach (BrokeredMessage message in subscription.Messages.GetConsumingEnumerable(closing.Token))
                        {
                            try
                            {
                                message.DeliveryCount++;
                                callback(message).Wait();
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Trace.WriteLine(string.Format("Message handler failed on [{0}]: {1}", FormatSubscriptionPath(topicPath, name), ex));
                                // After the tenth failed delivery the message is simply dropped;
                                // the service moves it to the subscription's dead-letter queue
                                // instead.
                                if (message.DeliveryCount < MaxDeliveryCount)
                                    subscription.Messages.Add(message);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }) { IsBackground = true }.Start();
            }
        }

        public void Close()
        {
            IsClosed = true;
            closing.Cancel();
        }
    }

    public class BrokeredMessage
    {
        private readonly byte[] body;

        /// <summary>
        /// Serialises the body with DataContractSerializer.
        /// </summary>
        public BrokeredMessage(object serializableObject)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractSerializer(serializableObject.GetType()).WriteObject(stream, serializableObject);
                body = stream.ToArray();
            }
            Properties = new Dictionary<string, object>();
        }

        private BrokeredMessage(byte[] body, IDictionary<string, object> properties)
        {
            this.body = body;
            Properties = new Dictionary<string, object>(properties);
        }

        public IDictionary<string, object> Properties { get; private set; }

        internal int DeliveryCount { get; set; }

        public T GetBody<T>()
        {
            using (var stream = new MemoryStream(body))
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
        }

        internal BrokeredMessage Copy()
        {
            return new BrokeredMessage(body, Properties);
        }
    }

    public class RuleDescription
    {
        public RuleDescription(string name, SqlFilter filter)
        {
            Name = name;
            Filter = filter;
        }

        public string Name { get; private set; }

        public SqlFilter Filter { get; private set; }
    }

    public class SubscriptionDescription
    {
        internal SubscriptionDescription(string topicPath, string name)
        {
            TopicPath = topicPath;
            Name = name;
        }

        public string TopicPath { get; private set; }

        public string Name { get; private set; }
    }
}
