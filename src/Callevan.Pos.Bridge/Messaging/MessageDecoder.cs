/*
 * Splits a framed text message into fields and hands them out by position. The constructor stores
 * the separator and framing flags and decodes at once, so an instance either holds Fields or its
 * construction threw. Decode checks and strips the optional STX and ETX markers before splitting.
 * The indexer then wraps each position in a Field, which reports absence instead of throwing when
 * the message has fewer fields than asked for.
 */
using System;
using Callevan.Pos.Bridge.Utility;

namespace Callevan.Pos.Bridge.Messaging
{
    internal class MessageDecoder
    {
        #region Properties

        public string[] Fields { get; private set; }
        public string FieldSeparator { get; set; }

        public bool HasSTX { get; set; }
        public bool HasETX { get; set; }

        #endregion

        #region Construction
        /// <summary>
        /// Decode runs last so that it uses the separator and flags assigned just above.
        /// </summary>
        internal MessageDecoder(string fieldSeparator, bool hasStx, bool hasEtx, string data)
        {
            FieldSeparator = fieldSeparator;

            HasSTX = hasStx;
            HasETX = hasEtx;

            Decode(data);
        }

        #endregion

        #region Methods
        public void Decode(string data)
        {
            if (data.IsEmpty())
            {
                throw new Exception("Invalid Request: Request Empty");
            }

            // Minimum length for the framing alone is 2 when both markers are expected, so a
            // one-character message is rejected here before either marker is checked.
            int messageOverheadLength = (HasSTX ? 1 : 0) + (HasETX ? 1 : 0);
            
            if (data.Length < messageOverheadLength)
            {
                throw new Exception("Invalid Request: Request Incomplete");
            }

            // The start marker is checked and removed before the end marker, and if nothing is
            // left after stripping, the split yields a single empty field.
            if (HasSTX)
            {
                if (data.StartsWith(StringExtensions.STX))
                {
                    data = data.RemoveStart(1);
                }
                else
                {
                    throw new Exception("Invalid Request: Missing STX");
                }
            }

            if (HasETX)
            {
                if (data.EndsWith(StringExtensions.ETX))
                {
                    data = data.RemoveEnd(1);
                }
                else
                {
                    throw new Exception("Invalid Request: Missing ETX");
                }
            }

            // StringSplitOptions.None keeps empty fields so that positions stay aligned with field
            // numbers; with separator "|", "A||C" gives three fields, the middle one empty.
            Fields = data.Split(new string[] { FieldSeparator }, StringSplitOptions.None);
        }

        /// <summary>
        /// Positions past the last field give a Field with IsPresent false and a null BaseValue, so
        /// callers can read optional trailing fields without checking the length first.
        /// </summary>
        public Field this[int fieldNumber]
        {
            get
            {
                return (Fields == null || Fields.Length <= fieldNumber) ? new Field(fieldNumber) : new Field(Fields[fieldNumber], fieldNumber);
            }
        }

        #endregion

        #region Inner Classes

        internal class Field
        {
            /// <summary>
            /// Both constructors set this to 1, so ComposeException always produces the
            /// field-number format.
            /// </summary>
            private readonly int _errorFormat;

            #region Properties

            public string BaseValue { get; }
            public int FieldNumber { get; set; }
            public bool IsPresent { get; set; }
            public int Length { get; set; }
            public int StartIndex { get; set; }

            #endregion

            #region Construction

            internal Field(int fieldNumber)
            {
                IsPresent = false;
                BaseValue = null;
                FieldNumber = fieldNumber;
                _errorFormat = 1;
            }

            internal Field(string baseValue, int fieldNumber)
            {
                IsPresent = true;
                BaseValue = baseValue;
                FieldNumber = fieldNumber;
                _errorFormat = 1;
            }

            #endregion

            #region Methods

            /// <summary>
            /// Guid.TryParse returns false for a null or malformed value, so an absent or
            /// unparsable field yields null rather than an exception.
            /// </summary>
            public Guid? GetNullableGuid()
            {
                try
                {
                    return Guid.TryParse(BaseValue, out var val) ? val : (Guid?) null;
                }
                catch
                {
                    return null;
                }
            }

            public string GetString()
            {
                try
                {
                    return BaseValue;
                }
                catch (Exception ex)
                {
                    throw new Exception(ComposeException(ex.Message));
                }
            }

            /// <summary>
            /// Picks the error text layout from _errorFormat; for field 4 with format 1 the result
            /// is "Error: Field 4. " followed by the message.
            /// </summary>
            private string ComposeException(string message)
            {
                switch (_errorFormat)
                {
                    case 3:
                        return $"Error: Field {FieldNumber}[{StartIndex}/{Length}]. {message}";
                    case 2:
                        return $"Error: Field {FieldNumber}[{StartIndex}]. {message}";
                    case 1:
                        return $"Error: Field {FieldNumber}. {message}";
                    default:
                        return "Error: " + message;
                }
            }
            #endregion


        }
        #endregion

    }
}
