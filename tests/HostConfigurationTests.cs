/*
 * Checks how CIPAssembly takes its parameters from a host connector. Each channel with an offline
 * parameter supplies a member's name, type, width and value, while channels without one lend their
 * IO mappings as filler to the member before them. CreateConnector builds such a connector from a
 * list of channels.
 */
using System.Linq;
using PELTELOR.ElreVia.DeviceObject;
using Xunit;

namespace PELTELOR.ElreVia.DeviceEditorCIP.Tests
{
    public class HostConfigurationTests
    {
        /// <summary>
        /// Channel i gets the id firstChannel + i and the mapping %Qi. An offline parameter is
        /// added only where a connection is given, and its value is set to i.
        /// </summary>
        private static Connector CreateConnector(long firstChannel, params (string connection, string name, string type, int bitSize)[] channels)
        {
            Connector connector = new Connector();
            ParameterSet set = (ParameterSet)connector.HostParameterSet;
            for (int i = 0; i < channels.Length; i++)
            {
                long channel = firstChannel + i;
                set[channel] = new Parameter { IoMapping = $"%Q{i}" };
                if (channels[i].connection != null)
                {
                    set[AssemblyParameter.CalculateOfflineParamIdByChannelId(channel)] = new Parameter
                    {
                        DriverSpecific = channels[i].connection, Name = channels[i].name, Type = channels[i].type, BitSize = channels[i].bitSize, Value = $"{i}"
                    };
                }
            }
            return connector;
        }

        /// <summary>
        /// The first field is the connection number; rows of nulls are channels with no offline
        /// parameter.
        /// </summary>
        private static readonly (string, string, string, int)[] Channels =
        {
            ("1", "A", "DINT", 32), (null, null, null, 0),
            ("2", "B", "INT", 16), (null, null, null, 0), (null, null, null, 0),
            ("2", "C", "REAL", 32), ("2", "D", "LINT", 64),
            ("3", "E", "DINT", 32)
        };

        [Fact]
        public void LoadParamNEntries_TakesTheConnectionBlock()
        {
            CIPAssembly assembly = TestEds.Parse().GetAssembly("Assem100");
            Connector connector = CreateConnector(0x10010000L, Channels);

            // Connection 2 yields B and C but not D, though D is also marked 2; channels 3 and 4
            // become B's filler mappings.
            assembly.LoadParamNEntries(connector, true, 2);

            Assert.Equal("/B:16 /C:32", TestEds.Layout(assembly));
            Assert.Equal(new[] { CipDataType.INT, CipDataType.REAL }, assembly.AssemblyParameters.Select(p => p.Datatype));
            // The values are the channel indexes that CreateConnector set.
            Assert.Equal(new[] { "2", "5" }, assembly.AssemblyParameters.Select(p => p.Value));
            Assert.Equal(new[] { "%Q2", "%Q5" }, assembly.AssemblyParameters.Select(p => p.IoMapping));
            Assert.Equal(new[] { "%Q3", "%Q4" }, assembly.AssemblyParameters[0].FillingByteIoMappings.OrderBy(m => m.Key).Select(m => m.Value));
            Assert.Empty(assembly.AssemblyParameters[1].FillingByteIoMappings);

            // Loading again replaces the earlier parameters; with false and connection 3, both
            // channel bases yield only E.
            assembly.LoadParamNEntries(CreateConnector(0x10020000L, Channels), false, 3);
            Assert.Equal("/E:32", TestEds.Layout(assembly));
            assembly.LoadParamNEntries(CreateConnector(0x10010000L, Channels), false, 3);
            Assert.Equal("/E:32", TestEds.Layout(assembly));
        }

        [Fact]
        public void ReloadIoMapping_ShowsTheChangedMappings()
        {
            CIPAssembly assembly = TestEds.Parse().GetAssembly("Assem100");
            Connector connector = CreateConnector(0x10010000L, Channels);
            assembly.LoadParamNEntries(connector, true, 2);

            ((Parameter)connector.HostParameterSet.GetParameter(0x10010002L)).IoMapping = "Speed";
            ((Parameter)connector.HostParameterSet.GetParameter(0x10010004L)).IoMapping = string.Empty;
            // ReloadIoMapping picks up the changed mappings of both the member's channel 2 and its
            // filler channel 4.
            assembly.ReloadIoMapping(connector);

            Assert.Equal("Speed", assembly.AssemblyParameters[0].IoMapping);
            Assert.Equal(new[] { "%Q3", "" }, assembly.AssemblyParameters[0].FillingByteIoMappings.OrderBy(m => m.Key).Select(m => m.Value));
        }
    }
}
