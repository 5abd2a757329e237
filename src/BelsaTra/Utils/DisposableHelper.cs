using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BelsaTra.Utils
{
    public static class DisposableHelper
    {
        private static readonly ConditionalWeakTable<object, Disposer> disposers = new ConditionalWeakTable<object, Disposer>();

        /// <summary>
        /// Disposes the disposable once the owner has been garbage-collected: the table entry
        /// dies with the owner and its finalizer disposes what it holds.
        /// </summary>
        public static void AutoDispose(object owner, IDisposable disposable)
        {
            var disposer = disposers.GetOrCreateValue(owner);
            lock (disposer.Disposables)
            {
                disposer.Disposables.Add(disposable);
            }
        }

        private class Disposer
        {
            public readonly List<IDisposable> Disposables = new List<IDisposable>();

            ~Disposer()
            {
                foreach (var disposable in Disposables)
                {
                    disposable.Dispose();
                }
            }
        }
    }
}
