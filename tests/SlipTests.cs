using System.Collections.Generic;
using Xunit;

namespace PELTELOR.ElreVia.DeviceEditorCIP.Tests
{
    public class SlipTests
    {
        [Fact]
        public void GenericAssemblyWithoutInstance_TakesItFromTheLinkPath()
        {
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
            assembly.SetData(new List<byte> { 0x02, 0x00, 0x41, 0x00, 0x42, 0x00 });

            Assert.Equal("AB", assembly.AssemblyParameters[0].Value);
        }
    }
}
