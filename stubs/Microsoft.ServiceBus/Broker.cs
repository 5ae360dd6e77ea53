// Stand-in for the Azure Service Bus service: one in-process broker whose namespaces are kept apart by
// the connection string's endpoint. Topics hold subscriptions; each subscription has one rule and its
// own queue of messages.
namespace Microsoft.ServiceBus.Messaging
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    internal class Broker
    {
        /// <summary>
        /// Brokers live only in this process's memory, keyed by endpoint, so every topic,
        /// subscription and message is lost when the process ends, unlike the service, which keeps
        /// them.
        /// </summary>
        private static readonly Dictionary<string, Broker> Namespaces = new Dictionary<string, Broker>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, Dictionary<string, Subscription>> topics =
            new Dictionary<string, Dictionary<string, Subscription>>(StringComparer.OrdinalIgnoreCase);

        internal static Broker ForConnectionString(string connectionString)
        {
            string endpoint = Microsoft.ServiceBus.ServiceBusConnectionStringBuilder.Read(connectionString, "Endpoint");
            lock (Namespaces)
            {
                Broker broker;
                if (!Namespaces.TryGetValue(endpoint, out broker))
                    Namespaces.Add(endpoint, broker = new Broker());
                return broker;
            }
        }

        internal bool TopicExists(string topicPath)
        {
            lock (topics)
                return topics.ContainsKey(topicPath);
        }

        internal void CreateTopic(string topicPath)
        {
            lock (topics)
            {
                // Duplicate entities and missing topics or subscriptions throw
                // InvalidOperationException in this stub; the SDK throws
                // MessagingEntityAlreadyExistsException and MessagingEntityNotFoundException.
                if (topics.ContainsKey(topicPath))
                    throw new InvalidOperationException(string.Format("The topic '{0}' already exists.", topicPath));
                topics.Add(topicPath, new Dictionary<string, Subscription>(StringComparer.OrdinalIgnoreCase));
            }
        }

        internal void DeleteTopic(string topicPath)
        {
            lock (topics)
            {
                Topic(topicPath);
                topics.Remove(topicPath);
            }
        }

        internal Subscription FindSubscription(string topicPath, string name)
        {
            lock (topics)
            {
                Dictionary<string, Subscription> subscriptions;
                Subscription subscription = null;
                if (topics.TryGetValue(topicPath, out subscriptions))
                    subscriptions.TryGetValue(name, out subscription);
                return subscription;
            }
        }

        internal void CreateSubscription(string topicPath, string name, RuleDescription rule)
        {
            lock (topics)
            {
                Dictionary<string, Subscription> subscriptions = Topic(topicPath);
                if (subscriptions.ContainsKey(name))
                    throw new InvalidOperationException(string.Format("The subscription '{0}' already exists.", SubscriptionClient.FormatSubscriptionPath(topicPath, name)));
                subscriptions.Add(name, new Subscription(new SubscriptionDescription(topicPath, name), rule));
            }
        }

        internal void DeleteSubscription(string topicPath, string name)
        {
            lock (topics)
            {
                if (!Topic(topicPath).Remove(name))
                    throw new InvalidOperationException(string.Format("The subscription '{0}' does not exist.", SubscriptionClient.FormatSubscriptionPath(topicPath, name)));
            }
        }

        internal List<SubscriptionDescription> GetSubscriptions(string topicPath)
        {
            lock (topics)
                return Topic(topicPath).Values.Select(subscription => subscription.Description).ToList();
        }

        /// <summary>
        /// The types, beside the primitive ones, that a message property may carry.
        /// </summary>
        private static readonly Type[] PropertyTypes = { typeof(string), typeof(decimal), typeof(Guid), typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Uri) };

        /// <summary>
        /// Puts a copy of the message into every subscription of the topic whose rule matches the
        /// message's properties; a property of any other type refuses the message.
        /// </summary>
        internal void Send(string topicPath, BrokeredMessage message)
        {
            foreach (KeyValuePair<string, object> property in message.Properties)
            {
                if (property.Value != null && !property.Value.GetType().IsPrimitive && Array.IndexOf(PropertyTypes, property.Value.GetType()) < 0)
                    throw new SerializationException(string.Format("The property '{0}' has the unsupported type {1}.", property.Key, property.Value.GetType()));
            }
            lock (topics)
            {
                foreach (Subscription subscription in Topic(topicPath).Values)
                {
                    // Only the subscription's one rule is matched; a subscription on the service
                    // can carry several rules and receives a message that matches any of them.
                    if (subscription.Rule.Filter.Match(message.Properties))
                        subscription.Messages.Add(message.Copy());
                }
            }
        }

        private Dictionary<string, Subscription> Topic(string topicPath)
        {
            Dictionary<string, Subscription> subscriptions;
            if (!topics.TryGetValue(topicPath, out subscriptions))
                throw new InvalidOperationException(string.Format("The topic '{0}' does not exist.", topicPath));
            return subscriptions;
        }
    }

    internal class Subscription
    {
        internal Subscription(SubscriptionDescription description, RuleDescription rule)
        {
            Description = description;
            Rule = rule;
            Messages = new BlockingCollection<BrokeredMessage>();
        }

        internal SubscriptionDescription Description { get; private set; }

        internal RuleDescription Rule { get; private set; }

        internal BlockingCollection<BrokeredMessage> Messages { get; private set; }
    }
}
