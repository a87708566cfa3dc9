// Stand-in for the maker's WPF library (Ixtelin.WPF.Library.MVVM.Messaging): delivers a message to
// every recipient registered for its type.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtelin.WPF.Library.MVVM.Messaging
{
    public class Messenger
    {
        private static readonly Messenger defaultMessenger = new Messenger();
        private readonly List<Tuple<Type, object, Delegate>> registrations = new List<Tuple<Type, object, Delegate>>();

        public static Messenger Default
        {
            get { return defaultMessenger; }
        }

        public void Register<TMessage>(object recipient, Action<TMessage> action)
        {
            lock (registrations)
            {
                registrations.Add(Tuple.Create(typeof(TMessage), recipient, (Delegate)action));
            }
        }

        public void Send<TMessage>(TMessage message)
        {
            List<Action<TMessage>> actions;
            lock (registrations)
            {
                actions = registrations.Where(r => r.Item1 == typeof(TMessage)).Select(r => (Action<TMessage>)r.Item3).ToList();
            }
            foreach (Action<TMessage> action in actions)
            {
                action(message);
            }
        }
    }
}
