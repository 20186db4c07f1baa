using System.Globalization;
using PELTELOR.ElreVia.DeviceEditorCIP.Extensions;

namespace PELTELOR.ElreVia.DeviceEditorCIP
{
    /// <summary>
    /// A parameter entry of an EDS file's [Params] section.
    /// </summary>
    public class CIPParameter
    {
        /// <summary>
        /// The entry's key, e.g. "Param1".
        /// </summary>
        public string ParamKey { get; protected set; } = string.Empty;

        public string ParameterName { get; set; } = string.Empty;

        public CipDataType Datatype { get; protected set; }

        /// <summary>
        /// The data size in bytes.
        /// </summary>
        public int DataSize { get; protected set; }

        /// <summary>
        /// The value as text; read from the entry, it is the default value.
        /// </summary>
        public string Value { get; set; } = string.Empty;

        protected CIPParameter()
        {
        }

        /// <summary>
        /// The entry's fields are positional: 4 data type, 5 data size in bytes, 6 name, 11
        /// default value.
        /// </summary>
        public CIPParameter(string key, string entry)
        {
            ParamKey = key;
            string[] split = CIPHelper.SplitLine(entry);
            for (int i = 0; i < split.Length; i++)
            {
                NumberStyles use;
                string value = split[i].NormalizeNumericString(out use);
                switch (i)
                {
                    case 4:     /* Data type */
                        uint.TryParse(value, use, CultureInfo.InvariantCulture, out uint datatype);
                        Datatype = (CipDataType)datatype;
                        break;
                    case 5:     /* Data size */
                        int.TryParse(value, use, CultureInfo.InvariantCulture, out int dataSize);
                        DataSize = dataSize;
                        break;
                    case 6:     /* Name */
                        ParameterName = split[i].NormalizeEdsString();
                        break;
                    case 11:    /* Default value */
                        Value = split[i].NormalizeEdsString();
                        break;
                }
            }
        }
    }
}
