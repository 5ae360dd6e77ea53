using System;
using Microsoft.ServiceBus;            // For NamespaceManager
using Microsoft.ServiceBus.Messaging;  // For RuleDescription, QueueDescription, SubscriptionClient
using System.Diagnostics;               // For Trace logging functions

namespace Dorvolio.AzureServiceBus.Connector
{
    public interface ITopologyConfigurator : IDisposable
    {
        void CreateTopic(String topicPath);
        void DeleteTopic(String topicPath);
        void CreateSubscription(String topicPath, String subscriptionName, String sqlFilterString);
        void DeleteSubscription(String topicPath, String subscriptionName);
        void CreateTopicAndSubscription(String topicPath, String subscriptionName, String sqlFilterString);
        void DeleteTopicAndSubscriptions(String topicPath);
    }

    /// <summary>
    /// Every method takes the static ConfiguratorLock, so within one process an existence check and
    /// the create or delete after it cannot interleave with another thread.
    /// </summary>
    public class TopologyConfigurator : ITopologyConfigurator
    {
        private NamespaceManager _NamespaceManager = null;

        /// <summary>
        /// Private constructors prevent instantiation by non-factory calls.
        /// </summary>

        private TopologyConfigurator() { }
        private TopologyConfigurator(NamespaceManager namespaceManager)
        {
            _NamespaceManager = namespaceManager;
        }

        /// <summary>
        /// Used to thread synchronize methods between client and subscriber.    
        /// i.e. For the duration of a blocking operation:
        ///  - No other thread is allowed to cross into a synchronized block.
        ///  - The executing thread is the only thread allowed to pass through the lock.
        /// </summary>
        public static object ConfiguratorLock = new Object();

        /// <summary>
        /// Creates a new TopologyConfigurator from NamespaceManager.
        /// TopologyConfigurator provides an API to galvanize the Topics and Subscriptions produced by the DORVOLIO.
        /// </summary>
        public static TopologyConfigurator Create(NamespaceManager nm)
        {
            // Each method dereferences nm, so a null manager throws NullReferenceException on
            // first use.
            return new TopologyConfigurator(nm);
        }

        /// <summary>
        /// Our namespace manager creates (or enumerates) topics and subscriptions.
        /// </summary>
        public NamespaceManager NamespaceManager { get { return _NamespaceManager; } }

        /// <summary>
        /// Create a Topic defined by the supplied topicPath if it does not already exist.
        /// </summary>
        public void CreateTopic(String topicPath)
        {
            lock (ConfiguratorLock)
            {
                // Idempotent, so an existing topic is left as it is.
                if (!NamespaceManager.TopicExists(topicPath))
                {
                    Trace.WriteLine(String.Format("Creating topic [{0}].", topicPath));
                    NamespaceManager.CreateTopic(topicPath);
                    Trace.WriteLine(String.Format("Topic created [{0}].", topicPath));
                }
            }
        }

        /// <summary>
        /// Delete a Topic defined by the supplied topicPath if it exists.
        /// </summary>
        public void DeleteTopic(String topicPath)
        {
            lock (ConfiguratorLock)
            {
                if (NamespaceManager.TopicExists(topicPath))
                {
                    Trace.WriteLine(String.Format("Deleting topic [{0}].", topicPath));
                    NamespaceManager.DeleteTopic(topicPath);
                    Trace.WriteLine(String.Format("Topic deleted [{0}].", topicPath));
                }
            }
        }

        /// <summary>
        /// The AzureRuleBinding makes use of the Azure Service Bus MessageRuleDescription.
        /// Azure authors Rules with SQL.
        /// 
        /// Create a Subscription (i.e. a queue named <paramref name="subscriptionName" />)
        /// supplied with a SQL filter string that is matched against the Topic supplied by <paramref name="topicPath" />.
        /// 
        /// The subscription will be dedicated to receiving messages defined by the filter string.
        /// </summary>
        public void CreateSubscription(String topicPath, String subscriptionName, String sqlFilterString)
        {
            lock (ConfiguratorLock)
            {
                var subPath = SubscriptionClient.FormatSubscriptionPath(topicPath, subscriptionName);
                // An existing subscription is left untouched, so a different sqlFilterString for
                // the same name has no effect.
                if (!NamespaceManager.SubscriptionExists(topicPath, subscriptionName))
                {
                    Trace.WriteLine(String.Format("Creating subscription [{0}].", subPath));
                    // The subscription gets this single rule named "$Default" instead of a
                    // match-all rule. The SQL is evaluated against message properties, so "Region
                    // = 'EU'" matches a message sent with properties {Region: "EU"}.
                    var ruleDescription = new RuleDescription(AzureRuleBinding.DefaultName, new SqlFilter(sqlFilterString));
                    NamespaceManager.CreateSubscription(topicPath, subscriptionName, ruleDescription);
                    Trace.WriteLine(String.Format("Subscription created [{0}].", subPath));
                }
            }
        }

        /// <summary>
        /// Delete the Subscription (a queue of a sqecific name) defined by the supplied topicPath and subscriptionName.
        /// </summary>
        public void DeleteSubscription(String topicPath, String subscriptionName)
        {
            lock (ConfiguratorLock)
            {
                var subPath = SubscriptionClient.FormatSubscriptionPath(topicPath, subscriptionName);
                if (NamespaceManager.SubscriptionExists(topicPath, subscriptionName))
                {
                    Trace.WriteLine(String.Format("Deleting subscription [{0}].", subPath));
                    NamespaceManager.DeleteSubscription(topicPath, subscriptionName);
                    Trace.WriteLine(String.Format("Subscription deleted [{0}].", subPath));
                }
            }
        }

        /// <summary>
        /// Creates a Subscription (a dedicated queue) identified by <paramref name="subscriptionName" />
        /// from the Topic identified by <paramref name="topicPath" />.
        /// </summary>
        public void CreateTopicAndSubscription(String topicPath, String subscriptionName, String sqlFilterString)
        {
            lock (ConfiguratorLock)
            {
                // The topic must exist before a subscription can be created under it.
                CreateTopic(topicPath);
                CreateSubscription(topicPath, subscriptionName, sqlFilterString);
            }
        }

        /// <summary>
        /// Deletes Subscriptions within a Topic, then deletes the parent Topic identified by <paramref name="topicPath" />.
        /// </summary>
        public void DeleteTopicAndSubscriptions(String topicPath)
        {
            lock (ConfiguratorLock)
            {
                // A missing topic has nothing to delete, as in the other delete methods.
                if (!NamespaceManager.TopicExists(topicPath)) return;

                // Delete all existing Subscriptions in this exchange
                foreach (var subscription in NamespaceManager.GetSubscriptions(topicPath))
                {
                    var subPath = SubscriptionClient.FormatSubscriptionPath(subscription.TopicPath, subscription.Name);
                    Trace.WriteLine(String.Format("Deleting subscription [{0}].", subPath));
                    NamespaceManager.DeleteSubscription(subscription.TopicPath, subscription.Name);
                    Trace.WriteLine(String.Format("Subscription deleted [{0}].", subPath));
                }
                DeleteTopic(topicPath);
            }
        }

        /// <summary>
        /// Releases the reference to the NamespaceManager.
        /// </summary>
        public void Dispose()
        {
            // Only drops the reference, so later calls on this configurator throw
            // NullReferenceException.
            _NamespaceManager = null;
        }

    }
}
