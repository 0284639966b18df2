/*
 * Keeps one static list of combination entries for the process, plus the last one chosen, so that
 * repeat choices are de-duplicated by value. RegisterAndSelect looks for a stored entry that
 * HasSameValues accepts. It reuses that entry if found and otherwise appends the new one; either
 * way the result becomes LastSelected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BusbarPluginV2_R19_R20_R21.Data
{
    /// <summary>
    /// Keeps the combinations chosen during the current Revit process and lets
    /// the hanger flow use the same user-selected combination.
    /// </summary>
    public static class CombinationSession
    {
        public static List<CombinationEntry> History { get; } = new List<CombinationEntry>();
        public static CombinationEntry LastSelected { get; set; }

        public static CombinationEntry RegisterAndSelect(CombinationEntry entry)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));

            // The match uses HasSameValues, not reference equality, so a freshly built entry with
            // the same field values finds the stored one.
            var existing = History.FirstOrDefault(item => item.HasSameValues(entry));
            if (existing == null) History.Add(entry);
            // When a match exists, the caller gets the earlier stored instance and the entry
            // passed in is discarded.
            var selected = existing ?? entry;
            LastSelected = selected;
            return selected;
        }
    }

    public class CombinationEntry
    {
        public string LineName           { get; set; }
        public string ProductGroupName   { get; set; }
        public string Material           { get; set; }
        public string Amper              { get; set; }
        public string BusbarCode         { get; set; }
        public string Conductor          { get; set; }
        public string ProtectionDegree   { get; set; }
        public string Width              { get; set; }
        public string Height             { get; set; }
        public string RalDescription     { get; set; }
        public bool   Painted            { get; set; }

        public bool HasSameValues(CombinationEntry other)
        {
            if (other == null) return false;
            // RalDescription is compared ordinally, case-sensitive and untrimmed, unlike the other
            // text fields: "Ral 9016" and "RAL 9016" differ here, while Material "Cu " and "cu"
            // match.
            return Same(LineName, other.LineName) && Same(ProductGroupName, other.ProductGroupName)
                && Same(Material, other.Material) && Same(Amper, other.Amper)
                && Same(BusbarCode, other.BusbarCode) && Same(Conductor, other.Conductor)
                && Same(ProtectionDegree, other.ProtectionDegree) && Same(Width, other.Width)
                && Same(Height, other.Height) && Painted == other.Painted
                && string.Equals(RalDescription ?? string.Empty, other.RalDescription ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Null and whitespace-only values both reduce to empty, so null equals "   ".
        /// </summary>
        private static bool Same(string left, string right) =>
            string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Width, Height and Painted are left out of the display text, and the RAL part is added
        /// only when it is non-empty.
        /// </summary>
        public override string ToString() =>
            $"{LineName}  |  {ProductGroupName}  |  {Material}  |  {Amper}A  |  {BusbarCode}  |  {Conductor}  |  {ProtectionDegree}{(string.IsNullOrEmpty(RalDescription) ? "" : "  |  " + RalDescription)}";
    }
}
