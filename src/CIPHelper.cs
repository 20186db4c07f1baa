using System.Collections.Generic;
using System.Text;

namespace PELTELOR.ElreVia.DeviceEditorCIP
{
    public static class CIPHelper
    {
        /// <summary>
        /// Splits an EDS entry into its fields at the commas outside double quotes. An empty line
        /// gives no fields.
        /// </summary>
        public static string[] SplitLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return new string[0];
            }

            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }
                if (c == ',' && !quoted)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            fields.Add(field.ToString());
            return fields.ToArray();
        }
    }
}
