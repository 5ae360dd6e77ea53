namespace Dorvolio.Core.Interfaces
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Extends IDisposable, so any type implementing publishing also owns a broker connection that
    /// must be disposed.
    /// </summary>
    public interface IDorvolioPublisher : IDisposable
    {
        /// <summary>
        /// Enables publishing of a message to a specified broker.
        /// </summary>
        /// <param name="message">The message.</param>
        void Publish<T>(T message) where T : class;

        /// <summary>
        /// Enables publishing of a message with header key and value pair to a specified broker.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="headerKey">The header key.</param>
        /// <param name="headerValue">The header value.</param>
        void Publish<T>(T message, string headerKey, object headerValue) where T : class;

        /// <summary>
        /// Enables publishing of a message with header key-value pair to a specified broker.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="header">The header.</param>
        void Publish<T>(T message, KeyValuePair<string, object> header) where T : class;

        /// <summary>
        /// Enables publishing of a message with dictionary of header key-value pairs to a specified broker.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="headers">The headers.</param>
        void Publish<T>(T message, IDictionary<string, object> headers) where T : class;

        /// <summary>
        ///Enables publishing of a message to a specified topic/exchange of a broker.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="topicExchange">The topicExchange.</param>
        void Publish<T>(T message, string topicExchange) where T : class;

        /// <summary>
        /// Enables publishing of a message with header key and value pair to a specified topic/exchange of a broker.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="headerKey">The header key.</param>
        /// <param name="headerValue">The header value.</param>
        /// <param name="topicExchange">The topicExchange.</param>
        void Publish<T>(T message, string headerKey, object headerValue, string topicExchange) where T : class;

        /// <summary>
        /// Enables publishing of a message with header key-value pair to a specified topic/exchange of a broker.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="header">The header key value pair.</param>
        /// <param name="topicExchange">The topicExchange.</param>
        void Publish<T>(T message, KeyValuePair<string, object> header, string topicExchange) where T : class;

        /// <summary>
        /// Enables publishing of a message with dictionary of header key-value pairs to a specified topic/exchange of a broker.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="headers">The headers.</param>
        /// <param name="topicExchange">The topicExchange.</param>
        void Publish<T>(T message, IDictionary<string, object> headers, string topicExchange) where T : class;
    }
}
