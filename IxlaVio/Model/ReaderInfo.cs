/*
 * Describes one card reader for data-contract serialization: its name, the card in it and an error
 * text. Both public constructors create a card, and MakeDeepCopy goes through the private copy
 * constructor, which also copies the card.
 */
using System.Runtime.Serialization;

namespace IxlaVio.Model
{
    [DataContract(Name = "reader")]
    public class ReaderInfo : IMakeDeepCopy<ReaderInfo>
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "card")]
        public CardInfo Card { get; set; }

        [DataMember(Name = "error")]
        public string Error { get; set; }

        // CTOR
        public ReaderInfo()
        {
            // JSON serialization needs a non-null card
            Card = new CardInfo();
        }

        public ReaderInfo(string readerName)
        {
            Name = readerName;
            Card = new CardInfo();
        }

        // CTOR for deepcopy
        ReaderInfo(ReaderInfo copyFrom)
        {
            Name = copyFrom.Name;
            // The card is copied through its own MakeDeepCopy, so the copy and the original hold
            // separate cards.
            Card = copyFrom.Card.MakeDeepCopy();
            Error = copyFrom.Error;
        }

        public ReaderInfo MakeDeepCopy()
        {
            return new ReaderInfo(this);
        }
    }
}
