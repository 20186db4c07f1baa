using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PELTELOR.ElreVia.DeviceEditorCIP.Extensions;

namespace PELTELOR.ElreVia.DeviceEditorCIP
{
    /// <summary>
    /// An object that a path addresses.
    /// </summary>
    public class CIPObject
    {
        public uint? Instance { get; set; }
    }

    /// <summary>
    /// A CIP path, kept as its encoded bytes.
    /// </summary>
    public class EPath
    {
        public enum EPathType
        {
            PACKED
        }

        /// <summary>
        /// Each value is the segment byte of its 8-bit form; the 16- and 32-bit forms add 1 and 2.
        /// </summary>
        public enum LogicalSegmentType : byte
        {
            CLASS = 0x20,
            INSTANCE = 0x24,
            ATTRIBUTE = 0x30
        }

        private List<byte> _data = new List<byte>();

        public EPath()
        {
        }

        /// <summary>
        /// PACKED is the only form, so the type sets nothing.
        /// </summary>
        public EPath(EPathType type)
        {
        }

        /// <summary>
        /// The path's length in bytes.
        /// </summary>
        public uint Length => (uint)_data.Count;

        /// <summary>
        /// Appends the 8-bit form up to 0xFF, the 16-bit form up to 0xFFFF and the 32-bit form
        /// above; the value follows little-endian.
        /// </summary>
        public void AppendLogicalSegment(LogicalSegmentType type, uint value)
        {
            int format = value <= 0xFF ? 0 : value <= 0xFFFF ? 1 : 2;
            _data.Add((byte)((byte)type + format));
            _data.AddRange(BitConverter.GetBytes(value).Take(1 << format));
        }

        /// <summary>
        /// Reads the EDS form, hex bytes separated by spaces such as "20 04 24 64"; with
        /// removeQuotes, surrounding double quotes are dropped first. False when the text is not
        /// hex bytes, and the path stays as it was.
        /// </summary>
        public bool SetEPath(string text, bool removeQuotes)
        {
            if (removeQuotes)
            {
                text = text.NormalizeEdsString();
            }
            List<byte> data = new List<byte>();
            foreach (string token in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (token.Length != 2 || !byte.TryParse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte value))
                {
                    return false;
                }
                data.Add(value);
            }
            _data = data;
            return true;
        }

        /// <summary>
        /// One object per class segment, with the instance of the instance segment after it. The
        /// reading stops at the first segment that is not a logical one.
        /// </summary>
        public CIPObject[] GetCIPObjects()
        {
            List<CIPObject> objects = new List<CIPObject>();
            int i = 0;
            while (i < _data.Count && (_data[i] & 0xE0) == 0x20)
            {
                int size = 1 << (_data[i] & 0x03);
                uint value = 0;
                for (int b = 0; b < size && i + 1 + b < _data.Count; b++)
                {
                    value |= (uint)_data[i + 1 + b] << (8 * b);
                }
                LogicalSegmentType type = (LogicalSegmentType)(_data[i] & 0xFC);
                if (type == LogicalSegmentType.CLASS)
                {
                    objects.Add(new CIPObject());
                }
                else if (type == LogicalSegmentType.INSTANCE && objects.Count > 0)
                {
                    objects.Last().Instance = value;
                }
                i += 1 + size;
            }
            return objects.ToArray();
        }

        /// <summary>
        /// Makes this path a copy of source.
        /// </summary>
        public void Clone(EPath source)
        {
            _data = new List<byte>(source._data);
        }

        /// <summary>
        /// The EDS form with its quotes, e.g. "20 04 24 64 30 03".
        /// </summary>
        public override string ToString()
        {
            return "\"" + string.Join(" ", _data.Select(b => b.ToString("X2"))) + "\"";
        }
    }
}
