/*
 * Collects disposables to release together and adapts IObservable subscriptions to plain
 * callbacks. Dispose releases items in reverse order of Add and then empties the list. Create
 * wraps an action that runs at most once, and the observer extension logs stream errors instead of
 * rethrowing them.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api;

namespace ZenraLor.Loyalty
{
    internal sealed class Disposables : IDisposable
    {
        private readonly List<IDisposable> items = new List<IDisposable>();
        public void Add(IDisposable item) { this.items.Add(item); }
        public void Dispose()
        {
            // The last added item is disposed first; an exception stops the loop before Clear, so
            // the list is left intact.
            for (int i = this.items.Count - 1; i >= 0; i--) this.items[i].Dispose();
            this.items.Clear();
        }
        public static IDisposable Create(Action dispose) { return new Callback(dispose); }
        private sealed class Callback : IDisposable
        {
            private Action dispose;
            public Callback(Action dispose) { this.dispose = dispose; }
            /// <summary>
            /// The action is cleared after its call, so a second Dispose does nothing.
            /// </summary>
            public void Dispose() { if (this.dispose != null) { this.dispose(); this.dispose = null; } }
        }
    }
    internal static class ObservableExtensions
    {
        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> next)
        {
            return source.Subscribe(new Observer<T>(next));
        }
        private sealed class Observer<T> : IObserver<T>
        {
            private readonly Action<T> next;
            public Observer(Action<T> next) { this.next = next; }
            public void OnNext(T value) { this.next(value); }
            /// <summary>
            /// Stream errors are only logged, and completion is ignored.
            /// </summary>
            public void OnError(Exception error) { PluginContext.Log.Error("ZenraLor: поток событий", error); }
            public void OnCompleted() { }
        }
    }
}
