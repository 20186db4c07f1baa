namespace PELTELOR.ElreVia.DeviceEditorCIP
{
    public enum AssemblyType
    {
        Assem,
        ProxyAssem,
        ProxiedAssem
    }

    public enum ParameterType
    {
        Param,
        ProxyParam,
        ProxiedParam
    }

    /// <summary>
    /// The CIP elementary data type codes.
    /// </summary>
    public enum CipDataType
    {
        BOOL = 0xC1,
        SINT = 0xC2,
        INT = 0xC3,
        DINT = 0xC4,
        LINT = 0xC5,
        USINT = 0xC6,
        UINT = 0xC7,
        UDINT = 0xC8,
        ULINT = 0xC9,
        REAL = 0xCA,
        LREAL = 0xCB,
        STRING = 0xD0,
        BYTE = 0xD1,
        WORD = 0xD2,
        DWORD = 0xD3,
        LWORD = 0xD4,
        /// <summary>
        /// STRING2: a 2-byte length in characters, then 2-byte characters.
        /// </summary>
        WSTRING = 0xD5,
        SSTRING = 0xDA
    }

    /// <summary>
    /// CIP object class codes.
    /// </summary>
    public enum ClsIdent : uint
    {
        CIP_CLASS_ASSEMBLY = 0x04
    }

    /// <summary>
    /// Attributes of the CIP Assembly object.
    /// </summary>
    public enum AssemblyProperties : uint
    {
        AssemblyData = 3
    }
}
