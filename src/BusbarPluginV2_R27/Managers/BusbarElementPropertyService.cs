/*
 * Reads every parameter of a Revit element into text entries and writes an edited entry back to
 * one or more elements. ReadProperties turns each value into text through FormatValue, and
 * WriteValue parses that text back according to the parameter's storage type. Length values are
 * multiplied by the RevitUnitType UnitFactor when read and divided by it when written, so the two
 * directions mirror each other. Integer Yes/No parameters appear as "Yes" or "No". Errors from
 * label lookup, type checks and Set are caught and ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Models;

namespace BusbarPluginV2_R27.Managers;

public static class BusbarElementPropertyService
{
    public static List<BusbarPropertyEntry> ReadProperties(Document doc, Element element)
    {
        var list = new List<BusbarPropertyEntry>();
        if (element == null)
            return list;

        RevitUnitType unit = new(doc);
        foreach (Parameter p in element.Parameters)
        {
            if (p == null || p.Definition == null)
                continue;

            ForgeTypeId group = p.Definition.GetGroupTypeId();
            string groupName;
            try
            {
                groupName = LabelUtils.GetLabelForGroup(group);
            }
            catch
            {
                // When no label can be found, the raw group type id is used instead; a null group
                // gives an empty name, which the entry shows as "Other".
                groupName = group?.TypeId ?? string.Empty;
            }

            BusbarPropertyEntry entry = new()
            {
                GroupName = string.IsNullOrEmpty(groupName) ? "Other" : groupName,
                GroupOrder = group?.TypeId?.GetHashCode() ?? 0,
                ParameterName = p.Definition.Name,
                DisplayName = p.Definition.Name,
                Storage = p.StorageType,
                IsReadOnly = p.IsReadOnly,
                IsYesNo = IsYesNoParameter(p),
            };

            entry.SetInitialValue(FormatValue(p, unit));
            list.Add(entry);
        }

        // Within each group, entries are sorted by name, ignoring case.
        return list.OrderBy(e => e.GroupOrder).ThenBy(e => e.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static void WriteValue(Document doc, IEnumerable<Element> elements, BusbarPropertyEntry entry)
    {
        if (doc == null || entry == null || elements == null)
            return;

        RevitUnitType unit = new(doc);
        // A null Value is treated as empty, so string parameters are cleared rather than skipped.
        string raw = entry.Value ?? string.Empty;
        foreach (Element e in elements)
        {
            if (e == null)
                continue;

            // The parameter is looked up by name on each element, so one entry sets the same value
            // across a multi-selection. Elements that lack the parameter, or where it is
            // read-only, are skipped.
            Parameter p = e.LookupParameter(entry.ParameterName);
            if (p == null || p.IsReadOnly)
                continue;

            // Any exception from parsing or Set is swallowed, which leaves that element unchanged
            // and continues with the next one.
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        p.Set(raw);
                        break;

                    case StorageType.Integer:
                        // A number is tried first. Otherwise "Yes" or "true" (any case) gives 1,
                        // "No" or "false" gives 0, and any other text leaves the value as it is.
                        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                            p.Set(i);
                        else if (string.Equals(raw, "Yes", StringComparison.OrdinalIgnoreCase) || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase))
                            p.Set(1);
                        else if (string.Equals(raw, "No", StringComparison.OrdinalIgnoreCase) || string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase))
                            p.Set(0);
                        break;

                    case StorageType.Double:
                        // A "mm" suffix is stripped before parsing, so "250 mm" parses to 250. For
                        // a length parameter that number is then divided by UnitFactor.
                        if (double.TryParse(raw.Replace("mm", string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                            p.Set(IsLengthParameter(p) ? d / unit.UnitFactor : d);
                        break;

                    case StorageType.ElementId:
                        // The id is parsed as an int, so text outside the int range is not
                        // applied.
                        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int elemIdValue))
                            p.Set(new ElementId((long)elemIdValue));
                        break;
                }
            }
            catch
            {
            }
        }
    }

    private static string FormatValue(Parameter p, RevitUnitType unit)
    {
        switch (p.StorageType)
        {
            case StorageType.String:
                return p.AsString() ?? string.Empty;
            case StorageType.Integer:
                if (IsYesNoParameter(p))
                    return p.AsInteger() == 1 ? "Yes" : "No";
                return p.AsInteger().ToString(CultureInfo.InvariantCulture);
            case StorageType.Double:
                {
                    double raw = p.AsDouble();
                    // Lengths are scaled and then rounded to 3 decimals; with a UnitFactor of
                    // 1000, a raw value of 0.25 reads as "250". Other doubles are shown unscaled,
                    // rounded to 6 decimals.
                    return IsLengthParameter(p)
                        ? Math.Round(raw * unit.UnitFactor, 3).ToString(CultureInfo.InvariantCulture)
                        : Math.Round(raw, 6).ToString(CultureInfo.InvariantCulture);
                }
            case StorageType.ElementId:
                {
                    ElementId id = p.AsElementId();
                    return id == null
                        ? string.Empty
                        : id.Value.ToString(CultureInfo.InvariantCulture);
                }
            default:
                return string.Empty;
        }
    }

    private static bool IsYesNoParameter(Parameter p)
    {
        try
        {
            // Only integer-stored parameters whose data type is exactly the Yes/No spec count as
            // Yes/No.
            return p.StorageType == StorageType.Integer
                && p.Definition != null
                && p.Definition.GetDataType() == SpecTypeId.Boolean.YesNo;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsLengthParameter(Parameter p)
    {
        try
        {
            // Only the exact Length spec matches, so other distance-like specs are formatted and
            // written without scaling.
            return p?.Definition != null && p.Definition.GetDataType() == SpecTypeId.Length;
        }
        catch
        {
            return false;
        }
    }
}
