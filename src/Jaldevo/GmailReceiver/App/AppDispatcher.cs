using System;
using System.Windows;
using System.Windows.Threading;

namespace Jaldevo.GmailReceiver.App
{
    public static class AppDispatcher
    {
        /// <summary>
        /// Invokes the specified function asynchronously on the thread the Dispatcher is associated with.
        /// </summary>
        public static DispatcherOperation<T> InvokeAsync<T>(Func<T> func, DispatcherPriority priority = DispatcherPriority.Render)
        {
            var app = System.Windows.Application.Current;
            // Returns null with no running WPF application, so callers must check the operation
            // before awaiting it.
            if (app?.Dispatcher == null) return null;

            // Render priority by default runs the work before rendering but after higher-priority
            // input and data binding work.
            return app.Dispatcher.InvokeAsync(func, priority);
        }

        /// <summary>
        /// Invokes the specified System.Action asynchronously on the thread the System.Windows.Threading.Dispatcher is associated with.
        /// </summary>
        public static DispatcherOperation InvokeAsync(Action callback, DispatcherPriority priority = DispatcherPriority.Render)
        {
            var app = System.Windows.Application.Current;
            if (app?.Dispatcher == null) return null;

            return app.Dispatcher.InvokeAsync(callback, priority);
        }

        /// <summary>
        /// Invokes the specified Action synchronously on the thread the Dispatcher is associated with.
        /// </summary>
        public static void Invoke(Action callback, DispatcherPriority priority = DispatcherPriority.Render)
        {
            var app = System.Windows.Application.Current;
            // With no application the callback is silently skipped rather than run on the calling
            // thread.
            if (app?.Dispatcher == null) return;

            // Blocks the caller until the callback finishes; calling from a thread the UI is
            // waiting on can deadlock.
            app.Dispatcher.Invoke(callback, priority);
        }
    }
}
