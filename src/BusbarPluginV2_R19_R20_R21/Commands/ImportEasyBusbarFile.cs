/*
 * Imports a JSON busbar layout into the active Revit document as connected family instances,
 * taking the JSON either from a file picked in a dialog or from a string passed to
 * RunImportFromJson. Run parses the JSON, suspends the instance and duct updaters, and inside one
 * transaction walks the token tree with ProcessJsonToken. Each Line becomes a chain of instances
 * through ProcessElement, which recurses into children and places each one on a free connector of
 * its parent. Per-line state is kept in fields (transform, rootElementValues, lineId, the rotation
 * flags) that every element of that line reads, while usedConnectors and allProducts grow across
 * the whole import. Afterwards the instances are connected, the updaters re-registered, collected
 * errors shown, and a usage record sent unless the file dialog was cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Entegrations.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Exceptions;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Services;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Utilities;
using BusbarPluginV2_R19_R20_R21.Updaters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BusbarPluginV2_R19_R20_R21.Services;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ImportEasyBusbarFile : IExternalCommand
    {
        /// <summary>
        /// Set at the start of Run from the application passed in, and read by every later step of
        /// the import.
        /// </summary>
        private UIApplication uiapp;
        private UIDocument uidoc;
        private Document doc;
        private Entegrations.Commands.UnitType unitType;
        private ParameterMapping mapping;
        /// <summary>
        /// Shared by every ConnectorManager created here, including the new one built in each
        /// ProcessElement call, so a connector marked as used stays used for the rest of the
        /// import, across all lines.
        /// </summary>
        private HashSet<Connector> usedConnectors = new HashSet<Connector>();
        /// <summary>
        /// Every instance placed during this import. ConnectInstances later links them, and their
        /// count goes into the usage log.
        /// </summary>
        private List<FamilyInstance> allProducts = new List<FamilyInstance>();
        private ProjectJsonData projectJsonData;
        /// <summary>
        /// World transform of the Line being processed, rebuilt from its matrixWorld. It is shared
        /// by all elements of that line, so a BasisX flip made for one element carries over to the
        /// elements placed after it.
        /// </summary>
        private Transform transform;
        /// <summary>
        /// Matrix of a non-Line root group, used by FirstProductRotation. It is reset only at the
        /// start of Run, not for each line.
        /// </summary>
        private Transform refTransform;
        /// <summary>
        /// Rotation value of the current Line. A missing value is stored as 0.
        /// </summary>
        private double? rotationAxe;
        /// <summary>
        /// True once a non-Line root with children has supplied refTransform. ProcessJsonToken
        /// clears it for every Line token.
        /// </summary>
        private bool dryOrCabinetControl;
        /// <summary>
        /// New GUID for each Line. SetParameters writes it to the line-id parameter of every
        /// instance in that line.
        /// </summary>
        private string lineId;
        /// <summary>
        /// The Line whose product group, conductor type and other values apply to all of its
        /// descendants.
        /// </summary>
        private ElementJsonDatas rootElementData;
        /// <summary>
        /// Every ElementJsonDatas property of the current Line except matrixWorld, keyed by
        /// property name. These values are the starting point for each element's parameter set.
        /// </summary>
        private Dictionary<string, object> rootElementValues = new Dictionary<string, object>();
        /// <summary>
        /// Set only by the unexpected-error catch in Run. Together with the logger's error count it
        /// decides whether the error dialog is shown and which result code is logged.
        /// </summary>
        private bool hasErrors;
        private FamilyLoader familyLoader;
        /// <summary>
        /// Module codes whose children go onto specific connector ids instead of being chained onto
        /// one remaining connector.
        /// </summary>
        private List<string> tModules = new List<string>() { "TO", "TYL", "TYR" };

        // usage log instrumentation
        private Stopwatch importStopwatch = new Stopwatch();
        /// <summary>
        /// Raw JSON text, injected or read from the file. It is sent with the usage record even
        /// when parsing fails.
        /// </summary>
        private string importedJsonContent = "";
        private string jsonProjectName = "";
        /// <summary>
        /// Number of Line tokens met in ProcessJsonToken.
        /// </summary>
        private int totalLineCount = 0;
        /// <summary>
        /// Level at elevation zero, found or created in Run, that every new instance is placed on.
        /// It stays null if creating the level fails.
        /// </summary>
        private Autodesk.Revit.DB.Level _zeroLevel;
        private string _injectedJsonContent;   // set by RunImportFromJson
        private bool _preferSavedFamilyName;     // set by RunImportFromJson

        /// <summary>
        /// Entry point for the ribbon button: runs the access check, logs the click, then opens the
        /// file dialog through Run.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Stops before anything is touched when the access policy refuses the command.
            if (!BusbarPluginV2_R19_R20_R21.Core.EmailAccessPolicy.EnsureCommandAllowed()) return Result.Cancelled;

            // Log the button click.
            try
            {
                // Click logging is best effort. Any failure is swallowed, and a missing button
                // entry passes null to LogClick.
                var interfaces = BusbarPluginV2_R19_R20_R21.Data.PluginDataStore.InterfaceButtons;
                var cs = interfaces?.FirstOrDefault(b => b.ButtonCs == "ImportEasyBusbarFile");
                UsageLogService.LogClick(cs);
            }
            catch { }

            return Run(commandData.Application, ref message);
        }

        /// <summary>
        /// Imports JSON text without a file dialog. A null or empty jsonContent still falls through
        /// to the dialog, because Run checks _injectedJsonContent with IsNullOrEmpty.
        /// </summary>
        public Result RunImportFromJson(UIApplication application, string jsonContent)
        {
            _injectedJsonContent = jsonContent;
            // Lets each element use the ProductName saved in the JSON as its family name, and lets
            // the import run even when no family mappings are configured.
            _preferSavedFamilyName = true;
            string message = "";
            return Run(application, ref message);
        }

        /// <summary>
        /// Shared import path. The outer finally sends the usage record, and the inner try/finally
        /// makes sure the updaters are registered again once parsing has passed.
        /// </summary>
        private Result Run(UIApplication application, ref string message)
        {
            // Stays false on every exit except the empty dialog result, so even a missing-file
            // failure is logged to the usage API.
            bool wasCancelled = false;

            // Clear any errors from previous operations
            ErrorLogger.ClearErrors();

            try
            {
                uiapp = application;
                uidoc = uiapp.ActiveUIDocument;
                doc = uidoc.Document;
                unitType = new Entegrations.Commands.UnitType(doc);
                mapping = new ParameterMapping();

                // Without family mappings, and without saved product names to fall back on, no
                // element could be resolved to a family. The import is therefore refused before
                // the document is opened for changes.
                if (!mapping.HasFamilyMappings && !_preferSavedFamilyName)
                    throw new InvalidOperationException("EasyBusbar family mappings are missing from the " +
                                                         "integration configuration (server table " +
                                                         "busbar_plugin_integration_family_mappings), so no element can be " +
                                                         "matched to a Revit family. Check the server, then restart Revit.");

                // Both transforms start as identity so that a leftover value from a previous run
                // is never applied before the first Line sets its own.
                transform = Transform.Identity;
                refTransform = Transform.Identity;
                familyLoader = new FamilyLoader(doc);

                // This manager and the helper below share usedConnectors with the ones
                // ProcessElement creates. Only this manager's ConnectInstances is called here.
                var connectorManager = new Entegrations.EasyBusbarEntegration.Services.ConnectorManager(doc, usedConnectors);
                var transformHelper = new TransformHelper(doc);

                JToken root;
                JsonSerializer serializer;

                // Use injected JSON from RunImportFromJson, or open file dialog for manual import
                if (!string.IsNullOrEmpty(_injectedJsonContent))
                {
                    // Injected content skips the dialog and every file check.
                    importedJsonContent = _injectedJsonContent;
                }
                else
                {
                    // Open file dialog (only for manual Import EasyBusbar File button)
                    var selector = new FileDialogSelector();
                    string filePath = selector.GetFilePath();

                    // An empty path means the dialog was dismissed. This is the only exit that
                    // skips the usage log.
                    if (string.IsNullOrEmpty(filePath))
                    {
                        wasCancelled = true;
                        return Result.Cancelled;
                    }

                    // These early returns come before the updaters are unregistered, so they need
                    // no re-registration.
                    if (!File.Exists(filePath))
                    {
                        ErrorLogger.LogError(
                            ErrorCode.FileNotFound,
                            "JSON file not found.",
                            $"Path: {filePath}",
                            null);
                        message = "JSON file not found.";
                        return Result.Failed;
                    }

                    try
                    {
                        // A read failure leaves the content empty, so the parse step below reports
                        // the problem as a JSON error.
                        importedJsonContent = File.ReadAllText(filePath);
                    }
                    catch
                    {
                        importedJsonContent = "";
                    }
                }

                // start timing the actual import work (after user selects file)
                importStopwatch.Restart();
                totalLineCount = 0;

                // remove InstanceUpdater to avoid slowdowns during import
                InstanceUpdater.Unregister();
                // Both updaters stay off until the finally below, or until the parse-failure
                // branch registers them again.
                DuctUpdater.Unregister();

                try
                {
                    using (var stringReader = new StringReader(importedJsonContent))
                    using (var jsonTextReader = new JsonTextReader(stringReader))
                    {
                        // Each chained element is nested one children array deeper, so long lines
                        // need a higher depth limit than the reader's default. The serializer
                        // below uses the same limit for ToObject.
                        jsonTextReader.MaxDepth = 1024;
                        root = JToken.ReadFrom(jsonTextReader);
                    }

                    // Models/.psbar uses English keys; the add-in works with the internal
                    // vocabulary. Map back before anything else reads the document.
                    root = new IntegrationJsonNames(PluginDataStore.IntegrationMappings.GetConfigurationSnapshot()).ToInternal(root);

                    // TypeNameHandling.None means type names written in the JSON are never used to
                    // choose which .NET types get created.
                    serializer = JsonSerializer.Create(new JsonSerializerSettings
                    {
                        MaxDepth = 1024,
                        TypeNameHandling = TypeNameHandling.None
                    });
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogError(
                        ErrorCode.JsonParsingError,
                        "Failed to read or deserialize JSON content",
                        $"Length: {importedJsonContent?.Length ?? 0}",
                        ex);
                    message = "Failed to read or deserialize JSON file: " + ex.Message;
                    // This return happens before the try/finally that normally re-registers the
                    // updaters, so it has to register them here.
                    InstanceUpdater.Register(RevitContext.AddInId);
                    DuctUpdater.Register(RevitContext.AddInId);
                    return Result.Failed;
                }

                // capture project name from JSON
                jsonProjectName = "";
                // The JSON project name is preferred in the usage record. An empty value falls
                // back to the active project name.
                try { jsonProjectName = root?["projectName"]?.ToString() ?? ""; } catch { jsonProjectName = ""; }

                // Logging is done in the finally block so it happens no matter how we exit

                try
                {
                    // All placements share one transaction. ProcessElement catches per-element
                    // failures itself, so only exceptions that escape ProcessJsonToken, such as a
                    // failed Line deserialization, roll back the whole import.
                    using (Transaction transaction = new Transaction(doc, "Import EasyBusbar"))
                    {
                        transaction.Start();

                        // Find Level 0 from the document
                        _zeroLevel = new FilteredElementCollector(doc)
                            .OfClass(typeof(Autodesk.Revit.DB.Level))
                            .Cast<Autodesk.Revit.DB.Level>()
                            .FirstOrDefault(l => ModifyLength(l.Elevation).Equals(0.0));
                        // The search above takes the first level whose elevation, after
                        // ModifyLength, is exactly 0.0, so tiny floating-point elevations also
                        // count as zero.
                        if (_zeroLevel == null)
                        {
                            try
                            {
                                // The elevation is 0 in internal feet. Regenerate makes the new
                                // level usable before instances reference it.
                                _zeroLevel = Autodesk.Revit.DB.Level.Create(doc, 0);
                                _zeroLevel.Name = "Level 0 Created By VELVEREN Busbar Plug-In";
                                doc.Regenerate();
                            }
                            catch { /* If level creation fails, keep null - instances will be created without level */ }
                        }

                        try
                        {
                            // Walks the whole token tree, placing and parameterising every element
                            // inside this transaction.
                            ProcessJsonToken(root, serializer);
                        }
                        catch (Exception ex)
                        {
                            ErrorLogger.LogElementError(
                                ErrorCode.ElementProcessingFailed,
                                "Failed to process elements",
                                null,
                                null,
                                ex,
                                $"Root JSON processing");
                            message = "Failed to process elements: " + ex.Message;
                            transaction.RollBack();
                            ErrorLogger.ShowErrorDialog(doc);
                            return Result.Failed;
                        }

                        // after processing items, try to connect instances (safe)
                        try
                        {
                            // Runs only after every element is placed, so connectors from all
                            // lines are available. A failure here is logged and the transaction is
                            // still committed.
                            connectorManager.ConnectInstances(allProducts);
                        }
                        catch (Exception ex)
                        {
                            ErrorLogger.LogElementError(
                                ErrorCode.ConnectorMatchingFailed,
                                "Failed to connect instances",
                                null,
                                null,
                                ex,
                                $"Count: {allProducts.Count}");
                        }

                        // Stopped before Commit, so commit time is not counted in the logged
                        // duration.
                        importStopwatch.Stop();
                        transaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogError(
                        ErrorCode.Unknown,
                        "Unexpected error during import",
                        "",
                        ex);
                    // The error is logged and the method still returns Succeeded below. The
                    // collected errors are reported through the dialog in the finally.
                    hasErrors = true;
                }
                finally
                {
                    // On error paths the stopwatch may still be running, so stop it here before
                    // the updaters come back on.
                    if (importStopwatch.IsRunning) importStopwatch.Stop();

                    InstanceUpdater.Register(RevitContext.AddInId);
                    DuctUpdater.Register(RevitContext.AddInId);

                    // show the collected errors
                    if (hasErrors || ErrorLogger.GetErrors().Count > 0)
                    {
                        ErrorLogger.ShowErrorDialog(doc);
                    }
                }

                // Reached after the inner finally, whether or not errors were collected.
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(
                    ErrorCode.Unknown,
                    "Fatal error in Execute",
                    null,
                    null,
                    ex,
                    ex.Message);
                message = "Fatal error: " + ex.Message;
                return Result.Failed;
            }
            finally
            {
                // Log import to usagelog API (runs once after everything is done)
                // Log on success OR failure, but only skip if the user cancelled the file dialog
                if (!wasCancelled)
                {
                    // Stopping an already stopped stopwatch has no effect, so the elapsed time
                    // from the earlier stop is kept.
                    importStopwatch.Stop();
                    try
                    {
                        var errorsList = ErrorLogger.GetErrors();
                        // Stays "[]" if mapping or serializing the errors fails, so the usage call
                        // still gets valid JSON.
                        string errorDetailsJson = "[]";
                        try
                        {
                            var mapped = new List<object>();
                            foreach (var e in errorsList)
                            {
                                mapped.Add(new
                                {
                                    code = e.Code.ToString(),
                                    message = e.Message,
                                    details = e.Details,
                                    sapCode = e.SAPCode,
                                    lineName = e.LineName
                                });
                            }
                            errorDetailsJson = JsonConvert.SerializeObject(mapped);
                        }
                        catch { /* ignore */ }

                        // The usage result is 1 only when no error was flagged or logged.
                        // Otherwise it is 0.
                        int result = (hasErrors || errorsList.Count > 0) ? 0 : 1;

                        // Sends the line count, placed-instance count, whole seconds elapsed, raw
                        // JSON and error details. Any exception is swallowed so logging cannot
                        // change the command result.
                        new Entegrations.Commands.App.UI.UsageCalculater().ImportLog(
                            Entegrations.App.Client_Name,
                            !string.IsNullOrEmpty(jsonProjectName) ? jsonProjectName : Entegrations.Commands.App.UI.ActiveProject.Name,
                            PlugIn_Info.Panel_Name,
                            totalLineCount,
                            allProducts.Count,
                            (int)importStopwatch.Elapsed.TotalSeconds,
                            importedJsonContent,
                            errorsList.Count,
                            errorDetailsJson,
                            Entegrations.App.revitversion,
                            Entegrations.Commands.App.Version.current_version ?? "",
                            result);
                    }
                    catch
                    {
                        // Swallow any logging exceptions to ensure they don't affect the main flow or error dialogs
                    }
                }
            }
        }

        /// <summary>
        /// Treats a value whose default string form uses exponent notation as zero. For example,
        /// 1E-05 prints as "1E-05" and returns 0, while 0.0001 prints as "0.0001" and is returned
        /// unchanged.
        /// </summary>
        private double ModifyLength(double input)
        {
            string inputString = input.ToString();
            if (inputString.Contains("E"))
            {
                return 0;
            }
            else
            {
                return input;
            }
        }

        /// <summary>
        /// Selects the instance and zooms the active view around it. Any failure is ignored so
        /// placement continues.
        /// </summary>
        private void FocusOnFamilyInstance(FamilyInstance familyInstance, double focus_distance)
        {
            try
            {
                // select the item and frame the active view around it
                uidoc.Selection.SetElementIds(new HashSet<ElementId> { familyInstance.Id });
                // ShowElements brings the instance into view first. The zoom below then tightens
                // the framing.
                uidoc.ShowElements(familyInstance.Id);
                uidoc.RefreshActiveView();

                View activeView = uidoc.ActiveView;
                if (activeView != null)
                {
                    BoundingBoxXYZ boundingBox = familyInstance.get_BoundingBox(activeView);
                    if (boundingBox != null)
                    {
                        // focus_distance is in millimetres and 304.8 mm make one foot, Revit's
                        // internal length unit. The 10000 passed by ProcessElement gives about
                        // 32.8 ft of padding on every side.
                        double paddingFeet = focus_distance / 304.8;
                        XYZ expandedMin = boundingBox.Min - new XYZ(paddingFeet, paddingFeet, paddingFeet);
                        XYZ expandedMax = boundingBox.Max + new XYZ(paddingFeet, paddingFeet, paddingFeet);

                        // ZoomAndCenterRectangle is a UIView method, so the open UIView that shows
                        // the active view has to be found first.
                        UIView uiView = uidoc.GetOpenUIViews()
                            .FirstOrDefault(v => v.ViewId == activeView.Id);
                        if (uiView != null)
                        {
                            uiView.ZoomAndCenterRectangle(expandedMin, expandedMax);
                        }
                    }
                    else
                    {
                        // Without a bounding box in this view, there is nothing to pad, so the
                        // view falls back to ZoomToFit.
                        UIView uiView = uidoc.GetOpenUIViews()
                            .FirstOrDefault(v => v.ViewId == activeView.Id);
                        if (uiView != null)
                        {
                            uiView.ZoomToFit();
                        }
                    }

                }
            }
            catch
            {
                // Ignore zoom errors
            }
        }

        /// <summary>
        /// Recursive dispatch over the JSON tree. Arrays and container objects are walked, only
        /// Line objects start placement, and every other token is ignored.
        /// </summary>
        private void ProcessJsonToken(JToken token, JsonSerializer serializer)
        {
            if (token.Type == JTokenType.Object)
            {
                string type = token["type"]?.ToString();

                switch (type)
                {
                    case "Project":
                        // A Project node only contributes its children. Its own values are not
                        // read here.
                        if (token["children"] != null)
                        {
                            foreach (var child in token["children"])
                            {
                                ProcessJsonToken(child, serializer);
                            }
                        }
                        break;

                    case "Line":
                        // Clears the group flag so that a Dry, Cabinet or Oil group met earlier
                        // does not change how this line's first product is rotated.
                        dryOrCabinetControl = false;
                        rootElementData = token.ToObject<ElementJsonDatas>(serializer);

                        // A fresh id per Line lets all instances placed for this line share one
                        // line-id value.
                        lineId = Guid.NewGuid().ToString();
                        totalLineCount++;
                        // The Line itself is handled as the root: isRootElement is true and there
                        // is no parent or connector.
                        ProcessElement(rootElementData, null, null, true);
                        break;

                    case "Dry":
                    // At token level these groups only forward their children. Their own matrix is
                    // not read on this path.
                    case "Cabinet":
                    case "Oil":
                        if (token["children"] != null)
                        {
                            foreach (var child in token["children"])
                            {
                                ProcessJsonToken(child, serializer);
                            }
                        }
                        break;

                    default:
                        break;
                }

                return;
            }

            if (token.Type == JTokenType.Array)
            {
                foreach (var child in token.Children())
                {
                    ProcessJsonToken(child, serializer);
                }
                return;
            }
        }

        /// <summary>
        /// Places one element and recursively its descendants. branchRootValues carries the values
        /// handed down by the parent, and when it is null the line's rootElementValues are used
        /// instead.
        /// </summary>
        private void ProcessElement(ElementJsonDatas elementData, FamilyInstance parentInstance, Connector parentConnector, bool isRootElement, Dictionary<string, object> branchRootValues = null)
        {
            // A new manager on every call still shares the same usedConnectors set, so connector
            // usage persists across the recursion.
            var connectorManager = new Entegrations.EasyBusbarEntegration.Services.ConnectorManager(doc, usedConnectors);
            var transformHelper = new TransformHelper(doc);

            try
            {
                // initialize branchValues
                Dictionary<string, object> branchValues = null;

                if (isRootElement)
                {
                    if (elementData.type == "Line")
                    {
                        rootElementData = elementData;
                        // Built through reflection, so every public property of the line,
                        // including ones added to ElementJsonDatas later, is handed down to its
                        // descendants.
                        rootElementValues = typeof(ElementJsonDatas)
                            .GetProperties()
                            .Where(p => p.Name != "matrixWorld")
                            .ToDictionary(p => p.Name, p => p.GetValue(elementData));

                        List<double> matrixWorld = elementData.matrixWorld;
                        // The world matrix must be a full 4x4 matrix. Otherwise the exception is
                        // caught below and logged as an element failure.
                        if (matrixWorld == null || matrixWorld.Count != 16)
                            throw new ArgumentException("Matrix must have 16 elements.");

                        rotationAxe = elementData.rotationAxe == null ? 0 : elementData.rotationAxe;

                        transform = transformHelper.MatrixToTransform(matrixWorld, elementData);

                        branchValues = new Dictionary<string, object>(rootElementValues);
                    }
                    else
                    {
                        // For a non-Line root with children, its matrix becomes refTransform and
                        // only the first child is processed, itself as a root. Any further
                        // children are not visited.
                        if (elementData.children.Count() > 0)
                        {
                            dryOrCabinetControl = true;
                            List<double> matrixWorld = elementData.matrixWorld;
                            if (matrixWorld == null || matrixWorld.Count != 16)
                                throw new ArgumentException("Matrix must have 16 elements.");

                            refTransform = transformHelper.MatrixToTransform(matrixWorld, elementData);

                            ProcessElement(elementData.children[0], null, null, true, null);
                        }
                        return;
                    }
                }
                // we are not root: see which branch-root values we must use
                else if (branchRootValues != null)
                {
                    // A child starts from the parent's outgoing values, so values adjusted higher
                    // up in the branch carry down.
                    branchValues = new Dictionary<string, object>(branchRootValues);
                }
                else
                {
                    branchValues = new Dictionary<string, object>(rootElementValues);
                }

                // branchValues -> will be used in parameter setting loop (keeps CS_x fixed for this child/ branch)
                // we also create an "incoming" copy for "this element" each time (so color/material can be local)
                var incomingValues = new Dictionary<string, object>(branchValues);
                // Children get outgoingValues. This element gets incomingValues, so changes made
                // for this element alone do not spread unless outgoingValues is rebuilt.
                var outgoingValues = new Dictionary<string, object>(branchValues);

                // Applies only to a module code of "R" followed by a digit and with a SAP code
                // present. "R2" qualifies, while "R" and "RX" do not.
                if (!string.IsNullOrEmpty(elementData.MODUL_KODU) && elementData.SAPCode != null &&
                    elementData.MODUL_KODU.StartsWith("R") && elementData.MODUL_KODU.Length > 1 && char.IsDigit(elementData.MODUL_KODU[1]))
                {
                    // When AddRdValues reports true, the children receive a new dictionary that
                    // ConvertRdValuesToNormalValues fills from this element's incoming values,
                    // instead of the branch copy.
                    if (ModuleCodeConfigHelper.AddRdValues(elementData.SAPCode.Value, incomingValues, branchValues))
                    {
                        outgoingValues = new Dictionary<string, object>();
                        ModuleCodeConfigHelper.ConvertRdValuesToNormalValues(incomingValues, outgoingValues);
                    }
                }

                if (!string.IsNullOrEmpty(elementData.MODUL_KODU))
                {
                    // Keeps only the second '-'-separated part of the conductor type, with its
                    // dash. "A-B" gives "-B", "A-B-C" also gives "-B", and "A" gives "".
                    string ileticiTipi = rootElementData.ILETKEN_CINSI.Split('-').Length > 1
                        ? "-" + rootElementData.ILETKEN_CINSI.Split('-')[1]
                        : "";
                    string ileticiTipiWithLine = "E-LINE " + rootElementData.ANA_URUN_GRUBU + ileticiTipi;
                    // For example, product group "X", conductor type "A-B" and module "M" give
                    // "X-A-B-M". This name and revitName are passed to FamilyLoader.InsertElement.
                    string combName = rootElementData.ANA_URUN_GRUBU + "-" + rootElementData.ILETKEN_CINSI + "-" + elementData.MODUL_KODU;

                    // The .psbar carries the exact family name each element was exported with —
                    // prefer that so the import is a faithful repeat of the export. Fall back to
                    // mapping-table derivation only if the JSON has no ProductName.
                    string revitName = (_preferSavedFamilyName && !string.IsNullOrEmpty(elementData.ProductName))
                        ? elementData.ProductName
                        : mapping.GetRevitName(rootElementData, elementData);
                    // Nothing can be placed without a family name. The error is logged, and the
                    // children are then attached to this element's parent connector as if this
                    // element were not there.
                    if (string.IsNullOrEmpty(revitName))
                    {
                        string elementDataJson;
                        try
                        {
                            // Only the key fields are serialized, to keep the logged details
                            // short. A serialization failure is recorded in their place.
                            var summaryObj = new { type = elementData.type, SAPCode = elementData.SAPCode, MODUL_KODU = elementData.MODUL_KODU, ANA_URUN_GRUBU = rootElementData.ANA_URUN_GRUBU, ILETKEN_CINSI = rootElementData.ILETKEN_CINSI, EK_TIPI = elementData.EK_TIPI, UZUNLUK = elementData.UZUNLUK };
                            elementDataJson = JsonConvert.SerializeObject(summaryObj, Formatting.Indented);
                        }
                        catch (Exception serEx) { elementDataJson = "{\"error\": \"" + serEx.Message + "\"}"; }

                        ErrorLogger.LogElementError(
                            ErrorCode.FamilyLoadFailed,
                            "Revit name could not be determined from JSON data",
                            elementData,
                            null,
                            null,
                            $"CombName: {combName}, Module Code: {elementData.MODUL_KODU}, Element JSON: {elementDataJson}");

                        // Continue processing children with existing symbol
                        if (elementData.children != null && elementData.children.Count > 0)
                        {
                            foreach (var child in elementData.children)
                            {
                                ProcessElement(child, parentInstance, parentConnector, false, outgoingValues);
                            }
                        }
                        return;
                    }

                    FamilySymbol symbol = familyLoader.InsertElement(combName, revitName, "Standard", ileticiTipiWithLine);
                    // An inactive FamilySymbol cannot be used to create an instance, so it is
                    // activated, and the document regenerated, before placement.
                    if (!symbol.IsActive)
                    {
                        symbol.Activate();
                        doc.Regenerate();
                    }

                    // A child is placed directly at its parent connector's origin. A root starts
                    // at the model origin and is moved later by FirstProductMove.
                    XYZ insertPoint = parentConnector != null ? parentConnector.Origin : XYZ.Zero;
                    FamilyInstance instance = doc.Create.NewFamilyInstance(insertPoint, symbol, _zeroLevel, StructuralType.NonStructural);
                    doc.Regenerate();

                    // Added before parameters and alignment run, so an instance that later fails
                    // still takes part in ConnectInstances and the usage count.
                    allProducts.Add(instance);
                    FocusOnFamilyInstance(instance, 10000);

                    // set parameters
                    SetParameters(incomingValues, elementData, instance, unitType.UnitFactor);
                    doc.Regenerate();

                    // adjust transform if needed
                    var refparameter = instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    // The comments parameter is read after SetParameters and a regenerate, so a
                    // "RotationAdjusted" marker set by the parameter rules is seen here.
                    string filteredValues = refparameter?.AsString() ?? "";
                    bool rotationAdjusted = filteredValues.Contains("RotationAdjusted");
                    if (rotationAdjusted)
                    {
                        // Flips the transform shared by the whole line, so every later element of
                        // this line sees the flipped X axis, and a second flagged element flips it
                        // back.
                        transform.BasisX = transform.BasisX.Negate();
                    }

                    ConnectorSet connectors = instance.MEPModel.ConnectorManager.Connectors;
                    // Picks the connector of this instance that joins the parent. A null result
                    // throws, which the catch below logs before it carries on with the children.
                    Connector connector = connectorManager.GetUnusedConnector(connectors, GeometryProcessor.ElbowFaceDirectionValues(instance), parentConnector);
                    if (connector == null)
                        throw new InvalidOperationException("Failed to get the next connector.");
                    doc.Regenerate();

                    // Only a root has no parent connector, so only the root is positioned by the
                    // world transform. Every later element is positioned by its parent connector.
                    if (parentConnector == null)
                    {
                        // root
                        Connector otherConnector = connectorManager.FindOtherConnector(instance, connector);
                        transformHelper.FirstProductMove(instance, transform, otherConnector);
                        doc.Regenerate();

                        // When the family's Ref value differs from the JSON module code,
                        // NeutralInside is toggled: 1 becomes 0, and any other value becomes 1.
                        if (elementData.MODUL_KODU != instance.LookupParameter(ParameterNames.Ref).AsString())
                        {
                            Parameter neutralInside = instance.LookupParameter(ParameterNames.NeutralInside);
                            int newValue = neutralInside.AsInteger().Equals(1) ? 0 : 1;
                            neutralInside.Set(newValue);
                        }
                        doc.Regenerate();
                        // Rotation runs after the move and the NeutralInside toggle. When
                        // dryOrCabinetControl is set, refTransform from the group is also taken
                        // into account.
                        transformHelper.FirstProductRotation(instance, transform, refTransform, otherConnector, elementData, rotationAxe, dryOrCabinetControl);
                        doc.Regenerate();
                    }

                    // isRootElement is checked along with parentConnector, so a root never goes
                    // through connector matching.
                    if (!isRootElement && parentConnector != null)
                    {
                        try
                        {
                            // move by connecting
                            XYZ translation = parentConnector.Origin - connector.Origin;
                            // Moves shorter than the application's short-curve tolerance are
                            // skipped as negligible.
                            if (translation.GetLength() > doc.Application.ShortCurveTolerance)
                            {
                                ElementTransformUtils.MoveElement(doc, instance.Id, translation);
                            }

                            // RotateInstanceToMatchConnector returns the connector that is
                            // actually joined after rotation, and that one is marked used below.
                            // Failures are logged without stopping placement.
                            connector = transformHelper.RotateInstanceToMatchConnector(instance, parentConnector, connector, elementData.MODUL_KODU);
                            doc.Regenerate();
                        }
                        catch (Exception ex)
                        {
                            ErrorLogger.LogElementError(
                                ErrorCode.TransformationFailed,
                                "Failed to align child element with parent",
                                elementData,
                                rootElementData,
                                ex,
                                $"Module Code: {elementData.MODUL_KODU}, Element ID: {instance.Id.IntegerValue}");
                        }
                    }

                    doc.Regenerate();
                    uiapp.ActiveUIDocument.RefreshActiveView();
                    // Both ends of the joint are marked used, so neither can be picked again,
                    // whether by the remaining-connector search below or by later elements.
                    connectorManager.MarkConnectorAsUsed(connector);
                    if (parentConnector != null)
                        connectorManager.MarkConnectorAsUsed(parentConnector);

                    // With the joined connectors marked used, this search returns a different free
                    // connector, which the plain children chain onto.
                    Connector remainingConnector = connectorManager.GetUnusedConnector(connectors, GeometryProcessor.ElbowFaceDirectionValues(instance), parentConnector);
                    if (remainingConnector == null)
                        throw new InvalidOperationException("Failed to get the remaining connector.");

                    // T modules take at most two children, placed on fixed connector ids. Any
                    // further children are not placed, and a connector id that is not found skips
                    // its child.
                    if (elementData.children != null && elementData.children.Count > 0 && tModules.Contains(elementData.MODUL_KODU))
                    {
                        // T modules: the first and second child go on the branch connectors chosen by the connected port
                        if (elementData.MODUL_KODU == "TO")
                        {
                            if (elementData.children.Count > 0)
                            {
                                // For TO the ids are fixed no matter which connector joined the
                                // parent: the first child goes on 1 and the second on 2.
                                var nrc = connectorManager.FindConnectorById(connectors, 1);
                                if (nrc != null) ProcessElement(elementData.children[0], instance, nrc, false, outgoingValues);
                            }
                            if (elementData.children.Count > 1)
                            {
                                var nrc = connectorManager.FindConnectorById(connectors, 2);
                                if (nrc != null) ProcessElement(elementData.children[1], instance, nrc, false, outgoingValues);
                            }
                        }
                        else if (elementData.MODUL_KODU == "TYL" || elementData.MODUL_KODU == "TYR")
                        {
                            // For TYL and TYR the ids depend on the joined connector: 1 leads to
                            // (3, 2), 2 to (1, 3), and 3 to (2, 1) for the first and second child.
                            if (connector.Id == 1)
                            {
                                if (elementData.children.Count > 0)
                                {
                                    var nrc = connectorManager.FindConnectorById(connectors, 3);
                                    if (nrc != null) ProcessElement(elementData.children[0], instance, nrc, false, outgoingValues);
                                }
                                if (elementData.children.Count > 1)
                                {
                                    var nrc = connectorManager.FindConnectorById(connectors, 2);
                                    if (nrc != null) ProcessElement(elementData.children[1], instance, nrc, false, outgoingValues);
                                }
                            }
                            else if (connector.Id == 2)
                            {
                                if (elementData.children.Count > 0)
                                {
                                    var nrc = connectorManager.FindConnectorById(connectors, 1);
                                    if (nrc != null) ProcessElement(elementData.children[0], instance, nrc, false, outgoingValues);
                                }
                                if (elementData.children.Count > 1)
                                {
                                    var nrc = connectorManager.FindConnectorById(connectors, 3);
                                    if (nrc != null) ProcessElement(elementData.children[1], instance, nrc, false, outgoingValues);
                                }
                            }
                            else if (connector.Id == 3)
                            {
                                if (elementData.children.Count > 0)
                                {
                                    var nrc = connectorManager.FindConnectorById(connectors, 2);
                                    if (nrc != null) ProcessElement(elementData.children[0], instance, nrc, false, outgoingValues);
                                }
                                if (elementData.children.Count > 1)
                                {
                                    var nrc = connectorManager.FindConnectorById(connectors, 1);
                                    if (nrc != null) ProcessElement(elementData.children[1], instance, nrc, false, outgoingValues);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Every child is placed on the same remainingConnector, so each one starts
                        // from this element's single free end.
                        if (elementData.children != null)
                        {
                            foreach (var child in elementData.children)
                            {
                                // pass outgoingValues so color/material propagate to the whole group
                                ProcessElement(child, instance, remainingConnector, false, outgoingValues);
                            }
                        }
                    }
                }
                else
                {
                    // An element with no module code is not placed. Its children attach to this
                    // element's parent connector and receive its outgoing values.
                    if (elementData.children != null && elementData.children.Any())
                    {
                        foreach (var child in elementData.children)
                        {
                            ProcessElement(child, parentInstance, parentConnector, false, outgoingValues);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The instance created before the failure, if any, stays in the model. Its
                // children are still attempted against the parent, using the line's root values.
                ErrorLogger.LogElementError(
                    ErrorCode.ElementProcessingFailed,
                    "Failed to process element",
                    elementData,
                    rootElementData,
                    ex,
                    $"Module Code: {elementData.MODUL_KODU}, Is Root: {isRootElement}");

                // Continue with children if available
                if (elementData.children != null && elementData.children.Count > 0)
                {
                    foreach (var child in elementData.children)
                    {
                        try
                        {
                            // Children here get rootElementValues instead of branch values, and
                            // each one's failure is swallowed so a bad subtree cannot stop its
                            // siblings.
                            ProcessElement(child, parentInstance, parentConnector, false, rootElementValues);
                        }
                        catch { /* prevent error loops */ }
                    }
                }
            }
        }

        /// <summary>
        /// Sets an element's Revit parameters from the branch values merged with the item's own. A
        /// mapping rule is tried first for each property, and direct assignment is used only when
        /// no rule applies.
        /// </summary>
        public void SetParameters(Dictionary<string, object> rootValues, ElementJsonDatas item, Element element, double unitFactor)
        {
            // A new ParameterMapping is built on each call and used for both the name lookup and
            // the rules.
            var _parameterManager = new ParameterMapping();
            try
            {

                // Merge root values with current item (merging creates a full element with root params + item's own params)

                var mergedElementData = MergeElementJsonDatas(rootValues, item);

                // Use merged object for rules (merged contains Color / Material etc from element if present)
                foreach (var prop in typeof(ElementJsonDatas).GetProperties())
                {
                    string excelColumnName = prop.Name;
                    object value = prop.GetValue(mergedElementData);

                    // Null properties are skipped, so a value missing from both the branch and the
                    // item leaves the existing Revit parameter as it is.
                    if (value == null)
                        continue;

                    // Getting the Revit parameter name from the mapping
                    string parameterName = _parameterManager.GetRevitName(excelColumnName);

                    // Properties with no mapped Revit parameter name are skipped before any rule
                    // is tried.
                    if (string.IsNullOrEmpty(parameterName))
                        continue;

                    // Check rules for all elements using merged data
                    bool ruleApplied = _parameterManager.ApplyRules(element, excelColumnName, value, unitFactor, mergedElementData, doc);

                    // Direct assignment if no rule applied
                    if (!ruleApplied)
                    {
                        // Direct assignment converts the value with unitFactor. The line id is
                        // written along with it, so an element whose mapped values are all handled
                        // by rules does not get its line id here.
                        ParameterHelper.SetParameterValue(element, parameterName, value, unitFactor);
                        
                        // set the line id of the element
                        element.LookupParameter(ParameterNames.LineId)?.Set(lineId);
                    }
                }
            }
            catch (Exception ex)
            {
                // One exception ends the loop, so the properties after the failing one are not
                // set. It is logged once with the element id.
                ErrorLogger.LogElementError(
                    ErrorCode.ParameterValueSetFailed,
                    "Failed to set parameters",
                    item,
                    rootElementData,
                    ex,
                    $"Element ID: {element.Id.IntegerValue}");
            }
        }

        /// <summary>
        /// Builds a new ElementJsonDatas from the root values first and then the item's non-null
        /// properties. For example, root colour "A" with item colour null stays "A", but item
        /// colour "B" gives "B".
        /// </summary>
        private ElementJsonDatas MergeElementJsonDatas(Dictionary<string, object> rootValues, ElementJsonDatas item)
        {
            var mergedElementData = new ElementJsonDatas();

            try
            {
                // Apply branch root values FIRST (CS_A_1, CS_A_2, etc. for this branch position)
                foreach (var kvp in rootValues)
                {
                    // Keys come from ElementJsonDatas property names, so each one normally
                    // resolves back to a property. Unknown or read-only keys are skipped.
                    PropertyInfo targetProp = typeof(ElementJsonDatas).GetProperty(kvp.Key);
                    if (targetProp != null && targetProp.CanWrite)
                    {
                        targetProp.SetValue(mergedElementData, kvp.Value);
                    }
                }

                // Apply item values ON TOP - item overrides root values
                foreach (var prop in typeof(ElementJsonDatas).GetProperties())
                {
                    // A non-nullable value-type property is never null once boxed, so the item's
                    // value, even a default, always replaces the root's.
                    object value = prop.GetValue(item);
                    if (value != null && prop.CanWrite)
                    {
                        prop.SetValue(mergedElementData, value);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogElementError(
                    ErrorCode.ElementProcessingFailed,
                    "Failed to merge element data",
                    item,
                    rootElementData,
                    ex,
                    $"Error merging root values with item values");
            }

            // After a failure the partly merged object is still returned, so SetParameters works
            // with whatever was copied before the error.
            return mergedElementData;
        }
    }
}
