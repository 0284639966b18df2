using System;
using System.Linq;
using BusbarPluginV2_R19_R20_R21.Models;

namespace BusbarPluginV2_R19_R20_R21.Core
{
    /// <summary>
    /// The product group chosen with the ribbon's group buttons (BusbarProductGroupSelectionBase)
    /// or in the combination form. Forms and managers read it as their default group.
    /// </summary>
    public static class ActiveProductGroupContext
    {
        /// <summary>Groups that ship an animated GIF (UI/Images/ProductGroups/&lt;key&gt;.gif, build action Resource).</summary>
        private static readonly string[] GifGroups = { "KXII", "KXIII", "CCR", "CCRII", "KD", "KDIII", "KOII" };

        public static BusbarMainProductGroup ActiveGroup { get; private set; }
        public static string ActiveGroupName => ActiveGroup?.ProductGroupName;
        public static bool HasActiveGroup => ActiveGroup != null;

        public static void SetActiveGroup(BusbarMainProductGroup group)
        {
            ActiveGroup = group;
        }

        /// <summary>
        /// Absolute pack URI of the group's GIF, or null when none ships. Spaces and hyphens are
        /// ignored ("KX III" is KXIII); a longer name uses the longest key it contains
        /// ("E-LINE KX-III 1600" is KXIII).
        /// </summary>
        public static string GetProductGifUri(string productGroupName)
        {
            if (string.IsNullOrWhiteSpace(productGroupName)) return null;
            string key = productGroupName.Replace(" ", "").Replace("-", "").ToUpperInvariant();
            string match = GifGroups.Where(g => key.IndexOf(g, StringComparison.Ordinal) >= 0)
                                    .OrderByDescending(g => g.Length).FirstOrDefault();
            return match == null ? null : "pack://application:,,,/Busbar_1.0.0.1;component/UI/Images/ProductGroups/" + match + ".gif";
        }
    }
}
