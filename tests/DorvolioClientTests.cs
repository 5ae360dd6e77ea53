using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Dorvolio.Core;
using Xunit;

// The Azure stand-in keeps one broker per process and RabbitMQ one per machine: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvolio.Tests
{
    public class TestMessage
    {
        public string Text { get; set; }
    }

    public class DorvolioClientTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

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
            return "test-" + Guid.NewGuid().ToString("N");
        }

        internal static void AssertReceived(ConcurrentQueue<string> received, params string[] expected)
        {
            Assert.True(SpinWait.SpinUntil(() => received.Count >= expected.Length, Wait), "messages did not arrive");
            Thread.Sleep(200);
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
                Assert.Throws<InvalidOperationException>(() => client.BrokerHost = "elsewhere");
            }
        }

        [Theory]
        [InlineData(DorvolioClientType.AzureServiceBusServer11)]
        [InlineData(DorvolioClientType.AzureServiceBusService24)]
        public void AzureInitializeRefusesAMalformedPortOrTimeout(DorvolioClientType clientType)
        {
            using (var client = new DorvolioClient(clientType))
            {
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
                Assert.Throws<TimeoutException>(() => client.Initialize(properties =>
                {
                    properties.UserId = "guest";
                    properties.Password = "wrong";
                    properties.OperationTimeout = "2";
                }));
                Assert.InRange(elapsed.Elapsed, TimeSpan.FromSeconds(2), Wait);
            }
        }

        [Fact]
        public void EasyNetQRefusesANamedTopic()
        {
            using (DorvolioClient client = Connect(DorvolioClientType.EasyNetQ40))
            {
                Assert.Throws<NotImplementedException>(() => client.Publish(new TestMessage { Text = "one" }, "elsewhere"));
            }
        }
    }
}
