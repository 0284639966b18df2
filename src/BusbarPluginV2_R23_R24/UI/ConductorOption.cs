/*
 * Immutable text-and-code pair for a conductor choice, with a derived code label.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace BusbarPluginV2_R23_R24.UI
{
    public sealed class ConductorOption
    {
        public string Text { get; }
        public string Code { get; }
        /// <summary>
        /// Null or empty Code gives an empty label rather than a bare "Code " prefix; code "A1"
        /// gives "Code A1".
        /// </summary>
        public string CodeLabel => string.IsNullOrEmpty(Code) ? string.Empty : $"Code {Code}";

        public ConductorOption(string text, string code)
        {
            Text = text;
            Code = code;
        }

        /// <summary>
        /// Controls that render items via ToString show Text.
        /// </summary>
        public override string ToString() => Text;
    }
}
