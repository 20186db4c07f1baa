/*
 * Checks how CIPAssembly turns its EDS members into parameters, packs their values at bit offsets
 * and reads them back, and keeps its byte size and member references in step with the parameter
 * list. Each test parses the EDS text anew, so no change carries over to another test.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PELTELOR.ElreVia.DeviceEditorCIP.Extensions;
using Xunit;

namespace PELTELOR.ElreVia.DeviceEditorCIP.Tests
{
    public class AssemblyTests
    {
        /// <summary>
        /// Speed fills bits 0-15 and Torque bits 16-47. The 1-bit flag and the 7-bit member without
        /// a key share byte 6, so Label starts at bit 56 and the assembly is 12 bytes.
        /// </summary>
        private const string Assem100Layout = "Param1/Speed:16 Param2/Torque:32 Param3/Flags_Bit2:1 /In:7 Param4/Label:40";

        [Fact]
        public void Resolve_PlacesEachKindOfMember()
        {
            CIPEDSFile eds = TestEds.Parse();
            string unused = Strings.UnusedChannel;

            Assert.Equal(Assem100Layout, TestEds.Layout(eds.GetAssembly("Assem100")));
            // Assem101 repeats Assem100, then its first 16 bits, then three unused channels: 12 +
            // 2 + 4 + 2 + 4 = 24 bytes.
            Assert.Equal(Assem100Layout + $" Param1/Speed:16 /{unused}:32 /{unused}:16 /{unused}:32",
                TestEds.Layout(eds.GetAssembly("Assem101")));
            Assert.Equal(24, eds.GetAssembly("Assem101").Size);
            Assert.Equal("/Exa:8 /Exa:8", TestEds.Layout(eds.GetAssembly("AssemExa103")));
            Assert.Equal("Param1/Speed:8", TestEds.Layout(eds.GetAssembly("Assem104")));
            Assert.Null(eds.GetAssembly("Assem1").AssemblyParameters);
            Assert.Null(eds.GetAssembly("Assem2").AssemblyParameters);
        }

        [Fact]
        public void GetDataAndSetData_PackAtTheBitOffsets()
        {
            CIPAssembly assembly = TestEds.Parse().GetAssembly("Assem100");
            List<byte> data = assembly.GetData();

            // These bytes are the EDS defaults at the Assem100Layout offsets; after every value is
            // cleared, SetData must restore them.
            Assert.Equal(new byte[] { 0xFB, 0xFF, 0x00, 0x00, 0xC0, 0x3F, 0x01, 0x02, 0x61, 0x62, 0x00, 0x00 }, data);
            assembly.AssemblyParameters.ForEach(p => p.Value = "0");
            assembly.SetData(data);
            Assert.Equal(new[] { "-5", "1.5", "1", "0", "ab" }, assembly.AssemblyParameters.Select(p => p.Value));
            // Offsets count bits: 0 for Speed, 16 for Torque, then 16 + 32 = 48 for the flag, 49
            // for the 7-bit member and 56 for Label.
            Assert.Equal(new[] { 0, 16, 48, 49, 56 }, assembly.AssemblyParameters.Select(assembly.GetParameterBitOffset));
            Assert.Equal(-1, assembly.GetParameterBitOffset(TestEds.Parse().GetAssembly("Assem100").AssemblyParameters[0]));
        }

        [Fact]
        public void Size_TrimsAndGrowsBackTheEdsMembers()
        {
            CIPAssembly assembly = TestEds.Parse().GetAssembly("Assem100");

            // A size of 2 bytes keeps only Speed; 13 bytes restores the EDS members and fills the
            // extra byte with an 8-bit In member.
            assembly.Size = 2;
            Assert.Equal("Param1/Speed:16", TestEds.Layout(assembly));
            assembly.Size = 13;
            Assert.Equal(Assem100Layout + " /In:8", TestEds.Layout(assembly));

            assembly.AssemblyParameters.RemoveAt(5);
            assembly.RecalculateSize();
            Assert.Equal(12, assembly.Size);
            // Three parameters take 16 + 32 + 1 = 49 bits, which round up to 7 bytes, and the
            // member references take those explicit sizes.
            assembly.SetAssemblyParameters(assembly.AssemblyParameters.Take(3).ToList());
            Assert.Equal(7, assembly.Size);
            Assert.Equal(new int?[] { 16, 32, 1 }, assembly.MemberReferenceList.Select(m => m.BitSize));
        }

        [Fact]
        public void CreateGenericAssembly_HasByteParametersToRename()
        {
            // Each of the 4 bytes gets one 8-bit generic parameter, renamed In0 to In3; ToString
            // shows the instance as 16#65.
            CIPAssembly assembly = CIPAssembly.CreateGenericAssembly(0x65, 4, "Gen");
            assembly.RenameGenericParameters("In");

            Assert.Equal("/In0:8 /In1:8 /In2:8 /In3:8", TestEds.Layout(assembly));
            Assert.Equal("Gen (Instance 16#65)", assembly.ToString());
        }

        [Fact]
        public void GetEDSContent_ReadsBackToTheSameLayout()
        {
            CIPAssembly assembly = TestEds.Parse().GetAssembly("Assem100");
            StringBuilder builder = new StringBuilder();
            assembly.GetEDSContent(builder);

            // Only Assem100's entry is written, so the Params section its members reference is put
            // in front of it.
            CIPAssembly readBack = TestEds.Parse(TestEds.Params + "[Assembly]\n" + builder).GetAssembly("Assem100");
            // The bit reference Param3:2 reads back under its plain name Flags, so only the _Bit2
            // suffix may differ.
            Assert.Equal(TestEds.Layout(assembly).Replace("_Bit2", ""), TestEds.Layout(readBack));
            Assert.Equal(assembly.Size, readBack.Size);
            Assert.Equal(assembly.LinkPath.ToString(), readBack.LinkPath.ToString());
        }

        [Fact]
        public void Clone_HasItsOwnParameters()
        {
            CIPAssembly assembly = TestEds.Parse().GetAssembly("Assem100");
            CIPAssembly clone = (CIPAssembly)assembly.Clone();

            // The clone's changes must not reach the original, so its parameters are copies.
            clone.AssemblyParameters[0].Value = "7";
            clone.AssemblyParameters[0].AssemblyBitSize = 8;
            Assert.Equal("-5", assembly.AssemblyParameters[0].Value);
            Assert.Equal(Assem100Layout, TestEds.Layout(assembly));
        }

        [Fact]
        public void BitCopy_CrossesByteEdgesAndStopsAtTheEnd()
        {
            byte[] data = { 0xFF, 0x00 };
            // Four bits of 0x05 go in from bit 6, low bit first: bits 6 and 8 become 1 and bits 7
            // and 9 become 0, so 0xFF, 0x00 turn into 0x7F, 0x01.
            PrmDataUtil.SetValue(data, 6, new byte[] { 0x05 }, 4);
            Assert.Equal(new byte[] { 0x7F, 0x01 }, data);
            Assert.Equal(new byte[] { 0x05 }, PrmDataUtil.GetValue(data, 6, 4));

            // An empty source writes zeros, and the 16 bits from bit 4 stop at the end of the
            // array, so only the low nibble of the first byte survives.
            PrmDataUtil.SetValue(data, 4, new byte[0], 16);
            Assert.Equal(new byte[] { 0x0F, 0x00 }, data);
            Assert.Equal(new byte[] { 0x00, 0x00 }, PrmDataUtil.GetValue(data, 8, 12));
        }

        [Fact]
        public void Resize_NarrowsDropsAndFills()
        {
            List<AssemblyParameter> list = TestEds.Parse().GetAssembly("Assem100").AssemblyParameters;

            // Resizing to 20 bits keeps Speed, narrows Torque to the 4 bits left and drops the
            // rest.
            list.Resize("Fill", 20);
            Assert.Equal("Param1/Speed:16 Param2/Torque:4", string.Join(" ", list.Select(p => $"{p.ParamKey}/{p.ParameterName}:{p.AssemblyBitSize}")));
            // Growing to 38 bits adds 18 bits of generic Fill members: 8, 8 and 2.
            list.Resize("Fill", 38);
            Assert.Equal(new[] { 16, 4, 8, 8, 2 }, list.Select(p => p.AssemblyBitSize));
            Assert.True(list.Skip(2).All(p => p.IsGenericParameter && p.ParameterName == "Fill"));

            list.AddGenericParameters("Pad", 13, true);
            Assert.Equal(13, list.Last().AssemblyBitSize);
        }

        [Fact]
        public void ParameterData_WritesStringLengthsAndRejectsBadValues()
        {
            CIPEDSFile eds = TestEds.Parse();
            MemberReference member = new MemberReference();

            // String data starts with its length: Param4 uses one byte for the length and for each
            // character, Param5 two.
            Assert.Equal(new byte[] { 2, 0x61, 0x62 }, new AssemblyParameter(eds.GetParam("Param4"), member).GetData());
            Assert.Equal(new byte[] { 2, 0, 0x41, 0, 0x42, 0 }, new AssemblyParameter(eds.GetParam("Param5"), member) { Value = "AB" }.GetData());
            // The text True is stored as 1; text that is not a number throws for a lone parameter.
            Assert.Equal(new byte[] { 1, 0 }, new AssemblyParameter(eds.GetParam("Param1"), member) { Value = "True" }.GetData());
            Assert.ThrowsAny<System.Exception>(() => new AssemblyParameter(eds.GetParam("Param1"), member) { Value = "x" }.GetData());

            CIPAssembly assembly = eds.GetAssembly("Assem100");
            // Inside an assembly the same bad value does not throw: its two bytes come out as zero
            // and Torque's bytes follow unchanged.
            assembly.AssemblyParameters[0].Value = "x";
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0xC0, 0x3F }, assembly.GetData().Take(6));
        }

        [Fact]
        public void GenericAssemblyWithoutInstance_TakesItFromTheLinkPath()
        {
            // With instance 0, AssemblyInstance comes from the 24 65 segment of the link path.
            CIPAssembly assembly = CIPAssembly.CreateGenericAssembly(0, 4, "Gen");
            assembly.LinkPath = new EPath();
            assembly.LinkPath.SetEPath("20 04 24 65 30 03", false);

            Assert.Equal(0x65u, assembly.AssemblyInstance);
            Assert.Equal("Gen (Instance 16#65)", assembly.ToString());
        }

        [Fact]
        public void SetData_CountsWStringLengthInCharacters()
        {
            CIPAssembly assembly = TestEds.Parse().GetAssembly("Assem106");
            // The two-byte length 2 counts characters, so the four bytes after it read as AB.
            assembly.SetData(new List<byte> { 0x02, 0x00, 0x41, 0x00, 0x42, 0x00 });

            Assert.Equal("AB", assembly.AssemblyParameters[0].Value);
        }
    }
}
