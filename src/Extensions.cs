using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.DeviceEditorCIP.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Trims the text. A "0x" prefix is dropped and gives HexNumber; anything else stays and
        /// gives Integer.
        /// </summary>
        public static string NormalizeNumericString(this string me, out NumberStyles style)
        {
            string value = me.Trim();
            bool hex = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
            style = hex ? NumberStyles.HexNumber : NumberStyles.Integer;
            return hex ? value.Substring(2) : value;
        }

        /// <summary>
        /// Trims the text and drops its surrounding double quotes.
        /// </summary>
        public static string NormalizeEdsString(this string me)
        {
            string value = me.Trim();
            if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\""))
            {
                return value.Substring(1, value.Length - 2);
            }
            return value;
        }
    }

    public static class CipDataTypeExtensions
    {
        public static bool IsString(this CipDataType me)
        {
            return me == CipDataType.STRING || me == CipDataType.SSTRING || me == CipDataType.WSTRING;
        }

        /// <summary>
        /// The host's type class of the same name. String types have none and throw.
        /// </summary>
        public static TypeClass GetTypeClass(this CipDataType me)
        {
            return Enum.Parse<TypeClass>(me.ToString(), true);
        }
    }

    public static class AssemblyParameterListExtensions
    {
        public static List<AssemblyParameter> Clone(this List<AssemblyParameter> me)
        {
            return me.Select(param => (AssemblyParameter)param.Clone()).ToList();
        }

        /// <summary>
        /// Places each parameter at the sum of the bit sizes before it.
        /// </summary>
        public static List<AssemblyParameterBitOffset> CalculateBitOffsets(this List<AssemblyParameter> me)
        {
            List<AssemblyParameterBitOffset> offsets = new List<AssemblyParameterBitOffset>();
            int bitOffset = 0;
            foreach (AssemblyParameter param in me)
            {
                offsets.Add(new AssemblyParameterBitOffset { Parameter = param, BitOffset = bitOffset });
                bitOffset += param.AssemblyBitSize;
            }
            return offsets;
        }

        /// <summary>
        /// Makes the list bitSize bits long; a null list stays as it is. Growing first appends
        /// clones of the source parameters that lie past the list's end, then fills the rest with
        /// generic bytes. Parameters past bitSize are dropped and the one that crosses it is
        /// narrowed.
        /// </summary>
        public static void Resize(this List<AssemblyParameter> me, string name, int bitSize, List<AssemblyParameter> source = null)
        {
            if (me == null)
            {
                return;
            }

            int currentBitSize = me.Sum(param => param.AssemblyBitSize);
            if (currentBitSize < bitSize && source != null)
            {
                me.AddRange(source.CalculateBitOffsets().Where(item => item.BitOffset >= currentBitSize).Select(item => (AssemblyParameter)item.Parameter.Clone()));
            }

            int bitOffset = 0;
            for (int i = 0; i < me.Count; i++)
            {
                if (bitOffset >= bitSize)
                {
                    me.RemoveRange(i, me.Count - i);
                    break;
                }
                me[i].AssemblyBitSize = Math.Min(me[i].AssemblyBitSize, bitSize - bitOffset);
                bitOffset += me[i].AssemblyBitSize;
            }
            me.AddGenericParameters(name, bitSize - bitOffset, false);
        }

        /// <summary>
        /// Appends generic parameters named name: as padding one of bitSize bits, else one BYTE a
        /// byte, the last one narrower where needed.
        /// </summary>
        public static void AddGenericParameters(this List<AssemblyParameter> me, string name, int bitSize, bool isPadding)
        {
            if (isPadding)
            {
                me.Add(new AssemblyParameter(name, CipDataType.BYTE, bitSize));
                return;
            }
            for (; bitSize > 0; bitSize -= 8)
            {
                me.Add(new AssemblyParameter(name, CipDataType.BYTE, Math.Min(bitSize, 8)));
            }
        }
    }
}
