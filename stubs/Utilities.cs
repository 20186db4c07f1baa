// Stand-in for the host program's utilities: only the members this library calls.
using System;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.Utilities
{
    public class Pair<T1, T2>
    {
        public T1 first;
        public T2 second;

        public Pair(T1 first, T2 second)
        {
            this.first = first;
            this.second = second;
        }
    }

    public static class IECHelper
    {
        private class CompiledType : ICompiledType
        {
            public TypeClass Class { get; set; }

            public int Size(IScope scope)
            {
                switch (Class)
                {
                    case TypeClass.Int:
                    case TypeClass.UInt:
                    case TypeClass.Word: return 2;
                    case TypeClass.DInt:
                    case TypeClass.UDInt:
                    case TypeClass.DWord:
                    case TypeClass.Real: return 4;
                    case TypeClass.LInt:
                    case TypeClass.ULInt:
                    case TypeClass.LWord:
                    case TypeClass.LReal: return 8;
                    default: return 1;
                }
            }
        }

        /// <summary>
        /// Reads a type name such as "DInt", case-insensitively.
        /// </summary>
        public static ICompiledType GetCompiledType(string typeName)
        {
            return new CompiledType { Class = Enum.Parse<TypeClass>(typeName, true) };
        }
    }
}
