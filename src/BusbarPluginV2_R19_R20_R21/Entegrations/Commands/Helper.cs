using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.Commands
{
    /// <summary>
    /// EasyBusbar import helpers kept under their old names; the work is done by RevitHelper and
    /// FamilyFileResolver.
    /// </summary>
    public static class Helper
    {
        /// <summary>The loaded symbol of that family and type name, or null.</summary>
        public static FamilySymbol GetSymbol(Document doc, string familyName, string symbolName)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.FamilyName == familyName && s.Name == symbolName);
        }

        public static ConnectorSet GetConnectors(Element element) => RevitHelper.GetConnectorSet(element);

        /// <summary>
        /// 2 when the server file at url is newer than the local zip, 1 when the local zip is
        /// current (or the server can't tell), 0 when there is no local zip.
        /// </summary>
        public static int ModifiedTimeControl(string url, string localZipPath)
        {
            if (!File.Exists(localZipPath)) return 0;
            return FamilyFileResolver.IsStale(localZipPath, new BusbarPluginProduct { FileUrl = url }) ? 2 : 1;
        }

        public static bool IsFamilyExist(Document doc, string familyName)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(Family)).Any(f => f.Name == familyName);
        }
    }

    /// <summary>Connector and distance helpers of the old line model, handed on to RevitHelper.</summary>
    public static class LineProps
    {
        public static System.Collections.Generic.List<Connector> ElementConnectors(Element element) => RevitHelper.GetConnectors(element);

        public static System.Collections.Generic.List<Connector> ElementsEmptyConnectors(Element element) => RevitHelper.GetOpenConnectors(element);

        public static System.Collections.Generic.List<Element> ConnectedElements(Element element) => RevitHelper.GetConnectedElements(element);

        public static double Distance(XYZ first, XYZ second) => RevitHelper.GetDistance(first, second);
    }

    /// <summary>Display length units per internal foot; the same as Core.RevitUnitType.</summary>
    public class UnitType : Core.RevitUnitType
    {
        public UnitType(Document doc) : base(doc) { }
    }

    public static class PlugIn_Info
    {
        public static string Panel_Name => Data.PluginDataStore.CurrentPluginInfo?.PanelName;
    }
}

namespace BusbarPluginV2_R19_R20_R21.Entegrations.Commands.App
{
    public static class Version
    {
        public static string current_version => Services.VersionService.CurrentVersion;
    }
}

namespace BusbarPluginV2_R19_R20_R21.Entegrations.Commands.App.UI
{
    /// <summary>The family symbol last resolved by the EasyBusbar family loader.</summary>
    public static class ElbowElements
    {
        // A field, because the loader passes it as an out argument.
        public static FamilySymbol family;

        public static void ClearAll() => family = null;
    }

    public class UsageCalculater
    {
        /// <summary>Logs an EasyBusbar import as a project usage record; client and panel are not sent.</summary>
        public void ImportLog(string client, string project, string panel, int lines, int products, int seconds,
            string json, int errorCount, string errorJson, string revitVersion, string pluginVersion, int result)
        {
            Services.UsageLogService.LogProject(project, lines, products, seconds, json, errorCount, errorJson,
                revitVersion, pluginVersion, result == 1);
        }
    }

    public static class ActiveProject
    {
        public static string Name => Core.ActiveProjectContext.ActiveProjectName;
    }
}
