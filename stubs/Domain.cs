// A plain stand-in for the host framework's producer interfaces: only what the environment calls.
using CloudStairsFramework.Domain.Runtime;
using System;

namespace CloudStairsFramework.Domain
{
    /// <summary>
    /// Hands the guest's output lines to the host as they come.
    /// </summary>
    public interface IDebugOutputProducer
    {
        event Action<string> OnDebugOutputProduced;
    }

    /// <summary>
    /// Hands the guest's business events to the host.
    /// </summary>
    public interface IEventProducer
    {
        event Action<BusinessEvent> OnEventProduced;
    }
}
