namespace PELTELOR.ElreVia.DeviceEditorCIP
{
    /// <summary>
    /// The library's display texts.
    /// </summary>
    public static class Strings
    {
        public static string TreetableColumnInstance => "Instance";

        public static string UnusedChannel => "Unused channel";
    }
}
