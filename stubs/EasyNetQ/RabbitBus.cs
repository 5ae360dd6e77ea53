// Stand-in for the EasyNetQ 0.40 bus, handed on to RabbitMQ.Client: one durable topic exchange per
// message type, JSON bodies, and one durable queue per exchange and subscription id.
namespace EasyNetQ
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using RabbitMQ.Client;
    using RabbitMQ.Client.Events;

    internal class RabbitBus : IBus
    {
        private readonly ConnectionFactory factory;
        private readonly bool persistentMessages;
        private readonly IEasyNetQLogger logger;
        private readonly CancellationTokenSource disposing = new CancellationTokenSource();
        private readonly object sync = new object();
        private IConnection connection;
        private IModel publishChannel;

        /// <summary>
        /// Reads "host=...;port=...;virtualHost=...;username=...;password=...;requestedHeartbeat=...;persistentMessages=..."
        /// and keeps trying to connect, once a second, until it has or the bus is disposed.
        /// </summary>
        public RabbitBus(string connectionString, IEasyNetQLogger logger)
        {
            // All seven keys must be present, or the dictionary lookup throws
            // KeyNotFoundException, and port, requestedHeartbeat and persistentMessages must
            // parse; EasyNetQ itself fills in defaults for keys that are left out.
            var settings = connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0].Trim(), pair => pair.Length > 1 ? pair[1].Trim() : string.Empty, StringComparer.OrdinalIgnoreCase);
            factory = new ConnectionFactory
            {
                HostName = settings["host"],
                Port = int.Parse(settings["port"]),
                VirtualHost = settings["virtualHost"],
                UserName = settings["username"],
                Password = settings["password"],
                RequestedHeartbeat = TimeSpan.FromSeconds(int.Parse(settings["requestedHeartbeat"])),
                AutomaticRecoveryEnabled = true
            };
            persistentMessages = bool.Parse(settings["persistentMessages"]);
            this.logger = logger;
            new Thread(Connect) { IsBackground = true }.Start();
        }

        public bool IsConnected
        {
            get
            {
                IConnection current = connection;
                return current != null && current.IsOpen;
            }
        }

        private void Connect()
        {
            while (!disposing.IsCancellationRequested)
            {
                try
                {
                    IConnection opened = factory.CreateConnection();
                    lock (sync)
                    {
                        if (disposing.IsCancellationRequested)
                        {
                            opened.Dispose();
                            return;
                        }
                        publishChannel = opened.CreateModel();
                        connection = opened;
                    }
                    logger.InfoWrite("Connected to RabbitMQ. Broker: '{0}', Port: {1}, VHost: '{2}'", factory.HostName, factory.Port, factory.VirtualHost);
                    return;
                }
                catch (Exception ex)
                {
                    logger.ErrorWrite("Failed to connect to RabbitMQ. Broker: '{0}', Port: {1}, VHost: '{2}': {3}", factory.HostName, factory.Port, factory.VirtualHost, ex.Message);
                    disposing.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                }
            }
        }

        public void Publish<T>(T message) where T : class
        {
            Publish(message, null);
        }

        /// <summary>
        /// Sends the message as JSON to its type's exchange, with the topic (or none) as routing key.
        /// </summary>
        public void Publish<T>(T message, string topic) where T : class
        {
            lock (sync)
            {
                if (publishChannel == null)
                    throw new InvalidOperationException("Publish failed. No connection to RabbitMQ.");
                string exchange = DeclareExchange(publishChannel, typeof(T));
                IBasicProperties properties = publishChannel.CreateBasicProperties();
                properties.Persistent = persistentMessages;
                properties.ContentType = "application/json";
                publishChannel.BasicPublish(exchange, topic ?? string.Empty, properties, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)));
                logger.DebugWrite("Published to exchange '{0}' with routing key '{1}'", exchange, topic);
            }
        }

        public void Subscribe<T>(string subscriptionId, Action<T> onMessage) where T : class
        {
            SubscribeAsync<T>(subscriptionId, message =>
            {
                onMessage(message);
                return Task.FromResult(0);
            });
        }

        /// <summary>
        /// Handlers under one subscription id share its queue's messages; each message is
        /// acknowledged once its handler's task has ended, and one whose handler fails is rejected.
        /// </summary>
        public void SubscribeAsync<T>(string subscriptionId, Func<T, Task> onMessage)
        {
            IModel channel;
            lock (sync)
            {
                if (connection == null)
                    throw new InvalidOperationException("Subscribe failed. No connection to RabbitMQ.");
                channel = connection.CreateModel();
            }
            string exchange = DeclareExchange(channel, typeof(T));
            string queue = exchange + "_" + subscriptionId;
            channel.QueueDeclare(queue, true, false, false, null);
            channel.QueueBind(queue, exchange, "#");

            var consumer = new EventingBasicConsumer(channel);
            consumer.Received += (sender, delivery) =>
            {
                try
                {
                    onMessage(JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(delivery.Body.ToArray()))).Wait();
                    channel.BasicAck(delivery.DeliveryTag, false);
                }
                catch (Exception ex)
                {
                    logger.ErrorWrite("Handler of queue '{0}' failed: {1}", queue, ex);
                    // A failing message is rejected without requeueing, so it is dropped unless
                    // the queue has a dead-letter exchange; EasyNetQ itself hands it to its error
                    // strategy, which by default moves it to an error queue and acknowledges it.
                    channel.BasicNack(delivery.DeliveryTag, false, false);
                }
            };
            channel.BasicConsume(queue, false, consumer);
            logger.InfoWrite("Subscribed to queue '{0}' on exchange '{1}'", queue, exchange);
        }

        private static string DeclareExchange(IModel channel, Type messageType)
        {
            string exchange = messageType.FullName + ":" + messageType.Assembly.GetName().Name;
            channel.ExchangeDeclare(exchange, ExchangeType.Topic, true);
            return exchange;
        }

        public void Dispose()
        {
            lock (sync)
            {
                disposing.Cancel();
                if (connection != null)
                    connection.Dispose();
                connection = null;
                publishChannel = null;
            }
        }
    }
}
