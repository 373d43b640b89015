/*
 * Holds one process-wide runtime that owns a ReaderStateManager, a CardTerminalBridge, and two
 * maps keyed by reader name: one of lock objects and one of cancellation sources. Callers reach it
 * through Instance. They use GetReaderLock to serialize work on a reader and
 * GetReaderCancellationToken to watch for cancellation. CancelReaderOperations and
 * CancelAllReaderOperations cancel those sources and drop them, so the next request for that
 * reader gets a fresh source. Reinitialize disposes the current runtime and builds a new one, and
 * disposal cancels all reader tokens before disposing the two managers.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Microsoft.Win32.SafeHandles;

using IxlaVio.Logic;


namespace IxlaVio
{
    public class NorteVelRuntime : IDisposable
    {
        /// <summary>
        /// Reinitialize replaces this field, so it cannot be readonly; Lazy's default thread-safety
        /// mode runs the constructor only once, even when several threads read Instance first.
        /// </summary>
        private static Lazy<NorteVelRuntime> _instance = new Lazy<NorteVelRuntime>(() => { return new NorteVelRuntime(); });
        /// <summary>
        /// Separate monitors keep work on the lock map from blocking work on the token map, and the
        /// reverse.
        /// </summary>
        private object _syncReaderLocks = new object();
        private object _syncReaderCancellationTokens = new object();

        // Allow for getting a per-reader object on which to lock or synchronize an operation.
        private ConcurrentDictionary<string, object> _mapReaderLocks = null;

        // Allow for canceling in-transit operations on a reader.
        private ConcurrentDictionary<string, CancellationTokenSource> _mapReaderCancellationTokens = null;
        private ReaderStateManager _readerStateManager = null;
        private CardTerminalBridge _cardBridge = null;


        private NorteVelRuntime()
        {
            using (new plsTrace(plsTrace.LOG_ENTER_EXIT))
            {
                _mapReaderLocks = new ConcurrentDictionary<string, object>();
                _mapReaderCancellationTokens = new ConcurrentDictionary<string, CancellationTokenSource>();
                
                _readerStateManager = new ReaderStateManager();
                _cardBridge = new CardTerminalBridge();
            }
        }

        /// <summary>
        /// Cancels every reader's source first, then disposes both managers and sets them to null,
        /// so after disposal the ReaderStateManager and CardBridge properties return null.
        /// </summary>
        private void Cleanup()
        {
            using (new plsTrace(plsTrace.LOG_ENTER_EXIT))
            {
                CancelAllReaderOperations();

                _readerStateManager.Dispose();
                _readerStateManager = null;

                _cardBridge.Dispose();
                _cardBridge = null;
            }
        }


        #region IDisposable Implementation

        private bool _disposed;
        /// <summary>
        /// The _disposed flag turns repeated calls into no-ops; cleanup runs only when disposing is
        /// true, but the flag is set either way.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Cleanup();
                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion


        /// <summary>
        /// Reading _instance.Value builds the old runtime if it was never created, only to dispose
        /// it. References taken earlier from Instance still point at the disposed runtime, whose
        /// manager properties are null. The discard builds the replacement now instead of on its
        /// next access.
        /// </summary>
        public static void Reinitialize()
        {
            using(new plsTrace(plsTrace.LOG_ENTER_EXIT))
            {
                _instance.Value.Dispose();
                _instance = new Lazy<NorteVelRuntime>(() => { return new NorteVelRuntime(); });
                _ = _instance.Value;
            }
        }

        public static NorteVelRuntime Instance
        {
            get
            {
                return _instance.Value;
            }
        }


        public ReaderStateManager ReaderStateManager { get { return _readerStateManager; } }
        public CardTerminalBridge CardBridge { get { return _cardBridge; } }


        /// <summary>
        /// Returns the same object for a reader name on every call until the runtime is replaced,
        /// so callers can lock on it; entries are never removed.
        /// </summary>
        public object GetReaderLock(string readerName)
        {
            using (new plsTrace(plsTrace.SKIP_ENTER_EXIT))
            {
                lock (_syncReaderLocks)
                {
                    // See... https://msdn.microsoft.com/en-us/library/bb397723.aspx
                    return _mapReaderLocks.GetOrAdd(readerName, new object());
                }
            }
        }

        /// <summary>
        /// All calls for one reader share one source until it is canceled. A token taken before
        /// CancelReaderOperations stays canceled, and a later call gets a new, uncanceled source.
        /// </summary>
        public CancellationToken GetReaderCancellationToken(string readerName)
        {
            using (new plsTrace(plsTrace.SKIP_ENTER_EXIT))
            {
                lock (_syncReaderCancellationTokens)
                {
                    // See... https://msdn.microsoft.com/en-us/library/bb397723.aspx
                    return _mapReaderCancellationTokens.GetOrAdd(readerName, new CancellationTokenSource()).Token;
                }
            }
        }

        public void CancelReaderOperations(string readerName)
        {
            using (var ptrace = new plsTrace(plsTrace.LOG_ENTER_EXIT))
            {
                lock (_syncReaderCancellationTokens)
                {
                    CancellationTokenSource rtoken = null;
                    if (_mapReaderCancellationTokens.TryGetValue(readerName, out rtoken))
                    {
                        ptrace.Trace($"Canceling all operations on reader '{readerName}'...");
                        // Cancel runs before Dispose so existing tokens end up canceled; the
                        // removal happens under the same lock that GetReaderCancellationToken
                        // takes, so no caller can receive the disposed source.
                        rtoken.Cancel();
                        rtoken.Dispose();
                        _mapReaderCancellationTokens.TryRemove(readerName, out rtoken);
                    }
                }
            }
        }

        public void CancelAllReaderOperations()
        {
            using (var ptrace = new plsTrace(plsTrace.LOG_ENTER_EXIT))
            {
                lock (_syncReaderCancellationTokens)
                {
                    // ToArray takes a snapshot, and the map is cleared once after every source has
                    // been canceled and disposed; an empty map makes this a no-op.
                    foreach (var item in _mapReaderCancellationTokens.ToArray())
                    {
                        ptrace.Trace($"Canceling all operations on reader '{item.Key}'...");
                        item.Value.Cancel();
                        item.Value.Dispose();
                    }
                    _mapReaderCancellationTokens.Clear();
                }
            }
        }
    }
}
