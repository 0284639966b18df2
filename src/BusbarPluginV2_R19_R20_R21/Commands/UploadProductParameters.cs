/*
 * Uploads the family parameters of every active downloadable product to the API. For each product
 * it downloads the ZIP from FileUrl into a per-run temp folder, then extracts the .rfa into the
 * product group's Families folder under the add-in root. It opens that family in Revit and reads
 * parameter defaults from its first type, folding "X min" and "X max" parameters into X's range.
 * The result is posted as JSON. Each product ends as exactly one of success, skip or fail, and a
 * summary with up to 60 log lines is shown at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using BusbarPluginV2_R19_R20_R21.UI;
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class UploadProductParameters : ExternalCommandBase
    {
        protected override Result OnExecute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Product and group lists come from PluginDataStore, so without loaded data the
            // command stops as Cancelled.
            if (!PluginDataStore.IsDataLoaded)
            {
                VELVERENDialog.ShowErrorWithReport(new Exception("PluginDataStore.IsDataLoaded is false."), "Plugin data not loaded. Please restart Revit.", "VELVEREN Busbar Plugin", "UploadProductParameters.OnExecute", null, "BBP-NULL-002");
                return Result.Cancelled;
            }

            // Only products with a non-blank FileUrl and Status 1 are taken. They are sorted by Id
            // so that processing and log order are stable.
            List<BusbarPluginProduct> products = PluginDataStore.Products
                .Where(p => !string.IsNullOrWhiteSpace(p.FileUrl) && p.Status == 1)
                .OrderBy(p => p.Id)
                .ToList();

            if (products.Count == 0)
            {
                VELVERENDialog.ShowWarning("No products with a FileUrl were found.", "VELVEREN Busbar Plugin");
                return Result.Cancelled;
            }

            // Any answer other than Yes cancels the command before any download or file change.
            if (VELVERENDialog.ShowQuestion(string.Format("Parameter upload will start for {0} product(s).\n\nContinue?", products.Count), "Parameter Uploader", "") != VELVERENDialog.DialogResult.Yes)
            {
                return Result.Cancelled;
            }

            var app = commandData.Application.Application;
            var api = new ApiService();
            var log = new List<string>();
            int succeeded = 0;
            int skipped = 0;
            int failed = 0;

            // Extracted families are written to
            // CommonApplicationData\Autodesk\Revit\Addins\<Revit_Version>\VELVEREN Busbar
            // V2\<group>\Families.
            string addinRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "Revit", "Addins", RevitContext.Revit_Version, "VELVEREN Busbar V2");
            // The first 8 hex characters of a new GUID give each run its own temp folder for ZIP
            // downloads.
            string tempDir = Path.Combine(Path.GetTempPath(), "VELVERENParamUpload_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tempDir);

            try
            {
                int index = 0;
                foreach (BusbarPluginProduct product in products)
                {
                    // The fraction uses index before the increment. With 4 products it reports 0,
                    // 0.25, 0.5 and 0.75, so it never reaches 1 inside the loop.
                    CursorBadge.Report(1d, 100d, (double)index++ / products.Count);

                    // The ZIP name is the last path segment of FileUrl, and the family name is
                    // that name without its extension. For example, "Bar100.zip" gives Bar100.rfa.
                    string zipName = Path.GetFileName(product.FileUrl);
                    string familyBaseName = Path.GetFileNameWithoutExtension(zipName);
                    string zipPath = Path.Combine(tempDir, zipName);

                    // A product whose group id matches no group is skipped before any download.
                    BusbarMainProductGroup group = PluginDataStore.MainProductGroups.FirstOrDefault(g => g.Id == product.ProductsGroupId);
                    if (group == null)
                    {
                        log.Add(string.Format("[SKIP] {0} (ID:{1}) — Product group not found (GroupId:{2})", product.ProductName, product.Id, product.ProductsGroupId));
                        skipped++;
                        continue;
                    }

                    string familiesDir = Path.Combine(addinRoot, group.ProductGroupName, "Families");
                    Directory.CreateDirectory(familiesDir);
                    // An extracted family overwrites any existing file at this path, because
                    // ExtractToFile is called with overwrite set to true.
                    string rfaPath = Path.Combine(familiesDir, familyBaseName + ".rfa");

                    try
                    {
                        using (var client = new WebClient())
                        {
                            client.DownloadFile(product.FileUrl, zipPath);
                        }

                        using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                        {
                            // An entry named exactly like the ZIP (case-insensitive) is preferred.
                            // Otherwise the first .rfa entry is used, and with none at all the
                            // product is skipped. The continue still runs the finally below, which
                            // deletes the ZIP.
                            ZipArchiveEntry rfaEntry = archive.Entries.FirstOrDefault(e => e.Name.Equals(familyBaseName + ".rfa", StringComparison.OrdinalIgnoreCase))
                                ?? archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase));
                            if (rfaEntry == null)
                            {
                                log.Add(string.Format("[SKIP] {0} (ID:{1}) — RFA not found inside ZIP", product.ProductName, product.Id));
                                skipped++;
                                continue;
                            }
                            rfaEntry.ExtractToFile(rfaPath, true);
                        }

                        ModelPath modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(rfaPath);
                        Document familyDoc = null;
                        try
                        {
                            // A family that cannot be opened counts as skipped, not failed.
                            familyDoc = app.OpenDocumentFile(modelPath, new OpenOptions());
                        }
                        catch (Exception openEx)
                        {
                            log.Add(string.Format("[SKIP] {0} (ID:{1}) — Could not open file: {2}", product.ProductName, product.Id, openEx.Message));
                            skipped++;
                            continue;
                        }

                        // A document that opened but is not a family is closed without saving and
                        // skipped.
                        if (familyDoc == null || !familyDoc.IsFamilyDocument)
                        {
                            familyDoc?.Close(false);
                            log.Add(string.Format("[SKIP] {0} (ID:{1}) — Not a valid family document", product.ProductName, product.Id));
                            skipped++;
                            continue;
                        }

                        List<ElementParameterSyncItem> parameters;
                        // The finally closes the family without saving even if reading its
                        // parameters throws.
                        try
                        {
                            parameters = ReadFamilyParameters(familyDoc);
                        }
                        finally
                        {
                            familyDoc.Close(false);
                        }

                        if (parameters.Count == 0)
                        {
                            log.Add(string.Format("[SKIP] {0} (ID:{1}) — No parameters found", product.ProductName, product.Id));
                            skipped++;
                            continue;
                        }

                        // The request carries the product Id and the parameter list, named by the
                        // JsonProperty attributes below.
                        string json = JsonConvert.SerializeObject(new SyncEnhancedRequest { ProductId = product.Id, Parameters = parameters });
                        // The async call is blocked on synchronously. A false result counts as
                        // failed, while an exception falls through to the catch below and also
                        // counts as failed.
                        if (api.SyncProductParametersAsync(json).GetAwaiter().GetResult())
                        {
                            succeeded++;
                            log.Add(string.Format("[OK] {0} (ID:{1}) — {2} param → {3}", product.ProductName, product.Id, parameters.Count, rfaPath));
                        }
                        else
                        {
                            failed++;
                            log.Add(string.Format("[FAIL] {0} (ID:{1}) — API did not respond", product.ProductName, product.Id));
                        }
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        log.Add(string.Format("[FAIL] {0} (ID:{1}) — {2}", product.ProductName, product.Id, ex.Message));
                    }
                    finally
                    {
                        // The ZIP is removed after each product whatever the outcome, and deletion
                        // errors are ignored.
                        try
                        {
                            if (File.Exists(zipPath))
                                File.Delete(zipPath);
                        }
                        catch { }
                    }
                }
            }
            finally
            {
                // The temp folder is removed recursively even if the loop throws. A failure here
                // is ignored.
                try { Directory.Delete(tempDir, true); } catch { }
            }

            var summary = new StringBuilder();
            summary.AppendLine("Completed!\n");
            summary.AppendLine(string.Format("✔ Success  : {0}", succeeded));
            summary.AppendLine(string.Format("⏭ Skipped  : {0}", skipped));
            summary.AppendLine(string.Format("✖ Failed   : {0}", failed));
            summary.AppendLine();
            // Only the first 60 log lines are shown, and the rest is reported as a count. For
            // example, 75 lines show 60 and then "15 more".
            summary.AppendLine(string.Join("\n", log.Take(60)));
            if (log.Count > 60)
            {
                summary.AppendLine(string.Format("\n... and {0} more lines (see Debug Output)", log.Count - 60));
            }

            VELVERENDialog.ShowInfo(summary.ToString(), "Parameter Uploader — Result");
            // The command returns Succeeded even when every product failed or was skipped. The
            // counts in the summary carry the outcome.
            return Result.Succeeded;
        }

        /// <summary>
        /// Builds one sync item per plain parameter. Defaults come from the first family type and
        /// are converted to display units. Range partners are looked up by name with a
        /// case-insensitive comparison.
        /// </summary>
        private List<ElementParameterSyncItem> ReadFamilyParameters(Document familyDoc)
        {
            var result = new List<ElementParameterSyncItem>();
            FamilyManager manager = familyDoc.FamilyManager;
            // With no FamilyManager the result is an empty list, which the caller treats as a
            // skip.
            if (manager == null)
                return result;

            // Only the first type in enumeration order supplies values. If there are no types,
            // firstType stays null and every default comes back empty.
            FamilyType firstType = null;
            foreach (FamilyType type in manager.Types)
            {
                firstType = type;
                break;
            }

            // Names are compared case-insensitively and the first parameter seen wins. Two
            // parameters whose names differ only in case therefore keep only the first.
            var byName = new Dictionary<string, (FamilyParameter Parameter, string Value)>(StringComparer.OrdinalIgnoreCase);
            foreach (FamilyParameter parameter in manager.Parameters)
            {
                if (parameter?.Definition == null)
                    continue;
                string name = parameter.Definition.Name;
                if (!string.IsNullOrWhiteSpace(name) && !byName.ContainsKey(name))
                {
                    byName[name] = (parameter, ReadDefaultValue(firstType, parameter, familyDoc));
                }
            }

            // Any name ending in " min" or " max", with the leading space and in any case, is
            // treated as a range bound. It never appears as an item of its own, even when no base
            // parameter with the matching name exists.
            string[] rangeSuffixes = { " min", " max" };
            var rangeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in byName)
            {
                foreach (string suffix in rangeSuffixes)
                {
                    if (entry.Key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        rangeNames.Add(entry.Key);
                }
            }

            foreach (var entry in byName)
            {
                string name = entry.Key;
                if (rangeNames.Contains(name))
                    continue;

                string minValue = null;
                string maxValue = null;
                // For example, "Length" with "Length min" = 10 and "Length max" = 50 yields one
                // item: Length, Min 10, Max 50.
                if (byName.TryGetValue(name + " min", out var minEntry))
                    minValue = minEntry.Value;
                if (byName.TryGetValue(name + " max", out var maxEntry))
                    maxValue = maxEntry.Value;

                // Empty bounds become null. IsEditable is the inverse of the parameter's
                // IsReadOnly.
                result.Add(new ElementParameterSyncItem
                {
                    Name = name,
                    DefaultValue = entry.Value.Value,
                    MinValue = string.IsNullOrEmpty(minValue) ? null : minValue,
                    MaxValue = string.IsNullOrEmpty(maxValue) ? null : maxValue,
                    IsEditable = !entry.Value.Parameter.IsReadOnly
                });
            }

            return result;
        }

        /// <summary>
        /// Returns the first type's value as a string, or an empty string for no type, no value, an
        /// unsupported storage type or any error.
        /// </summary>
        private string ReadDefaultValue(FamilyType firstType, FamilyParameter fp, Document familyDoc)
        {
            if (firstType == null)
                return string.Empty;

            try
            {
                if (!firstType.HasValue(fp))
                    return string.Empty;

                switch (fp.StorageType)
                {
                    case StorageType.String:
                        return firstType.AsString(fp) ?? string.Empty;
                    case StorageType.Integer:
                        return firstType.AsInteger(fp).ToString();
                    case StorageType.Double:
                        double? raw = firstType.AsDouble(fp);
                        // AsDouble can return null when the type holds no double value, and that
                        // case gives an empty string.
                        if (!raw.HasValue)
                            return string.Empty;
                        double value = raw.Value;
                        if (double.IsNaN(value))
                            return string.Empty;
                        try
                        {
                            // Revit stores doubles in internal units, such as feet for length, so
                            // the value is converted to the document's display units. A length of
                            // 1.0 shown in millimetres becomes 304.8. If the conversion fails, the
                            // internal value is kept.
                            UnitType unitType = fp.Definition.UnitType;
                            if (unitType != UnitType.UT_Undefined)
                            {
                                DisplayUnitType displayUnits = familyDoc.GetUnits().GetFormatOptions(unitType).DisplayUnits;
                                value = UnitUtils.ConvertFromInternalUnits(value, displayUnits);
                            }
                        }
                        catch { }
                        // Rounded to 6 decimals and formatted with the invariant culture, so the
                        // decimal separator is always a period whatever the user's locale.
                        return Math.Round(value, 6).ToString("G", System.Globalization.CultureInfo.InvariantCulture);
                    case StorageType.ElementId:
                        ElementId id = firstType.AsElementId(fp);
                        // Element ids are sent as their integer value.
                        return id != null ? id.IntegerValue.ToString() : string.Empty;
                    default:
                        return string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// One parameter entry in the upload. The JsonProperty attributes fix the JSON field names
        /// the API receives.
        /// </summary>
        private class ElementParameterSyncItem
        {
            [JsonProperty("Name")]
            public string Name { get; set; }

            [JsonProperty("DefaultValue")]
            public string DefaultValue { get; set; }

            [JsonProperty("MinValue")]
            public string MinValue { get; set; }

            [JsonProperty("MaxValue")]
            public string MaxValue { get; set; }

            [JsonProperty("IsEditable")]
            public bool IsEditable { get; set; }
        }

        /// <summary>
        /// The JSON body sent per product, pairing the product Id with its parameter list.
        /// </summary>
        private class SyncEnhancedRequest
        {
            [JsonProperty("ProductId")]
            public int ProductId { get; set; }

            [JsonProperty("Parameters")]
            public List<ElementParameterSyncItem> Parameters { get; set; }
        }
    }
}
