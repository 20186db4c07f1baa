/*
 * Holds the EDS text shared by the tests, with two helpers: Parse reads text and fails the test if
 * parsing fails, and Layout prints an assembly's parameters compactly.
 */
using Xunit;

namespace PELTELOR.ElreVia.DeviceEditorCIP.Tests
{
    /// <summary>
    /// The EDS text the tests read, as a host would.
    /// </summary>
    public static class TestEds
    {
        /// <summary>
        /// In each Params entry the fifth field is the type code, the sixth the size in bytes, the
        /// seventh the name and the last the default value.
        /// </summary>
        public const string Params = @"
[Params]
    Param1 = 0,,,0x0000,0xC3,2,""Speed"","""","""",0,0,-5;
    Param2 = 0,,,0x0000,0xCA,4,""Torque"","""","""",0,0,1.5;
    Param3 = 0,,,0x0000,0xC6,1,""Flags"","""","""",0,0,1;
    Param4 = 0,,,0x0000,0xDA,5,""Label"","""","""",0,0,""ab"";
    Param5 = 0,,,0x0000,0xD5,6,""Wide"","""","""",0,0,"""";
";

        /// <summary>
        /// Assem100's key is written in lower case and Param3:2 references a single bit. A 7 with
        /// no reference gives a 7-bit member, and Assem1 and Assem2 reference each other.
        /// </summary>
        public const string Text = Params + @"
[Assembly]
    Revision = 1;
    assem100 = ""In"", """", , 0x0001, ,, ,Param1, ,Param2, ,Param3:2, 7,, ,Param4;
    Assem101 = ""Out"", ""20 04 24 65 30 03"", , 0, ,, ,Assem100, 16,Assem100, ,ProxyAssem102,
               ,0x10, 16,""20 04 24 01"", ,""20 04 24 01"";
    ProxyAssem102 = ""Proxy"", """", 0, 0;
    AssemExa103 = ""Exa"", """", 2, 0;
    Assem104 = ""Small"", """", 1, 0, ,, ,Param1;
    Assem106 = ""Wide"", """", , 0, ,, ,Param5;
    Assem1 = ""Cycle1"", """", , 0, ,, ,Assem2;
    Assem2 = ""Cycle2"", """", , 0, ,, ,Assem1;
    Assem5 = ;
";

        public static CIPEDSFile Parse(string text = Text)
        {
            CIPEDSFile eds = new CIPEDSFile();
            Assert.True(eds.Parse(text));
            return eds;
        }

        /// <summary>
        /// Each parameter as "key/name:bits".
        /// </summary>
        public static string Layout(CIPAssembly assembly)
        {
            return string.Join(" ", assembly.AssemblyParameters.ConvertAll(p => $"{p.ParamKey}/{p.ParameterName}:{p.AssemblyBitSize}"));
        }
    }
}
