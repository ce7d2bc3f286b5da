/*
 * Collects Tlv entries in insertion order, serializes them back to back, and parses a byte array
 * into such a collection. Both Parse overloads walk the input with one cursor: tag, then a length
 * that is either a single byte below 0x80 or a prefix whose low bits count the length bytes that
 * follow, then that many value bytes. Either overload throws ArgumentException when a length runs
 * past the end. Lookup by tag returns the first matching entry, since Add never removes or
 * replaces duplicates.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Callevan.Pos.Bridge.Utility
{
    internal class TlvBuilder
    {
        /// <summary>
        /// Reads tags of a fixed tagLength. The loop only continues while at least one byte follows
        /// the tag, so a tail shorter than tag plus length byte is dropped without an error.
        /// </summary>
        public static TlvBuilder Parse(byte[] expression, int tagLength)
        {
            TlvBuilder builder = new TlvBuilder();

            var i = 0;

            while (i + tagLength < expression.Length)
            {
                var tagByte = new byte[tagLength];

                System.Array.ConstrainedCopy(expression, i, tagByte, 0, tagLength);
                i += tagLength;

                int length;

                //  Found a multi-byte length
                if ((expression[i] & 0x80) == 0x80)
                {
                    // The low seven bits give the count of length bytes that follow, e.g. 0x82
                    // means two; the check makes sure that many bytes remain.
                    var lengthByteCount = expression[i] & 0x7F;
                    if (lengthByteCount > expression.Length - i - 1)
                        throw new System.ArgumentException("TLV length field exceeds the available data.", nameof(expression));
                    length = ByteArray.GetInt32(expression, i + 1, lengthByteCount, false);
                    i += lengthByteCount + 1;
                }
                else
                {
                    length = expression[i];
                    i ++;
                }

                if (length < 0 || length > expression.Length - i)
                    throw new System.ArgumentException("TLV value length exceeds the available data.", nameof(expression));

                var value = new byte[length];

                System.Array.ConstrainedCopy(expression, i, value, 0, length);
                i += length;

                builder.Add(tagByte, value);

            }

            return builder;
        }
        /// <summary>
        /// Derives each tag's size from its first byte: when the low five bits are all ones the tag
        /// takes two bytes, otherwise one, so 9F 02 reads as a two-byte tag and 5A as one. Unlike
        /// the fixed-length overload, running out of data right after a tag throws instead of
        /// stopping.
        /// </summary>
        public static TlvBuilder Parse(byte[] expression)
        {
            TlvBuilder builder = new TlvBuilder();

            var i = 0;

            while (i < expression.Length)
            {
                var tagLength = (((expression[i] & 0x1F) == 0x1F) ? 2 : 1);
                var tagByte = new byte[tagLength];

                if (tagLength >= expression.Length - i)
                    throw new System.ArgumentException("TLV tag exceeds the available data.", nameof(expression));

                System.Array.ConstrainedCopy(expression, i,tagByte, 0, tagLength);
                i += tagLength;

                int length;

                //  Found a multi-byte length
                if ((expression[i] & 0x80) == 0x80)
                {
                    var lengthByteCount = expression[i] & 0x7F;
                    if (lengthByteCount > expression.Length - i - 1)
                        throw new System.ArgumentException("TLV length field exceeds the available data.", nameof(expression));
                    length = ByteArray.GetInt32(expression, i+1, lengthByteCount, false);
                    i += lengthByteCount + 1;
                }
                else
                {
                    length = expression[i];
                    i ++;
                }

                if (length < 0 || length > expression.Length - i)
                    throw new System.ArgumentException("TLV value length exceeds the available data.", nameof(expression));

                var value = new byte[length];

                System.Array.ConstrainedCopy(expression, i, value, 0, length);
                i += length;

                builder.Add(tagByte, value);

            }

            return builder;
        }

        public void Add(Tlv tlv)
        {
            _tlvList.Add(tlv);
        }

        public void Add(byte[] tag, byte[] value)
        {
            _tlvList.Add(new Tlv(tag,value));
        }

        public byte[] ToArray()
        {
            using (var dataStream = new MemoryStream())
            {
                // Entries are written in the order they were added, each with its own tag and
                // length encoding.
                foreach (var dataBytes in _tlvList.Select(tlv => tlv.ToArray()))
                {
                    dataStream.Write(dataBytes, 0, dataBytes.Length);
                }
                return dataStream.ToArray();
            }
        }

        /// <summary>
        /// Compares with ByteArray.Equals and returns the first match in insertion order, or null
        /// when no entry has that tag.
        /// </summary>
        public Tlv this[params byte[] tag] => _tlvList.FirstOrDefault(item => ByteArray.Equals(tag, item.Tag));

        public TlvBuilder(params Tlv[] tlvArray)
        {
            foreach (var tlv in tlvArray)
            {
                _tlvList.Add(tlv);
            }
        }

        public TlvBuilder()
        {
        }

        private readonly List<Tlv> _tlvList = new List<Tlv>();
    }
}
