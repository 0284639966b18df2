/*
 * Reads SAP-related parameters from Revit elements, checks their material numbers against a
 * validation service, and turns each matched element into a quotation item along with a status
 * record for every element. ExtractQuotationItemsAsync first collects every element's material
 * number and sends them to MaterialValidationService in one batch. It then builds items one
 * element at a time through ExtractSingleQuotationItem, which uses GetParameterValue,
 * GetQuantityFromElement, the service's quantity calculation and ParameterProcessor. Errors are
 * written into a QuotationExtractionResult instead of being thrown. QuotationExtractionResult
 * holds counts, items and ProcessedElementInfo entries and can render a text summary. Dispose
 * releases the validation service.
 */
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration;
using BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport
{
    /// <summary>
    ///  Servisi - Validation API Entegrasyonu ile
    ///  - Ayrı try-catch blokları
    ///  - ProcessedElements listesi oluşturma
    ///  - Detaylı error tracking
    /// </summary>
    public class RevitToSapDataExtractor : IDisposable
    {
        #region Fields

        /// <summary>
        /// The same mapping instance is handed to the ParameterProcessor in the constructor, so
        /// both work from one set of mapping rules.
        /// </summary>
        private readonly SimplifiedSapRevitMapping _mapping;
        private readonly MaterialValidationService _materialValidation;
        private readonly ParameterProcessor _parameterProcessor;
        private bool _disposed = false;

        #endregion

        #region Constructor

        /// <summary>
        /// Builds the collaborators from AppConfiguration. The mapping must exist before the
        /// ParameterProcessor is created, because the processor receives it together with the
        /// feet-to-millimetre factor.
        /// </summary>
        public RevitToSapDataExtractor()
        {
            _mapping = new SimplifiedSapRevitMapping();
            _materialValidation = new MaterialValidationService(AppConfiguration.ValidationApiUrl);
            _parameterProcessor = new ParameterProcessor(_mapping, AppConfiguration.FeetToMmFactor);
        }

        /// <summary>
        /// Returns the configuration value that the validation service was given in the
        /// constructor.
        /// </summary>
        public string GetValidationApiUrl()
        {
            return AppConfiguration.ValidationApiUrl;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Ana extraction metodu
        /// </summary>
        public async Task<QuotationExtractionResult> ExtractQuotationItemsAsync(IEnumerable<Element> elements, double unitFactor = 0)
        {

            // The result is created outside the try block so the outer catch can return it with
            // whatever counts were already filled in.
            var result = new QuotationExtractionResult();

            try
            {

                // The sequence is materialized once because it is walked several times below. A
                // lazy query would otherwise run again on each pass.
                var elementList = elements.ToList();
                result.TotalElementCount = elementList.Count;

                var materialNumbers = new List<string>();
                // Keyed by the element's integer id so the second pass can reuse the value without
                // reading the parameter again. The list gets one entry per element that has a
                // number, so a material number used by several elements is sent several times.
                var elementMaterialMap = new Dictionary<int, string>();
                foreach (var element in elementList)
                {
                    var materialNumber = GetParameterValue(element, AppConfiguration.SapParameters.MaterialNumberParameter);

                    if (!string.IsNullOrEmpty(materialNumber))
                    {
                        materialNumbers.Add(materialNumber);
                        elementMaterialMap[element.Id.IntegerValue] = materialNumber;
                    }
                }

                // Valid and invalid here only mean whether the parameter has a value. For example,
                // 10 elements of which 7 carry a number give Valid 7 and Invalid 3, before any
                // database check.
                result.ValidElementCount = materialNumbers.Count;
                result.InvalidElementCount = elementList.Count - materialNumbers.Count;

                // With no material numbers at all, the service is never called, every element is
                // reported as unprocessed, and QuotationItems stays the empty default list.
                if (materialNumbers.Count == 0)
                {
                    result.IsSuccess = false;
                    result.ErrorMessage = $"No element has the '{AppConfiguration.SapParameters.MaterialNumberParameter}' parameter.";

                    // Artık elementlerin neden bekleneyeceğini göstermek için hepsini "reddedilmiş" olarak da raporlarız
                    foreach (var element in elementList)
                    {
                        string familyName = "";
                        string symbolName = "";
                        if (element is FamilyInstance fi2 && fi2.Symbol != null) { familyName = fi2.Symbol.FamilyName ?? ""; symbolName = fi2.Symbol.Name ?? ""; }
                        result.ProcessedElements.Add(new ProcessedElementInfo
                        {
                            ElementId = element.Id.IntegerValue,
                            FamilyName = familyName,
                            SymbolName = symbolName,
                            IsProcessed = false,
                            ErrorMessage = AppConfiguration.SapParameters.MaterialNumberParameter + " parameter not found (missing on EVERY element of the line)"
                        });
                    }

                    return result;
                }

                // A single batched call validates all collected numbers. Its result is kept on the
                // result object so GetSummaryReport can show found and requested counts.
                result.ValidationResult = await _materialValidation.ValidateMaterialsAsync(materialNumbers);

                // If the service call fails, the whole run fails and every element gets the
                // service's error text. No quotation items are built.
                if (!result.ValidationResult.IsSuccess)
                {
                    result.IsSuccess = false;
                    result.ErrorMessage = "Material validation error: " + result.ValidationResult.ErrorMessage;

                    foreach (var element in elementList)
                    {
                        string familyName = "";
                        string symbolName = "";
                        if (element is FamilyInstance fi2 && fi2.Symbol != null) { familyName = fi2.Symbol.FamilyName ?? ""; symbolName = fi2.Symbol.Name ?? ""; }
                        result.ProcessedElements.Add(new ProcessedElementInfo
                        {
                            ElementId = element.Id.IntegerValue,
                            FamilyName = familyName,
                            SymbolName = symbolName,
                            IsProcessed = false,
                            ErrorMessage = "Material validation service error: " + result.ValidationResult.ErrorMessage
                        });
                    }

                    return result;
                }

                // Uyarı varsa ekle (but don't fail)
                if (result.ValidationResult.HasNotFoundItems)
                {
                    // Codes that were not found only produce a warning. The run still succeeds,
                    // and the affected elements are marked unprocessed in the loop below.
                    result.WarningMessage = $"Some materials were not found in the database: {string.Join(", ", result.ValidationResult.NotFoundCodes)}";
                }

                // The lookup uses the default string comparer, so a material number from a
                // parameter must match Matnr exactly, including leading zeros and case. If the
                // service returned the same Matnr twice, ToDictionary would throw, and the outer
                // catch would report a general extraction error.
                var validatedMaterials = result.ValidationResult.ValidatedMaterials.ToDictionary(m => m.Matnr, m => m);
            
                var quotationItems = new List<Models.QuotationItem>();
                // Kept separate from result.ProcessedElements and assigned only after the loop
                // finishes, so a general failure leaves the default empty list.
                var processedElements = new List<ProcessedElementInfo>();

                foreach (var element in elementList)
                {
                    string familyName = "";
                    string symbolName = "";
                    if (element is FamilyInstance fi2 && fi2.Symbol != null)
                    {
                        familyName = fi2.Symbol.FamilyName ?? "";
                        symbolName = fi2.Symbol.Name ?? "";
                    }

                    // The try is per element, so an exception on one element becomes an error
                    // entry for that element and the loop goes on with the next.
                    try
                    {
                        // Elements left out of the first pass because their parameter was empty
                        // end up here and are reported as missing the parameter.
                        string materialNumber = elementMaterialMap.ContainsKey(element.Id.IntegerValue)
                            ? elementMaterialMap[element.Id.IntegerValue]
                            : null;
                        if (string.IsNullOrEmpty(materialNumber))
                        {
                            processedElements.Add(new ProcessedElementInfo
                            {
                                ElementId = element.Id.IntegerValue,
                                FamilyName = familyName,
                                SymbolName = symbolName,
                                IsProcessed = false,
                                ErrorMessage = AppConfiguration.SapParameters.MaterialNumberParameter + " parameter not found"
                            });
                            continue;
                        }

                        // The number exists on the element but the validation service did not
                        // return it, so the element is skipped with a database-mismatch message.
                        if (!validatedMaterials.ContainsKey(materialNumber))
                        {
                            processedElements.Add(new ProcessedElementInfo
                            {
                                ElementId = element.Id.IntegerValue,
                                FamilyName = familyName,
                                SymbolName = symbolName,
                                MaterialNumber = materialNumber,
                                IsProcessed = false,
                                ErrorMessage = "Material not found in the database (MATNR did not match the DMZ ProductDetails table)"
                            });
                            continue;
                        }

                        var material = validatedMaterials[materialNumber];
                        // Returns null if anything inside it throws. That case is recorded through
                        // the else branch below instead of the catch.
                        var quotationItem = ExtractSingleQuotationItem(element, material);

                        if (quotationItem != null)
                        {
                            quotationItems.Add(quotationItem);

                            // OriginalQuantity reads the element's quantity parameters again,
                            // while CalculatedQuantity is the value the service returned.
                            // GetSummaryReport compares the two.
                            processedElements.Add(new ProcessedElementInfo
                            {
                                ElementId = element.Id.IntegerValue,
                                FamilyName = familyName,
                                SymbolName = symbolName,
                                MaterialNumber = materialNumber,
                                OriginalQuantity = GetQuantityFromElement(element),
                                CalculatedQuantity = quotationItem.Quantity,
                                IsProcessed = true
                            });
                        }
                        else
                        {
                            // The element had a validated material, but building the item failed
                            // inside ExtractSingleQuotationItem.
                            processedElements.Add(new ProcessedElementInfo
                            {
                                ElementId = element.Id.IntegerValue,
                                FamilyName = familyName,
                                SymbolName = symbolName,
                                MaterialNumber = materialNumber,
                                IsProcessed = false,
                                ErrorMessage = "Could not build QuotationItem (ExtractSingleQuotationItem returned null)"
                            });
                        }
                    }
                    catch (Exception elementEx)
                    {
                        // The entry has no MaterialNumber even when one was read, because the
                        // exception may have happened before or after the lookup.
                        processedElements.Add(new ProcessedElementInfo
                        {
                            ElementId = element.Id.IntegerValue,
                            FamilyName = familyName,
                            SymbolName = symbolName,
                            IsProcessed = false,
                            ErrorMessage = "Element processing error: " + elementEx.Message
                        });
                    }
                }

                // IsSuccess is true even when every element failed individually. Callers need
                // ProcessedItemCount or the IsProcessed flags to tell whether anything was
                // actually produced.
                result.QuotationItems = quotationItems;
                result.ProcessedElements = processedElements;
                result.ProcessedItemCount = quotationItems.Count;
                result.IsSuccess = true;

                return result;
            }
            catch (Exception ex)
            {
                // Reached on errors outside the per-element try, such as enumerating the input or
                // a duplicate key in ToDictionary. The exception is kept for callers.
                result.IsSuccess = false;
                result.ErrorMessage = "General extraction error: " + ex.Message;
                result.Exception = ex;
                return result;
            }
        }
        /// <summary>
        /// Tek element için QuotationItem çıkarma
        /// </summary>
        private Models.QuotationItem ExtractSingleQuotationItem(Element element, MalzemeDto material)
        {
            // Any exception while building the item, including a null Matnr, makes this method
            // return null instead of throwing. Padding example: Matnr "12345" becomes
            // "000000000000012345", and a value already 18 or more characters long is left as is.
            // For the description, the fallback to Tr, then En, happens only when the parameter is
            // missing or has no value; a parameter holding an empty string is used as it is.
            try
            {
                // Pad to 18 with leading zeros
                string mgMatNumber = material.Matnr.PadLeft(18, '0');

                // Açıklama (parametre değeri öncelikli)
                var description = GetParameterValue(element, AppConfiguration.SapParameters.DescriptionParameter) ?? material.Tr ?? material.En ?? "";

                // Miktar (parametre değeri öncelikli)
                var rawQuantity = GetQuantityFromElement(element);

                // Parça numarası
                var partNumber = GetParameterValue(element, AppConfiguration.SapParameters.LineNameParameter) ?? "";
                // The raw quantity from the element is passed together with the validated
                // material, and the service works out the final quantity.
                var finalQuantity = _materialValidation.CalculateQuantity(rawQuantity, material);

                // Position, notes and part ids are fixed placeholders. PartIds holds exactly one
                // empty string instead of being an empty list.
                var quotationItem = new Models.QuotationItem
                {
                    MaterialNumber = mgMatNumber,
                    Description = description,
                    Quantity = finalQuantity,
                    PartNumber = partNumber,
                    EasyPosition = "",
                    ItemNote = "",
                    ProductionNote = "",
                    PartIds = new List<string> { "" },
                    Characteristics = _parameterProcessor.ExtractCharacteristics(element)
                };

                return quotationItem;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Looks the parameter up by name and returns its value as text according to its storage
        /// type. Doubles come back in Revit's internal units, formatted with the current culture,
        /// so the decimal separator follows the machine's settings. Returns null when the parameter
        /// is absent, has no value, or reading it throws.
        /// </summary>
        private string GetParameterValue(Element element, string parameterName)
        {
            try
            {
                var parameter = element.LookupParameter(parameterName);
                if (parameter != null && parameter.HasValue)
                {
                    switch (parameter.StorageType)
                    {
                        case StorageType.String:
                            return parameter.AsString();
                        case StorageType.Integer:
                            return parameter.AsInteger().ToString();
                        case StorageType.Double:
                            return parameter.AsDouble().ToString();
                        default:
                            return parameter.AsValueString();
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Element'ten miktar alma (parametre öncelikli)
        /// </summary>
        private decimal GetQuantityFromElement(Element element)
        {
            // Priority order: the quantity parameter if it stores an integer or a double, then the
            // count parameter read as an integer, then 1. For example, a quantity parameter
            // holding 2.5 gives 2.5m. A string-typed quantity parameter is ignored and the count
            // is tried next. A double too large for decimal throws during the cast, and the catch
            // returns 1.
            try
            {
                // Miktar parametresinden miktar almaya çalış
                var sapNumaratorParam = element.LookupParameter(AppConfiguration.SapParameters.QuantityParameter);
                if (sapNumaratorParam != null && sapNumaratorParam.HasValue)
                {
                    switch (sapNumaratorParam.StorageType)
                    {
                        case StorageType.Integer:
                            return (decimal)sapNumaratorParam.AsInteger();
                        case StorageType.Double:
                            return (decimal)sapNumaratorParam.AsDouble();
                    }
                }

                // Count parametresi de kontrol et
                var countParam = element.LookupParameter(AppConfiguration.SapParameters.CountParameter);
                if (countParam != null && countParam.HasValue)
                {
                    return (decimal)countParam.AsInteger();
                }

                return 1.0m; // Default
            }
            catch (Exception ex)
            {
                return 1.0m;
            }
        }

        /// <summary>
        /// Element'in SAP'a gönderilebilir olup olmadığını kontrol et
        /// Yalnızca Material Number parametresinin doluluğuna bakar.
        /// </summary>
        public bool IsValidForSap(Element element)
        {
            // Applies the same test as the first pass of the extraction: a non-empty material
            // number parameter, with no database check. Read errors count as not valid.
            try
            {
                // Yalnızca Material Number parametresinin olmasını zorunlu kılıyoruz
                string materialNumber = GetParameterValue(element, AppConfiguration.SapParameters.MaterialNumberParameter);
                
                if (string.IsNullOrEmpty(materialNumber))
                    return false;

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// SAP Validation API bağlantısını test et
        /// </summary>
        public async Task<bool> TestValidationConnectionAsync()
        {
            try
            {
                // Exceptions from the connection test are turned into false, so callers only ever
                // get a true or false answer.
                return await _materialValidation.TestConnectionAsync();
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Debug: Element parametre analizi
        /// </summary>
        public void DebugElementParameters(Element element)
        {
            // Reads every parameter that has a value according to its storage type, then reads the
            // key SAP values through the same helpers the extraction uses. Nothing is returned,
            // and errors while reading a single parameter are suppressed.
            try
            {
                // Tüm parametreleri listele
                foreach (Parameter param in element.Parameters)
                {
                    if (param.HasValue)
                    {
                        try
                        {
                            switch (param.StorageType)
                            {
                                case StorageType.String:
                                    var strValue = param.AsString();
                                    break;
                                case StorageType.Integer:
                                    var intValue = param.AsInteger();
                                    break;
                                case StorageType.Double:
                                    var doubleValue = param.AsDouble();
                                    break;
                                default:
                                    var genericValue = param.AsValueString();
                                    break;
                            }
                        }
                        catch
                        {
                            // Parameter reading error
                        }
                    }
                }

                // Ana parametreleri test et
                var materialNo = GetParameterValue(element, AppConfiguration.SapParameters.MaterialNumberParameter);
                var description = GetParameterValue(element, AppConfiguration.SapParameters.DescriptionParameter);
                var lineName = GetParameterValue(element, AppConfiguration.SapParameters.LineNameParameter);
                var quantity = GetQuantityFromElement(element);
                
            }
            catch (Exception ex)
            {
            }
        }

        public void DebugExtractionProcess(IEnumerable<Element> elements)
        {
            try
            {
                // Looks only at the first five elements and skips any that have no material
                // number, then reads the window parameters and checks the G-mark value against the
                // special module names.
                var elementList = elements.ToList();
                // Örnek element analizi
                var sampleElements = elementList
                    .Take(5)
                    .ToList();

                foreach (var element in sampleElements)
                {
                    var materialNo = GetParameterValue(element, AppConfiguration.SapParameters.MaterialNumberParameter);
                    if (string.IsNullOrEmpty(materialNo))
                        continue;
                    
                    // SAP Numaratör parametrelerini özel olarak kontrol et
                    var sapNumeratorParam = element.LookupParameter(AppConfiguration.WindowParameters.NumberOfWindowParameter);
                    var sapNumeratorBackParam = element.LookupParameter(AppConfiguration.WindowParameters.NumberOfWindowBackParameter);

                    if (sapNumeratorParam != null)
                    {
                        var paramValue = sapNumeratorParam.HasValue;
                    }
                    
                    if (sapNumeratorBackParam != null)
                    {
                        var paramValue = sapNumeratorBackParam.HasValue;
                    }
                    
                    // G-mark parametre kontrolü
                    string gMarkValue = GetParameterValue(element, ParameterNames.GMarkParameter);
                    bool isValidForSap = !string.IsNullOrEmpty(gMarkValue) && 
                                       AppConfiguration.SpecialModuleNames.Any(moduleName => 
                                           gMarkValue.Contains(moduleName));
                }
                
                var busbarTabCount = elementList.Count;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Dispose pattern
        /// </summary>
        public void Dispose()
        {
            // Dispose can be called more than once. The flag is set in finally, so even if
            // disposing the service throws, a later call does nothing. Only the validation service
            // is disposed.
            if (!_disposed)
            {
                try
                {
                    _materialValidation?.Dispose();
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    _disposed = true;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Extraction sonucu - ProcessedElements desteği ile
    /// </summary>
    public class QuotationExtractionResult
    {
        /// <summary>
        /// On success this means the run completed, not that any element was processed.
        /// ErrorMessage is filled only on the failure paths, and WarningMessage only when codes
        /// were not found.
        /// </summary>
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public string WarningMessage { get; set; }
        public Exception Exception { get; set; }

        // Extraction sonuçları
        public List<BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models.QuotationItem> QuotationItems { get; set; } = new List<BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models.QuotationItem>();

        // Element istatistikleri
        public int TotalElementCount { get; set; }
        /// <summary>
        /// Counts elements whose material number parameter has a value, whether or not the database
        /// knew the number.
        /// </summary>
        public int ValidElementCount { get; set; }
        public int InvalidElementCount { get; set; }
        public int ProcessedItemCount { get; set; }

        /// <summary>
        /// Starts as an empty list, so GetSummaryReport can filter it safely even when extraction
        /// failed early.
        /// </summary>
        public List<ProcessedElementInfo> ProcessedElements { get; set; } = new List<ProcessedElementInfo>();

        // Material validation
        public MaterialValidationResult ValidationResult { get; set; }

        /// <summary>
        /// Özet rapor oluştur
        /// </summary>
        public string GetSummaryReport()
        {
            // Builds a plain-text report: status, messages, counts, validation totals when
            // present, and a sample of the quantity changes.
            var report = new System.Text.StringBuilder();

            report.AppendLine("=== EXTRACTION REPORT ===");
            report.AppendLine($"Status: {(IsSuccess ? "SUCCESS" : "FAILED")}");

            if (!string.IsNullOrEmpty(ErrorMessage))
                report.AppendLine($"Error: {ErrorMessage}");

            if (!string.IsNullOrEmpty(WarningMessage))
                report.AppendLine($"Warning: {WarningMessage}");

            report.AppendLine("");
            report.AppendLine("=== STATISTICS ===");
            report.AppendLine($"Total Elements: {TotalElementCount}");
            report.AppendLine($"Valid Elements: {ValidElementCount}");
            report.AppendLine($"Invalid Elements: {InvalidElementCount}");
            report.AppendLine($"Processed Items: {ProcessedItemCount}");

            if (ValidationResult != null)
            {
                // Left out when the run stopped before the service was called, because
                // ValidationResult is still null then.
                report.AppendLine($"Material Validation: {ValidationResult.FoundCount}/{ValidationResult.RequestedCount} found");

                if (ValidationResult.HasNotFoundItems)
                {
                    report.AppendLine($"Not-found codes: {string.Join(", ", ValidationResult.NotFoundCodes)}");
                }
            }

            // Quantity calculations
            var processedWithQuantities = ProcessedElements.Where(pe => pe.IsProcessed && pe.OriginalQuantity != pe.CalculatedQuantity).ToList();
            // Lists only processed elements whose calculated quantity differs from the original,
            // capped at five. For example, 8 such elements give five lines followed by "... and 3
            // more".
            if (processedWithQuantities.Any())
            {
                report.AppendLine("");
                report.AppendLine("=== QUANTITY CALCULATIONS ===");
                foreach (var item in processedWithQuantities.Take(5))
                {
                    report.AppendLine($"Element {item.ElementId}: {item.OriginalQuantity} → {item.CalculatedQuantity} (Material: {item.MaterialNumber})");
                }
                if (processedWithQuantities.Count > 5)
                {
                    report.AppendLine($"... and {processedWithQuantities.Count - 5} more");
                }
            }

            return report.ToString();
        }
    }

    /// <summary>
    /// İşlenen element bilgisi
    /// </summary>
    public class ProcessedElementInfo
    {
        /// <summary>
        /// Holds the integer value of the Revit ElementId, which is the same key the extractor uses
        /// in its material map.
        /// </summary>
        public int ElementId { get; set; }
        public string FamilyName { get; set; }
        public string SymbolName { get; set; }
        public string LineId { get; set; }
        public string LineName { get; set; }
        public string MaterialNumber { get; set; }
        /// <summary>
        /// Set only on processed entries. Unprocessed entries keep 0 for both quantities.
        /// </summary>
        public decimal OriginalQuantity { get; set; }
        public decimal CalculatedQuantity { get; set; } // Hesaplanan son miktar (adet × çarpan)
        public bool IsProcessed { get; set; }
        public string ErrorMessage { get; set; }
    }
}
