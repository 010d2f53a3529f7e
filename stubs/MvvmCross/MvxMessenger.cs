// Stand-in for MvvmCross.Plugin.Messenger (library not served here): a message hub that delivers
// each published message, on the main thread, to the live subscriptions for its type. Subscriptions
// hold the handler's target weakly, so a collected subscriber stops receiving and stops counting.
// The tag names the subscriber for a reader; nothing here counts by it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using MvvmCross.Base;

namespace MvvmCross.Plugin.Messenger
{
    public enum MvxReference
    {
        Weak
    }

    public abstract class MvxMessage
    {
        protected MvxMessage(object sender)
        {
        }
    }

    public sealed class MvxSubscriptionToken : IDisposable
    {
        private Action _unsubscribe;

        internal MvxSubscriptionToken(Action unsubscribe)
        {
            _unsubscribe = unsubscribe;
        }

        public void Dispose()
        {
            _unsubscribe?.Invoke();
            _unsubscribe = null;
        }
    }

    public interface IMvxMessenger
    {
        MvxSubscriptionToken SubscribeOnMainThread<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null) where TMessage : MvxMessage;
        void Publish<TMessage>(TMessage message) where TMessage : MvxMessage;
        bool HasSubscriptionsFor<TMessage>() where TMessage : MvxMessage;
    }

    internal class MvxMessengerHub : IMvxMessenger
    {
        private readonly Dictionary<Type, List<Subscription>> _subscriptions = new Dictionary<Type, List<Subscription>>();

        public MvxSubscriptionToken SubscribeOnMainThread<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null) where TMessage : MvxMessage
            => Add(typeof(TMessage), new Subscription(deliveryAction));

        public void Publish<TMessage>(TMessage message) where TMessage : MvxMessage
        {
            foreach (var subscription in Live(message.GetType()))
                MvxMainThread.Post(() => subscription.Deliver(message));
        }

        public bool HasSubscriptionsFor<TMessage>() where TMessage : MvxMessage => Live(typeof(TMessage)).Count > 0;

        private MvxSubscriptionToken Add(Type messageType, Subscription subscription)
        {
            lock (_subscriptions)
            {
                if (!_subscriptions.TryGetValue(messageType, out var list))
                    _subscriptions[messageType] = list = new List<Subscription>();
                list.Add(subscription);
            }
            return new MvxSubscriptionToken(() =>
            {
                lock (_subscriptions)
                    _subscriptions[messageType].Remove(subscription);
            });
        }

        /// <summary>
        /// The subscriptions whose handler can still run; those whose target was collected are
        /// dropped.
        /// </summary>
        private List<Subscription> Live(Type messageType)
        {
            lock (_subscriptions)
            {
                if (!_subscriptions.TryGetValue(messageType, out var list))
                    return new List<Subscription>();
                list.RemoveAll(s => !s.IsAlive);
                return list.ToList();
            }
        }

        private class Subscription
        {
            // Null for a static handler, which has no target.
            private readonly WeakReference _target;
            private readonly MethodInfo _method;

            public Subscription(Delegate action)
            {
                _target = action.Target == null ? null : new WeakReference(action.Target);
                _method = action.Method;
            }

            public bool IsAlive => _target == null || _target.IsAlive;

            public void Deliver(MvxMessage message)
            {
                var target = _target?.Target;
                if (_target != null && target == null)
                    return;
                try
                {
                    _method.Invoke(target, new object[] { message });
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
        }
    }
}
