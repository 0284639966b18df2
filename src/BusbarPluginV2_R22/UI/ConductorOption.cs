/*
 * Holds an immutable conductor choice as display text plus code; ToString returns only the text,
 * so controls that show items by ToString display it.
 */
using System.Windows.Controls;

namespace BusbarPluginV2_R22.UI
{
    /// <summary>
    /// Option de conducteur : libellé affiché et code associé.
    /// </summary>
    public sealed class ConductorOption
    {
        public string Text { get; }
        public string Code { get; }
        /// <summary>
        /// Null or empty Code gives an empty label; otherwise code "A1" yields "Code A1".
        /// </summary>
        public string CodeLabel => !string.IsNullOrEmpty(Code) ? "Code " + Code : string.Empty;

        public ConductorOption(string text, string code)
        {
            Text = text;
            Code = code;
        }

        public override string ToString() => Text;
    }
}
