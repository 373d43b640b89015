/*
 * Keeps a name-keyed map of ReaderInfo records and hands out only deep copies, so callers never
 * hold references into the stored state. Every method locks the same object that SyncRoot exposes.
 * Writes store their own copy of the caller's object and reads return a fresh one, so changing a
 * returned record has no effect until it is passed back through AddOrUpdateReader.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using IxlaVio.Model;

namespace IxlaVio.Logic
{
    public class ReaderStateManager
        : IDisposable
    {
        /// <summary>
        /// Holding this lock from outside blocks every method below, letting a caller group several
        /// calls.
        /// </summary>
        public object SyncRoot { get { return _syncRoot; } }

        private ConcurrentDictionary<String, ReaderInfo> _mapReaderState = null;
        private Object _syncRoot = new Object();

        internal ReaderStateManager()
        {
            using (new plsTrace())
                {
                    // Create reader state map
                    _mapReaderState = new ConcurrentDictionary<String, ReaderInfo>();
                }
        }

        #region IDisposable Members

        private Boolean _disposed = false;
        protected virtual void Dispose(Boolean disposing)
        {
            // Repeated Dispose calls do nothing; after the first, the map field is null.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Free all resources owned by this object.
                    _mapReaderState.Clear();
                    _mapReaderState = null;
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
        /// The array snapshot is taken under the lock, but the query is lazy: deep copies and the
        /// predicate run only when the caller enumerates, once per enumeration, outside the lock.
        /// </summary>
        public IEnumerable<ReaderInfo> GetReaders(Func<ReaderInfo, Boolean> predicate = null)
        {
            using (new plsTrace())
                {
                    // Synchronize access
                    lock (_syncRoot)
                    {
                        // Make readers array
                        IEnumerable<ReaderInfo> readers = from x in _mapReaderState.ToArray() // Makes a copy of map, prevents exception in case the map was changed from another thread
                                                          select x.Value.MakeDeepCopy();

                        // Apply predicate if needed
                        if (predicate != null)
                            readers = readers.Where(predicate);

                        // Return
                        return (readers);
                    }
                }
        }

        public ReaderInfo GetReader(String readerName)
        {
            using (new plsTrace())
                {
                    // Validate arguments
                    if (String.IsNullOrEmpty(readerName))
                        throw new ArgumentNullException("readerName");

                    // Synchronize access
                    lock (_syncRoot)
                    {
                        // Search
                        ReaderInfo reader;
                        // An unknown name returns null; only a null or empty name throws.
                        if (!_mapReaderState.TryGetValue(readerName, out reader))
                            return (null);


                        // Return
                        return (reader.MakeDeepCopy());
                    }
                }
        }

        /// <summary>
        /// A new ReaderInfo is built on each call but stored only when the name is absent; the
        /// caller still gets a copy, so changes need AddOrUpdateReader.
        /// </summary>
        public ReaderInfo GetOrAddReader(String readerName)
        {
            using (new plsTrace())
                {
                    // Validate arguments
                    if (String.IsNullOrEmpty(readerName))
                        throw new ArgumentNullException("readerName");

                    // Synchronize access
                    lock (_syncRoot)
                    {
                        // Search or add
                        ReaderInfo reader = _mapReaderState.GetOrAdd(readerName, new ReaderInfo(readerName));

                        // Return
                        return (reader.MakeDeepCopy());
                    }
                }
        }

        /// <summary>
        /// The key is reader.Name, so passing a renamed copy adds a second entry rather than
        /// renaming the stored one.
        /// </summary>
        public void AddOrUpdateReader(ReaderInfo reader)
        {
            using (new plsTrace())
                {
                    // Validate arguments
                    if (reader == null)
                        throw new ArgumentNullException("reader");

                    // Synchronize access
                    lock (_syncRoot)
                        _mapReaderState.AddOrUpdate(reader.Name, reader.MakeDeepCopy(), (name, old) => reader.MakeDeepCopy());
                }
        }

        /// <summary>
        /// Removing a name that is not present does nothing.
        /// </summary>
        public void RemoveReader(String readerName)
        {
            using (new plsTrace())
                {
                    // Validate arguments
                    if (String.IsNullOrEmpty(readerName))
                        throw new ArgumentNullException("readerName");

                    // Synchronize access
                    lock (_syncRoot)
                        _mapReaderState.TryRemove(readerName, out ReaderInfo reader);
                }
        }
    }
}
