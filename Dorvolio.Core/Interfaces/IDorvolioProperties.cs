namespace Dorvolio.Core.Interfaces
{
    /// <summary>
    /// Every setting, ports and timeout included, is a string; each connector decides how to read
    /// it and what an empty or null value means.
    /// </summary>
    public interface IDorvolioProperties
    {
        /// <summary>
        /// Gets the type of the broker including the version e.g "Azure Service Bus version 1.1"
        /// </summary>
        /// <value>
        /// The type of the broker.
        /// </value>
        string BrokerType { get; }

        /// <summary>
        /// Gets or sets the broker host.
        /// </summary>
        /// <value>
        /// The broker host.
        /// </value>
        string BrokerHost { get; set; }

        /// <summary>
        /// Gets or sets the namespace.
        /// </summary>
        /// <value>
        /// The namespace.
        /// </value>
        string Namespace { get; set; }

        /// <summary>
        /// Gets or sets the management port.
        /// </summary>
        /// <value>
        /// The management port.
        /// </value>
        string ManagementPort { get; set; }

        /// <summary>
        /// Gets or sets the messaging port.
        /// </summary>
        /// <value>
        /// The messaging port.
        /// </value>
        string MessagingPort { get; set; }

        /// <summary>
        /// Gets or sets the user id.
        /// </summary>
        /// <value>
        /// The user id.
        /// </value>
        string UserId { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        string Password { get; set; }

        /// <summary>
        /// Gets or sets the operation timeout.
        /// </summary>
        /// <value>
        /// The operation timeout.
        /// </value>
        string OperationTimeout { get; set; }
    }
}
