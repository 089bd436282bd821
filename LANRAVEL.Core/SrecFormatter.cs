namespace LANRAVEL.Core
{
    using System;
    using System.Numerics;

    /// <summary>
    /// I tried to come up with a safe version of this that generates less garbage,
    /// but in the process I discovered, since Spans are ref structs and
    /// cannot cross an await boundary, there is no way you can write a
    /// safe implementation that doesn't generate some garbage.
    /// </summary>
    internal ref struct SrecFormatter
    {
        /// <summary>
        /// Hex digits indexed by nibble value 0 to 15, uppercase.
        /// </summary>
        const string HEX = "0123456789ABCDEF";

        public Span<char> _chars;
        int _pos;
        int _len;
        uint _sum;

        /// <summary>
        /// The buffer must hold MaxLength(dataLength) chars. Writing past it throws
        /// IndexOutOfRangeException from the Span indexer.
        /// </summary>
        public SrecFormatter(Span<char> initialBuffer)
        {
            _chars = initialBuffer;

            _pos = 0;
            // Starts at 1 so the count byte includes the checksum byte written at the end.
            _len = 1;
            _sum = 0;
        }

        ReadOnlySpan<char> Text => _chars[0.._pos];

        public void SetCommand(char command)
        {
            this._chars[0] = 'S';
            this._chars[1] = command;
            // Positions 2 and 3 stay free for the two count digits that SetLength fills in last.
            // SetCommand must therefore run before any Append call.
            this._pos = 4;
        }

        public void AppendAddress(uint address)
        {
            // At least 2 bytes. 0x12 gives Log2(0x112)=8, so 8>>3=1 and length 2. 0x123456 gives
            // Log2=20, so length 3.
            var length = AddressLength(address);
            // Most significant nibble first. A length of 2 starts at i=12 and writes four hex
            // digits.
            for (int i = length * 8 - 4; i >= 0; i -= 4)
            {
                _chars[_pos++] = HEX[(int)(address >> i) & 0xF];
            }
            _len += length;
            // Bytes above the written length are zero, so summing all four adds nothing extra.
            _sum += SumBytes(address);
        }

        public void AppendData(Span<byte> data)
        {
            _len += data.Length;
            for (int i = 0; i < data.Length; i++)
            {
                _chars[_pos++] = HEX[data[i] >> 4];
                _chars[_pos++] = HEX[data[i] & 0xF];
                _sum += data[i];
            }
        }

        void AppendChecksum()
        {
            // Only the low 8 bits of the complement are written. A sum of 0x1FE gives ~0x1FE,
            // whose low byte is 0x01.
            var sum = (int)~_sum;
            _chars[_pos++] = HEX[(sum >> 4) & 0xF];
            _chars[_pos++] = HEX[sum & 0xF];
            _chars[_pos++] = '\r';
            _chars[_pos++] = '\n'; // not strictly necessary
        }

        void SetLength()
        {
            _chars[2] = HEX[(_len >> 4) & 0xF];
            _chars[3] = HEX[_len & 0xF];
            // The count byte is part of the checksum, so SetLength must run before AppendChecksum.
            _sum += unchecked((uint)(_len & 0xFF));
        }

        public override string ToString()
        {
            // The copy shares the same span. Restoring _pos, _len and _sum makes later appends
            // overwrite the count and checksum chars just written.
            var saved = this; // only way we can do SetLength()

            SetLength();
            AppendChecksum();
            var result = new string(Text);

            this = saved;
            return result;
        }

        void Clear()
        {
            _pos = 0;
            _len = 1;
            _sum = 0;
        }

        public string ToStringAndClear()
        {
            SetLength();
            AppendChecksum();
            var result = new string(Text);
            Clear();
            return result;
        }

        public static int AddressLength(uint address)
            => ((int)BitOperations.Log2(address | 0x100) >> 3) + 1;

        /// <summary>
        /// Per data byte, 2 chars. The 16 covers "S", type, 2 count, up to 8 address, 2 checksum
        /// and CR LF.
        /// </summary>
        public static int MaxLength(int dataLength) => dataLength * 2 + 16;

        static uint SumBytes(uint value)
            => (value & 0xFF) + ((value >> 8) & 0xFF) + ((value >> 16) & 0xFF) + ((value >> 24) & 0xFF);
    }
}
