namespace Dorvolio.Core.Interfaces
{
    /// <summary>
    /// The whole contract of a broker connector: its settings, its initialization, publishing and
    /// subscribing. DorvolioClient loads each connector by this type.
    /// </summary>
    public interface IDorvolioClient : IDorvolioProperties, IDorvolioInitializer, IDorvolioPublisher, IDorvolioSubscriber
    {
    }
}
