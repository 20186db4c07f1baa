/*
 * Checks that CIPEDSFile reads the Assembly and Params sections of EDS text. Keys are found in any
 * letter case, entries may span lines, quoted text keeps its separators and dollar comments are
 * dropped.
 */
using Xunit;

namespace PELTELOR.ElreVia.DeviceEditorCIP.Tests
{
    public class EdsTests
    {
        [Fact]
        public void Parse_ReadsTheAssemblyEntries()
        {
            CIPEDSFile eds = TestEds.Parse();
            CIPAssembly assembly = eds.GetAssembly("Assem100");

            Assert.Equal("In", assembly.Name);
            Assert.Equal("\"20 04 24 64 30 03\"", assembly.LinkPath.ToString());
            // The size field is empty, so the 12 comes from the members; the instance 0x64 is the
            // 100 in the key.
            Assert.Equal(12, assembly.Size);
            Assert.Equal(1u, assembly.Descriptor);
            Assert.Equal(0x64u, assembly.AssemblyInstance);
            Assert.Equal(AssemblyType.Assem, assembly.Type);
            Assert.False(assembly.IsExa);
            Assert.Equal("Assem100", assembly.AssemblyKey);
            // Member names come back in lower case, and the 7-bit member without a reference keeps
            // its explicit size.
            Assert.Equal(new[] { "param1", "param2", "param3", "", "param4" }, assembly.MemberReferenceList.ConvertAll(m => m.Name));
            Assert.Equal(new int?[] { null, null, null, 7, null }, assembly.MemberReferenceList.ConvertAll(m => m.BitSize));
            Assert.Equal("In (Instance 16#64)", assembly.ToString());

            Assert.Equal(AssemblyType.ProxyAssem, eds.GetAssembly("ProxyAssem102").Type);
            Assert.True(eds.GetAssembly("assemexa103").IsExa);
            Assert.Equal(103u, eds.GetAssembly("AssemExa103").AssemblyInstance);
            // Revision is not an assembly entry and Assem5 has no fields, so neither is found.
            Assert.Null(eds.GetAssembly("Revision"));
            Assert.Null(eds.GetAssembly("Assem5"));
        }

        [Fact]
        public void Parse_KeepsQuotedSeparatorsAndDropsComments()
        {
            CIPEDSFile eds = TestEds.Parse(@"
$ [Assembly] in a comment starts no section
[Params]
    Param7 =                 $ an entry over several lines
        0,,,0x0000,0xC8,4,
        ""a, b; $c"",        $ quoted separators
        """","""",0,0,9;
    Paramx = 0,,,0,0xC8,4,""Not a parameter"","""","""",0,0,0;
    Enum7 = 0,""Not a parameter either"";
");
            CIPParameter param = eds.GetParam("PARAM7");

            Assert.Equal("a, b; $c", param.ParameterName);
            // Type code 0xC8 gives UDINT, and the last field gives the default 9.
            Assert.Equal(CipDataType.UDINT, param.Datatype);
            Assert.Equal(4, param.DataSize);
            Assert.Equal("9", param.Value);
            // A key with no number after Param, and an Enum entry, are not read as parameters.
            Assert.Null(eds.GetParam("Paramx"));
            Assert.Null(eds.GetParam("Enum7"));
            // An unclosed quote fails the whole parse.
            Assert.False(new CIPEDSFile().Parse("[Params]\n Param1 = 0,\"open;\n"));
        }
    }
}
