// A plain stand-in for the host framework's runtime types: only what the environment calls.
using System;

namespace CloudStairsFramework.Domain.Runtime
{
    /// <summary>
    /// Made in the guest's domain and serialized into the host's.
    /// </summary>
    [Serializable]
    public class BusinessEvent
    {
        public BusinessEvent(string eventName, string[] eventData)
        {
            EventName = eventName;
            EventData = eventData;
        }

        public string EventName { get; }

        public string[] EventData { get; }
    }

    /// <summary>
    /// Passes output and events to the delegates handed in; a null delegate drops them.
    /// </summary>
    public class TaskRuntimeCallbacks
    {
        private readonly Action<string> _debugOutputCallback;
        private readonly Action<BusinessEvent> _businessEventCallback;

        public TaskRuntimeCallbacks(Action<string> debugOutputCallback, Action<BusinessEvent> businessEventCallback)
        {
            _debugOutputCallback = debugOutputCallback;
            _businessEventCallback = businessEventCallback;
        }

        public void DebugOutputCallback(string text)
        {
            _debugOutputCallback?.Invoke(text);
        }

        public void SendBusinessEvent(BusinessEvent businessEvent)
        {
            _businessEventCallback?.Invoke(businessEvent);
        }
    }
}
