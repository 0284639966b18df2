/*
 * ReadProperties turns every parameter that has a definition into one entry, sorted by group and
 * then by name, and FormatValue renders each value as invariant-culture text. WriteValue reverses
 * that text per storage type and applies it to each given element that has a writable parameter of
 * the same name, silently skipping input it cannot parse and per-element failures. The helpers
 * IsYesNoParameter and IsLengthParameter decide the Yes/No display and the length scaling used in
 * both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Models;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    // Reads the parameters of one Revit element into BusbarPropertyEntry rows, and writes
    // an edited value back to elements. Length values are converted with the document's
    // unit factor for display and converted back when written.
    public static class BusbarElementPropertyService
    {
        /// <summary>
        /// A null element yields an empty list; the document is used only to build the unit
        /// converter.
        /// </summary>
        public static List<BusbarPropertyEntry> ReadProperties(Document doc, Element element)
        {
            var list = new List<BusbarPropertyEntry>();
            if (element == null) return list;

            RevitUnitType ut = new RevitUnitType(doc);

            foreach (Parameter p in element.Parameters)
            {
                if (p == null || p.Definition == null) continue;

                BuiltInParameterGroup grp = p.Definition.ParameterGroup;
                string groupName;
                // The group label falls back to the enum name if the label lookup throws, and to
                // "Other" if it is empty.
                try { groupName = LabelUtils.GetLabelFor(grp); } catch { groupName = grp.ToString(); }

                var e = new BusbarPropertyEntry
                {
                    GroupName     = string.IsNullOrEmpty(groupName) ? "Other" : groupName,
                    GroupOrder    = (int)grp,
                    ParameterName = p.Definition.Name,
                    DisplayName   = p.Definition.Name,
                    Storage       = p.StorageType,
                    IsReadOnly    = p.IsReadOnly,
                    IsYesNo       = IsYesNoParameter(p)
                };
                e.SetInitialValue(FormatValue(p, ut));
                list.Add(e);
            }

            // GroupOrder is the raw group enum value, so groups sort by that number and not by
            // label; names within a group sort case-insensitively.
            return list.OrderBy(e => e.GroupOrder).ThenBy(e => e.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Applies one entry's text to each element by parameter name, so the same entry can edit a
        /// multi-selection; Parameter.Set needs an open transaction, which this method does not
        /// start, so the caller must provide one.
        /// </summary>
        public static void WriteValue(Document doc, IEnumerable<Element> elements, BusbarPropertyEntry entry)
        {
            if (doc == null || entry == null || elements == null) return;

            RevitUnitType ut = new RevitUnitType(doc);
            string v = entry.Value ?? string.Empty;

            foreach (Element el in elements)
            {
                if (el == null) continue;
                Parameter p = el.LookupParameter(entry.ParameterName);
                if (p == null || p.IsReadOnly) continue;

                try
                {
                    switch (p.StorageType)
                    {
                        case StorageType.String:
                            p.Set(v);
                            break;

                        case StorageType.Integer:
                            int iv;
                            // Accepts a plain integer first, then "Yes"/"true" as 1 and
                            // "No"/"false" as 0, case-insensitive, so the Yes/No text from
                            // FormatValue round-trips; any other text leaves the value unchanged.
                            if (int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out iv))
                            {
                                p.Set(iv);
                            }
                            else if (string.Equals(v, "Yes", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase))
                            {
                                p.Set(1);
                            }
                            else if (string.Equals(v, "No", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "false", StringComparison.OrdinalIgnoreCase))
                            {
                                p.Set(0);
                            }
                            break;

                        case StorageType.Double:
                            double dv;
                            // Removes every "mm" in the text before parsing, and parsing uses the
                            // invariant culture, so a comma decimal separator fails and nothing is
                            // written.
                            string txt = v.Replace("mm", string.Empty).Trim();
                            if (double.TryParse(txt, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dv))
                            {
                                bool isLen = IsLengthParameter(p);
                                // Inverse of FormatValue's scaling; for example, if UnitFactor
                                // were 10, the text 25 would be stored as 2.5.
                                p.Set(isLen ? dv / ut.UnitFactor : dv);   // display unit → internal unit for lengths
                            }
                            break;

                        case StorageType.ElementId:
                            int idv;
                            if (int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out idv))
                            {
                                // Builds the id from a 32-bit integer, matching the IntegerValue
                                // text FormatValue produces.
                                p.Set(new ElementId(idv));
                            }
                            break;
                    }
                }
                catch
                {
                    // ignore per-element write failures
                }
            }
        }

        // ----- display formatting -------------------------------------------------

        private static string FormatValue(Parameter p, RevitUnitType ut)
        {
            // Produces invariant-culture text that WriteValue parses back; unknown storage types
            // give an empty string.
            switch (p.StorageType)
            {
                case StorageType.String:
                    return p.AsString() ?? string.Empty;

                case StorageType.Integer:
                    if (IsYesNoParameter(p))
                    {
                        // Only a stored 1 shows as "Yes"; any other integer shows as "No".
                        return p.AsInteger() == 1 ? "Yes" : "No";
                    }
                    return p.AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture);

                case StorageType.Double:
                    double fv = p.AsDouble();
                    if (IsLengthParameter(p))
                    {
                        // Lengths are scaled by UnitFactor and rounded to 3 decimals, other
                        // doubles to 6, so writing the displayed text back can change the stored
                        // value by the rounding.
                        double mm = fv * ut.UnitFactor;
                        return Math.Round(mm, 3).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    return Math.Round(fv, 6).ToString(System.Globalization.CultureInfo.InvariantCulture);

                case StorageType.ElementId:
                    ElementId id = p.AsElementId();
                    return (id != null) ? id.IntegerValue.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// True only for integer parameters whose definition is an InternalDefinition of Yes/No
        /// type; other definitions and any exception give false.
        /// </summary>
        private static bool IsYesNoParameter(Parameter p)
        {
            try
            {
                if (p.StorageType == StorageType.Integer)
                {
                    InternalDefinition idef = p.Definition as InternalDefinition;
                    return idef != null && idef.ParameterType == Autodesk.Revit.DB.ParameterType.YesNo;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Any exception while reading the parameter type gives false, and the value is then shown
        /// and written without unit scaling.
        /// </summary>
        private static bool IsLengthParameter(Parameter p)
        {
            try
            {
                return p != null && p.Definition != null && p.Definition.ParameterType == Autodesk.Revit.DB.ParameterType.Length;
            }
            catch
            {
                return false;
            }
        }
    }
}
