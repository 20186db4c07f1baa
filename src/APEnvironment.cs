using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.DeviceEditorCIP
{
    /// <summary>
    /// Joins the library to the services of the host program.
    /// </summary>
    public static class APEnvironment
    {
        public static LanguageModelManager LanguageModelMgr { get; } = new LanguageModelManager();
    }
}
