// Stand-in for Stylet's event aggregator: delivers each published message to every subscriber
// that implements IHandle of the message's type.
using System.Collections.Generic;
using System.Linq;

namespace Stylet
{
    public interface IHandle<in TMessage>
    {
        void Handle(TMessage message);
    }

    public interface IEventAggregator
    {
        void Subscribe(object handler);

        void Publish(object message);

        void PublishOnUIThread(object message);
    }

    public class EventAggregator : IEventAggregator
    {
        /// <summary>
        /// Stylet holds subscribers by weak reference; this list holds them strongly and never
        /// removes one, so each stays alive and keeps getting messages.
        /// </summary>
        private readonly List<object> _handlers = new List<object>();

        public void Subscribe(object handler)
        {
            lock (_handlers)
                if (!_handlers.Contains(handler))
                    _handlers.Add(handler);
        }

        public void Publish(object message)
        {
            object[] handlers;
            lock (_handlers)
                handlers = _handlers.ToArray();
            foreach (var handler in handlers)
                foreach (var type in handler.GetType().GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IHandle<>)))
                    if (type.GetGenericArguments()[0].IsInstanceOfType(message))
                        type.GetMethod(nameof(IHandle<object>.Handle)).Invoke(handler, new[] { message });
        }

        public void PublishOnUIThread(object message) => Execute.OnUIThread(() => Publish(message));
    }
}
