/*
 * Holds one tag and value and serializes them as tag bytes, a BER-style length and the value
 * bytes; the numeric constructors turn tags into big-endian bytes.
 */
using System;
using System.IO;

namespace Callevan.Pos.Bridge.Utility
{
	internal class Tlv
	{
        public byte[] Tag;
		public byte[] Value;

        /// <summary>
        /// Saturates at 255 for longer values; ToArray does not use it and encodes the full length.
        /// </summary>
        public byte Length => (byte)Math.Min(Value.Length, 255);

        public byte[] ToArray()
		{
			using (var dataStream = new MemoryStream())
			{
				dataStream.Write(Tag, 0, Tag.Length);
				// Lengths up to 0x7F take one byte; 0x80 to 0xFF get a 0x81 prefix, larger ones
				// 0x82 plus a high byte, so 300 is written as 82 01 2C.
				if (Value.Length > 0x7F)
					dataStream.WriteByte((byte)(Value.Length > 0xFF ? 0x82 : 0x81));
				if (Value.Length > 0xFF)
					dataStream.WriteByte((byte)(Value.Length >> 8));
				dataStream.WriteByte((byte)Value.Length);
				dataStream.Write(Value, 0, Value.Length);
				return dataStream.ToArray();
			}
		}

		public Tlv(int tag, params byte[] value)
		{
			// All four bytes are kept, so a tag of 0x9F02 becomes 00 00 9F 02.
			Tag = BitConverter.GetBytes(tag);
			if (BitConverter.IsLittleEndian)
				Array.Reverse(Tag);
			Value = value;
		}

		public Tlv(short tag, params byte[] value)
		{
			Tag = BitConverter.GetBytes(tag);
			if (BitConverter.IsLittleEndian)
				Array.Reverse(Tag);
			Value = value;
		}

		public Tlv(byte tag, params byte[] value)
		{
            Tag = new[] { tag };
			Value = value;
		}

        public Tlv(byte[] tag, params byte[] value)
        {
            Tag = tag;
			Value = value;
        }
    }
}
