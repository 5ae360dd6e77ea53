// Stand-in for the EasyNetQ 0.40 API (NuGet serves only EasyNetQ 8, whose API differs): the members
// the Dorvolio connector calls, handed on to RabbitMQ.Client and a real RabbitMQ server.
namespace EasyNetQ
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IBus : IDisposable
    {
        bool IsConnected { get; }

        void Publish<T>(T message) where T : class;

        void Publish<T>(T message, string topic) where T : class;

        void Subscribe<T>(string subscriptionId, Action<T> onMessage) where T : class;

        void SubscribeAsync<T>(string subscriptionId, Func<T, Task> onMessage);
    }

    public interface IEasyNetQLogger
    {
        void DebugWrite(string format, params object[] args);

        void InfoWrite(string format, params object[] args);

        void ErrorWrite(string format, params object[] args);
    }

    public interface IServiceRegister
    {
        IServiceRegister Register<TService>(Func<IServiceProvider, TService> serviceCreator) where TService : class;
    }

    public static class RabbitHutch
    {
        /// <summary>
        /// Creates a bus that connects in the background; IsConnected tells when it has. A
        /// registered IEasyNetQLogger takes its log lines, which otherwise go to the console.
        /// </summary>
        public static IBus CreateBus(string connectionString, Action<IServiceRegister> registerServices)
        {
            var services = new ServiceRegister();
            registerServices(services);
            var logger = (IEasyNetQLogger)services.GetService(typeof(IEasyNetQLogger)) ?? new ConsoleLogger();
            return new RabbitBus(connectionString, logger);
        }
    }

    internal class ServiceRegister : IServiceRegister, IServiceProvider
    {
        private readonly Dictionary<Type, Func<IServiceProvider, object>> creators = new Dictionary<Type, Func<IServiceProvider, object>>();

        public IServiceRegister Register<TService>(Func<IServiceProvider, TService> serviceCreator) where TService : class
        {
            creators[typeof(TService)] = serviceCreator;
            return this;
        }

        public object GetService(Type serviceType)
        {
            Func<IServiceProvider, object> creator;
            return creators.TryGetValue(serviceType, out creator) ? creator(this) : null;
        }
    }

    internal class ConsoleLogger : IEasyNetQLogger
    {
        public void DebugWrite(string format, params object[] args)
        {
            Console.WriteLine("DEBUG: " + format, args);
        }

        public void InfoWrite(string format, params object[] args)
        {
            Console.WriteLine("INFO: " + format, args);
        }

        public void ErrorWrite(string format, params object[] args)
        {
            Console.WriteLine("ERROR: " + format, args);
        }
    }
}
