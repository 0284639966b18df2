namespace BusbarPluginV2_R19_R20_R21.UI
{
    // Item for the conductor selector. The displayed text is the conductor's own
    // type name, unchanged; Code is that type's Code parameter (may be blank).
    public sealed class ConductorOption
    {
        public string Text { get; }
        public string Code { get; }

        // The text the Code box shows for an option. An option with no Code
        // reads as an empty string.
        public string CodeLabel => string.IsNullOrEmpty(Code) ? string.Empty : "Code " + Code;

        /// <summary>
        /// Code may be null; CodeLabel treats null like blank.
        /// </summary>
        public ConductorOption(string text, string code)
        {
            Text = text;
            Code = code;
        }

        /// <summary>
        /// Returning Text lets a selector with no display member show the type name.
        /// </summary>
        public override string ToString() => Text;
    }
}
