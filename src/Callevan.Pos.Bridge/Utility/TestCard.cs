/*
 * Supplies a fixed catalogue of sample payment cards keyed by CardType, each with a description, a
 * masked card number, an application identifier and a cashback flag, plus a PAN sequence number,
 * expiry date and start date drawn at random from CryptoRng. The catalogue is a static list built
 * once when the type is first used. GetTestCard hands out entries from that list, so every caller
 * sees the same instances and the same random values for the life of the process. A card type the
 * list does not contain yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Callevan.Pos.Bridge.Utility
{
    /// <summary>
    /// Setters are private, so entries can only be built by the object initializers in TestCards;
    /// outside code can read a card but not change it.
    /// </summary>
    internal class TestCard
    {
        /// <summary>
        /// Scans TestCards in order and returns the first entry whose CardType matches, or null
        /// when none does; the ten entries use ten distinct CardType values, so at most one can
        /// match.
        /// </summary>
        public static TestCard GetTestCard(CardType cardType)
        {
            return TestCards.FirstOrDefault(tc => tc.CardType == cardType);
        }

        public CardType CardType { get; private set; }
        public string Description { get; private set; }
        public string CardNumber { get; private set; }
        public string ApplicationId { get; private set; }
        /// <summary>
        /// Stays false for entries whose initializer does not set it; in the list only Visa Debit,
        /// Electron, Mastercard Debit and Maestro set it to true.
        /// </summary>
        public bool SupportsCashback { get; private set; }
        /// <summary>
        /// The :00 format pads a single-digit draw with a leading zero, so a draw of 3 gives "03".
        /// Property initializers run per instance, so each card gets its own draw when the static
        /// list is built.
        /// </summary>
        public string PanSequenceNumber { get; } = $"{CryptoRng.GetInt(1, 12):00}";
        /// <summary>
        /// Year then month: the current year moved forward by a random number of years and
        /// formatted yy, followed by a separately drawn month padded to two digits. A year draw of
        /// 2 and a month draw of 7 give the current year's last two digits plus two, then "07"; the
        /// month part does not depend on today's month.
        /// </summary>
        public string ExpiryDate { get; } = $"{DateTime.Now.AddYears(CryptoRng.GetInt(1, 5)):yy}{CryptoRng.GetInt(1, 12):00}";
        /// <summary>
        /// Same layout as ExpiryDate, but the random year count is subtracted, so the year part
        /// lies before the current year whenever that draw is positive.
        /// </summary>
        public string StartDate { get; } = $"{DateTime.Now.AddYears(-CryptoRng.GetInt(1, 5)):yy}{CryptoRng.GetInt(1, 12):00}";

        /// <summary>
        /// Built once during static initialization of TestCard, and the instances are never
        /// replaced afterwards. Some entries share an ApplicationId: Visa and Visa Debit,
        /// Mastercard Debit and Mastercard, Diners and Discover. The American Express and Diners
        /// card numbers are shorter than the 16-character others, at 15 and 14 characters.
        /// </summary>
        private static readonly List<TestCard> TestCards = new List<TestCard>
                                                           {
                                                               new TestCard()
                                                               {
                                                                   CardType = CardType.Visa,
                                                                   Description = "Visa Credit",
                                                                   CardNumber = "401550xxxxxx0216",
                                                                   ApplicationId = "A0000000031010"
                                                               },
                                                               new TestCard()
                                                               {
                                                                   CardType = CardType.VisaDebit,
                                                                   Description = "Visa Debit",
                                                                   CardNumber = "453979xxxxxx0106",
                                                                   ApplicationId = "A0000000031010",
                                                                   SupportsCashback = true
                                                               },
                                                               new TestCard()
                                                               {
                                                                   CardType = CardType.Electron,
                                                                   Description = "Electron",
                                                                   CardNumber = "491748xxxxxx0008",
                                                                   ApplicationId = "A0000000032010",
                                                                   SupportsCashback = true
                                                               },
                                                               new TestCard()
                                                               {
                                                                   CardType =
                                                                       CardType.MastercardDebit,
                                                                   Description = "Mastercard Debit",
                                                                   CardNumber = "557347xxxxxx7898",
                                                                   ApplicationId = "A0000000041010",
                                                                   SupportsCashback = true
                                                               },
                                                               new TestCard()
                                                               {
                                                                   CardType = CardType.Mastercard,
                                                                   Description = "Mastercard",
                                                                   CardNumber = "545735xxxxxx6115",
                                                                   ApplicationId = "A0000000041010"
                                                               },
                                                               new TestCard()
                                                               {
                                                                   CardType = CardType.MaestroUK,
                                                                   Description = "Maestro",
                                                                   CardNumber = "675995xxxxxx0162",
                                                                   ApplicationId = "A0000000043060",
                                                                   SupportsCashback = true
                                                               },
                                                               new TestCard()
                                                               {
                                                                   CardType = CardType.AmericanExpress,
                                                                   Description = "American Express",
                                                                   CardNumber = "374251xxxxx0000",
                                                                   ApplicationId = "A00000002501"
                                                               },
                                                               new TestCard()
                                                               {
                                                                   CardType = CardType.Diners,
                                                                   Description = "Diners",
                                                                   CardNumber = "360705xxxx1012",
                                                                   ApplicationId = "A0000001523010"
                                                               },
                                                               new TestCard()
                                                               {
                                                                   CardType = CardType.Discover,
                                                                   Description = "Discover",
                                                                   CardNumber = "601100xxxxxx0087",
                                                                   ApplicationId = "A0000001523010"
                                                               },
                                                               new TestCard()
                                                               {
                                                                   CardType = CardType.JCB,
                                                                   Description = "JCB",
                                                                   CardNumber = "354059xxxxxx1047",
                                                                   ApplicationId = "A0000000651010"
                                                               }

                                                           };
    }
}
