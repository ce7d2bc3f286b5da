/*
 * Builds an outgoing message by collecting trimmed field values in order and joining them with the
 * separator, wrapped in the optional STX and ETX markers. All AddField calls must come before
 * ToString, which reads the whole list each time it is called.
 */
using System.Text;
using System.Collections.Generic;
using Callevan.Pos.Bridge.Utility;

namespace Callevan.Pos.Bridge.Messaging
{
    internal class MessageEncoder
    {
        #region Properties

        public List<string> Fields { get; } = new List<string>();

        public string FieldSeparator { get; set; }

        public bool HasSTX { get; set; }
        public bool HasETX { get; set; }

        #endregion

        #region Construction
        internal MessageEncoder(string fieldSeparator, bool hasStx, bool hasEtx)
        {
            FieldSeparator = fieldSeparator;

            HasSTX = hasStx;
            HasETX = hasEtx;

        }

        #endregion

        #region Methods
        public void AddField(string value)
        {
            Fields.Add(value.SafeTrim());
        }

        /// <summary>
        /// With no fields the result is an empty string with no markers; otherwise fields "A" and
        /// "B" with separator "|" give STX, then "A|B", then ETX when both flags are set.
        /// </summary>
        public override string ToString()
        {
            var encodedMessage = new StringBuilder();

            if (Fields.Count == 0)
            {
                return string.Empty;
            }

            if (HasSTX)
            {
                encodedMessage.Append(StringExtensions.STX);
            }

            encodedMessage.Append(string.Join(FieldSeparator, Fields.ToArray()));

            if (HasETX)
            {
                encodedMessage.Append(StringExtensions.ETX);
            }

            return encodedMessage.ToString();
        }
        #endregion
    }
}
