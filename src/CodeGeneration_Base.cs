/*
 * Maps parameter and assembly kinds to the keyword strings used in generated code, and holds a
 * member description made of a name, an optional bit size and a parameter list. Both mappings
 * throw FormatException for any enum value they do not list.
 */
using System;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.DeviceEditorCIP
{
    public static class ParameterTypeExtensions
    {
        public static string ToKeyWord(this ParameterType me)
        {
            switch (me)
            {
                case ParameterType.Param:
                    return "Param";
                case ParameterType.ProxyParam:
                    return "ProxyParam";
                case ParameterType.ProxiedParam:
                    return "ProxiedParam";
                // Any other value, including an integer cast to the enum, ends here.
                default:
                    throw new FormatException("Unknown Param Type! Check implementation of ParameterTypeExtensions.");
            }
        }
    }

    public static class AssemblyTypeExtensions
    {
        public static string ToKeyWord(this AssemblyType me)
        {
            switch (me)
            {
                case AssemblyType.Assem:
                    return "Assem";
                case AssemblyType.ProxyAssem:
                    return "ProxyAssem";
                case AssemblyType.ProxiedAssem:
                    return "ProxiedAssem";
                default:
                    throw new FormatException("Unknown Assem Type! Check implementation of AssemblyTypeExtensions.");
            }
        }

        public static string ToExaKeyWord(this AssemblyType me)
        {
            // Builds on ToKeyWord, so Assem gives "AssemExa" and an unlisted value throws the same
            // exception.
            return me.ToKeyWord() + "Exa";
        }
    }

    public class MemberReference
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Null means no bit size was given.
        /// </summary>
        public Int32? BitSize { get; set; }

        /// <summary>
        /// Starts null because no default list is created.
        /// </summary>
        public List<AssemblyParameter> UnshrinkedParamList { get; set; }
    }
}
