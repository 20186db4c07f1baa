// Stand-in for the host program's device objects: the interfaces this library reads and plain
// in-memory classes that implement them, so that a caller can hand in a host configuration.
using System.Collections.Generic;

namespace PELTELOR.ElreVia.DeviceObject
{
    public interface IParameter
    {
        string Name { get; }

        /// <summary>
        /// A CipDataType name as text, e.g. "DINT".
        /// </summary>
        string Type { get; }

        int BitSize { get; }

        string Value { get; }

        /// <summary>
        /// The variable mapped to this channel, empty when none.
        /// </summary>
        string IoMapping { get; }
    }

    public interface IParameter16 : IParameter
    {
        /// <summary>
        /// The connection number of an entry, as text.
        /// </summary>
        string DriverSpecific { get; }
    }

    public interface IParameterSet
    {
        bool Contains(long id);

        /// <summary>
        /// Null when absent.
        /// </summary>
        IParameter GetParameter(long id);
    }

    public interface IConnector
    {
        IParameterSet HostParameterSet { get; }
    }

    public class Parameter : IParameter16
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public int BitSize { get; set; }
        public string Value { get; set; } = string.Empty;
        public string IoMapping { get; set; } = string.Empty;
        public string DriverSpecific { get; set; } = string.Empty;
    }

    public class ParameterSet : Dictionary<long, IParameter>, IParameterSet
    {
        public bool Contains(long id) => ContainsKey(id);

        public IParameter GetParameter(long id) => TryGetValue(id, out var parameter) ? parameter : null;
    }

    public class Connector : IConnector
    {
        public IParameterSet HostParameterSet { get; } = new ParameterSet();
    }
}
