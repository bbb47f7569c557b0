// Stand-in for Prism's event aggregator (Prism.Events).
namespace Prism.Events
{
    using System;
    using System.Collections.Generic;

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public sealed class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (this.events)
            {
                if (!this.events.TryGetValue(typeof(TEventType), out EventBase found))
                {
                    found = new TEventType();
                    this.events.Add(typeof(TEventType), found);
                }

                return (TEventType)found;
            }
        }
    }

    public abstract class EventBase
    {
    }

    /// <summary>An event the modules subscribe to; the stand-in host publishes none, so a subscription is not kept.</summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        public void Subscribe(Action<TPayload> action)
        {
        }
    }
}
