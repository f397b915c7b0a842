/*
 * Runs a stack of EventHandler callbacks when the application domain unloads or the process exits.
 * The static constructor creates the single instance, whose constructor subscribes
 * SingletonDomainUnload to both events. AddHandler may push callbacks from any thread. AddHandler
 * and the unload run take the same static lock, so a push cannot interleave with a run.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using msclr.interop;
using std;
using System.Security;
using System.Threading;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;

namespace b
{
    class ModuleUninitializer : Stack
    {
        private static readonly object _lock;
        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            var lockTaken = false;
            try
            {
                // Entering the lock inside the finally block of an empty try keeps a thread abort
                // from landing between Monitor.Enter and lockTaken being set, so the outer finally
                // knows whether to release.
                RuntimeHelpers.PrepareConstrainedRegions();
                try { }
                finally
                {
                    Monitor.Enter((object)_lock, ref lockTaken);
                }

                // Prepares the handler ahead of time so it can be called from the constrained
                // unload path.
                RuntimeHelpers.PrepareDelegate(handler);

                Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit((object)_lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock is created before the instance so it is ready for any later AddHandler or
            // unload call.
            _lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        ModuleUninitializer()
        {
            EventHandler singletonDomainUnloadStarter = SingletonDomainUnload;
            AppDomain.CurrentDomain.DomainUnload += singletonDomainUnloadStarter;
            AppDomain.CurrentDomain.ProcessExit += singletonDomainUnloadStarter;
        }

        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            var _lockTaken = false;
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                try { }
                finally
                {
                    Monitor.Enter((object)_lock, ref _lockTaken);
                }
                // Enumerating a Stack yields the newest push first, so handlers run in reverse
                // order of registration; a handler that calls AddHandler changes the stack during
                // this foreach, and the enumerator then throws.
                foreach (EventHandler function in this)
                {
                    function(source, arguments);
                }
            }
            finally
            {
                if (_lockTaken)
                {
                    Monitor.Exit((object)_lock);
                }
            }
        }
    }
}
