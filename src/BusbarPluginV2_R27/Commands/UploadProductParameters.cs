/*
 * Downloads each active product's family package, extracts its .rfa into a local per-group cache,
 * opens it in Revit and reads the family's parameters with default, min and max values. It then
 * posts those values to the API. OnExecute drives the per-product loop and keeps the success, skip
 * and fail counters and log lines, then shows them in one summary dialog. ReadFamilyParameters
 * builds the list sent for each product, calling ReadDefaultValue for every parameter. Downloads
 * go into a per-run temp folder that is deleted at the end, while the extracted .rfa files stay in
 * the cache folder.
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
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Models;
using BusbarPluginV2_R27.Services;
using BusbarPluginV2_R27.UI;
using Newtonsoft.Json;

namespace BusbarPluginV2_R27.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class UploadProductParameters : ExternalCommandBase
    {
        protected override Result OnExecute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The product and product-group lists come from PluginDataStore, so nothing can run
            // until it has been filled.
            if (!PluginDataStore.IsDataLoaded)
            {
                VELVERENDialog.ShowErrorWithReport(new Exception("PluginDataStore.IsDataLoaded is false."), "Plugin data not loaded. Please restart Revit.", "VELVEREN Busbar Plugin", "UploadProductParameters.OnExecute", null, "BBP-NULL-002");
                return Result.Cancelled;
            }

            // Boş olmayan FileUrl olan ve Status=1 olan ürünler (ID sırasıyla)
            var products = PluginDataStore.Products
                .Where(p => !string.IsNullOrWhiteSpace(p.FileUrl) && p.Status == 1)
                .OrderBy(p => p.Id)
                .ToList();

            // Nothing is downloaded or shown in a confirmation when no product passes the filter.
            if (products.Count == 0)
            {
                VELVERENDialog.ShowWarning(
                    "No products with a FileUrl were found.",
                    "VELVEREN Busbar Plugin");
                return Result.Cancelled;
            }

            var confirm = VELVERENDialog.ShowQuestion(
                $"Parameter upload will start for {products.Count} product(s).\n\nContinue?",
                "Parameter Uploader", "");

            // Any answer other than Yes, including closing the dialog, ends the command before any
            // folder is created.
            if (confirm != VELVERENDialog.DialogResult.Yes)
                return Result.Cancelled;

            var app = commandData.Application.Application;
            var apiService = new ApiService();
            var logLines = new List<string>();

            int successCount = 0;
            int skipCount = 0;
            int failCount = 0;

            // Extracted families go to a fixed folder under the shared application-data directory,
            // keyed by the Revit version. Files placed there outlive this run and are overwritten
            // on the next one.
            var cacheFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Addins", RevitContext.Revit_Version, "VELVEREN Busbar V2");

            // An 8-character random hex suffix gives each run its own temp folder, so two runs
            // cannot delete each other's downloads.
            var tempDir = Path.Combine(Path.GetTempPath(), "VELVERENParamUpload_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tempDir);

            try
            {
                int processed = 0;
                foreach (var product in products)
                {
                    // The post-increment reports the fraction completed before the current
                    // product. With 4 products it reports 0, 0.25, 0.5 and 0.75, and 1.0 is never
                    // sent from inside the loop.
                    CursorBadge.Report(1, 100, processed++ / (double)products.Count);

                    // FileUrl'deki dosya adı (ör: "fileGUID-Watts.rfa")
                    var fileName = System.IO.Path.GetFileName(product.FileUrl);
                    // The base name picks the preferred entry inside the ZIP and also names the
                    // cached .rfa. For a URL ending in "abc-Watts.zip" the output would be
                    // "abc-Watts.rfa".
                    var familyBaseName = System.IO.Path.GetFileNameWithoutExtension(fileName);

                    // Geçici indirme yolu
                    var tempRfaPath = System.IO.Path.Combine(tempDir, fileName);

                    // Yerel cache'deki hedef yolu (cacheFolder\<Grup>\Families\)
                    var productGroup = PluginDataStore.MainProductGroups
                        .FirstOrDefault(g => g.Id == product.ProductsGroupId);

                    // A product whose group id matches no main product group has no cache path, so
                    // it is skipped before any download.
                    if (productGroup == null)
                    {
                        logLines.Add($"[SKIP] {product.ProductName} (ID:{product.Id}) — Product group not found (GroupId:{product.ProductsGroupId})");
                        skipCount++;
                        continue;
                    }

                    var cacheGroupFolder = Path.Combine(cacheFolder, productGroup.ProductGroupName, "Families");
                    // CreateDirectory does nothing if the folder exists, so this is safe to repeat
                    // for every product in the same group.
                    Directory.CreateDirectory(cacheGroupFolder);

                    var outputRfaPath = System.IO.Path.Combine(cacheGroupFolder, familyBaseName + ".rfa");

                    try
                    {
                        // URL'den indir (Burada .zip gelebilir)
                        using (var wc = new WebClient())
                        {
                            // The download is saved under the URL's own file name in the temp
                            // folder. That file is then opened as a ZIP whatever its extension. A
                            // file that is not a ZIP makes OpenRead throw, and the outer catch
                            // counts it as failed.
                            wc.DownloadFile(product.FileUrl, tempRfaPath);
                        }

                        // ZIP içinden .rfa çıkar
                        using (var archive = ZipFile.OpenRead(tempRfaPath))
                        {
                            // Kendi adıyla eşleşen ".rfa" öncelikli, yoksa herhangi bir ".rfa"
                            var rfaEntry = archive.Entries.FirstOrDefault(e => e.Name.Equals(familyBaseName + ".rfa", StringComparison.OrdinalIgnoreCase))
                                        ?? archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase));

                            // This skips only when the archive holds no .rfa at all. An exact name
                            // match is preferred, and otherwise the first .rfa entry found is
                            // used.
                            if (rfaEntry == null)
                            {
                                logLines.Add($"[SKIP] {product.ProductName} (ID:{product.Id}) — RFA not found inside ZIP");
                                skipCount++;
                                continue;
                            }

                            // The extracted family overwrites any cached copy of the same name. It
                            // stays in the cache even if the later steps skip or fail.
                            rfaEntry.ExtractToFile(outputRfaPath, true);
                        }

                        var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(outputRfaPath);

                        Document? familyDoc = null;
                        try
                        {
                            // Opening errors are caught here so that they count as skipped rather
                            // than failed. The outer catch would count them as failed.
                            familyDoc = app.OpenDocumentFile(modelPath, new OpenOptions());
                        }
                        catch (Exception openEx)
                        {
                            logLines.Add($"[SKIP] {product.ProductName} (ID:{product.Id}) — Could not open file: {openEx.Message}");
                            skipCount++;
                            continue;
                        }

                        // An .rvt project or any other non-family file opens fine but has no
                        // FamilyManager to read. It is closed without saving and skipped.
                        if (familyDoc == null || !familyDoc.IsFamilyDocument)
                        {
                            familyDoc?.Close(false);
                            logLines.Add($"[SKIP] {product.ProductName} (ID:{product.Id}) — Not a valid family document");
                            skipCount++;
                            continue;
                        }

                        // Parametreleri ve default değerleri oku
                        List<ElementParameterSyncItem> parameters;
                        try
                        {
                            // The parameters are read while the document is still open, because
                            // the FamilyParameter values come from it.
                            parameters = ReadFamilyParameters(familyDoc);
                        }
                        finally
                        {
                            // Closing in finally, without saving, makes sure the family document
                            // is released even when reading throws. The exception then reaches the
                            // outer catch as a failure.
                            familyDoc.Close(false);
                        }

                        // An empty list comes from a family with no named parameters or no
                        // FamilyManager, and nothing is posted for it.
                        if (parameters.Count == 0)
                        {
                            logLines.Add($"[SKIP] {product.ProductName} (ID:{product.Id}) — No parameters found");
                            skipCount++;
                            continue;
                        }

                        var request = new SyncEnhancedRequest
                        {
                            ProductId = product.Id,
                            Parameters = parameters
                        };

                        var json = JsonConvert.SerializeObject(request);
                        // The API call is waited on synchronously, so products are sent one at a
                        // time in id order. A false result counts as failed.
                        var ok = apiService.SyncProductParametersAsync(json).GetAwaiter().GetResult();

                        if (ok)
                        {
                            successCount++;
                            logLines.Add($"[OK] {product.ProductName} (ID:{product.Id}) — {parameters.Count} param → {outputRfaPath}");
                        }
                        else
                        {
                            failCount++;
                            logLines.Add($"[FAIL] {product.ProductName} (ID:{product.Id}) — API did not respond");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception not handled earlier in this product's steps is logged with
                        // its message and counted as failed. The loop then moves on to the next
                        // product.
                        failCount++;
                        logLines.Add($"[FAIL] {product.ProductName} (ID:{product.Id}) — {ex.Message}");
                    }
                    finally
                    {
                        // This finally also runs on every continue, so each downloaded archive is
                        // removed right after its product. Delete errors are ignored.
                        try { if (File.Exists(tempRfaPath)) File.Delete(tempRfaPath); } catch { }
                    }
                }
            }
            finally
            {
                // Geçici dizini temizle (cacheFolder'a dokunulmaz)
                try { Directory.Delete(tempDir, recursive: true); } catch { }
            }

            // The counters always add up to the number of filtered products, because each path
            // through the loop body increments exactly one of them.
            var msg = new StringBuilder();
            msg.AppendLine($"Completed!\n");
            msg.AppendLine($"✔ Success  : {successCount}");
            msg.AppendLine($"⏭ Skipped  : {skipCount}");
            msg.AppendLine($"✖ Failed   : {failCount}");
            msg.AppendLine();
            // Only the first 60 log lines go into the dialog so it stays readable. The full log is
            // always written to debug output below.
            msg.AppendLine(string.Join("\n", logLines.Take(60)));
            if (logLines.Count > 60)
                msg.AppendLine($"\n... and {logLines.Count - 60} more lines (see Debug Output)");

            foreach (var line in logLines)
                System.Diagnostics.Debug.WriteLine($"[ParamUploader] {line}");


            VELVERENDialog.ShowInfo(msg.ToString(), "Parameter Uploader — Result");

            // The command reports success even when some products failed or were skipped, because
            // those are shown in the summary instead.
            return Result.Succeeded;
        }

        /// <summary>
        /// Aile dokümanındaki tüm parametleri ve default değerleri güvenli şekilde okur.
        /// </summary>
        private List<ElementParameterSyncItem> ReadFamilyParameters(Document familyDoc)
        {
            var result = new List<ElementParameterSyncItem>();
            var familyManager = familyDoc.FamilyManager;
            // Returning an empty list here makes the caller skip the product with "No parameters
            // found".
            if (familyManager == null) return result;

            // Mevcut type: boş aile olursa null — o durumda default = boş string
            FamilyType? currentType = null;
            // Only the first family type in enumeration order supplies default values. A family
            // with no types leaves currentType null, and every default becomes an empty string.
            foreach (FamilyType ft in familyManager.Types)
            {
                currentType = ft;
                break;
            }

            // 1. Pass: Tüm parametreleri ve default değerlerini topla
            var allParams = new Dictionary<string, (FamilyParameter fp, string def)>(StringComparer.OrdinalIgnoreCase);
            // Lookups are case-insensitive, so of "Width" and "WIDTH" only the first one
            // enumerated is kept. Parameters with no definition or a blank name are dropped.
            foreach (FamilyParameter fp in familyManager.Parameters)
            {
                if (fp?.Definition == null) continue;
                var name = fp.Definition.Name;
                if (string.IsNullOrWhiteSpace(name) || allParams.ContainsKey(name)) continue;
                var def = ReadDefaultValue(currentType, fp, familyDoc);
                allParams[name] = (fp, def);
            }

            // 2. Pass: " min" ve " max" parametrelerini tespit et
            var minMaxSuffixes = new[] { " min", " max" };
            // Any name ending in " min" or " max" is left out as a top-level item. Its default is
            // attached as the min or max of the parameter with the matching base name.
            var usedForMinMax = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var kvp in allParams)
            {
                var name = kvp.Key;
                foreach (var suffix in minMaxSuffixes)
                    if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        usedForMinMax.Add(name);
            }

            // 3. Pass: Tüm parametreleri topla
            foreach (var kvp in allParams)
            {
                var name = kvp.Key;
                // Parameters such as "Length min" without a base "Length" are not sent at all.
                if (usedForMinMax.Contains(name)) continue;

                string? minVal = null, maxVal = null;

                // For "Length", "Length min" and "Length max" with defaults "500", "100" and
                // "1000", one item is sent. It has Name "Length", DefaultValue "500", MinValue
                // "100" and MaxValue "1000".
                if (allParams.TryGetValue(name + " min", out var minEntry))
                    minVal = minEntry.def;
                if (allParams.TryGetValue(name + " max", out var maxEntry))
                    maxVal = maxEntry.def;

                // Empty min or max defaults become null instead of "". IsEditable is the opposite
                // of the family parameter's read-only flag.
                result.Add(new ElementParameterSyncItem
                {
                    Name = name,
                    DefaultValue = kvp.Value.def,
                    MinValue = string.IsNullOrEmpty(minVal) ? null : minVal,
                    MaxValue = string.IsNullOrEmpty(maxVal) ? null : maxVal,
                    IsEditable = !kvp.Value.fp.IsReadOnly
                });
            }

            return result;
        }


        /// <summary>
        /// Default değeri aile tipi değerlerinden okur; storage tipine göre doğru metotları kullanır.
        /// </summary>
        private string ReadDefaultValue(FamilyType? firstType, FamilyParameter fp, Document familyDoc)
        {
            // Without a family type there is no value to read, so every parameter reports an empty
            // default.
            if (firstType == null)
                return string.Empty;

            try
            {
                // A parameter with no value in this type returns "" rather than a zero, so it
                // stays separate from a real zero default.
                if (!firstType.HasValue(fp))
                    return string.Empty;

                switch (fp.StorageType)
                {
                    case StorageType.String:
                        return firstType.AsString(fp) ?? string.Empty;

                    case StorageType.Integer:
                        // Integer parameters, including Yes/No ones stored as 0 or 1, are sent as
                        // their integer text.
                        return firstType.AsInteger(fp).ToString();

                    case StorageType.Double:
                        var raw = firstType.AsDouble(fp);
                        // FamilyType.AsDouble returns a nullable double, so a missing value is
                        // handled here as well as by HasValue.
                        if (raw == null) return string.Empty;

                        double converted = raw.Value;

                        // NaN kontrolü
                        if (double.IsNaN(converted))
                            return string.Empty;

                        // Birim dönüşümü: Internal → Project Units
                        try
                        {
                            var dataType = fp.Definition.GetDataType();
                            // Only measurable specs have a unit to convert to. For example, a
                            // length stored internally as 1.0 foot becomes 304.8 when the document
                            // displays millimetres.
                            if (UnitUtils.IsMeasurableSpec(dataType))
                            {
                                var unitTypeId = familyDoc.GetUnits()
                                    .GetFormatOptions(dataType)
                                    .GetUnitTypeId();
                                // The target unit is the one the family document itself uses for
                                // this spec, so the result matches what its own dialogs show.
                                converted = UnitUtils.ConvertFromInternalUnits(converted, unitTypeId);
                            }
                        }
                        catch
                        {
                            // Birim dönüşümü başarısız olursa iç birimde bırak
                        }

                        // Rounded to 6 decimals. "G" uses the invariant culture, so the decimal
                        // separator is always a period whatever the machine's regional settings.
                        return Math.Round(converted, 6).ToString("G", System.Globalization.CultureInfo.InvariantCulture);

                    // ElementId parameters are sent as the raw numeric id, which only means
                    // something inside that family document.
                    case StorageType.ElementId:
                        var elemId = firstType.AsElementId(fp);
                        return elemId != null
                            ? elemId.Value.ToString()
                            : string.Empty;

                    // Any other storage type, such as None, is sent as an empty default.
                    default:
                        return string.Empty;
                }
            }
            catch
            {
                // Any Revit API exception while reading a single value gives an empty default
                // instead of failing the whole product.
                return string.Empty;
            }
        }

        // ---- DTO'lar ----

        private class ElementParameterSyncItem
        {
            /// <summary>
            /// The JSON names match the property names. Newtonsoft writes null MinValue and
            /// MaxValue as explicit nulls under its default settings.
            /// </summary>
            [JsonProperty("Name")]        public string  Name         { get; set; } = "";
            [JsonProperty("DefaultValue")] public string  DefaultValue { get; set; } = "";
            [JsonProperty("MinValue")]     public string? MinValue     { get; set; }
            [JsonProperty("MaxValue")]     public string? MaxValue     { get; set; }
            [JsonProperty("IsEditable")]   public bool    IsEditable   { get; set; }
        }

        /// <summary>
        /// One request is built for each product and holds every parameter item read from its
        /// family.
        /// </summary>
        private class SyncEnhancedRequest
        {
            [JsonProperty("ProductId")]  public int  ProductId  { get; set; }
            [JsonProperty("Parameters")] public List<ElementParameterSyncItem> Parameters { get; set; } = new();
        }
    }
}
