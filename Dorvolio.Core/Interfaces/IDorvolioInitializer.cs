namespace Dorvolio.Core.Interfaces
{
    using System;

    /// <summary>
    /// Separate contract for the broker setup step that takes a callback over the broker settings.
    /// </summary>
    public interface IDorvolioInitializer
    {
        /// <summary>
        /// Defines the initialization routines for broker;
        /// e.g Create and initialize Topics, Exchanges, Queues and other broker specific resources 
        /// </summary>
        void Initialize(Action<IDorvolioProperties> action);
    }
}
