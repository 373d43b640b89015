// Stand-in for the commercial Subsembly SmartCard library (not served by any registry):
// card readers, only the members this project calls. The readers are the subfolders of the
// folder that SMARTCARD_READERS names; a reader whose folder holds a subfolder "card" has
// that card inserted (see Card.cs for the card folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Subsembly.SmartCard
{
    public enum CardTerminalSlotState { Absent, Present, Error }

    [Flags]
    public enum CardTypes { Memory = 1, Processor = 2 }

    public enum CardActivationResult { Success, InUse, UnPowered, Unresponsive }

    public enum CardTransactionResult { Success, Failed }

    public class CardTerminalEventArgs : EventArgs
    {
        internal CardTerminalEventArgs(CardTerminalSlot slot)
        {
            Slot = slot;
        }

        public CardTerminalSlot Slot { get; private set; }
    }

    public delegate void CardTerminalEventHandler(object sender, CardTerminalEventArgs e);

    public class CardTerminalSlot
    {
        private readonly SemaphoreSlim m_transaction = new SemaphoreSlim(1, 1);

        internal CardTerminalSlot(string name, string folder)
        {
            CardTerminalName = name;
            Folder = folder;
        }

        public string CardTerminalName { get; private set; }

        internal string Folder { get; private set; }

        internal Card Card { get; set; }

        public CardTerminalSlotState State
        {
            get
            {
                if (!Directory.Exists(Folder))
                    return CardTerminalSlotState.Error;
                return Card == null ? CardTerminalSlotState.Absent : CardTerminalSlotState.Present;
            }
        }

        public CardHandle AcquireCard(CardTypes types, out CardActivationResult result)
        {
            Card card = Card;
            if (card == null)
            {
                result = CardActivationResult.UnPowered;
                return null;
            }
            if (!File.Exists(Path.Combine(card.Folder, "card.txt")))
            {
                result = CardActivationResult.Unresponsive;
                return null;
            }
            result = CardActivationResult.Success;
            return new CardHandle(card, this);
        }

        /// <summary>Exclusive access to the card; Failed while another caller holds it.</summary>
        public CardTransactionResult BeginTransaction()
        {
            return m_transaction.Wait(0) ? CardTransactionResult.Success : CardTransactionResult.Failed;
        }

        public CardTransactionResult EndTransaction()
        {
            if (m_transaction.CurrentCount != 0)
                return CardTransactionResult.Failed;
            m_transaction.Release();
            return CardTransactionResult.Success;
        }
    }

    public class CardTerminalManager
    {
        public static readonly CardTerminalManager Singleton = new CardTerminalManager();

        private readonly object m_sync = new object();
        private readonly Dictionary<string, CardTerminalSlot> m_slots = new Dictionary<string, CardTerminalSlot>();
        private CardTerminalEventHandler m_found, m_inserted, m_removed, m_lost;

        public bool StartedUp { get; private set; }

        public int SlotCount { get { lock (m_sync) return m_slots.Count; } }

        public int SlotCountMinimum { get; set; }

        public CardTerminalSlot[] GetSlots()
        {
            lock (m_sync)
                return m_slots.Values.ToArray();
        }

        /// <summary>Raises found and inserted for what is there, then looks for changes every half second on a thread of its own.</summary>
        public void Startup(bool makeAllReadersAvailable)
        {
            lock (m_sync)
            {
                if (StartedUp)
                    return;
                StartedUp = true;
            }
            Scan();
            Thread watcher = new Thread(() => { while (true) { Thread.Sleep(500); Scan(); } });
            watcher.IsBackground = true;
            watcher.Start();
        }

        /// <summary>
        /// Compares the readers and cards with the folder, then raises the events in order
        /// outside the lock, as the handlers may call back into the manager.
        /// </summary>
        private void Scan()
        {
            List<Action> events = new List<Action>();
            lock (m_sync)
                Scan(events);
            foreach (Action raise in events)
                raise();
        }

        private void Scan(List<Action> events)
        {
            string root = Environment.GetEnvironmentVariable("SMARTCARD_READERS");
            string[] folders = string.IsNullOrEmpty(root) || !Directory.Exists(root) ? new string[0] : Directory.GetDirectories(root);
            Dictionary<string, string> present = folders.ToDictionary(f => Path.GetFileName(f), f => f);

            foreach (CardTerminalSlot slot in m_slots.Values.ToArray())
            {
                if (!present.ContainsKey(slot.CardTerminalName))
                {
                    if (slot.Card != null)
                    {
                        slot.Card = null;
                        events.Add(Raise(m_removed, slot));
                    }
                    m_slots.Remove(slot.CardTerminalName);
                    events.Add(Raise(m_lost, slot));
                }
            }
            foreach (KeyValuePair<string, string> reader in present)
            {
                CardTerminalSlot slot;
                if (!m_slots.TryGetValue(reader.Key, out slot))
                {
                    slot = new CardTerminalSlot(reader.Key, reader.Value);
                    m_slots.Add(reader.Key, slot);
                    events.Add(Raise(m_found, slot));
                }
                string cardFolder = Path.Combine(reader.Value, "card");
                bool inserted = Directory.Exists(cardFolder);
                if (inserted && slot.Card == null)
                {
                    try
                    {
                        slot.Card = new Card(cardFolder);
                    }
                    catch (IOException)
                    {
                        continue; // still being copied in; look again next time
                    }
                    events.Add(Raise(m_inserted, slot));
                }
                else if (!inserted && slot.Card != null)
                {
                    slot.Card = null;
                    events.Add(Raise(m_removed, slot));
                }
            }
        }

        private Action Raise(CardTerminalEventHandler handler, CardTerminalSlot slot)
        {
            return () =>
            {
                if (handler != null)
                    handler(this, new CardTerminalEventArgs(slot));
            };
        }

        // A handler added after Startup is told at once of the readers (found) and cards
        // (inserted) already there.
        private void Add(ref CardTerminalEventHandler field, CardTerminalEventHandler value, bool cardsOnly)
        {
            CardTerminalSlot[] present;
            lock (m_sync)
            {
                field += value;
                present = StartedUp ? m_slots.Values.Where(s => !cardsOnly || s.Card != null).ToArray() : new CardTerminalSlot[0];
            }
            foreach (CardTerminalSlot slot in present)
                value(this, new CardTerminalEventArgs(slot));
        }

        public event CardTerminalEventHandler CardTerminalFoundEvent
        {
            add { Add(ref m_found, value, false); }
            remove { lock (m_sync) m_found -= value; }
        }

        public event CardTerminalEventHandler CardInsertedEvent
        {
            add { Add(ref m_inserted, value, true); }
            remove { lock (m_sync) m_inserted -= value; }
        }

        public event CardTerminalEventHandler CardRemovedEvent
        {
            add { lock (m_sync) m_removed += value; }
            remove { lock (m_sync) m_removed -= value; }
        }

        public event CardTerminalEventHandler CardTerminalLostEvent
        {
            add { lock (m_sync) m_lost += value; }
            remove { lock (m_sync) m_lost -= value; }
        }
    }
}
