using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.DeviceEditorCIP.Extensions;

namespace PELTELOR.ElreVia.DeviceEditorCIP
{
    /// <summary>
    /// A parameter placed in an assembly, with the bits it takes there.
    /// </summary>
    public class AssemblyParameter : CIPParameter, ICloneable
    {
        private long? _channelId;
        private Dictionary<int, string> _fillingByteIoMappings = new Dictionary<int, string>();

        public int AssemblyBitSize { get; set; }

        public bool IsGenericParameter { get; private set; }

        /// <summary>
        /// The variable mapped to the parameter's channel, empty when none.
        /// </summary>
        public string IoMapping { get; private set; } = string.Empty;

        /// <summary>
        /// The variables mapped to the parameter's filling bytes, by filling byte number.
        /// </summary>
        public IReadOnlyDictionary<int, string> FillingByteIoMappings => _fillingByteIoMappings;

        /// <summary>
        /// A generic parameter of bitSize bits.
        /// </summary>
        public AssemblyParameter(string name, CipDataType type, int bitSize)
        {
            ParameterName = name;
            Datatype = type;
            DataSize = (bitSize + 7) / 8;
            AssemblyBitSize = bitSize;
            IsGenericParameter = true;
        }

        /// <summary>
        /// The EDS parameter as the member places it: the member's width, else the whole data.
        /// </summary>
        public AssemblyParameter(CIPParameter param, MemberReference member)
        {
            ParamKey = param.ParamKey;
            ParameterName = param.ParameterName;
            Datatype = param.Datatype;
            DataSize = param.DataSize;
            Value = param.Value;
            AssemblyBitSize = member.BitSize ?? DataSize * 8;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Value encoded by Datatype, little-endian: DataSize bytes for numbers; for strings the
        /// length (1 byte for SSTRING, else 2, in characters) and the characters. Throws when the
        /// value cannot be read.
        /// </summary>
        public List<byte> GetData()
        {
            if (Datatype.IsString())
            {
                byte[] text = (Datatype == CipDataType.WSTRING ? Encoding.Unicode : Encoding.Default).GetBytes(Value);
                int length = Datatype == CipDataType.WSTRING ? Value.Length : text.Length;
                List<byte> data = new List<byte>(Datatype == CipDataType.SSTRING ? new[] { (byte)length } : BitConverter.GetBytes((ushort)length));
                data.AddRange(text);
                return data;
            }

            byte[] bytes;
            if (Datatype == CipDataType.REAL)
            {
                bytes = BitConverter.GetBytes(float.Parse(Value, CultureInfo.InvariantCulture));
            }
            else if (Datatype == CipDataType.LREAL)
            {
                bytes = BitConverter.GetBytes(double.Parse(Value, CultureInfo.InvariantCulture));
            }
            else if (bool.TryParse(Value, out bool flag))
            {
                bytes = new[] { (byte)(flag ? 1 : 0) };
            }
            else
            {
                bytes = BitConverter.GetBytes(Value.StartsWith("-") ? (ulong)long.Parse(Value, CultureInfo.InvariantCulture) : ulong.Parse(Value, CultureInfo.InvariantCulture));
            }
            return bytes.Concat(new byte[DataSize]).Take(DataSize).ToList();
        }

        /// <summary>
        /// The parameter that describes the entry of a channel sits 0x10000000 above it.
        /// </summary>
        public static long CalculateOfflineParamIdByChannelId(long channelId)
        {
            return channelId + 0x10000000L;
        }

        /// <summary>
        /// The parameter of the entry of a channel, with the channel's I/O mapping.
        /// </summary>
        public static AssemblyParameter ReadFromConfig(IConnector connector, long channelId, bool isGeneric)
        {
            IParameter entry = connector.HostParameterSet.GetParameter(CalculateOfflineParamIdByChannelId(channelId));
            AssemblyParameter parameter = new AssemblyParameter(entry.Name, Enum.Parse<CipDataType>(entry.Type, true), entry.BitSize)
            {
                Value = entry.Value,
                IsGenericParameter = isGeneric,
                _channelId = channelId
            };
            parameter.ReadIoMapping(connector);
            return parameter;
        }

        /// <summary>
        /// Keeps the I/O mapping of channelId as that of the filling byte number fillingByte.
        /// </summary>
        public void ReadFillingByteIoMapping(IConnector connector, long channelId, int fillingByte)
        {
            _fillingByteIoMappings[fillingByte] = connector.HostParameterSet.GetParameter(channelId).IoMapping;
        }

        /// <summary>
        /// Reads again the I/O mappings of the parameter's channel and of its filling bytes, which
        /// follow the channel.
        /// </summary>
        public void ReadIoMapping(IConnector connector)
        {
            if (!_channelId.HasValue)
            {
                return;
            }
            IoMapping = connector.HostParameterSet.GetParameter(_channelId.Value).IoMapping;
            foreach (int fillingByte in _fillingByteIoMappings.Keys.ToList())
            {
                ReadFillingByteIoMapping(connector, _channelId.Value + 1 + fillingByte, fillingByte);
            }
        }
    }

    public class AssemblyParameterBitOffset
    {
        public AssemblyParameter Parameter { get; set; }

        public int BitOffset { get; set; }
    }
}
