using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.UI;

namespace BusbarPluginV2_R19_R20_R21.Core
{
    /// <summary>The exact Revit parameter name of a BusbarParameter field.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ApiNameAttribute : Attribute
    {
        public ApiNameAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>Revit name and shared-parameter GUID of one BusbarParameter ("" when no GUID is known).</summary>
    public sealed class BusbarParameterMeta
    {
        public string Name { get; set; }
        public string Guid { get; set; }
    }

    /// <summary>
    /// Schema of the busbar parameters: the name comes from the [ApiName] of the enum field, the
    /// GUID from the lookup-parameter row of the same name (PluginDataStore.LookupParameters, the
    /// server's JSON). Initialize builds the table once the lookup data is loaded; before that,
    /// Meta answers with the name only, so callers fall back to the name lookup.
    /// </summary>
    public static class BusbarParameters
    {
        private static readonly Dictionary<BusbarParameter, string> _names = new Dictionary<BusbarParameter, string>();
        private static Dictionary<BusbarParameter, BusbarParameterMeta> _meta = new Dictionary<BusbarParameter, BusbarParameterMeta>();

        public static string Name(BusbarParameter p)
        {
            lock (_names)
            {
                if (!_names.TryGetValue(p, out string name))
                {
                    var field = typeof(BusbarParameter).GetField(p.ToString());
                    var attr = field == null ? null : (ApiNameAttribute)Attribute.GetCustomAttribute(field, typeof(ApiNameAttribute));
                    name = attr?.Name ?? p.ToString();
                    _names[p] = name;
                }
                return name;
            }
        }

        public static BusbarParameterMeta Meta(BusbarParameter p)
        {
            return _meta.TryGetValue(p, out var meta) ? meta : new BusbarParameterMeta { Name = Name(p), Guid = string.Empty };
        }

        /// <summary>Load busbar parameter names and GUIDs (lookup parameters from the server's JSON).</summary>
        public static void Initialize()
        {
            var rows = Data.PluginDataStore.LookupParameters ?? new List<Models.BusbarPluginLookupParameter>();
            var table = new Dictionary<BusbarParameter, BusbarParameterMeta>();
            foreach (BusbarParameter p in Enum.GetValues(typeof(BusbarParameter)))
            {
                string name = Name(p);
                var row = rows.FirstOrDefault(r => r != null
                    && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)
                    && System.Guid.TryParse(r.Guid, out _));
                table[p] = new BusbarParameterMeta { Name = name, Guid = row?.Guid.Trim() ?? string.Empty };
            }
            _meta = table;
        }
    }

    /// <summary>
    /// Extension methods that map a BusbarParameter schema entry onto an element's Revit
    /// parameters. Lookup order is schema GUID first, then the exact name, then the alias map of
    /// registered shared parameters.
    /// </summary>
    public static class BusbarParameterExtensions
    {
        
        /// <summary>The exact Revit API parameter name: same VALUE as Name(p).</summary>
        public static string ApiName(this BusbarParameter p) => BusbarParameters.Name(p);

        /// <summary>
        /// Locate the element's parameter for this schema entry: GUID-aware first,
        /// then the Name fallback, then the renamed-name alias map.
        /// </summary>
        public static Parameter Get(this Element element, BusbarParameter p)
        {
            // A null element yields null rather than throwing, so callers can chain lookups
            // without guarding.
            if (element == null) return null;
            var meta = BusbarParameters.Meta(p);

            // Check GUID first (handles renamed parameters)
            if (!string.IsNullOrEmpty(meta.Guid) && Guid.TryParse(meta.Guid, out Guid guid))
            {
                // A missing GUID parameter comes back as null and falls through to the name
                // lookups. A renamed shared parameter is still found here because the GUID does
                // not change.
                var param = element.get_Parameter(guid);
                if (param != null) return param;
            }

            // Fallback: name-based lookup, then the shared parameter alias map.
            return element.LookupParameter(meta.Name)
                ?? SharedParameterAliases.Lookup(element, meta.Name);
        }
        
        /// <summary>
        /// GUID-aware read: tries GUID first, falls back to name-based lookup.
        /// </summary>
        public static T Read<T>(this Element element, BusbarParameter p)
        {
            if (element == null) return default(T);
            var meta = BusbarParameters.Meta(p);
            
            // Set only for a string read whose GUID parameter exists but holds null or "". The
            // final result is then "" instead of whatever the name fallback returns for a missing
            // value.
            bool foundGuidParam = false;
            if (!string.IsNullOrEmpty(meta.Guid) && Guid.TryParse(meta.Guid, out Guid guid))
            {
                Parameter param = element.get_Parameter(guid);
                if (param != null)
                {
                    // A storage type that does not match T is not converted here. For example, an
                    // int read of a Double-stored GUID parameter falls through to the name-based
                    // lookup.
                    if (typeof(T) == typeof(string) && param.StorageType == StorageType.String)
                    {
                        string v = param.AsString();
                        if (!string.IsNullOrEmpty(v)) return (T)(object)v;
                        else foundGuidParam = true; // we found the param but it is empty
                    }
                    if (typeof(T) == typeof(int) && param.StorageType == StorageType.Integer)
                        return (T)(object)param.AsInteger();
                    if (typeof(T) == typeof(double) && param.StorageType == StorageType.Double)
                        return (T)(object)param.AsDouble();
                }
            }
            
            // Fallback to name-based lookup using the existing Helper
            var fallbackValue = Helpers.RevitHelper.GetParameterValue<T>(null, element, meta.Name);
            
            // foundGuidParam can only be true when T is string, so this cast never sees another
            // type.
            if (foundGuidParam && fallbackValue == null)
                return (T)(object)string.Empty; // Return empty string if GUID param existed but was empty

            return fallbackValue;
        }
        
        /// <summary>
        /// GUID-aware write with handling for same-named parameters:
        ///  1. If element has a parameter under this schema's GUID → write that.
        ///  2. Also write any other parameters sharing the exact Revit internal
        ///     name, so stragglers from older states get updated.
        ///  3. If neither matches → fall back to name-based SetParameterValue.
        ///
        /// Numeric strings are parsed for numeric storage types; values that
        /// cannot be converted are skipped.
        /// </summary>
        public static void Write(this Element element, BusbarParameter p, object value)
        {
            // A null value writes nothing at all; it never clears a parameter.
            if (element == null || value == null) return;
            var meta = BusbarParameters.Meta(p);

            Parameter targetParam = null;
            if (!string.IsNullOrEmpty(meta.Guid) && Guid.TryParse(meta.Guid, out Guid guid))
                targetParam = element.get_Parameter(guid);

            // Write through the GUID-located parameter if there is one.
            if (targetParam != null && !targetParam.IsReadOnly)
                WriteValueToParameter(targetParam, value);

            // Also write every other parameter sharing the exact internal name.
            foreach (Parameter pp in element.GetParameters(meta.Name))
            {
                // Skips the GUID parameter by Id so it is not written twice. Read-only duplicates
                // are left unchanged.
                if (pp != null && !pp.IsReadOnly && (targetParam == null || pp.Id != targetParam.Id))
                    WriteValueToParameter(pp, value);
            }

            // No schema-GUID parameter and no same-named parameter → name fallback.
            if (targetParam == null
                && element.GetParameters(meta.Name).Count == 0)
            {
                Helpers.RevitHelper.SetParameterValue(element, meta.Name, value);
            }
        }
        
        /// <summary>
        /// Converts value to the parameter's storage type, using invariant culture for text. "1.5"
        /// parses as a Double, while "1,5" does not and the write is skipped. Any exception from
        /// Set is swallowed, so a failed write gives no signal to the caller.
        /// </summary>
        private static void WriteValueToParameter(Parameter param, object value)
        {
            try
            {
                switch (param.StorageType)
                {
                    case StorageType.Double:
                        if (value is double dVal) param.Set(dVal);
                        else if (double.TryParse(value.ToString(), System.Globalization.NumberStyles.Float, 
                                                System.Globalization.CultureInfo.InvariantCulture, out double d))
                            param.Set(d);
                        break;
                        
                    case StorageType.Integer:
                        if (value is int iVal) param.Set(iVal);
                        else if (int.TryParse(value.ToString(), System.Globalization.NumberStyles.Integer,
                                               System.Globalization.CultureInfo.InvariantCulture, out int i))
                            param.Set(i);
                        break;
                        
                    case StorageType.String:
                        // Any object is written through ToString(). A double is therefore
                        // formatted in the current culture, not the invariant culture used for
                        // parsing above.
                        param.Set(value.ToString());
                        break;
                        
                    case StorageType.ElementId:
                        // An int, or an integer string, becomes a new ElementId. Non-numeric text
                        // is skipped.
                        if (value is ElementId eVal) param.Set(eVal);
                        else if (int.TryParse(value.ToString(), System.Globalization.NumberStyles.Integer,
                                               System.Globalization.CultureInfo.InvariantCulture, out int eId))
                            param.Set(new ElementId(eId));
                        break;
                }
            }
            catch { /* Silently fail if storage type doesn't match */ }
        }
    }

    /// <summary>
    /// Process-wide map from a shared parameter name to its GUID, filled from family documents.
    /// Name matching is case-insensitive. A later registration with the same name overwrites the
    /// earlier GUID, and entries persist across documents.
    /// </summary>
    public static class SharedParameterAliases
    {
        private static readonly Dictionary<string, Guid> _guids =
            new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

        public static void Register(Autodesk.Revit.DB.Document familyDoc)
        {
            // Only family documents expose FamilyManager, so project documents are ignored.
            if (familyDoc == null || !familyDoc.IsFamilyDocument) return;
            foreach (FamilyParameter fp in familyDoc.FamilyManager.Parameters)
                if (fp.IsShared && fp.Definition != null)
                    _guids[fp.Definition.Name] = fp.GUID;
        }

        public static bool TryGetGuid(string name, out Guid guid)
            => _guids.TryGetValue(name ?? "", out guid);

        /// <summary>Element lookup by the (possibly renamed) shared parameter's GUID.</summary>
        public static Parameter Lookup(Element element, string name)
        {
            // Returns null when the name was never registered or the element lacks that GUID.
            if (element == null || !TryGetGuid(name, out Guid g)) return null;
            return element.get_Parameter(g);
        }
    }
    
    // ==================== BUILT-IN PARAMETERS ====================

    public static class CommonParameters
    {
        public static readonly BuiltInParameter InstanceMarkId = BuiltInParameter.ALL_MODEL_MARK;
        /// <summary>
        /// LabelUtils returns the label in Revit's current UI language. These names therefore vary
        /// with the installed language and are resolved once, on first use of the class.
        /// </summary>
        public static readonly string InstanceMark = LabelUtils.GetLabelFor(InstanceMarkId);

        public static readonly BuiltInParameter CommentsId = BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS;
        public static readonly string Comments = LabelUtils.GetLabelFor(CommentsId);

        public static readonly BuiltInParameter TypeNameId = BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM;
        public static readonly string TypeName = LabelUtils.GetLabelFor(TypeNameId);

        public static readonly BuiltInParameter FamilyNameId = BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM;
        public static readonly string FamilyName = LabelUtils.GetLabelFor(FamilyNameId);

        public static readonly BuiltInParameter WidthId = BuiltInParameter.RBS_CURVE_WIDTH_PARAM;
        public static readonly string Width = LabelUtils.GetLabelFor(WidthId);

        public static readonly BuiltInParameter HeightId = BuiltInParameter.RBS_CURVE_HEIGHT_PARAM;
        public static readonly string Height = LabelUtils.GetLabelFor(HeightId);

        public static readonly BuiltInParameter LengthId = BuiltInParameter.CURVE_ELEM_LENGTH;
        public static readonly string Length = LabelUtils.GetLabelFor(LengthId);

        /// <summary>
        /// Parent level.
        /// </summary>
        public static readonly BuiltInParameter LevelId = BuiltInParameter.FAMILY_LEVEL_PARAM;
        public static readonly string Level = LabelUtils.GetLabelFor(LevelId);

        /// <summary>
        /// Reference level of a duct. Distinct from the parent <see cref="LevelId"/>.
        /// </summary>
        public static readonly BuiltInParameter RefLevelId = BuiltInParameter.RBS_START_LEVEL_PARAM;
        /// <summary>
        /// Separate from Level: a duct reports its level through this start-level parameter.
        /// </summary>
        public static readonly string RefLevel = LabelUtils.GetLabelFor(RefLevelId);

        /// <summary>"Size" (read-only text).</summary>
        public static readonly BuiltInParameter SizeId = BuiltInParameter.RBS_CALCULATED_SIZE;
        public static readonly string Size = LabelUtils.GetLabelFor(SizeId);
    }

    public static class ParameterLister
    {
        /// <summary>
        /// Writes one line per parameter to ParameterList.txt on the desktop, overwriting any
        /// earlier file.
        /// </summary>
        public static void ShowAllParameters(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element elem)
        {
            var sb = new StringBuilder();

            foreach (Autodesk.Revit.DB.Parameter param in elem.Parameters)
            {
                string pName = param.Definition.Name;
                int pIdInt = param.Id.IntegerValue;

                // Check if parameter is a built-in parameter
                bool isBuiltIn = System.Enum.IsDefined(typeof(Autodesk.Revit.DB.BuiltInParameter), pIdInt);

                string builtInName = isBuiltIn
                    ? ((Autodesk.Revit.DB.BuiltInParameter)pIdInt).ToString()
                    : "<not built-in>";

                sb.AppendLine($"{pName}  →  {builtInName}  ({pIdInt})");
            }

            // Write to desktop
            try
            {
                string desktopPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "ParameterList.txt");

                System.IO.File.WriteAllText(desktopPath, sb.ToString(), Encoding.UTF8);

                VELVERENDialog.ShowSuccess(
                    $"Written to:\n{desktopPath}",
                    "Parameters Exported");
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, "Failed to write parameter list:\n" + ex.Message, "Error", "ExportParametersToDesktop", null, "BBP-IO-001");
            }
        }

        /// <summary>
        /// Overwrites RevitCategories.txt on the desktop with every category in the document's
        /// settings.
        /// </summary>
        public static void ExportCategoriesToDesktop(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                string desktopPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "RevitCategories.txt");

                using (var writer = new System.IO.StreamWriter(desktopPath, false, Encoding.UTF8))
                {
                    writer.WriteLine("Category Name\t|\tElementId");
                    writer.WriteLine(new string('-', 50));

                    foreach (Autodesk.Revit.DB.Category category in doc.Settings.Categories)
                    {
                        writer.WriteLine($"{category.Name}\t|\t{category.Id.IntegerValue}");
                    }
                }

                VELVERENDialog.ShowSuccess(
                    $"Written to:\n{desktopPath}",
                    "Export Complete");
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, "An error occurred:\n" + ex.Message, "Error", "ExportCategoriesToDesktop", null, "BBP-IO-001");
            }
        }
    }
    
    public static class RevitElementCategories
    {
        /// <summary>
        /// Matches against ElementId.ToString(), so categoryId must be the id's text form. Returns
        /// null when no category matches; a null categoryId throws.
        /// </summary>
        public static Autodesk.Revit.DB.Category GetCategoryById(Document doc, string categoryId)
        {
            foreach (Category category in doc.Settings.Categories)
            {
                if (categoryId.Equals(category.Id.ToString()))
                    return category;
            }
            return null;
        }
    }
    
    
    /// <summary>
    /// Plain holder of a parameter's name, storage type and value.
    /// </summary>
    public class ParameterStructure
    {
        public string Name;
        public StorageType StorageType;
        public object Value;
    }
}
