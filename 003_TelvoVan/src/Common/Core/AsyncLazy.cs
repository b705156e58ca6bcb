/*
 * Runs the factory once on the thread pool at the first await; Lazy's default thread-safe mode
 * makes every later await share that task, including its exception.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace TelvoVan.Common.Core
{
    internal sealed class AsyncLazy<T>
    {
        public AsyncLazy(Func<T> factory)
        {
            instance = new Lazy<Task<T>>(() => Task.Run(factory));
        }

        public AsyncLazy(Func<Task<T>> factory)
        {
            instance = new Lazy<Task<T>>(() => Task.Run(factory));
        }

        public TaskAwaiter<T> GetAwaiter()
        {
            return instance.Value.GetAwaiter();
        }

        private readonly Lazy<Task<T>> instance;
    }
}
