using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Entegrations.SapExport;
using BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models;
using BusbarPluginV2_R19_R20_R21.UI;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    /// <summary>
    /// "SAP" button (sapImport_btn, shown to users with SAP authority): the user orders and groups
    /// the project's busbar lines into quotations, the lines are read into quotation items, and
    /// the SAP export form sends them.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class OpenSapExportForm : ExternalCommandBase
    {
        protected override string Validate(ExternalCommandData commandData)
        {
            if (commandData.Application.ActiveUIDocument == null)
                return "No document is open.";
            return null;
        }

        protected override Result OnExecute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            using (var extractor = new AutoBusbarDataExtractor(doc))
            {
                Dictionary<string, List<ElementId>> lines = CollectLines(doc, extractor);
                if (lines.Count == 0)
                {
                    VELVERENDialog.ShowWarning("No busbar elements found.", "SAP Export");
                    return Result.Cancelled;
                }

                var groupForm = new LineGroupForm(lines.ToDictionary(l => l.Key, l => l.Value.Count),
                    lines.Keys.ToDictionary(k => k, k => k), doc, lines);
                if (ModelessFormCommand.ShowModal(groupForm, commandData.Application) != true)
                    return Result.Cancelled;

                extractor.SetLineOrder(groupForm.OrderedLineIds);
                extractor.SetCustomLineNames(groupForm.CustomLineNames);
                extractor.SetLineElementOverrides(groupForm.LineElementOverrides);
                // The document is read on this thread, inside the command.
                AutoBusbarExtractionResult result = extractor.ExtractGroupedQuotationItemsAsync().GetAwaiter().GetResult();
                if (!result.IsSuccess)
                {
                    VELVERENDialog.ShowWarning(result.ErrorMessage, "SAP Export");
                    return Result.Failed;
                }

                var form = new SapExportForm(lines.Values.SelectMany(ids => ids).Select(doc.GetElement).ToList());
                form.SetPreprocessedData(ToPayload(result, groupForm.QuotationGroups));
                ModelessFormCommand.ShowModal(form, commandData.Application);
                return Result.Succeeded;
            }
        }

        /// <summary>
        /// The extractor's busbar elements by line name (the extractor's own grouping: trimmed,
        /// case-insensitive, "NoLine" when blank).
        /// </summary>
        internal static Dictionary<string, List<ElementId>> CollectLines(Document doc, AutoBusbarDataExtractor extractor)
        {
            string lineParameter = AppConfiguration.SapParameters.LineNameParameter;
            var lines = new Dictionary<string, List<ElementId>>(StringComparer.OrdinalIgnoreCase);
            foreach (Element element in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)))
            {
                if (!extractor.DoesElementBusbarAndSplitted(element)) continue;
                string name = element.LookupParameter(lineParameter)?.AsString()?.Trim();
                if (string.IsNullOrEmpty(name)) name = "NoLine";
                if (!lines.TryGetValue(name, out var ids)) lines[name] = ids = new List<ElementId>();
                ids.Add(element.Id);
            }
            return lines;
        }

        private static QuotationGroupPayload ToPayload(AutoBusbarExtractionResult result, List<QuotationGroup> groups)
        {
            return new QuotationGroupPayload
            {
                Groups = groups ?? new List<QuotationGroup>(),
                AllItems = result.QuotationItems,
                RejectedElements = result.RejectedElements,
                TotalElementsScanned = result.TotalElementsScanned,
                TotalSuccessfulElements = result.TotalSuccessfulElements,
                TotalOriginalQuantitySum = result.TotalOriginalQuantitySum,
                TotalCalculatedQuantitySum = result.TotalCalculatedQuantitySum,
                RawElementCountInExtractor = result.RawElementCountInExtractor,
                OrderedLineIdsCount = result.OrderedLineIdsCount,
                LineGroupsTotalElementCount = result.LineGroupsTotalElementCount,
                SelectedGroupsElementCount = result.SelectedGroupsElementCount,
                AfterChainOrderingElementCount = result.AfterChainOrderingElementCount
            };
        }
    }
}
