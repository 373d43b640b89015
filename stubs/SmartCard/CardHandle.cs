// Stand-in for the commercial Subsembly SmartCard library (not served by any registry):
// the handle of an acquired card, only the members this project calls.
namespace Subsembly.SmartCard
{
    public class CardHandle
    {
        private readonly ICardDevice m_card;

        internal CardHandle(ICardDevice card)
        {
            m_card = card;
        }

        public CardResponseAPDU SendCommand(CardCommandAPDU command)
        {
            return m_card.Transmit(command);
        }
    }

    internal interface ICardDevice
    {
        CardResponseAPDU Transmit(CardCommandAPDU command);
    }
}
