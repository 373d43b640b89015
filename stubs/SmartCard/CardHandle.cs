// Stand-in for the commercial Subsembly SmartCard library (not served by any registry):
// the handle of an acquired card, only the members this project calls.
using System;

namespace Subsembly.SmartCard
{
    public class CardHandle
    {
        private Card m_card;
        private Card.Channel m_channel = new Card.Channel();

        internal CardHandle(Card card, CardTerminalSlot slot)
        {
            m_card = card;
            Slot = slot;
        }

        public CardTerminalSlot Slot { get; private set; }

        private Card Connected
        {
            get
            {
                if (m_card == null || m_card != Slot.Card)
                    throw new InvalidOperationException("The card is no longer connected.");
                return m_card;
            }
        }

        public CardResponseAPDU SendCommand(CardCommandAPDU command)
        {
            return Connected.Transmit(command, m_channel);
        }

        public byte[] GetATR()
        {
            return Connected.ATR;
        }

        /// <summary>A warm reset of the card: its security state ends.</summary>
        public void Reset()
        {
            m_channel = Connected.Reset();
        }

        public void Disconnect()
        {
            m_card = null;
        }
    }
}
