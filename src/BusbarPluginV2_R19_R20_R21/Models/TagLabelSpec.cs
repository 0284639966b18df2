namespace BusbarPluginV2_R19_R20_R21.Models
{
    /// <summary>
    /// There are no JSON attributes here. Spaces starts at 1 and BreakAfter at false, and a
    /// ParameterGuid that is not known stays null.
    /// </summary>
    public class TagLabelSpec
    {
        public string ParameterName { get; set; }      // Semantic key: e.g. "SupportName", "Mark"
        public string ParameterGuid { get; set; }      // SharedParameter GUID (if known)
        public string Prefix { get; set; }             // Text before value
        public string Suffix { get; set; }             // Text after value
        public int Spaces { get; set; } = 1;           // Number of spaces between prefix/suffix and value
        public bool BreakAfter { get; set; } = false;  // Insert line break after this parameter?
    }
}
