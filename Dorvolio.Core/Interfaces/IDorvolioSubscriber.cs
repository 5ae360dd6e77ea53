namespace Dorvolio.Core.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Overloads are told apart by argument count and type; Subscribe(a, b, handler) with two
    /// strings means topic then queue, whereas a RuleBinding in second place means queue then
    /// filter.
    /// </summary>
    public interface IDorvolioSubscriber
    {
        /// <summary>
        /// Enables synchronous subscription to a queue to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="handler">The handler.</param>
        void Subscribe<T>(string subscriptionQueue, Action<T> handler) where T : class;

        /// <summary>
        /// Enables synchronous subscription to a queue to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="handler">The handler.</param>
        void Subscribe<T>(string subscriptionQueue, RuleBinding filter, Action<T> handler) where T : class;

        /// <summary>
        /// Enables synchronous subscription to a queue to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="handler">The handler.</param>
        void Subscribe<T>(string subscriptionQueue, IEnumerable<RuleBinding> filter, Action<T> handler) where T : class;

        /// <summary>
        /// Enables synchronous subscription to a queue of a specified topic/exchange to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="topicExchange">The topic exchange.</param>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="handler">The handler.</param>
        void Subscribe<T>(string topicExchange, string subscriptionQueue, Action<T> handler) where T : class;

        /// <summary>
        /// Enables synchronous subscription to a queue of a specified topic/exchange to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="topicExchange">The topic exchange.</param>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="handler">The handler.</param>
        void Subscribe<T>(string topicExchange, string subscriptionQueue, RuleBinding filter, Action<T> handler) where T : class;

        /// <summary>
        /// Enables synchronous subscription to a queue of a specified topic/exchange to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="topicExchange">The topic exchange.</param>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="handler">The handler.</param>
        void Subscribe<T>(string topicExchange, string subscriptionQueue, IEnumerable<RuleBinding> filter, Action<T> handler) where T : class;

        /// <summary>
        /// Enables asynchronous subscription to a queue to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="handler">The handler.</param>
        void SubscribeAsync<T>(string subscriptionQueue, Func<T, Task> handler);

        /// <summary>
        /// Enables asynchronous subscription to a queue to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="handler">The handler.</param>
        void SubscribeAsync<T>(string subscriptionQueue, RuleBinding filter, Func<T, Task> handler);

        /// <summary>
        /// Enables asynchronous subscription to a queue to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="handler">The handler.</param>
        void SubscribeAsync<T>(string subscriptionQueue, IEnumerable<RuleBinding> filter, Func<T, Task> handler);

        /// <summary>
        /// Enables asynchronous subscription to a queue of a specified topic/exchange to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="topicExchange">The topic exchange.</param>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="handler">The handler.</param>
        void SubscribeAsync<T>(string topicExchange, string subscriptionQueue, Func<T, Task> handler);

        /// <summary>
        /// Enables asynchronous subscription to a queue of a specified topic/exchange to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="topicExchange">The topic exchange.</param>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="handler">The handler.</param>
        void SubscribeAsync<T>(string topicExchange, string subscriptionQueue, RuleBinding filter, Func<T, Task> handler);

        /// <summary>
        /// Enables asynchronous subscription to a queue of a specified topic/exchange to retrieve message that satisfies the filter
        /// rule and handled by the handler.
        /// </summary>
        /// <param name="topicExchange">The topic exchange.</param>
        /// <param name="subscriptionQueue">The subscription queue.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="handler">The handler.</param>
        void SubscribeAsync<T>(string topicExchange, string subscriptionQueue, IEnumerable<RuleBinding> filter, Func<T, Task> handler);
    }
}
