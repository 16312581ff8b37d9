using System;
using System.Text;

namespace GlobalStuff
{
    /// <summary>
    /// This builds a string of "length:payload" fields. Every buffer starts with the hex form of
    /// Success, written without a length prefix.
    /// </summary>
    public class TxtSerializer
    {
        private readonly StringBuilder Buffer = new StringBuilder(Util.Enum2Hex(ICoreAntiVirusGw.ApiResult.Success));

        public TxtSerializer()
        {
        }
        /// <summary>
        /// The string is written as the first prefixed field after the status code.
        /// </summary>
        public TxtSerializer(string str)
        {
            Add(str);
        }

        /// <summary>
        /// A bool is stored as a single digit, for example true becomes "1:1".
        /// </summary>
        public void Add(bool val) { AddPrefix(1); Buffer.Append(val ? 1 : 0); }
        public void Add(int val) { var str = val.ToString(); AddPrefix(str.Length); Buffer.Append(str); }
        public void Add(uint val) { var str = val.ToString(); AddPrefix(str.Length); Buffer.Append(str); }
        /// <summary>
        /// The cast through object unboxes to int, so an enum whose underlying type is not int
        /// throws InvalidCastException.
        /// </summary>
        public void Add<T>(T enumVal) where T : Enum, IConvertible { Add((int)(object)enumVal); }
        public void Add(string str)
        {
            if (str == null) str = string.Empty;
            // The prefix counts UTF-8 bytes, not UTF-16 chars. For ASCII, "abc" becomes "3:abc".
            AddPrefix(Encoding.UTF8.GetByteCount(str));
            Buffer.Append(str);
        }
        public void Add(DateTime dt) { Add(Util.SafeConvertDatetimeToString(dt)); }

        private void AddPrefix(int len) { Buffer.Append($"{len}:"); }

        public override string ToString()
        {
            return Buffer.ToString();
        }
    }

    /// <summary>
    /// This reads fields in the same order they were added. The starting index must point past any
    /// leading data, such as the status code.
    /// </summary>
    public class TxtDeserializer
    {
        private readonly string Buffer;
        private int Idx;

        public TxtDeserializer(string buffer, int idx = 0)
        {
            Buffer = buffer;
            Idx = idx;
        }

        /// <summary>
        /// This reads decimal digits up to ':' and then takes the characters that make up len UTF-8
        /// bytes, as TxtSerializer.Add counts them. For example, "12:hello world!" returns
        /// "hello world!" and "5:Über" returns "Über". Running past the end throws
        /// IndexOutOfRangeException.
        /// </summary>
        public string GetNextString()
        {
            int len = 0;
            char ch;
            var found = false;
            while (char.IsDigit(ch = Buffer[Idx++]))
            {
                len = 10 * len + (ch - '0');
                found = true;
            }
            // Idx has already moved past the offending character, so the offset reported is one
            // beyond it.
            if (!found) throw new Exception("Could not read len at offset " + Idx);
            if (ch != ':') throw new Exception("Invalid char at offset " + Idx);
            int end = Idx;
            for (int bytes = 0; bytes < len; ++end)
                bytes += Buffer[end] < 0x80 ? 1 : Buffer[end] < 0x800 || char.IsSurrogate(Buffer[end]) ? 2 : 3;
            var s = Buffer.Substring(Idx, end - Idx);
            Idx = end;
            return s;
        }

        /// <summary>
        /// Conversion failures yield 0, 0u, false or the converter's date default instead of
        /// throwing. Only a malformed length prefix throws.
        /// </summary>
        public int GetNextInt() { return Util.SafeConvertInt(GetNextString(), 0); }
        public uint GetNextUInt32() { return Util.SafeConvertUInt32(GetNextString(), 0u); }
        public bool GetNextBool() { return Util.SafeConvertBool(GetNextString(), false); }
        public T GetNextEnum<T>() where T : Enum, IConvertible { return (T)(object)GetNextInt(); }
        public DateTime GetNextDate() { return Util.SafeConvertStringToDatetime(GetNextString()); }
    }
}
