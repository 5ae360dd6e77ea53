// Stand-in for the Azure Service Bus client SDK: the management calls of the Dorvolio connectors,
// over the in-process broker of stubs/Microsoft.ServiceBus/Broker.cs.
namespace Microsoft.ServiceBus
{
    using System.Collections.Generic;
    using Microsoft.ServiceBus.Messaging;

    /// <summary>
    /// Keeps the topics of one namespace and their subscriptions, and refuses what the service
    /// refuses: an entity that exists already, or one under a missing topic.
    /// </summary>
    public class NamespaceManager
    {
        private readonly Broker broker;

        private NamespaceManager(Broker broker)
        {
            this.broker = broker;
        }

        public static NamespaceManager CreateFromConnectionString(string connectionString)
        {
            return new NamespaceManager(Broker.ForConnectionString(connectionString));
        }

        public bool TopicExists(string path)
        {
            return broker.TopicExists(path);
        }

        public void CreateTopic(string path)
        {
            broker.CreateTopic(path);
        }

        public void DeleteTopic(string path)
        {
            broker.DeleteTopic(path);
        }

        public bool SubscriptionExists(string topicPath, string name)
        {
            return broker.FindSubscription(topicPath, name) != null;
        }

        public void CreateSubscription(string topicPath, string name, RuleDescription ruleDescription)
        {
            broker.CreateSubscription(topicPath, name, ruleDescription);
        }

        public void DeleteSubscription(string topicPath, string name)
        {
            broker.DeleteSubscription(topicPath, name);
        }

        public IEnumerable<SubscriptionDescription> GetSubscriptions(string topicPath)
        {
            return broker.GetSubscriptions(topicPath);
        }
    }
}
