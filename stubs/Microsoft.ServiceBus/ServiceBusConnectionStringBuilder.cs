// Stand-in for the Azure Service Bus client SDK (not served by any registry): the members the Dorvolio
// connectors call, over one in-process broker. See stubs/Microsoft.ServiceBus/Broker.cs.
namespace Microsoft.ServiceBus
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Security;

    /// <summary>
    /// Renders the settings it is given as "Key=value;..." text, which MessagingFactory and
    /// NamespaceManager read back.
    /// </summary>
    public class ServiceBusConnectionStringBuilder
    {
        public ServiceBusConnectionStringBuilder()
        {
            Endpoints = new List<Uri>();
            StsEndpoints = new List<Uri>();
        }

        public ICollection<Uri> Endpoints { get; private set; }

        public ICollection<Uri> StsEndpoints { get; private set; }

        public TimeSpan OperationTimeout { get; set; }

        public int ManagementPort { get; set; }

        public int RuntimePort { get; set; }

        public string SharedSecretIssuerName { get; set; }

        public string SharedSecretIssuerSecret { get; set; }

        public string OAuthUsername { get; set; }

        public SecureString OAuthPassword { get; set; }

        public override string ToString()
        {
            return string.Format(
                "Endpoint={0};StsEndpoint={1};RuntimePort={2};ManagementPort={3};OperationTimeout={4};SharedSecretIssuer={5};SharedSecretValue={6};OAuthUsername={7};OAuthPassword={8}",
                string.Join(",", Endpoints), string.Join(",", StsEndpoints), RuntimePort, ManagementPort, OperationTimeout,
                SharedSecretIssuerName, SharedSecretIssuerSecret, OAuthUsername,
                OAuthPassword == null ? null : new NetworkCredential(string.Empty, OAuthPassword).Password);
        }

        /// <summary>
        /// Reads one setting back from a connection string this class rendered.
        /// </summary>
        internal static string Read(string connectionString, string key)
        {
            string value = connectionString.Split(';')
                .Select(part => part.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2 && string.Equals(pair[0].Trim(), key, StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair[1].Trim())
                .FirstOrDefault();
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException(string.Format("The connection string has no {0}.", key), "connectionString");
            return value;
        }
    }
}
