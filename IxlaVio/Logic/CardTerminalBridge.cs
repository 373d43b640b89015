/*
 * Turns reader and card events from the CardTerminalManager singleton into per-reader ReaderInfo
 * updates and client notifications. The four manager event handlers do no work themselves. They
 * only enqueue the matching Process* call onto the WinSCardEventQueue. Each Process* method
 * cancels pending operations for its reader, then updates the ReaderStateManager under that
 * reader's lock, and adjusts SlotCountMinimum or the insertion counter under the static manager
 * lock. A card insertion also starts a separate thread that reads the card and its users through
 * Process_RetrieveCardInfo. The constructor starts the manager and the queue, and Dispose undoes
 * this.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using Subsembly.SmartCard;

namespace IxlaVio.Logic
{
    /// <summary>
    /// Instances are created only through the internal constructor. Construction fails with the
    /// original exception if the manager cannot be started.
    /// </summary>
    public class CardTerminalBridge : IDisposable
    {
        // WARNING:  This was added to maintain compatibility with PKCS#11 code.
        //
        // The PKCS#11 code demands single-threadedness whereas the CardTerminalManager 
        // is spawning a thread for each card event that arrives.  
        //
        // To solve this issue I introduced my own event queue to maintain the correct event 
        // ordering and throughput that PKCS#11 needs.  All CardTerminalManager 
        // event handlers simply delegate processing to the Process*() methods defined
        // below.
        private WinSCardEventQueue _winSCardEventQueue;

        /// <summary>
        /// Static, so it is shared by every instance. It guards handler registration, reads of
        /// SlotCount, changes to SlotCountMinimum, and _cardInsertionCount. It is always taken
        /// after a reader lock, never before one: GetCardTerminalSlot, called under a reader lock
        /// in Process_RetrieveCardInfo, takes it too. Keep this order to avoid deadlocks.
        /// </summary>
        private static object _syncCardTerminalManager = new object();

        #region Construction and cleanup

        // WARNING:  This was added to maintain compatibility with PKCS#11 code.
        //
        // Counts the cards currently inserted across all readers.
        private int _cardInsertionCount;

        /// <summary>
        /// Any failure while starting is logged, then partly started state is torn down through
        /// Cleanup before the exception is rethrown to the caller.
        /// </summary>
        internal CardTerminalBridge()
        {
            using (plsTrace t = new plsTrace())
            {
                _cardInsertionCount = 0;

                try
                {
                    StartCardTerminalManager();
                }
                catch (Exception ex)
                {
                    t.Error("Unable to initialize CardTerminalManager: " + ex.Message);
                    Cleanup();
                    throw;
                }
            }
        }

        /// <summary>
        /// Shared by the failed-constructor path and Dispose. It unhooks the handlers and disposes
        /// the event queue.
        /// </summary>
        private void Cleanup()
        {
            using (new plsTrace())
            {
                // De-initialize all objects in the reverse order they were initialized
                ShutdownCardTerminalManager();
            }
        }

        private bool _disposed;

        /// <summary>
        /// _disposed makes repeated Dispose calls do nothing after the first. Cleanup runs only
        /// when disposing is true, and no finalizer is declared here that would pass false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources
                    Cleanup();
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }

        #endregion

        #region CardTerminalManager initialization

        /// <summary>
        /// Runs under the manager lock. The queue is created first so the handlers have a target.
        /// The handlers are attached before Startup, so reader or card events raised while the
        /// manager starts are already routed to the queue. Queue processing starts last.
        /// </summary>
        private void StartCardTerminalManager()
        {
            using (plsTrace t = new plsTrace())
            {
                lock (_syncCardTerminalManager)
                {
                    t.Trace("Creating WinSCard event queue...");
                    _winSCardEventQueue = new WinSCardEventQueue();

                    t.Trace("Registering WinSCard event handlers...");
                    CardTerminalManager.Singleton.CardTerminalFoundEvent += new CardTerminalEventHandler(CardTerminalManager_CardTerminalFound);
                    CardTerminalManager.Singleton.CardInsertedEvent += new CardTerminalEventHandler(CardTerminalManager_CardInserted);
                    CardTerminalManager.Singleton.CardRemovedEvent += new CardTerminalEventHandler(CardTerminalManager_CardRemoved);
                    CardTerminalManager.Singleton.CardTerminalLostEvent += new CardTerminalEventHandler(CardTerminalManager_CardTerminalLost);

                    // Startup and the extra SlotCountMinimum increment happen only when the
                    // singleton is not already running. A second bridge started in the same
                    // process therefore skips both.
                    if (CardTerminalManager.Singleton.StartedUp == false)
                    {
                        t.Trace("Starting CardTerminalManager...");
                        CardTerminalManager.Singleton.Startup(NorteVel.MAKE_ALL_PCSC_READERS_AVAILABLE);
                        CardTerminalManager.Singleton.SlotCountMinimum = CardTerminalManager.Singleton.SlotCountMinimum + 1;
                    }
                    t.Debug(String.Format("Reader count:  {0}", CardTerminalManager.Singleton.SlotCount));
                    t.Debug(String.Format("Minimum count: {0}", CardTerminalManager.Singleton.SlotCountMinimum));

                    t.Trace("Starting WinSCard event queue...");
                    _winSCardEventQueue.StartProcessing();
                }
            }
        }

        /// <summary>
        /// Removal works with freshly created delegates because delegate equality compares the
        /// target instance and method. Handlers are detached before the queue is disposed, so no
        /// new work reaches a disposed queue from these handlers.
        /// </summary>
        private void ShutdownCardTerminalManager()
        {
            using (plsTrace t = new plsTrace())
            {
                lock (_syncCardTerminalManager)
                {
                    t.Trace("Unregistering WinSCard event handlers...");
                    CardTerminalManager.Singleton.CardTerminalFoundEvent -= new CardTerminalEventHandler(CardTerminalManager_CardTerminalFound);
                    CardTerminalManager.Singleton.CardInsertedEvent -= new CardTerminalEventHandler(CardTerminalManager_CardInserted);
                    CardTerminalManager.Singleton.CardRemovedEvent -= new CardTerminalEventHandler(CardTerminalManager_CardRemoved);
                    CardTerminalManager.Singleton.CardTerminalLostEvent -= new CardTerminalEventHandler(CardTerminalManager_CardTerminalLost);

                    t.Trace("Terminating WinSCard event queue...");
                    _winSCardEventQueue.Dispose();
                }
            }
        }
        #endregion

        #region CardTerminalManager event handlers
        /// <summary>
        /// Runs on a thread chosen by the CardTerminalManager. It only hands the work to the queue.
        /// An exception from Enqueue is logged and swallowed, so it never propagates back into the
        /// manager. The three handlers below follow the same pattern.
        /// </summary>
        private void CardTerminalManager_CardTerminalFound(object sender, CardTerminalEventArgs e)
        {
            using (plsTrace t = new plsTrace())
            {
                try
                {
                    // The lambda captures e, so e.Slot is read when the queue runs the action, not
                    // when the event arrives.
                    _winSCardEventQueue.Enqueue(() => { ProcessCardTerminalFound(e.Slot); });
                }
                catch (Exception ex)
                {
                    t.Error("Unexpected exception in CardTerminalManager_CardTerminalFound(): " + ex.Message);
                }
            }
        }

        private void CardTerminalManager_CardInserted(object sender, CardTerminalEventArgs e)
        {
            using (plsTrace t = new plsTrace())
            {
                try
                {
                    _winSCardEventQueue.Enqueue(() => { ProcessCardInserted(e.Slot); });
                }
                catch (Exception ex)
                {
                    t.Error("Unexpected exception in CardTerminalManager_CardInserted(): " + ex.Message);
                }
            }
        }

        private void CardTerminalManager_CardRemoved(object sender, CardTerminalEventArgs e)
        {
            using (plsTrace t = new plsTrace())
            {
                try
                {
                    _winSCardEventQueue.Enqueue(() => { ProcessCardRemoved(e.Slot); });
                }
                catch (Exception ex)
                {
                    t.Error("Unexpected exception in CardTerminalManager_CardRemoved(): " + ex.Message);
                }
            }
        }

        private void CardTerminalManager_CardTerminalLost(object sender, CardTerminalEventArgs e)
        {
            using (plsTrace t = new plsTrace())
            {
                try
                {
                    _winSCardEventQueue.Enqueue(() => { ProcessCardTerminalLost(e.Slot); });
                }
                catch (Exception ex)
                {
                    t.Error("Unexpected exception in CardTerminalManager_CardTerminalLost(): " + ex.Message);
                }
            }
        }
        #endregion

        #region ReaderOperations creation
        /// <summary>
        /// Looks up the slot under the manager lock and turns its state into an error. A missing
        /// reader or a slot in the Error state gives NO_READER, and an Absent slot gives NO_CARD.
        /// Any other state returns the slot.
        /// </summary>
        public Subsembly.SmartCard.CardTerminalSlot GetCardTerminalSlot(string readerName)
        {
            using (plsTrace t = new plsTrace())
            {
                t.Trace("Waiting on CardTerminalManager lock...");
                lock (_syncCardTerminalManager)
                {
                    t.Trace("Obtained CardTerminalManager lock");

                    t.Trace("Retrieving CardTerminalSlot for reader '" + readerName + "'...");
                    // Names are compared exactly with string.Equals, which is case sensitive.
                    // SingleOrDefault returns null when no slot matches and throws
                    // InvalidOperationException if two slots share the name.
                    CardTerminalSlot slot = Subsembly.SmartCard.CardTerminalManager.Singleton.GetSlots().SingleOrDefault(x => x.CardTerminalName.Equals(readerName));

                    // A reader that can no longer be reached (e.g. its cable was pulled) reports
                    // the Error state, so it is treated the same as a missing reader.
                    if (slot == null || slot.State == CardTerminalSlotState.Error)
                        throw new plsException(PLS_ERROR.NO_READER, IxlaVio.Properties.Resources.IDS_READER_NOT_FOUND);
                    else if (slot.State == CardTerminalSlotState.Absent)
                        throw new plsException(PLS_ERROR.NO_CARD, IxlaVio.Properties.Resources.IDS_NO_CARD_INSERTED);
                    else
                        t.Debug("OK-Found CardTerminalSlot for reader '" + readerName + "'");

                    return slot;
                }
            }
        }

        /// <summary>
        /// Returns at once. Each call creates and starts a new thread, which then blocks on the
        /// reader lock until any current holder releases it. With suppressCallback true, the client
        /// status callback is skipped for that run.
        /// </summary>
        public void RetrieveCardInfo(string readerName, bool suppressCallback = false)
        {
            Thread t = new Thread(() => { Process_RetrieveCardInfo(readerName, suppressCallback); });
            t.Start();
        }
        #endregion

        #region Event processing actions

        /// <summary>
        /// Records a newly seen reader with no card. It replaces the reader's state with a fresh
        /// ReaderInfo rather than reusing an existing one.
        /// </summary>
        private void ProcessCardTerminalFound(CardTerminalSlot slot)
        {
            using (plsTrace t = new plsTrace())
            {
                string readerName = slot.CardTerminalName;

                // Cancelling before taking the reader lock lets a Process_RetrieveCardInfo run
                // that holds this lock stop at its next token check and release it. Without this,
                // the event would wait for the whole card read to finish.
                NorteVelRuntime.Instance.CancelReaderOperations(readerName);

                lock (NorteVelRuntime.Instance.GetReaderLock(readerName))
                {
                    IxlaVio.Model.ReaderInfo info = new Model.ReaderInfo(readerName);

                    // A newly found reader has no card inserted yet.
                    info.Error = IxlaVio.Properties.Resources.IDS_NO_CARD_INSERTED;

                    // WARNING:  This was added to maintain compatibility with PKCS#11 code.
                    //
                    // PKCS#11 only activates a slot once SlotCountMinimum has been incremented,
                    // so it is incremented here for every reader found (and decremented when
                    // the reader is lost below) to keep the behavior consistent and deterministic.

                    int count = 0;
                    int minimum = 0;
                    // Prefix increment stores and returns the new value. For example, a minimum of
                    // 1 becomes 2 when a reader is found and goes back to 1 when
                    // ProcessCardTerminalLost runs for it.
                    lock (_syncCardTerminalManager)
                    {
                        count = Subsembly.SmartCard.CardTerminalManager.Singleton.SlotCount;
                        minimum = ++Subsembly.SmartCard.CardTerminalManager.Singleton.SlotCountMinimum;
                    }

                    t.Info("** Found reader '" + readerName + "' **");
                    t.Debug(String.Format("   Reader count:   {0}", count));
                    t.Debug(String.Format("   Minimum count:  {0}", minimum));

                    // During shutdown the method returns here. It does not update the state and
                    // skips the status callback below, because the return leaves the whole method.
                    if (_winSCardEventQueue.IsTerminating)
                    {
                        t.Warning("Terminating ProcessCardTerminalFound for reader '" + readerName + "' because we received a termination signal.");
                        return;
                    }

                    // Update the ReaderInfo object for this reader - no threads yet!
                    t.Trace("Creating/updating state object for reader '" + readerName + "'...");
                    NorteVelRuntime.Instance.ReaderStateManager.AddOrUpdateReader(info);
                }

                // Invoked after the reader lock is released, and handed to the thread pool by its
                // name, so client code does not run under the reader lock.
                NorteVel.InvokeCardStatusChangedCallbackOnThreadPool();
            }
        }

        /// <summary>
        /// Marks the card as initializing, counts the insertion, publishes that state, and then
        /// starts the background card read.
        /// </summary>
        private void ProcessCardInserted(CardTerminalSlot slot)
        {
            using (plsTrace t = new plsTrace())
            {
                string readerName = slot.CardTerminalName;

                NorteVelRuntime.Instance.CancelReaderOperations(readerName);

                lock (NorteVelRuntime.Instance.GetReaderLock(readerName))
                {
                    // GetOrAddReader keeps the existing ReaderInfo when one exists, so earlier
                    // card data stays in place until the background read replaces it.
                    IxlaVio.Model.ReaderInfo info = NorteVelRuntime.Instance.ReaderStateManager.GetOrAddReader(readerName);

                    info.Error = IxlaVio.Properties.Resources.IDS_CARD_INITIALIZATION_IN_PROGRESS;

                    int count = 0;
                    lock (_syncCardTerminalManager)
                    {
                        // Incremented under the manager lock because the queue thread and other
                        // callers may touch it. For example, cards in two readers give 2, and
                        // removing one of them gives 1.
                        _cardInsertionCount++;
                        count = Subsembly.SmartCard.CardTerminalManager.Singleton.SlotCount;
                    }

                    t.Info("** Card inserted in " + readerName + " **");
                    t.Debug(String.Format("  Total readers:   {0}", count));
                    t.Debug(String.Format("  Card insertions: {0}", _cardInsertionCount));

                    if (_winSCardEventQueue.IsTerminating)
                    {
                        t.Warning("Terminating ProcessCardInserted for reader '" + readerName + "' because we received a termination signal.");
                        return;
                    }

                    // Update the ReaderInfo object for this reader - no threads yet!
                    t.Trace("Creating/updating state object for reader '" + readerName + "'...");
                    NorteVelRuntime.Instance.ReaderStateManager.AddOrUpdateReader(info);

                    // Asynchronous single-use background task to process card insertion event
                    t.Trace("Spawning background thread to finish processing reader '" + readerName + "'...");
                    // The new thread takes the same reader lock, so it cannot start reading until
                    // this method leaves the lock block.
                    RetrieveCardInfo(readerName);
                }

                NorteVel.InvokeCardStatusChangedCallbackOnThreadPool();
            }
        }

        /// <summary>
        /// Reverses ProcessCardInserted. It decrements the insertion count and replaces the card
        /// with an empty CardInfo, which has an empty user list and blank certificates. There is no
        /// termination check here, so the state is still reset during shutdown.
        /// </summary>
        private void ProcessCardRemoved(CardTerminalSlot slot)
        {
            using (plsTrace t = new plsTrace())
            {
                string readerName = slot.CardTerminalName;

                NorteVelRuntime.Instance.CancelReaderOperations(readerName);

                lock (NorteVelRuntime.Instance.GetReaderLock(readerName))
                {
                    IxlaVio.Model.ReaderInfo info = NorteVelRuntime.Instance.ReaderStateManager.GetOrAddReader(readerName);

                    // WARNING:  This was added to maintain compatibility with PKCS#11 code.
                    //
                    // See ProcessCardInserted() for the "opposite part" of this logic.

                    int count = 0;
                    lock (_syncCardTerminalManager)
                    {
                        // Decremented for every removal event, whatever the current value. A
                        // removal with no matching insertion can take the count below zero.
                        _cardInsertionCount--;
                        count = Subsembly.SmartCard.CardTerminalManager.Singleton.SlotCount;
                    }

                    t.Info("** Card removed in reader '" + readerName + "' **");
                    t.Debug(String.Format("  Total readers:  {0}", count));
                    t.Debug(String.Format(" Card insertions: {0}", _cardInsertionCount));

                    // Reset the card information
                    info.Card = new Model.CardInfo();
                    info.Error = IxlaVio.Properties.Resources.IDS_NO_CARD_INSERTED;

                    // Update the ReaderInfo object for this reader - no new threads yet!
                    t.Trace("Creating/updating state object for reader '" + readerName + "'...");
                    // The reader keeps its ReaderInfo entry, with the empty card and the no-card
                    // message, until ProcessCardTerminalLost removes it.
                    NorteVelRuntime.Instance.ReaderStateManager.AddOrUpdateReader(info);
                }

                NorteVel.InvokeCardStatusChangedCallbackOnThreadPool();
            }
        }

        /// <summary>
        /// Reverses ProcessCardTerminalFound. It lowers SlotCountMinimum by one and removes the
        /// reader's state entry. This also runs during shutdown, because there is no termination
        /// check.
        /// </summary>
        private void ProcessCardTerminalLost(CardTerminalSlot slot)
        {
            using (plsTrace t = new plsTrace())
            {
                string readerName = slot.CardTerminalName;

                NorteVelRuntime.Instance.CancelReaderOperations(readerName);

                lock (NorteVelRuntime.Instance.GetReaderLock(readerName))
                {
                    int count = 0;
                    int minimum = 0;
                    lock (_syncCardTerminalManager)
                    {
                        count = Subsembly.SmartCard.CardTerminalManager.Singleton.SlotCount;
                        // Prefix decrement returns the new value. For example, 2 becomes 1.
                        minimum = --Subsembly.SmartCard.CardTerminalManager.Singleton.SlotCountMinimum;
                    }

                    t.Info("** Lost reader '" + readerName + "' **");
                    // SlotCount is read after the manager has dropped the reader, so 0 here means
                    // this was the last reader.
                    if (count == 0)
                        t.Info("No readers available");

                    t.Debug(String.Format("   Reader count:  {0}", count));
                    t.Debug(String.Format("   Minimum count: {0}", minimum));

                    // Remove the ReaderInfo object for this reader 
                    NorteVelRuntime.Instance.ReaderStateManager.RemoveReader(readerName);
                }

                NorteVel.InvokeCardStatusChangedCallbackOnThreadPool();
            }
        }

        /// <summary>
        /// Runs on the thread started by RetrieveCardInfo, holding the reader lock for the whole
        /// read. It fetches the slot, reads the card, then looks up users for the PIV
        /// authentication certificate. It checks the reader's cancellation token between each step
        /// so that a later event can stop it. On every path it stores an error message in
        /// info.Error.
        /// </summary>
        private void Process_RetrieveCardInfo(string readerName, bool suppressCallback = false)
        {
            using (plsTrace t = new plsTrace())
            {
                lock (NorteVelRuntime.Instance.GetReaderLock(readerName))
                {
                    t.Trace("Retrieving ReaderInfo for reader '" + readerName + "'...");
                    IxlaVio.Model.ReaderInfo info = NorteVelRuntime.Instance.ReaderStateManager.GetOrAddReader(readerName);

                    try
                    {
                        // ThrowIfCancellationRequested throws OperationCanceledException. That
                        // type is not a plsException, so it lands in the general catch below.
                        NorteVelRuntime.Instance.GetReaderCancellationToken(readerName).ThrowIfCancellationRequested();

                        t.Trace("Retrieving CardTerminaSlot for reader '" + readerName + "'...");
                        // A reader or card problem here throws plsException. Its message, such as
                        // reader not found or no card, becomes the reader's Error text.
                        CardTerminalSlot slot = GetCardTerminalSlot(readerName);

                        NorteVelRuntime.Instance.GetReaderCancellationToken(readerName).ThrowIfCancellationRequested();

                        t.Trace("Building ReaderOperations for reader '" + readerName + "'...");
                        using (ReaderOperations readerOps = new ReaderOperations(slot, NorteVelRuntime.Instance.GetReaderCancellationToken(readerName)))
                        {
                            NorteVelRuntime.Instance.GetReaderCancellationToken(readerName).ThrowIfCancellationRequested();

                            t.Trace("Retrieving card info for reader '" + readerName + "'...");
                            info.Card = readerOps.GetCardInfo();
                        }

                        NorteVelRuntime.Instance.GetReaderCancellationToken(readerName).ThrowIfCancellationRequested();

                        t.Trace("Updating ReaderInfo object for reader '" + readerName + "'...");
                        // Publishes the certificate data before the user lookup. At this point
                        // Error still holds the value set earlier, such as the
                        // initialization-in-progress text from ProcessCardInserted.
                        NorteVelRuntime.Instance.ReaderStateManager.AddOrUpdateReader(info);

                        NorteVelRuntime.Instance.GetReaderCancellationToken(readerName).ThrowIfCancellationRequested();

                        t.Trace("Finding AD users for the PIV Authentication certificate in reader '" + readerName + "'...");
                        // The lookup receives the same reader token, so a later event can stop it
                        // as well.
                        info.Card.Users = ReaderOperations.RetrieveUserInfo(info.Card.PivAuthCert, NorteVelRuntime.Instance.GetReaderCancellationToken(readerName));

                        NorteVelRuntime.Instance.GetReaderCancellationToken(readerName).ThrowIfCancellationRequested();

                        // Error is cleared only after every step has succeeded. The second
                        // AddOrUpdateReader publishes the users and the empty error.
                        info.Error = String.Empty;
                        t.Trace("Updating ReaderInfo object for reader '" + readerName + "'...");
                        NorteVelRuntime.Instance.ReaderStateManager.AddOrUpdateReader(info);
                    }
                    catch (plsException ex)
                    {
                        t.Error("Unable to initialize card: " + ex.Message);
                        info.Error = ex.Message;
                        NorteVelRuntime.Instance.ReaderStateManager.AddOrUpdateReader(info);
                    }
                    catch (Exception ex)
                    {
                        // Cancellations and unexpected failures end here, and their details reach
                        // only the log. The reader shows the generic initialization-failure text
                        // instead.
                        t.Error("Unable to initialize card: " + ex.Message);
                        info.Error = IxlaVio.Properties.Resources.IDS_CARD_INITIALIZATION_FAILURE;
                        NorteVelRuntime.Instance.ReaderStateManager.AddOrUpdateReader(info);
                    }
                    finally
                    {
                        // Notify the client application that reader state has changed.
                        // Don't do anything after this code to avoid deadlock issues.
                        if (suppressCallback == false)
                            NorteVel.InvokeCardStatusChangedCallbackOnThreadPool();
                    }
                }
            }
        }
        #endregion
    }
}
