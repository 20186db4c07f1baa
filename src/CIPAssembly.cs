/*
 * Models one assembly entry of an EDS file and turns its member list into a flat, bit-ordered list
 * of parameters that packs and unpacks the assembly's raw data. ParseAssemblyLine stores the key,
 * name, link path, size, descriptor and the width/name member pairs, and remembers the EDS file.
 * ResolveMemberReferences then walks those members, pulling parameters, fill bits and nested
 * assemblies from that file, and sets AssemblyParameters and Size. GetData and SetData map between
 * parameter values and a buffer of Size bytes using each parameter's bit offset, and GetEDSContent
 * writes the entry back as EDS text. Instance, type and Exa flag are parsed lazily from
 * AssemblyKey and cached until the key changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.DeviceEditorCIP.Extensions;

namespace PELTELOR.ElreVia.DeviceEditorCIP
{
    public class CIPAssembly : ICloneable
    {
        /// <summary>
        /// Patterns that classify a member reference name; ParseMemberReferenceType tests them in
        /// the sorted key order of MemberType and takes the first hit. Accepted forms are Assem
        /// names with an optional Proxy prefix and optional Exa before the digits, Param5 or
        /// Param5:3 with a bit index, a decimal or 0x hex number, the empty string, and a quoted
        /// packed path of two-digit hex bytes separated by spaces.
        /// </summary>
        private static SortedList<MemberType, Regex> supportedMemberRegex = new SortedList<MemberType, Regex>()
        {
          { MemberType.Assembly, new Regex(@"^(Proxy)?Assem(Exa)?\d+$", RegexOptions.Compiled | RegexOptions.IgnoreCase) },
          { MemberType.Param, new Regex(@"^Param\d+(:\d+)?$", RegexOptions.Compiled | RegexOptions.IgnoreCase) },
          { MemberType.UDINT, new Regex(@"(^\d+$)|(^0[xX][0-9a-fA-F]+$)", RegexOptions.Compiled | RegexOptions.IgnoreCase) },
          { MemberType.Empty, new Regex(@"(^$)", RegexOptions.Compiled | RegexOptions.IgnoreCase) },
          { MemberType.PackedPath, new Regex(@"^""([0-9a-fA-F][0-9a-fA-F])(( )+([0-9a-fA-F][0-9a-fA-F]))*""$", RegexOptions.Compiled | RegexOptions.IgnoreCase) }
        };

        /// <summary>
        /// Set by ParseAssemblyLine and needed by resolution, which looks up parameters and other
        /// assemblies in it and fails while it is null.
        /// </summary>
        private CIPEDSFile _eds;

        /// <summary>
        /// Results of ParseAssemblyKey, valid only for the key held in _parsedAssemblyKey.
        /// </summary>
        private bool _parsedIsExa;
        private uint? _parsedAssemblyInstance;
        private AssemblyType _parsedAssemblyType;
        // Starts apart from every key, null too, so that the first read always parses.
        private string _parsedAssemblyKey = string.Empty;

        /// <summary>
        /// Gets the name of the assembly.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets the list of bit parameter
        /// </summary>
        /// <value>The BitParameters.</value>
        public List<AssemblyParameter> AssemblyParameters { get; set; } = new List<AssemblyParameter>();

        /// <summary>
        /// Gets the size in byte of the assembly.
        /// </summary>
        /// <value>The size in byte of the assembly.</value>
        private int? _Size = null;

        /// <summary>
        /// Gets the list of Assemblies references
        /// </summary>
        /// <value>The AssemblyReferenceList.</value>
        public List<MemberReference> MemberReferenceList { get; set; } = new List<MemberReference>();

        public CIPAssembly()
        {
        }

        /// <summary>
        /// The key is stored as given, not normalized; instance and type are parsed on first read.
        /// </summary>
        public CIPAssembly(string key)
        {
            AssemblyKey = key;
        }

        public override string ToString()
        {
            // The instance is shown in hex with a 16# prefix, e.g. instance 100 gives Name
            // (<label> 16#64); without a known instance only the name is returned.
            if (!AssemblyInstance.HasValue)
            {
                return Name;
            }
            else
            {
                return Name + $" ({Strings.TreetableColumnInstance} 16#{AssemblyInstance.Value:X})";
            }
        }

        /// <summary>
        /// Read by ParseAssemblyKey as a fallback source of the instance when the key holds none.
        /// </summary>
        public EPath LinkPath { get; set; }

        /// <summary>
        /// Written back by GetEDSContent as 0x and four hex digits.
        /// </summary>
        public UInt32 Descriptor { get; set; }

        /// <summary>
        /// Set by CreateGenericAssembly for assemblies built without an EDS entry.
        /// </summary>
        public bool IsGenericAssembly { get; set; } = false;

        /// <summary>
        /// Re-parses only when AssemblyKey differs from the last parsed key, so repeated property
        /// reads are cheap. A key that does not parse gives type Assem and Exa false. When the key
        /// yields no instance, a link path resolving to exactly one CIP object supplies it. Because
        /// the cache is keyed on AssemblyKey alone, a LinkPath assigned after a read is not
        /// consulted again until the key changes.
        /// </summary>
        private void ParseAssemblyKey()
        {
            if (!string.Equals(_parsedAssemblyKey, AssemblyKey))
            {
                // Cleared first so that a failed parse with no usable link path leaves the
                // instance null.
                _parsedAssemblyInstance = null;
                UInt32 instance;
                if (TryParseAssemblyKey(AssemblyKey, out instance, out _parsedAssemblyType, out _parsedIsExa))
                {
                    _parsedAssemblyInstance = instance;
                }
                else
                {
                    _parsedAssemblyType = AssemblyType.Assem;
                    _parsedIsExa = false;
                }

                if (!_parsedAssemblyInstance.HasValue && LinkPath != null)
                {
                    var cipPathObjects = LinkPath.GetCIPObjects();
                    if (cipPathObjects.Length == 1)
                    {
                        // Old EDS files may have missing "Assem"-keys.
                        // So try to get the instance from the link path in this case.
                        _parsedAssemblyInstance = cipPathObjects[0].Instance;
                    }
                }
                // Recorded after the link-path fallback, so later reads with the same key reuse
                // all three results.
                _parsedAssemblyKey = AssemblyKey;
            }
        }

        /// <summary>
        /// Like AssemblyInstance and Type, reading this runs ParseAssemblyKey, so it follows the
        /// current AssemblyKey.
        /// </summary>
        public bool IsExa
        {
            get
            {
                ParseAssemblyKey();
                return _parsedIsExa;
            }
        }

        /// <summary>
        /// Null when neither the key nor a single-object link path gives an instance, for example
        /// for a generic assembly created with instance 0.
        /// </summary>
        public uint? AssemblyInstance
        {
            get
            {
                ParseAssemblyKey();
                return _parsedAssemblyInstance;
            }
        }

        public AssemblyType Type
        {
            get
            {
                ParseAssemblyKey();
                return _parsedAssemblyType;
            }
        }

        /// <summary>
        /// Gets the key in the edsfile.
        /// </summary>
        public string AssemblyKey
        {
            get; private set;
        }

        /// <summary>
        /// Rebuilds a parameter list from each member reference's UnshrinkedParamList, the full
        /// list kept during resolution, working on a clone of it. Every member except the last is
        /// resized to its configured BitSize, e.g. a nested assembly of 32 bits referenced with
        /// width 16 contributes 16 bits, while the last member keeps its full list. The Size setter
        /// uses this as source when the assembly grows.
        /// </summary>
        private List<AssemblyParameter> EDSParameter
        {
            get
            {
                List<AssemblyParameter> parmDataList = new List<AssemblyParameter>();
                if (MemberReferenceList != null)
                {
                    // Get all parameters
                    foreach (MemberReference memberReference in MemberReferenceList)
                    {
                        if (memberReference.UnshrinkedParamList != null)
                        {
                            var unshrinkedParameterList = memberReference.UnshrinkedParamList.Clone();
                            //If the parameter has configured BitSize, then resize the corresponding parmDataList
                            if (memberReference.BitSize.HasValue && MemberReferenceList.IndexOf(memberReference) != MemberReferenceList.Count - 1)
                            {
                                unshrinkedParameterList.Resize(Name, memberReference.BitSize.Value);
                            }
                            parmDataList.AddRange(unshrinkedParameterList);
                        }
                    }
                }
                return parmDataList;
            }
        }

        /// <summary>
        /// Builds a zeroed buffer of Size bytes and writes each parameter's bytes at its bit offset
        /// with its AssemblyBitSize width, offsets coming from CalculateBitOffsets in list order. A
        /// parameter whose data cannot be read or written is skipped, so its bits stay zero and the
        /// rest of the buffer is still filled.
        /// </summary>
        public List<byte> GetData()
        {
            byte[] assemblyData = new byte[this.Size];
            if (AssemblyParameters != null)
            {
                foreach (var assemblyParameterBitOffset in AssemblyParameters.CalculateBitOffsets())
                {
                    try
                    {
                        var parameterData = assemblyParameterBitOffset.Parameter.GetData();
                        PrmDataUtil.SetValue(assemblyData, assemblyParameterBitOffset.BitOffset, parameterData.ToArray(), assemblyParameterBitOffset.Parameter.AssemblyBitSize);
                    }
                    catch { }
                }
            }
            return assemblyData.ToList();
        }

        /// <summary>
        /// Reverse of GetData: cuts each parameter's bits out of the buffer at the same offsets and
        /// stores them as the parameter's string Value. Does nothing when there is no parameter
        /// list.
        /// </summary>
        public void SetData(List<byte> assemblyData)
        {
            if ( AssemblyParameters == null )
            {
                return;
            }

            var rawData = assemblyData.ToArray();

            foreach( var assemblyParameterBitOffset in AssemblyParameters.CalculateBitOffsets() )
            {
                var paramRawData = PrmDataUtil.GetValue( rawData, assemblyParameterBitOffset.BitOffset, assemblyParameterBitOffset.Parameter.AssemblyBitSize );
                assemblyParameterBitOffset.Parameter.Value = GetValueFromRawBytes( assemblyParameterBitOffset, paramRawData );
            }
        }

        private static string GetStringValueFromRawBytes( AssemblyParameterBitOffset assemParamOffset, byte[] rawValue )
        {
            // SSTRING carries a 1-byte length prefix and the other string types a 2-byte one. For
            // example, for STRING the bytes 03 00 41 42 43 have length 3 and text from index 2.
            // A WSTRING's length counts its 2-byte characters, so 02 00 41 00 42 00 is "AB".
            int firstStringByteIdx = (assemParamOffset.Parameter.Datatype == CipDataType.SSTRING) ? 1 : 2;
            // Too few bytes for the length prefix, or a declared length longer than the bytes that
            // follow it, yields an empty string instead of an exception.
            if ( rawValue.Length < firstStringByteIdx )
            {
                return string.Empty;
            }

            int strLength = ((firstStringByteIdx == 1) ? rawValue[0] : BitConverter.ToUInt16( rawValue, 0 )) * ((assemParamOffset.Parameter.Datatype == CipDataType.WSTRING) ? 2 : 1);
            if ( strLength > (rawValue.Length - firstStringByteIdx) )
            {
                return string.Empty;
            }

            byte[] strBytes = new byte[strLength];
            Array.Copy( rawValue, firstStringByteIdx, strBytes, 0, strLength );

            // Non-wide strings are decoded with Encoding.Default, WSTRING as UTF-16 little-endian.
            return (assemParamOffset.Parameter.Datatype != CipDataType.WSTRING) ? Encoding.Default.GetString( strBytes ) : Encoding.Unicode.GetString( strBytes );
        }

        /// <summary>
        /// Strings go to GetStringValueFromRawBytes; other types are converted through the language
        /// model's compiled type after the raw bytes are truncated or zero-padded to that type's
        /// size, e.g. one raw byte for a 4-byte type becomes that byte followed by three zeros. Any
        /// failure along the way yields an empty string.
        /// </summary>
        private static string GetValueFromRawBytes( AssemblyParameterBitOffset assemParamOffset, byte[] rawValue )
        {
            try
            {
                if (assemParamOffset.Parameter.Datatype.IsString())
                {
                    return GetStringValueFromRawBytes( assemParamOffset, rawValue );
                }
                ICompiledType compiledType = IECHelper.GetCompiledType( assemParamOffset.Parameter.Datatype.GetTypeClass().ToString() );
                int compiledSize = compiledType.Size( null );
                List<byte> paramDataBytes = new List<byte>( rawValue );
                if (paramDataBytes.Count > compiledSize)
                {
                    paramDataBytes.RemoveRange( compiledSize, paramDataBytes.Count - compiledSize );
                }
                while (paramDataBytes.Count < compiledSize)
                {
                    paramDataBytes.Add( 0 );
                }
                // Bytes are interpreted in Intel (little-endian) order, least significant byte
                // first.
                Object rawConvertedValue = APEnvironment.LanguageModelMgr.ConvertRaw( paramDataBytes.ToArray(), compiledType, Guid.Empty, ByteOrder.IntelOrder );
                string value = "";
                // REAL is formatted with 8 significant digits and LREAL with 17; every result has
                // commas replaced by dots, so a culture with a decimal comma still yields a dot.
                if (compiledType.Class == TypeClass.Real)
                {
                    value = ((Single)rawConvertedValue).ToString( "G8" ).Replace( ',', '.' );
                }
                else if (compiledType.Class == TypeClass.LReal)
                {
                    value = ((Double)rawConvertedValue).ToString( "G17" ).Replace( ',', '.' );
                }
                else
                {
                    value = rawConvertedValue.ToString().Replace( ',', '.' );
                }
                return value;
            }
            catch { }
            return String.Empty;
        }

        /// <summary>
        /// Returns -1 when there is no parameter list or param is not in it; offsets are recomputed
        /// on each call from the current list order.
        /// </summary>
        public int GetParameterBitOffset(AssemblyParameter param)
        {
            int offset = -1; // param not in assembly

            if (AssemblyParameters != null)
            {
                AssemblyParameterBitOffset assemblyParameterBitOffset = AssemblyParameters.CalculateBitOffsets().Find(item => item.Parameter == param);
                if (assemblyParameterBitOffset != null)
                {
                    offset = assemblyParameterBitOffset.BitOffset;
                }
            }
            return offset;
        }

        /// <summary>
        /// Replaces the parameters and rebuilds MemberReferenceList as one width/name pair per
        /// parameter, named by its ParamKey. Size goes straight into the backing field as the bytes
        /// covering the summed bits, e.g. 13 bits give (13 + 7) / 8 = 2, bypassing the setter so
        /// the new list is not resized.
        /// </summary>
        public void SetAssemblyParameters(List<AssemblyParameter> parameters)
        {
            MemberReferenceList.Clear();
            AssemblyParameters = parameters;

            int offset = 0;
            foreach (AssemblyParameter param in AssemblyParameters)
            {
                MemberReferenceList.Add( new MemberReference() { Name = param.ParamKey, BitSize = param.AssemblyBitSize } );
                offset += param.AssemblyBitSize;
            }
            _Size = (offset + 7) / 8;
        }

        /// <summary>
        /// Each parameter reads its own I/O mapping from the connector; a null parameter list makes
        /// the loop throw.
        /// </summary>
        public void ReloadIoMapping(IConnector con)
        {
            foreach(AssemblyParameter parameter in AssemblyParameters)
            {
                parameter.ReadIoMapping(con);
            }
        }

        /// <summary>
        /// Check if a member reference with the specified key is contained in the assembly
        /// </summary>
        /// <param name="memberKey"></param>
        /// <returns></returns>
        public bool ContainsMemberReference(string memberKey) => this.MemberReferenceList.Any(memberReference => memberReference.Name?.Equals(memberKey, StringComparison.InvariantCultureIgnoreCase) ?? false);
        

        /// <summary>
        /// Tries each AssemblyType keyword in enum order against the trimmed key,
        /// case-insensitively, allowing an optional Exa between keyword and digits. The first
        /// keyword whose pattern matches and whose digits fit a UInt32 wins; a match whose digits
        /// overflow falls through to the other keywords and may end in false. For example a keyword
        /// followed by Exa12 gives that type, instance 12 and exa true.
        /// </summary>
        public static bool TryParseAssemblyKey(string stKey, out uint instance, out AssemblyType type, out bool exa)
        {
            instance = 0;
            type = AssemblyType.Assem;
            exa = false;

            if (string.IsNullOrEmpty(stKey))
            {
                return false;
            }

            stKey = stKey.Trim();
            foreach (AssemblyType testType in Enum.GetValues(typeof(AssemblyType)))
            {
                string keyWord = testType.ToKeyWord();
                // The anchors require the whole trimmed key to be keyword, optional Exa and
                // digits, with nothing before or after.
                Regex regex = new Regex("^" + keyWord + @"(?<exa>Exa)?(?<instance>\d+)$", RegexOptions.IgnoreCase);
                Match match = regex.Match(stKey);
                if (match.Success)
                {
                    type = testType;
                    if (UInt32.TryParse(match.Groups["instance"].Value, out instance))
                    {
                        exa = match.Groups["exa"].Success;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the key in canonical form from the parsed type, Exa flag and instance, so case
        /// and leading zeros are unified, e.g. digits 007 come back as 7. Returns an empty string
        /// when the key does not parse.
        /// </summary>
        private static string NormalizeAssemblyKey(string stKey)
        {
            UInt32 instance;
            AssemblyType type;
            string normalizedStKey = string.Empty;
            bool exa;

            if (TryParseAssemblyKey(stKey, out instance, out type, out exa))
            {
                normalizedStKey = $"{(exa ? type.ToExaKeyWord() : type.ToKeyWord())}{instance}";
            }
            return normalizedStKey;
        }

        /// <summary>
        /// Parses one assembly entry whose comma-separated fields are name, link path, size in
        /// bytes, descriptor, two skipped fields, then pairs of member width and member name.
        /// Returns false for a key that does not normalize or a line with no fields, true otherwise
        /// even if single fields fail. The key is set before the fields are read because an empty
        /// link path needs the instance from it.
        /// </summary>
        public bool ParseAssemblyLine(string stKey, string stLine, CIPEDSFile edsfile)
        {
            string[] split = CIPHelper.SplitLine(stLine);
            int assemblyElement = 0;
            // Cleared so that ResolveAssemblyMemberReference, which treats a null list as not yet
            // resolved, resolves this assembly from its member references.
            AssemblyParameters = null;

            _eds = edsfile;

            MemberReference memberReference = null;

            AssemblyKey = NormalizeAssemblyKey(stKey);
            if (string.IsNullOrEmpty(AssemblyKey))
            {
                return false;
            }

            for (int i = 0; i < split.Length; i++, assemblyElement++)
            {
                // value is the lowercased field passed through NormalizeNumericString, which also
                // reports the NumberStyles to parse it with; strVal keeps its case and feeds the
                // name and link path.
                string value = split[i].ToLowerInvariant();
                NumberStyles use;
                value = value.NormalizeNumericString(out use);

                string strVal = split[i].NormalizeEdsString();

                switch (assemblyElement)
                {
                    case 0:     /* Name */
                        Name = strVal ?? string.Empty;
                        break;
                    case 1:     /* Link Path */
                        LinkPath = new EPath();
                        // A link path written as an empty quoted string is replaced, when the key
                        // gives an instance, by a packed path to the data attribute of that
                        // instance of the assembly class; without an instance LinkPath stays an
                        // empty EPath.
                        if (split[i].Trim().Equals("\"\""))
                        {
                            // Retrieve link path from assembly instance
                            if (AssemblyInstance.HasValue)
                            {
                                // Special case for default CIP assem object
                                LinkPath = new EPath(EPath.EPathType.PACKED);
                                LinkPath.AppendLogicalSegment(EPath.LogicalSegmentType.CLASS, (uint)ClsIdent.CIP_CLASS_ASSEMBLY);
                                LinkPath.AppendLogicalSegment(EPath.LogicalSegmentType.INSTANCE, AssemblyInstance.Value);
                                LinkPath.AppendLogicalSegment(EPath.LogicalSegmentType.ATTRIBUTE, (uint)AssemblyProperties.AssemblyData);
                            }
                        }
                        else
                        {
                            LinkPath.SetEPath(strVal, true);
                        }
                        break;
                    case 2:     /* Assembly Size in Byte */
                        // A size that fails to parse leaves Size untouched; a parsed one goes
                        // through the Size setter, which may resize AssemblyParameters.
                        if (!(edsfile.TryParseValue(value, use, out var size)))
                        {
                            break;
                        }
                        Size = (int)size;
                        break;
                    case 3:     /* Descriptor */
                        UInt32 descriptor;
                        // TryParse sets descriptor to 0 on failure, so an unreadable descriptor is
                        // stored as 0.
                        UInt32.TryParse(value, use, null, out descriptor);
                        Descriptor = descriptor;
                        break;
                    default:    /* Objects encoded_as_EPath, Width, Value ... */
                        // Elements 4 and 5 are ignored. From element 6 on, each even element opens
                        // a member with an optional width and the following odd element names it;
                        // the member is kept only if it has a name or a width. For example a width
                        // 8 with an empty name element yields an unnamed 8-bit fill member, and a
                        // width with no name element after it is dropped.
                        if (assemblyElement >= 6)
                        {
                            if ((assemblyElement % 2) != 0)
                            {
                                if (value != string.Empty && memberReference != null)
                                {
                                    memberReference.Name = value;
                                }
                                if (memberReference != null && (!string.IsNullOrWhiteSpace(memberReference.Name) || memberReference.BitSize.HasValue))
                                {
                                    MemberReferenceList.Add(memberReference);
                                }
                                memberReference = null;
                            }
                            else
                            {
                                //Create new Member
                                memberReference = new MemberReference();

                                //Try to convert bit value
                                Int32 bitValue;
                                if (Int32.TryParse(value, use, null, out bitValue))
                                {
                                    memberReference.BitSize = bitValue;
                                }
                            }
                        }
                        break;
                }
            }
            return split.Length > 0;
        }

        /// <summary>
        /// Starts a fresh resolution; on failure AssemblyParameters keeps its previous value.
        /// </summary>
        public bool ResolveMemberReferences()
        {
            // Use a stack to detect endless recursions
            return ResolveMemberReferences( null );
        }

        /// <summary>
        /// Returns the first MemberType whose regex matches, in the SortedList's key order; with no
        /// match the result is default, MemberType.Unknown.
        /// </summary>
        public static MemberType ParseMemberReferenceType(MemberReference member)
        {
            return supportedMemberRegex.Where(regex => regex.Value.IsMatch(member.Name)).Select(regex => regex.Key).FirstOrDefault();
        }

        /// <summary>
        /// Fails if the EDS file is missing or this assembly is already on the stack, which breaks
        /// reference cycles such as an assembly containing itself through another one. Members are
        /// resolved in order into a new list; with no members a known Size becomes one generic
        /// block of Size*8 bits and an unknown Size becomes 0. AssemblyParameters is replaced only
        /// on success.
        /// </summary>
        private bool ResolveMemberReferences(Stack<CIPAssembly> callStack)
        {
            if (_eds == null)
            {
                return false;
            }

            List<AssemblyParameter> resolvedMemberList = new List<AssemblyParameter>();   // Temporary list that collects all resolved params
            int currentBitOffset = 0;

            if (callStack == null)
            {
                callStack = new Stack<CIPAssembly>();
            }

            if (callStack.Contains(this))
            {
                return false;
            }
            callStack.Push(this);

            // Step through all members
            if (MemberReferenceList?.Any() ?? false)
            {
                if (!ResolveMembers(callStack, resolvedMemberList, ref currentBitOffset))
                {
                    return false;
                }
            }
            else if(this._Size.HasValue)
            {
                resolvedMemberList.AddGenericParameters(this.Name, this._Size.Value * 8, false);
            }
            else
            {
                this._Size = 0;
            }

            // 20 resolved bits need (20 + 7) / 8 = 3 bytes; with a declared Size of 2 the list is
            // cut to 16 bits, a larger declared Size keeps the list as is, and a missing Size
            // becomes 3.
            int requiredSizeInByte = (currentBitOffset + 7) / 8;
            if (_Size.HasValue)
            {
                if (requiredSizeInByte > _Size)
                {
                    resolvedMemberList.Resize(Name, _Size.Value * 8);
                }
            }
            else
            {
                _Size = (currentBitOffset + 7) / 8;
            }

            AssemblyParameters = resolvedMemberList;
            return true;
        }

        /// <summary>
        /// Dispatches each member by its classified type, appending its parameters to memberList
        /// and advancing currentBitOffset. A missing parameter or unresolvable assembly falls back
        /// to fill bits of the member's width; resolution stops at the first member that cannot be
        /// resolved even that way, e.g. one without a width. UDINT members always succeed, and
        /// Unknown is handled like Empty.
        /// </summary>
        private bool ResolveMembers( Stack<CIPAssembly> callStack, List<AssemblyParameter> memberList, ref int currentBitOffset )
        {
            bool resolved = true;
            // True when every member is unnamed; fill bits are then added with false as the third
            // argument of AddGenericParameters, otherwise with true.
            bool containsOnlyFillBits = MemberReferenceList.All( member => string.IsNullOrWhiteSpace( member.Name ) );
            foreach (var memberReference in MemberReferenceList)
            {
                switch (ParseMemberReferenceType( memberReference ))
                {
                    case MemberType.Assembly:
                        if (!ResolveAssemblyMemberReference( callStack, memberReference, memberList, ref currentBitOffset ))
                        {
                            resolved = ResolveEmptyMember( memberReference, memberList, containsOnlyFillBits, ref currentBitOffset );
                        }
                        break;
                    case MemberType.Param:
                        if (!ResolveParamMember( memberReference, memberList, ref currentBitOffset ))
                        {
                            resolved = ResolveEmptyMember( memberReference, memberList, containsOnlyFillBits, ref currentBitOffset );
                        }
                        break;
                    case MemberType.UDINT:
                        ResolveUdintMember( memberList, memberReference, ref currentBitOffset );
                        break;
                    case MemberType.PackedPath:
                        resolved = ResolveEpathMember( memberReference, memberList, ref currentBitOffset );
                        break;
                    case MemberType.Empty:
                    default:
                        resolved = ResolveEmptyMember( memberReference, memberList, containsOnlyFillBits, ref currentBitOffset );
                        break;
                }

                if (!resolved)
                {
                    break;
                }
            }
            return resolved;
        }

        /// <summary>
        /// Width comes from the member's BitSize or else from the parsed path's Length times 8, so
        /// a path of length 4 gives 32 bits; with neither the member fails. The bits are added as
        /// unused-channel generic parameters to both the resolved and the unshrinked list.
        /// </summary>
        private static bool ResolveEpathMember( MemberReference memberReference, List<AssemblyParameter> memberList, ref int currentBitOffset)
        {
            if (memberReference.UnshrinkedParamList == null)
            {
                memberReference.UnshrinkedParamList = new List<AssemblyParameter>();
            }

            EPath tmpPath = new EPath( EPath.EPathType.PACKED );
            int tmpSize;
            if (memberReference.BitSize.HasValue)
            {
                tmpSize = memberReference.BitSize.Value;
            }
            else if (tmpPath.SetEPath( memberReference.Name, true ))
            {
                tmpSize = (int)tmpPath.Length * 8;
            }
            else
            {
                return false;
            }

            currentBitOffset += tmpSize;

            memberList.AddGenericParameters( Strings.UnusedChannel, tmpSize, true );
            memberReference.UnshrinkedParamList.AddGenericParameters( Strings.UnusedChannel, tmpSize, true );
            return true;
        }

        /// <summary>
        /// A number member becomes one unused-channel UDINT parameter of the member's width or 32
        /// bits; a clone goes into UnshrinkedParamList so the two lists hold separate objects.
        /// </summary>
        private static void ResolveUdintMember( List<AssemblyParameter> memberList, MemberReference memberReference, ref int currentBitOffset )
        {
            var cipParam = new AssemblyParameter( Strings.UnusedChannel, CipDataType.UDINT, memberReference.BitSize ?? 32 );
            currentBitOffset += cipParam.AssemblyBitSize;
            memberList.Add( cipParam );

            var tempCipParam = cipParam.Clone() as AssemblyParameter;

            if (memberReference.UnshrinkedParamList == null)
            {
                memberReference.UnshrinkedParamList = new List<AssemblyParameter>();
            }
            memberReference.UnshrinkedParamList.Add( tempCipParam );
        }

        /// <summary>
        /// Adds fill bits named after this assembly for the member's width; without a width it
        /// fails, and a width of 0 adds nothing but succeeds.
        /// </summary>
        private bool ResolveEmptyMember( MemberReference memberReference, List<AssemblyParameter> memberList, bool containsOnlyFillBits, ref int currentBitOffset )
        {
            if (memberReference.UnshrinkedParamList == null)
            {
                memberReference.UnshrinkedParamList = new List<AssemblyParameter>();
            }

            if (!memberReference.BitSize.HasValue)
            {
                return false;
            }

            if (memberReference.BitSize.Value > 0)
            {
                int fillbits = memberReference.BitSize.Value;
                currentBitOffset += fillbits;
                memberList.AddGenericParameters( Name, fillbits, !containsOnlyFillBits );
                memberReference.UnshrinkedParamList.AddGenericParameters( Name, fillbits, !containsOnlyFillBits );
            }

            return true;
        }

        /// <summary>
        /// A name like Param5:3 means bit 3 of Param5: the reference's Name is overwritten with the
        /// bare key, which the lookup uses, and the parameter is renamed with a _Bit3 suffix and
        /// given the member's width or 1 bit. Without a colon the parameter keeps the width its
        /// constructor derives. Fails when the EDS file has no such parameter.
        /// </summary>
        private bool ResolveParamMember( MemberReference memberReference, List<AssemblyParameter> memberList, ref int currentBitOffset )
        {
            string bitIdx = null;
            memberReference.UnshrinkedParamList = new List<AssemblyParameter>();
            // The Param pattern allows a colon only before digits, so the second split part always
            // exists here.
            if (memberReference.Name.Contains( ":" ))
            {
                string[] tmpSplit = memberReference.Name.Split( ':' );
                memberReference.Name = tmpSplit[0];
                bitIdx = tmpSplit[1];
            }
            CIPParameter param = _eds.GetParam( memberReference.Name );
            if (param == null)
            {
                return false;
            }
            var newParam = new AssemblyParameter( param, memberReference );
            string newParamName = param.ParameterName;

            if (bitIdx != null)
            {
                newParamName = newParamName + "_Bit" + bitIdx;
                newParam.AssemblyBitSize = memberReference.BitSize ?? 1;
            }
            newParam.ParameterName = newParamName;

            currentBitOffset += newParam.AssemblyBitSize;
            memberList.Add( newParam );

            // A second object with the same name and width goes into UnshrinkedParamList so the
            // two lists do not share it.
            var tempcipParam = new AssemblyParameter( param, memberReference ) { ParameterName = newParamName, AssemblyBitSize = newParam.AssemblyBitSize };
            memberReference.UnshrinkedParamList.Add( tempcipParam );
            return true;
        }

        /// <summary>
        /// Proxy assembly references succeed without adding bits. Others are looked up in the EDS
        /// file; a target not yet resolved is resolved first with the same stack, so a cycle
        /// returns false. The target's parameters are cloned twice: one copy stays whole as
        /// UnshrinkedParamList, the other is resized to the member's width or the target's full
        /// size and appended, e.g. a 4-byte target referenced with width 16 adds 16 bits.
        /// </summary>
        private bool ResolveAssemblyMemberReference( Stack<CIPAssembly> callStack, MemberReference memberReference, List<AssemblyParameter> memberList, ref int currentBitOffset )
        {
            AssemblyType type;
            if (TryParseAssemblyKey( memberReference.Name, out _, out type, out _ ))
            {
                if (type == AssemblyType.ProxyAssem)
                {
                    //Proxy assemblies are always empty
                    return true;
                }
            }
            CIPAssembly referencedAssembly = _eds.GetAssembly( memberReference.Name );
            if (referencedAssembly == null)
            {
                return false;
            }
            else
            {
                if (referencedAssembly.AssemblyParameters == null)
                {
                    // No resolved bit list => Try to resolve referenced Assembly
                    if (!referencedAssembly.ResolveMemberReferences( callStack ))
                        return false;
                }
                List<AssemblyParameter> unshrinkedResolvedMemberList = referencedAssembly.AssemblyParameters.Clone();     // Temporary list that collects all resolved params
                memberReference.UnshrinkedParamList = referencedAssembly.AssemblyParameters.Clone();                     // Temporary list that collects all resolved params

                //If the assembly has configured BitSize, then resize the unshrinkedResolvedMemberList
                unshrinkedResolvedMemberList.Resize( referencedAssembly.Name, memberReference.BitSize ?? referencedAssembly.Size * 8 );

                //Step through all members of the sub assembly
                foreach (var member in unshrinkedResolvedMemberList)
                {
                    //Adjust bit offset
                    currentBitOffset += member.AssemblyBitSize;
                    memberList.Add( member );
                }
            }
            return true;
        }

        /// <summary>
        /// Size in bytes, 0 while unknown. A smaller value resizes AssemblyParameters to value*8
        /// bits without a source list; a larger one resizes it to value*8 bits with EDSParameter as
        /// source, e.g. going from 2 to 4 bytes gives 32 bits. An equal value is only stored.
        /// </summary>
        public int Size
        {
            get
            {
                return _Size ?? 0;
            }
            set
            {
                if(value < Size)
                {
                    AssemblyParameters.Resize(Name, value * 8, null);
                }
                else if (value > Size)
                {
                    AssemblyParameters.Resize(Name, value * 8, EDSParameter);
                }
                _Size = value;
            }
        }

        /// <summary>
        /// Sums parameter widths and rounds up to bytes, e.g. 9 bits give 2. With
        /// doNotChangeParameters only the backing field is set; otherwise the setter runs and may
        /// resize the list to the rounded size, here to 16 bits.
        /// </summary>
        public void RecalculateSize(bool doNotChangeParameters = false)
        {
            int bitOffset = 0;

            foreach(AssemblyParameter param in AssemblyParameters)
            {
                bitOffset += param.AssemblyBitSize;
            }
            if (doNotChangeParameters)
            {
                _Size = (bitOffset + 7) / 8;
            }
            else
            {
                this.Size = (bitOffset + 7) / 8;
            }
            
        }

        /// <summary>
        /// Reads the entries of one connection from the connector's host parameters, starting at a
        /// channel id chosen by inputParam, and replaces AssemblyParameters with them; if none are
        /// found the current parameters stay.
        /// </summary>
        public void LoadParamNEntries( IConnector connector, bool inputParam, ushort connectionNumber  )
        {
            long configChannelId = inputParam ? 0x10010000L : 0x10020000L;
            List<AssemblyParameter> paramNEntryList = ReadAssemblyParametersFromConfig( connector, configChannelId, connectionNumber );

            if (!paramNEntryList.Any())
            {
                return;
            }

            AssemblyParameters.Clear();
            AssemblyParameters.AddRange( paramNEntryList );
        }

        /// <summary>
        /// Walks consecutive channel ids until one is missing from the host parameter set. An
        /// IParameter16 entry carries its connection number in DriverSpecific: reading stops at an
        /// unparsable or larger number, smaller numbers are skipped, and matching entries are
        /// added. A channel without such an entry counts as a filling byte of the last added entry,
        /// numbered from 0 after each entry; e.g. an entry followed by two such channels reads
        /// filling bytes 0 and 1 for it.
        /// </summary>
        private List<AssemblyParameter> ReadAssemblyParametersFromConfig( IConnector connector, long channelId, ushort connectionNumber  )
        {
            List<AssemblyParameter> ParamNEntryList = new List<AssemblyParameter>();
            int sizeCorrectorBit = 0, sizeCorrectorByte = 0;
            while (connector.HostParameterSet.Contains( channelId ))
            {
                long parameterId = AssemblyParameter.CalculateOfflineParamIdByChannelId( channelId );
                IParameter16 paramNEntry = connector.HostParameterSet.GetParameter( parameterId ) as IParameter16;
                if (paramNEntry != null)
                {
                    UInt16 entryConnectionNumber;
                    if (!UInt16.TryParse( paramNEntry.DriverSpecific, out entryConnectionNumber ) || entryConnectionNumber > connectionNumber)
                    {
                        break;
                    }
                    if (entryConnectionNumber == connectionNumber)
                    {
                        AssemblyParameter entry = AssemblyParameter.ReadFromConfig( connector, channelId, false );
                        sizeCorrectorBit += entry.AssemblyBitSize;
                        // With Size 2 and entries of 8 and 9 bits, the second gives (17 + 7) / 8 =
                        // 3 > 2, so it is left out and reading stops.
                        if ((sizeCorrectorBit + 7) / 8 > Size)
                        {
                            break;
                        }
                        ParamNEntryList.Add( entry );
                        sizeCorrectorByte = 0;
                    }
                }
                else
                {
                    ParamNEntryList.LastOrDefault()?.ReadFillingByteIoMapping( connector, channelId, sizeCorrectorByte );
                    sizeCorrectorByte++;
                }
                channelId++;
            }
            return ParamNEntryList;
        }

        /// <summary>
        /// Builds an assembly with no EDS entry: the size goes through the setter, instance 0
        /// leaves the key null so AssemblyInstance is null and ToString shows only the name, and
        /// any other instance gets a key of the Assem keyword and that instance.
        /// </summary>
        public static CIPAssembly CreateGenericAssembly( uint assemblyInstance, int size, string name )
        {
            var editorAssem = new CIPAssembly();
            editorAssem.Name = name;
            editorAssem.Size = size;
            editorAssem.AssemblyKey = assemblyInstance == 0 ? null : $"{AssemblyType.Assem.ToKeyWord()}{assemblyInstance}";
            editorAssem.IsGenericAssembly = true;
            return editorAssem;
        }

        /// <summary>
        /// The suffix is the position in the whole list, counting non-generic parameters too, e.g.
        /// generic parameters at positions 0 and 2 become name0 and name2.
        /// </summary>
        public void RenameGenericParameters(String name)
        {
            int i = 0;
            foreach (AssemblyParameter param in AssemblyParameters)
            {
                if (param.IsGenericParameter)
                {
                    param.ParameterName = $"{name}{i}";
                }
                i++;
            }
        }

        /// <summary>
        /// Writes a key line of the Assem keyword and the instance, whatever Type is, then name,
        /// link path, size, descriptor, the two empty fields the parser skips, and width,name pairs
        /// closed by a semicolon.
        /// </summary>
        public void GetEDSContent(StringBuilder builder)
        {
            builder.AppendLine($"{AssemblyType.Assem.ToKeyWord()}{AssemblyInstance} = ");
            builder.AppendLine("\"" + Name + "\",");
            builder.AppendLine($"{LinkPath},");
            builder.AppendLine($"{Size},");
            builder.AppendLine("0x" + Descriptor.ToString("X4") + ",");
            builder.AppendLine(",,");

            // Consecutive generic parameters fold into one unnamed fill entry, and generic bits
            // after a named parameter using at least its DataSize*8 bits are added to that
            // parameter's width. For example a named 8-bit parameter of DataSize 1 followed by 8
            // generic bits gives one entry 16,key, while a 1-bit named parameter followed by 7
            // generic bits gives 1,key and 7, as two entries.
            List<Pair<AssemblyParameter, int>> eds_param = new List<Pair<AssemblyParameter, int>>();

            foreach (AssemblyParameter param in AssemblyParameters)
            {
                if (param.IsGenericParameter)
                {
                    if (eds_param.Count > 0)
                    {
                        var eds_param_last = eds_param.Last();
                        if (eds_param_last.first != null)
                        {
                            var eds_assemParam = eds_param_last.first;
                            if(eds_assemParam.AssemblyBitSize >= (eds_assemParam.DataSize*8))
                            {
                                eds_param_last.second += param.AssemblyBitSize;
                                eds_param.RemoveAt(eds_param.Count - 1);
                                eds_param.Add(eds_param_last);
                            }
                            else
                            {
                                eds_param.Add(new Pair<AssemblyParameter, int>(null, param.AssemblyBitSize));
                            }
                        }
                        else
                        {
                            eds_param_last.second += param.AssemblyBitSize;
                            eds_param.RemoveAt(eds_param.Count - 1);
                            eds_param.Add(eds_param_last);
                        }
                    }
                    else
                    {
                        eds_param.Add(new Pair<AssemblyParameter, int>(null, param.AssemblyBitSize));
                    }
                }
                else
                {
                    eds_param.Add(new Pair<AssemblyParameter, int>(param, param.AssemblyBitSize));
                }
            }

            for (int i = 0; i < eds_param.Count; i++)
            {
                var assemParam = eds_param[i];
                string paramName  = assemParam.first != null ?  assemParam.first.ParamKey : string.Empty;
                string bitCount   = assemParam.second.ToString();

                // The width is left empty when it equals the parameter's DataSize*8 bits, which
                // the parser reads back as a member without a width.
                if(assemParam.first != null && (assemParam.first.DataSize*8) == assemParam.second)
                {
                    bitCount = string.Empty;
                }
                builder.Append($"{bitCount},{paramName}");
                // Entries are separated by a comma and line break; the last is followed by the
                // semicolon on the same line, and with no entries the semicolon stands alone.
                if (i < (eds_param.Count - 1))
                {
                    builder.AppendLine(",");
                }
            }
            builder.AppendLine(";");
        }

        /// <summary>
        /// Gives the copy its own LinkPath and cloned parameters; MemberReferenceList is a new list
        /// holding the same MemberReference objects, and the EDS file and cached key parse are
        /// copied as they are.
        /// </summary>
        public object Clone()
        {
            var returnObj = this.MemberwiseClone() as CIPAssembly;
            if (LinkPath != null)
            {
                returnObj.LinkPath = new EPath();
                returnObj.LinkPath.Clone(LinkPath);
            }
            if (AssemblyParameters != null)
            {
                returnObj.AssemblyParameters = new List<AssemblyParameter>(AssemblyParameters.Select(param => param.Clone() as AssemblyParameter));
            }
            if (MemberReferenceList != null)
            {
                returnObj.MemberReferenceList = new List<MemberReference>(MemberReferenceList);
            }
            return returnObj;
        }

        /// <summary>
        /// Unknown has no pattern and is what classification returns when nothing matches.
        /// </summary>
        public enum MemberType
        {
            Unknown = 0,
            Assembly = 1,
            Param = 2,
            UDINT = 3,
            Empty = 4,
            PackedPath = 5
        }
    }
}
