namespace Dorvolio.Core
{
    /// <summary>
    /// Member names double as Autofac registration keys in DorvolioClient, so they must match the names
    /// used there when registering.
    /// </summary>
    public enum DorvolioClientType
    {
        AzureServiceBusServer11,
        AzureServiceBusService24,
        EasyNetQ40
    }
}
