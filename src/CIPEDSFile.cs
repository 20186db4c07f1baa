using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PELTELOR.ElreVia.DeviceEditorCIP
{
    /// <summary>
    /// The [Params] and [Assembly] entries of an EDS file.
    /// </summary>
    public class CIPEDSFile
    {
        private readonly List<CIPParameter> _params = new List<CIPParameter>();
        private readonly List<CIPAssembly> _assemblies = new List<CIPAssembly>();

        /// <summary>
        /// Reads the entries of an EDS text, "Key = field, field;" in sections "[Name]", and then
        /// resolves the assemblies' members. "$" starts a comment to the end of the line; quoted
        /// strings may hold ",", ";" and "$". False when a section name, a quoted string or an
        /// entry is left open.
        /// </summary>
        public bool Parse(string edsText)
        {
            string section = string.Empty;
            StringBuilder entry = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < edsText.Length; i++)
            {
                char c = edsText[i];
                if (!quoted && c == '$')
                {
                    i = edsText.IndexOf('\n', i);
                    if (i < 0)
                    {
                        break;
                    }
                    c = '\n';
                }
                if (c == '"')
                {
                    quoted = !quoted;
                }

                if (!quoted && c == '[' && string.IsNullOrWhiteSpace(entry.ToString()))
                {
                    int end = edsText.IndexOf(']', i);
                    if (end < 0)
                    {
                        return false;
                    }
                    section = edsText.Substring(i + 1, end - i - 1).Trim();
                    entry.Clear();
                    i = end;
                }
                else if (!quoted && c == ';')
                {
                    AddEntry(section, entry.ToString());
                    entry.Clear();
                }
                else
                {
                    entry.Append(c);
                }
            }

            foreach (CIPAssembly assembly in _assemblies.Where(assembly => assembly.AssemblyParameters == null))
            {
                assembly.ResolveMemberReferences();
            }
            return !quoted && string.IsNullOrWhiteSpace(entry.ToString());
        }

        private void AddEntry(string section, string entry)
        {
            int equals = entry.IndexOf('=');
            if (equals < 0)
            {
                return;
            }
            string key = entry.Substring(0, equals).Trim();
            string value = entry.Substring(equals + 1);

            if (section.Equals("Assembly", StringComparison.OrdinalIgnoreCase))
            {
                CIPAssembly assembly = new CIPAssembly();
                if (assembly.ParseAssemblyLine(key, value, this))
                {
                    _assemblies.Add(assembly);
                }
            }
            else if (section.Equals("Params", StringComparison.OrdinalIgnoreCase)
                && Enum.GetValues<ParameterType>().Any(type => Regex.IsMatch(key, "^" + type.ToKeyWord() + @"\d+$", RegexOptions.IgnoreCase)))
            {
                _params.Add(new CIPParameter(key, value));
            }
        }

        /// <summary>
        /// The parameter of that key, case-insensitively; null when absent.
        /// </summary>
        public CIPParameter GetParam(string key)
        {
            return _params.FirstOrDefault(param => string.Equals(param.ParamKey, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The assembly of that key, case-insensitively; null when absent.
        /// </summary>
        public CIPAssembly GetAssembly(string key)
        {
            return _assemblies.FirstOrDefault(assembly => string.Equals(assembly.AssemblyKey, key, StringComparison.OrdinalIgnoreCase));
        }

        public bool TryParseValue(string value, NumberStyles style, out long result)
        {
            return long.TryParse(value, style, CultureInfo.InvariantCulture, out result);
        }
    }
}
