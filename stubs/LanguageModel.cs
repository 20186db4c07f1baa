// Stand-in for the host program's language model: only the members this library calls.
using System;
using System.Buffers.Binary;

namespace PELTELOR.ElreVia.Core.LanguageModel
{
    /// <summary>
    /// The elementary type classes that CIP data types map to.
    /// </summary>
    public enum TypeClass
    {
        Bool, SInt, Int, DInt, LInt, USInt, UInt, UDInt, ULInt, Byte, Word, DWord, LWord, Real, LReal
    }

    public enum ByteOrder
    {
        IntelOrder
    }

    public interface IScope
    {
    }

    public interface ICompiledType
    {
        TypeClass Class { get; }

        /// <summary>
        /// The size of the type in bytes.
        /// </summary>
        int Size(IScope scope);
    }

    public class LanguageModelManager
    {
        /// <summary>
        /// Turns little-endian bytes into the CLR value of the type's class.
        /// </summary>
        public object ConvertRaw(byte[] data, ICompiledType type, Guid guid, ByteOrder byteOrder)
        {
            ReadOnlySpan<byte> span = data;
            switch (type.Class)
            {
                case TypeClass.Bool: return data[0] != 0;
                case TypeClass.SInt: return (sbyte)data[0];
                case TypeClass.Int: return BinaryPrimitives.ReadInt16LittleEndian(span);
                case TypeClass.DInt: return BinaryPrimitives.ReadInt32LittleEndian(span);
                case TypeClass.LInt: return BinaryPrimitives.ReadInt64LittleEndian(span);
                case TypeClass.USInt:
                case TypeClass.Byte: return data[0];
                case TypeClass.UInt:
                case TypeClass.Word: return BinaryPrimitives.ReadUInt16LittleEndian(span);
                case TypeClass.UDInt:
                case TypeClass.DWord: return BinaryPrimitives.ReadUInt32LittleEndian(span);
                case TypeClass.ULInt:
                case TypeClass.LWord: return BinaryPrimitives.ReadUInt64LittleEndian(span);
                case TypeClass.Real: return BinaryPrimitives.ReadSingleLittleEndian(span);
                case TypeClass.LReal: return BinaryPrimitives.ReadDoubleLittleEndian(span);
                default: throw new NotSupportedException(type.Class.ToString());
            }
        }
    }
}
