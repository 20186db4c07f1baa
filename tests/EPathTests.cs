/*
 * Checks how EDS assembly entries give link paths, how the form of each logical segment depends on
 * the size of its value, and that rejected text leaves a path unchanged.
 */
using System.Linq;
using Xunit;

namespace PELTELOR.ElreVia.DeviceEditorCIP.Tests
{
    public class EPathTests
    {
        [Fact]
        public void LinkPathsAndPackedPathMembers()
        {
            CIPEDSFile eds = TestEds.Parse();
            CIPAssembly assembly = eds.GetAssembly("Assem101");

            // Assem100's EDS path is empty, so a path to its instance 0x64 is produced; Assem101
            // keeps the path written in the EDS.
            Assert.Equal("\"20 04 24 64 30 03\"", eds.GetAssembly("Assem100").LinkPath.ToString());
            Assert.Equal("\"20 04 24 65 30 03\"", assembly.LinkPath.ToString());
            Assert.EndsWith($"/{Strings.UnusedChannel}:16 /{Strings.UnusedChannel}:32", TestEds.Layout(assembly));
        }

        [Fact]
        public void Segments_TakeTheFormOfTheirValue()
        {
            EPath path = new EPath(EPath.EPathType.PACKED);
            Assert.Equal("\"\"", path.ToString());

            path.AppendLogicalSegment(EPath.LogicalSegmentType.CLASS, 0x04);
            path.AppendLogicalSegment(EPath.LogicalSegmentType.INSTANCE, 0x1234);
            path.AppendLogicalSegment(EPath.LogicalSegmentType.ATTRIBUTE, 0x03);
            path.AppendLogicalSegment(EPath.LogicalSegmentType.CLASS, 0x104);
            path.AppendLogicalSegment(EPath.LogicalSegmentType.INSTANCE, 0x12345);

            // Packed paths have no pad bytes: 8-, 16- and 32-bit values take 1, 2 and 4
            // little-endian bytes after the segment byte, so the length is 2 + 3 + 2 + 3 + 5 = 15
            // bytes.
            Assert.Equal("\"20 04 25 34 12 30 03 21 04 01 26 45 23 01 00\"", path.ToString());
            Assert.Equal(15u, path.Length);
            Assert.Equal(new uint?[] { 0x1234, 0x12345 }, path.GetCIPObjects().Select(o => o.Instance));

            // Neither rejected text replaces the 15-byte path.
            Assert.False(path.SetEPath("\"20 4g\"", true));
            Assert.False(path.SetEPath("\"20 04\"", false));
            Assert.Equal(15u, path.Length);
            Assert.True(path.SetEPath("\"20 04 24 65\"", true));
            Assert.Equal(0x65u, path.GetCIPObjects().Single().Instance);
        }
    }
}
