using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport
{
    /// <summary>
    /// Automatic busbar data extractor - only busbar + splitted check, smart ordering
    /// </summary>
    public class AutoBusbarDataExtractor : IDisposable
    {
        private readonly RevitToSapDataExtractor _dataExtractor;
        private readonly BusbarLineOrderer _lineOrderer;
        private readonly Document _document;
        
        // Line ordering support
        private List<string> _orderedLineIds;

        // Custom line names provided by user
        private Dictionary<string, string> _customLineNames;

        // Per-line element ID overrides (user edits in Busbar Line List)
        private Dictionary<string, List<ElementId>> _lineElementOverrides;

        public AutoBusbarDataExtractor(Document document)
        {
            _document = document;
            _dataExtractor = new RevitToSapDataExtractor();
            _lineOrderer = new BusbarLineOrderer(document);
        }

        /// <summary>
        /// Set the ordered line IDs for sorting line groups
        /// </summary>
        public void SetLineOrder(List<string> orderedLineIds)
        {
            _orderedLineIds = orderedLineIds;
        }
        
        /// <summary>
        /// Set custom line names (LineId -> LineName mapping)
        /// </summary>
        public void SetCustomLineNames(Dictionary<string, string> customLineNames)
        {
            _customLineNames = customLineNames;
        }

        /// <summary>
        /// Set per-line element ID overrides (user-selected elements from Busbar Line List UI).
        /// Key = LineId, Value = list of element IDs to process (instead of all elements with that lineId).
        /// </summary>
        public void SetLineElementOverrides(Dictionary<string, List<ElementId>> lineElementOverrides)
        {
            _lineElementOverrides = lineElementOverrides != null
                ? new Dictionary<string, List<ElementId>>(lineElementOverrides, StringComparer.OrdinalIgnoreCase)
                : null;
        }

        /// <summary>
        /// CHECK IF ELEMENT BUSBAR AND SPLITTED
        /// </summary>
        public bool DoesElementBusbarAndSplitted(Element current)
        {
            try
            {
                var filterCriteria = AppConfiguration.BusbarFilter;

                // Read parameters from the element
                var spezParam = current.LookupParameter(filterCriteria.RequiredParameterNames[0]);
                var sparteParam = current.LookupParameter(filterCriteria.RequiredParameterNames[1]);
                var selectStraightParam = current.LookupParameter(filterCriteria.RequiredParameterNames[2]);

                // All conditions must be met
                return spezParam != null && spezParam.HasValue &&
                       sparteParam != null && sparteParam.AsString() == filterCriteria.RequiredSpartValue &&
                       selectStraightParam != null && selectStraightParam.AsInteger() == filterCriteria.RequiredStraightValue;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// GET BUSBAR ELEMENTS ONLY (no conductor or alumod filter)
        /// </summary>
        private List<Element> GetBusbarElements()
        {
            return new FilteredElementCollector(_document)
                .OfClass(typeof(FamilyInstance))
                .Where(x => DoesElementBusbarAndSplitted(x))
                .ToList();
        }
        
        /// <summary>
        /// AUTOMATIC BUSBAR EXTRACTION, GROUPED BY LINE
        /// </summary>
        public async Task<AutoBusbarExtractionResult> ExtractGroupedQuotationItemsAsync()
        {
            var result = new AutoBusbarExtractionResult();

            try
            {
                // 1. Collect all busbar elements
                var elements = GetBusbarElements();
                result.TotalElementCount = elements.Count;
                result.RawElementCountInExtractor = elements.Count;

                if (elements.Count == 0)
                {
                    result.IsSuccess = false;
                    result.ErrorMessage = "No busbar elements found.";
                    return result;
                }

                // 2 Group by lineId
                var lineGroups = GroupElementsByLine(elements);
                result.LineCount = lineGroups.Count;
                result.LineGroupsTotalElementCount = lineGroups.Sum(kvp => kvp.Value.Count);
                result.OrderedLineIdsCount = _orderedLineIds?.Count ?? 0;

                // 3. Create quotation items for each line
                var allQuotationItems = new List<QuotationItem>();
                var lineDetails = new List<LineProcessingDetail>();

                // Order line groups according to UI drag-drop order
                IEnumerable<KeyValuePair<string, List<Element>>> orderedLineGroups;

                if (_orderedLineIds != null && _orderedLineIds.Count > 0)
                {
                    // Use the order from UI
                    orderedLineGroups = _orderedLineIds
                        .Where(id => lineGroups.ContainsKey(id))
                        .Select(id => new KeyValuePair<string, List<Element>>(id, lineGroups[id]));
                }
                else
                {
                    // Fallback: Order by lineId alphabetically
                    orderedLineGroups = lineGroups.OrderBy(kvp => kvp.Key ?? "ZZZ_NoLine");
                }

                // Materialized once, because the loop calls Last() on every line with items.
                // Reusing the deferred LINQ would re-run the selection each time.
                var orderedLineGroupList = orderedLineGroups.ToList();
                orderedLineGroups = orderedLineGroupList;
                result.SelectedGroupsElementCount = orderedLineGroupList.Sum(kvp => kvp.Value.Count);

                foreach (var kvp in orderedLineGroups)
                {
                    var lineId = kvp.Key ?? "NoLine";
                    var elementsInLine = kvp.Value;

                    // If the user overrode the element list for this line from the
                    // Busbar Line List UI, filter the elements to the selected ones only.
                    // Otherwise use all elements for this line.
                    if (_lineElementOverrides != null &&
                        _lineElementOverrides.TryGetValue(lineId, out var selectedIds))
                    {
                        // Selected IDs that are not in this line's group are ignored. Group
                        // elements that were not selected are dropped without a rejected entry. An
                        // empty override list leaves the line with no elements.
                        var overrideSet = new HashSet<ElementId>(selectedIds);
                        elementsInLine = elementsInLine.Where(e => overrideSet.Contains(e.Id)).ToList();
                    }

                    var lineDetail = new LineProcessingDetail
                    {
                        LineId = lineId,
                        ElementCount = elementsInLine.Count
                    };
                    // Each line gets its own extractor. It is disposed in finally even when the
                    // line throws, and a failing Dispose is swallowed so one line cannot stop the
                    // rest.
                    RevitToSapDataExtractor dataExtractorLocal = null;
                    try
                    {
                        dataExtractorLocal = new RevitToSapDataExtractor();

                        // Order elements with BusbarLineOrderer.
                        var orderedElements = _lineOrderer.OrderByCurrentDirection(elementsInLine);
                        // Summed over lines after override filtering. Its difference from
                        // SelectedGroupsElementCount therefore combines override removals and
                        // chain-walk drops.
                        result.AfterChainOrderingElementCount += orderedElements.Count;

                        // Track elements dropped by the chain-ordering walk. They are NOT in
                        // orderedElements, so extraction would silently never see them.
                        if (orderedElements.Count < elementsInLine.Count)
                        {
                            var lineDisplayName = GetLineDisplayName(lineId);
                            // Compared by IntegerValue, matching the ElementId field stored in
                            // ProcessedElementInfo.
                            var orderedIdSet = new HashSet<int>(orderedElements.Select(e => e.Id.IntegerValue));
                            foreach (var droppedElement in elementsInLine)
                            {
                                if (orderedIdSet.Contains(droppedElement.Id.IntegerValue))
                                    continue;

                                var dropFamilyName = "";
                                var dropSymbolName = "";
                                if (droppedElement is FamilyInstance fi && fi.Symbol != null)
                                {
                                    dropFamilyName = fi.Symbol.FamilyName ?? "";
                                    dropSymbolName = fi.Symbol.Name ?? "";
                                }

                                result.RejectedElements.Add(new ProcessedElementInfo
                                {
                                    ElementId = droppedElement.Id.IntegerValue,
                                    FamilyName = dropFamilyName,
                                    SymbolName = dropSymbolName,
                                    LineId = lineId,
                                    LineName = lineDisplayName,
                                    IsProcessed = false,
                                    ErrorMessage = "Connector chain broken — not reachable from the starter (does not appear connected to the line)"
                                });
                                // Dropped elements are counted here and processed ones further
                                // down. TotalElementsScanned = dropped + processed.
                                result.TotalElementsScanned++;
                            }
                        }

                        // Convert to quotation items
                        var itemResult = await dataExtractorLocal.ExtractQuotationItemsAsync(
                            orderedElements,
                            unitFactor: 0.0);

                        if (itemResult.ProcessedElements != null)
                        {
                            var lineDisplayName = GetLineDisplayName(lineId);

                            // Every processed element is counted; failed ones and those whose
                            // quantity changed are added to result.RejectedElements.
                            foreach (var element in itemResult.ProcessedElements)
                            {
                                result.TotalElementsScanned++;

                                if (element.IsProcessed)
                                {
                                    result.TotalSuccessfulElements++;
                                    result.TotalOriginalQuantitySum += element.OriginalQuantity;
                                    result.TotalCalculatedQuantitySum += element.CalculatedQuantity;
                                }

                                // The comparisons are exact, so any difference at all counts as a
                                // change. Example: Original 3, Calculated 2 is reduced; Original
                                // 3, Calculated 4 is inflated.
                                bool isFailed = !element.IsProcessed;
                                bool isQtyReduced = element.IsProcessed && element.CalculatedQuantity < element.OriginalQuantity;
                                bool isQtyInflated = element.IsProcessed && element.CalculatedQuantity > element.OriginalQuantity;

                                if (isFailed || isQtyReduced || isQtyInflated)
                                {
                                    // Failed elements are tagged with the line too, so every
                                    // rejected row can be traced back to its line.
                                    element.LineId = lineId;
                                    element.LineName = lineDisplayName;

                                    // An existing message from the extractor is kept. The quantity
                                    // text is only added when there is none, e.g. "Quantity
                                    // reduced (unit conversion): 3 → 2".
                                    if (isQtyReduced && string.IsNullOrEmpty(element.ErrorMessage))
                                    {
                                        element.ErrorMessage = $"Quantity reduced (unit conversion): {element.OriginalQuantity} → {element.CalculatedQuantity}";
                                    }
                                    else if (isQtyInflated && string.IsNullOrEmpty(element.ErrorMessage))
                                    {
                                        element.ErrorMessage = $"Quantity inflated (unit conversion): {element.OriginalQuantity} → {element.CalculatedQuantity} (formula: Original × Katsy / Umrez)";
                                    }

                                    result.RejectedElements.Add(element);
                                }
                            }
                        }

                        // A line that yields no items gets no header or separator. It is only
                        // reported through its LineProcessingDetail.
                        if (itemResult.IsSuccess && itemResult.QuotationItems.Any())
                        {
                            // Merge consecutive identical items within this line
                            var mergedItems = MergeConsecutiveItems(itemResult.QuotationItems, lineId);

                            // Add line header (assembly position)
                            allQuotationItems.Add(CreateLineHeader(lineId));

                            // Add the grouped items
                            allQuotationItems.AddRange(mergedItems);

                            // Line separator: skip for the last line
                            var isLastLine = kvp.Key == orderedLineGroups.Last().Key;
                            
                            if (!isLastLine)
                            {
                                allQuotationItems.Add(CreateLineSeparator(lineId));
                            }

                            lineDetail.ProcessedItemCount = mergedItems.Count;
                            lineDetail.IsSuccess = true;
                        }
                        else
                        {
                            lineDetail.IsSuccess = false;
                            lineDetail.ErrorMessage = itemResult.ErrorMessage ?? "Extraction failed";
                        }
                    }
                    catch (Exception ex)
                    {
                        lineDetail.IsSuccess = false;
                        lineDetail.ErrorMessage = $"Line processing error: {ex.Message}";
                    }
                    finally
                    {
                        try { dataExtractorLocal?.Dispose(); } catch (Exception) { }
                    }

                    lineDetails.Add(lineDetail);
                }

                result.QuotationItems = allQuotationItems;
                result.LineDetails = lineDetails;

                // Overall success (regardless of which order lines are processed)
                result.ProcessedItemCount = allQuotationItems.Count(x => !x.IsLineSeparator && !x.IsLineHeader);
                
                if (result.ProcessedItemCount > 0)
                {
                    result.IsSuccess = true;
                }
                else
                {
                    result.IsSuccess = false;
                    result.ErrorMessage = "No line could be processed successfully. All lines failed:\n" +
                        string.Join("\n", lineDetails.Where(ld => !ld.IsSuccess).Select(ld => $"- Line {ld.LineId}: {ld.ErrorMessage}"));
                }
                
                return result;
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = $"Automatic data extraction error: {ex.Message}";
                result.Exception = ex;
                return result;
            }
        }

        /// <summary>
        /// GROUP ELEMENTS BY LINE
        /// </summary>
        private Dictionary<string, List<Element>> GroupElementsByLine(List<Element> elements)
        {
            // Grouping is case-insensitive. "MC5" and "mc5" form one group, whose key is the
            // spelling seen first.
            var groups = new Dictionary<string, List<Element>>(StringComparer.OrdinalIgnoreCase);

            foreach (var element in elements)
            {
                var lineName = GetLineName(element);
                
                if (!groups.ContainsKey(lineName))
                {
                    groups[lineName] = new List<Element>();
                }
                
                groups[lineName].Add(element);
            }
            
            return groups;
        }

        /// <summary>
        /// GET LINE NAME (SapParameters.LineNameParameter)
        /// </summary>
        private string GetLineName(Element element)
        {
            try
            {
                var lineNameParam = element.LookupParameter(AppConfiguration.SapParameters.LineNameParameter);
                
                if (lineNameParam != null && lineNameParam.HasValue)
                {
                    var lineName = lineNameParam.AsString();
                    if (!string.IsNullOrWhiteSpace(lineName))
                    {
                        // Trimmed so " MC5" and "MC5" group together. A missing, blank or throwing
                        // parameter falls through to "NoLine", so all unnamed elements form a
                        // single line.
                        return lineName.Trim();
                    }
                }
            }
            catch
            {
            }
            
            // Never null, so group keys and lineId in the loop are never null.
            return "NoLine"; // Default if parameter not found
        }
        
        /// <summary>
        /// MERGE CONSECUTIVE IDENTICAL ITEMS (same characteristics = same product)
        /// </summary>
        private List<QuotationItem> MergeConsecutiveItems(List<QuotationItem> items, string lineId)
        {
            if (items == null || items.Count == 0)
                return new List<QuotationItem>();

            var merged = new List<QuotationItem>();
            QuotationItem lastItem = null;
            string lastItemKey = null;

            foreach (var item in items)
            {
                // Create unique key based on MaterialNumber + Characteristics
                var itemKey = GetItemKey(item);

                // Check if this item differs from the last one
                if (lastItem == null || itemKey != lastItemKey)
                {
                    // Different product - finalize previous and start new
                    if (lastItem != null)
                        merged.Add(lastItem);

                    // Start new item group
                    lastItem = new QuotationItem
                    {
                        MaterialNumber = item.MaterialNumber,
                        Description = "",  // Description removed
                        Quantity = item.Quantity,
                        PartNumber = lineId,  // Use line ID as PartNumber
                        EasyPosition = item.EasyPosition,
                        ItemNote = "",  // Line assembly position removed
                        ProductionNote = item.ProductionNote,
                        Characteristics = item.Characteristics.ToList(),
                        PartIds = item.PartIds,  // Preserve Part IDs
                        PdfBinaryData = item.PdfBinaryData
                    };

                    lastItemKey = itemKey;
                }
                else
                {
                    // Same product - merge by adding quantity
                    lastItem.Quantity += item.Quantity;
                }
            }

            // Don't forget the last item
            if (lastItem != null)
                merged.Add(lastItem);

            return merged;
        }

        /// <summary>
        /// GET UNIQUE KEY FOR ITEM (for merging identical products)
        /// </summary>
        private string GetItemKey(QuotationItem item)
        {
            // Create key from MaterialNumber + all characteristic values
            var characteristics = string.Join("|",
                item.Characteristics
                    .OrderBy(c => c.Name)
                    .Select(c => $"{c.Name}={c.Value}"));

            return $"{item.MaterialNumber}||{characteristics}";
        }
        
        /// <summary>
        /// GET DISPLAY NAME FOR LINE ID (uses custom name if available)
        /// </summary>
        private string GetLineDisplayName(string lineId)
        {
            // Example: lineId "MC5" with no custom name gives "Line: MC5".
            return $"Line: {GetLineNameRaw(lineId)}";
        }

        /// <summary>
        /// GET RAW LINE NAME (without "Line:" prefix, for header rows)
        /// </summary>
        private string GetLineNameRaw(string lineId)
        {
            // Check if user provided custom name
            if (_customLineNames != null && _customLineNames.ContainsKey(lineId))
            {
                var customName = _customLineNames[lineId];
                // An empty custom name falls back to the line ID.
                if (!string.IsNullOrEmpty(customName))
                {
                    return customName; // User-configured name (e.g., "Kran Bahn1", "CNC Anlage 3")
                }
            }

            // Fallback
            if (!string.IsNullOrEmpty(lineId))
            {
                return lineId;
            }

            return "Undefined";
        }

        /// <summary>
        /// CREATE LINE HEADER ROW (assembly position header)
        /// </summary>
        private QuotationItem CreateLineHeader(string lineId)
        {
            return new QuotationItem
            {
                MaterialNumber = "", // Empty material number
                Description = GetLineNameRaw(lineId), // Just the line name (e.g., "MC5", "Kran B1")
                Quantity = 0, // No quantity
                PartNumber = lineId, // Line ID
                EasyPosition = "", // Line assembly position removed
                ItemNote = "", // Empty
                ProductionNote = "", // Empty
                Characteristics = new List<CharacteristicValue>(), // No characteristics
                PartIds = new List<string> { "" }, // Empty PartID
                IsLineHeader = true // Mark as line header
            };
        }

        /// <summary>
        /// CREATE LINE SEPARATOR ROW
        /// </summary>
        private QuotationItem CreateLineSeparator(string lineId)
        {
            return new QuotationItem
            {
                MaterialNumber = "", // Empty material number
                Description = $"=== LINE END: {lineId} ===", // Separator description
                Quantity = 0, // No quantity
                PartNumber = "", // Empty part number
                EasyPosition = "", // Empty position
                ItemNote = $"Line separator for {lineId}", // Descriptive note
                ProductionNote = "", // Empty
                Characteristics = new List<CharacteristicValue>(), // Empty characteristics
                PartIds = new List<string> { "" }, // Empty PartIDs
                IsLineSeparator = true // Mark as separator
            };
        }

        // CLEAN UP
        public void Dispose()
        {
            // Only the shared extractor is disposed here. The per-line extractors are disposed
            // inside the extraction loop.
            _dataExtractor?.Dispose();
        }
    }
}
