/*
 * Holds window parameter names and, separately, the window flags and counts read for them.
 */
namespace BusbarPluginV2_R26.Entegrations.SapExport
{
    public class WindowParameterNames
    {
        public string NumberOfWindowParameter { get; set; }
        public string NumberOfWindowBackParameter { get; set; }
    }

    public class WindowParameterInfo
    {
        public bool HasWindowParameters { get; set; } = false;
        public bool HasBackWindowParameter { get; set; } = false;
        public int WindowCount { get; set; } = 0;
        /// <summary>
        /// Null by default, so a missing back count differs from a count of zero.
        /// </summary>
        public int? WindowBackCount { get; set; } = null;
    }
}
