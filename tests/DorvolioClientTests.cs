/*
 * xUnit tests run the same scenarios against each DorvolioClientType: the two Azure Service Bus
 * versions and EasyNetQ. Most tests build a client through Connect, subscribe a handler that adds
 * each message's Text to a ConcurrentQueue under a fresh queue name, publish, and then check
 * arrivals with AssertReceived. Other tests check that settings are locked after Initialize, how
 * malformed settings and a wrong password fail, and the BrokerType text. Where the brokers differ,
 * such as header rules, named topics and broker hosts, the expected results are passed per client
 * type or the test targets one broker only.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dorvolio.Core;
using Xunit;

// The Azure stand-in keeps one broker per process and RabbitMQ one per machine: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvolio.Tests
{
    /// <summary>
    /// Payload for every test; Text tells which publish reached the handler.
    /// </summary>
    public class TestMessage
    {
        public string Text { get; set; }
    }

    public class DorvolioClientTests
    {
        /// <summary>
        /// Upper bound on waiting for arrivals. The EasyNetQ timeout test also uses it as the
        /// longest allowed Initialize time.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Initializes with guest/guest and a 10-second OperationTimeout written as a TimeSpan
        /// ("00:00:10"). After Initialize the client refuses setting changes, so every setting must
        /// be made inside this callback. The caller owns the client and disposes it.
        /// </summary>
        internal static DorvolioClient Connect(DorvolioClientType clientType)
        {
            var client = new DorvolioClient(clientType);
            client.Initialize(properties =>
            {
                properties.UserId = "guest";
                properties.Password = "guest";
                properties.OperationTimeout = "00:00:10";
            });
            return client;
        }

        // RabbitMQ keeps durable queues between runs, so every queue name is new.
        internal static string NewQueue()
        {
            // The "N" format gives 32 hex digits with no hyphens, so a name looks like "test-"
            // followed by 32 hex characters.
            return "test-" + Guid.NewGuid().ToString("N");
        }

        internal static void AssertReceived(ConcurrentQueue<string> received, params string[] expected)
        {
            // Polls until at least as many messages as expected have arrived, failing if that
            // takes longer than Wait.
            Assert.True(SpinWait.SpinUntil(() => received.Count >= expected.Length, Wait), "messages did not arrive");
            // Leaves time for extra or duplicate messages to arrive, so that Assert.Equal can
            // catch them instead of passing on the first N.
            Thread.Sleep(200);
            // ConcurrentQueue enumerates in arrival order, so this checks the exact order as well
            // as the contents. A missing, extra or reordered message fails.
            Assert.Equal(expected, received);
        }

        [Theory]
        [InlineData(DorvolioClientType.AzureServiceBusServer11)]
        [InlineData(DorvolioClientType.AzureServiceBusService24)]
        [InlineData(DorvolioClientType.EasyNetQ40)]
        public void SubscriberReceivesPublishedMessages(DorvolioClientType clientType)
        {
            using (DorvolioClient client = Connect(clientType))
            {
                var received = new ConcurrentQueue<string>();
                // ConcurrentQueue is used because the handler may run on a thread other than the
                // test's.
                client.Subscribe<TestMessage>(NewQueue(), message => received.Enqueue(message.Text));

                client.Publish(new TestMessage { Text = "one" });
                client.Publish(new TestMessage { Text = "two" });

                AssertReceived(received, "one", "two");
            }
        }

        [Theory]
        [InlineData(DorvolioClientType.AzureServiceBusServer11)]
        [InlineData(DorvolioClientType.AzureServiceBusService24)]
        [InlineData(DorvolioClientType.EasyNetQ40)]
        public void SettingsAreRefusedAfterInitialize(DorvolioClientType clientType)
        {
            using (DorvolioClient client = Connect(clientType))
            {
                // The property setter throws once Initialize has run, not only inside the
                // Initialize callback.
                Assert.Throws<InvalidOperationException>(() => client.BrokerHost = "elsewhere");
            }
        }

        [Theory]
        [InlineData(DorvolioClientType.AzureServiceBusServer11)]
        [InlineData(DorvolioClientType.AzureServiceBusService24)]
        public void AzureClientReachesTheBrokerHostItIsGiven(DorvolioClientType clientType)
        {
            using (DorvolioClient local = Connect(clientType))
            using (var remote = new DorvolioClient(clientType))
            {
                // Remote gets only a different host; no credentials are set.
                remote.Initialize(properties => properties.BrokerHost = "remote-broker");
                var localReceived = new ConcurrentQueue<string>();
                var remoteReceived = new ConcurrentQueue<string>();
                local.Subscribe<TestMessage>(NewQueue(), message => localReceived.Enqueue(message.Text));
                remote.Subscribe<TestMessage>(NewQueue(), message => remoteReceived.Enqueue(message.Text));

                remote.Publish(new TestMessage { Text = "remote" });

                // The message published through remote must reach the subscriber on remote's host.
                AssertReceived(remoteReceived, "remote");
                // This is checked after AssertReceived's wait and 200 ms pause, so a copy routed
                // to the default host would most likely have arrived by now.
                Assert.Empty(localReceived);
            }
        }

        [Theory]
        [InlineData(DorvolioClientType.AzureServiceBusServer11)]
        [InlineData(DorvolioClientType.AzureServiceBusService24)]
        public void AzureInitializeRefusesAMalformedPortOrTimeout(DorvolioClientType clientType)
        {
            using (var client = new DorvolioClient(clientType))
            {
                // Each malformed value gets its own fresh client, so the first failed Initialize
                // cannot affect the second check. A non-numeric port and a timeout that does not
                // parse both throw FormatException.
                Assert.Throws<FormatException>(() => client.Initialize(properties => properties.MessagingPort = "port"));
            }
            using (var client = new DorvolioClient(clientType))
            {
                Assert.Throws<FormatException>(() => client.Initialize(properties => properties.OperationTimeout = "soon"));
            }
        }

        [Fact]
        public void EasyNetQInitializeWithAWrongPasswordTimesOut()
        {
            using (var client = new DorvolioClient(DorvolioClientType.EasyNetQ40))
            {
                Stopwatch elapsed = Stopwatch.StartNew();
                // A wrong password makes Initialize give up with TimeoutException rather than
                // another error.
                Assert.Throws<TimeoutException>(() => client.Initialize(properties =>
                {
                    properties.UserId = "guest";
                    properties.Password = "wrong";
                    // Here "2" is read as seconds, unlike Connect's "00:00:10" form: Initialize
                    // must take at least 2 s and no more than Wait (10 s).
                    properties.OperationTimeout = "2";
                }));
                Assert.InRange(elapsed.Elapsed, TimeSpan.FromSeconds(2), Wait);
            }
        }

        [Theory]
        [InlineData(DorvolioClientType.AzureServiceBusServer11, "Azure Service Bus version 1.1")]
        [InlineData(DorvolioClientType.AzureServiceBusService24, "Azure Service Bus version 2.4")]
        [InlineData(DorvolioClientType.EasyNetQ40, "EasyNetQ version 0.40")]
        public void BrokerTypeNamesTheBrokerAndItsVersion(DorvolioClientType clientType, string brokerType)
        {
            using (var client = new DorvolioClient(clientType))
            {
                // BrokerType gives a fixed description per type, available without calling
                // Initialize.
                Assert.Equal(brokerType, client.BrokerType);
            }
        }

        // Azure's rule reads the message properties; EasyNetQ routes by AgencyCode and applies no rule.
        [Theory]
        [InlineData(DorvolioClientType.AzureServiceBusServer11, new[] { "EU by key", "EU by dictionary" })]
        [InlineData(DorvolioClientType.AzureServiceBusService24, new[] { "EU by key", "EU by dictionary" })]
        [InlineData(DorvolioClientType.EasyNetQ40, new[] { "EU by key", "US by pair", "EU by dictionary", "EU by region" })]
        public void HeadersReachTheSubscriberWhoseRuleMatches(DorvolioClientType clientType, string[] expected)
        {
            using (DorvolioClient client = Connect(clientType))
            {
                var received = new ConcurrentQueue<string>();
                // Worked case for the Azure types. "EU by key" and "EU by dictionary" carry
                // AgencyCode 'EU' and match. "US by pair" compares false. "EU by region" has no
                // AgencyCode property, so the rule is not true and the message is dropped.
                client.Subscribe<TestMessage>(NewQueue(), RuleBinding.Create("AgencyCode = 'EU'"), message => received.Enqueue(message.Text));

                // The four Publish overloads take the header as a key and value, a KeyValuePair, a
                // dictionary, or a key other than AgencyCode.
                client.Publish(new TestMessage { Text = "EU by key" }, "AgencyCode", "EU");
                client.Publish(new TestMessage { Text = "US by pair" }, new KeyValuePair<string, object>("AgencyCode", "US"));
                client.Publish(new TestMessage { Text = "EU by dictionary" }, new Dictionary<string, object> { { "AgencyCode", "EU" } });
                client.Publish(new TestMessage { Text = "EU by region" }, "Region", "EU");

                AssertReceived(received, expected);
            }
        }

        [Theory]
        [InlineData(DorvolioClientType.AzureServiceBusServer11)]
        [InlineData(DorvolioClientType.AzureServiceBusService24)]
        public void AzurePublishThrowsWhenTheBrokerRefusesTheMessage(DorvolioClientType clientType)
        {
            using (DorvolioClient client = Connect(clientType))
            {
                // A header whose value is a TestMessage object cannot be carried as a message
                // property. The refusal surfaces as SerializationException thrown from Publish
                // itself.
                Assert.Throws<SerializationException>(() => client.Publish(new TestMessage { Text = "one" }, "Order", new TestMessage()));
            }
        }

        [Theory]
        [InlineData(DorvolioClientType.AzureServiceBusServer11, new[] { "EU", "US" })]
        [InlineData(DorvolioClientType.AzureServiceBusService24, new[] { "EU", "US" })]
        [InlineData(DorvolioClientType.EasyNetQ40, new[] { "EU", "US", "APAC" })]
        public void SeveralRulesTakeWhatAnyOfThemTakes(DorvolioClientType clientType, string[] expected)
        {
            using (DorvolioClient client = Connect(clientType))
            {
                var received = new ConcurrentQueue<string>();
                // Under the Azure types a message is delivered when any rule matches: EU and US
                // each arrive once, and APAC matches neither rule. EasyNetQ receives all three.
                RuleBinding[] rules = { RuleBinding.Create("AgencyCode = 'EU'"), RuleBinding.Create("AgencyCode = 'US'") };
                client.Subscribe<TestMessage>(NewQueue(), rules, message => received.Enqueue(message.Text));

                foreach (string agencyCode in new[] { "EU", "US", "APAC" })
                    client.Publish(new TestMessage { Text = agencyCode }, "AgencyCode", agencyCode);

                AssertReceived(received, expected);
            }
        }

        [Theory]
        [InlineData(DorvolioClientType.AzureServiceBusServer11)]
        [InlineData(DorvolioClientType.AzureServiceBusService24)]
        public void AzureNamedTopicCarriesOnlyItsOwnMessages(DorvolioClientType clientType)
        {
            using (DorvolioClient client = Connect(clientType))
            {
                var received = new ConcurrentQueue<string>();
                // NewQueue is reused only to get a unique topic name.
                string topic = NewQueue();
                // This overload binds the subscription to the named topic rather than the default
                // one.
                client.Subscribe<TestMessage>(topic, NewQueue(), message => received.Enqueue(message.Text));

                // Goes to the default topic, so this subscriber must not see it.
                client.Publish(new TestMessage { Text = "default topic" });
                client.Publish(new TestMessage { Text = "named topic" }, topic);
                // The header overload takes the topic as its last argument.
                client.Publish(new TestMessage { Text = "named topic with a header" }, "AgencyCode", "EU", topic);

                AssertReceived(received, "named topic", "named topic with a header");
            }
        }

        [Theory]
        [InlineData(DorvolioClientType.AzureServiceBusServer11)]
        [InlineData(DorvolioClientType.AzureServiceBusService24)]
        [InlineData(DorvolioClientType.EasyNetQ40)]
        public void AsyncHandlerReceivesPublishedMessages(DorvolioClientType clientType)
        {
            using (DorvolioClient client = Connect(clientType))
            {
                var received = new ConcurrentQueue<string>();
                client.SubscribeAsync<TestMessage>(NewQueue(), async message =>
                {
                    // The enqueue runs after an await, yet the test still expects "one" before
                    // "two".
                    await Task.Delay(10);
                    received.Enqueue(message.Text);
                });

                client.Publish(new TestMessage { Text = "one" });
                client.Publish(new TestMessage { Text = "two" });

                AssertReceived(received, "one", "two");
            }
        }

        [Fact]
        public void EasyNetQRefusesNamedTopics()
        {
            using (DorvolioClient client = Connect(DorvolioClientType.EasyNetQ40))
            {
                // EasyNetQ throws NotImplementedException for every overload that names a topic:
                // Publish, Subscribe and SubscribeAsync.
                Assert.Throws<NotImplementedException>(() => client.Publish(new TestMessage { Text = "one" }, "elsewhere"));
                Assert.Throws<NotImplementedException>(() => client.Subscribe<TestMessage>("elsewhere", NewQueue(), message => { }));
                // Task.FromResult(0) supplies an already completed Task for the async handler.
                Assert.Throws<NotImplementedException>(() => client.SubscribeAsync<TestMessage>("elsewhere", NewQueue(), message => Task.FromResult(0)));
            }
        }
    }
}
