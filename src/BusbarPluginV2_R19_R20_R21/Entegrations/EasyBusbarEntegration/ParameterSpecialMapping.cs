/*
 * Decides whether a parameter may be exported for a Revit element: it looks up a flag parameter
 * name for that parameter in the plugin's integration mappings. Export is allowed when no flag is
 * mapped, or when the element's flag holds 1.
 */
using Autodesk.Revit.DB;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration
{
    public static class ParameterSpecialMapping
    {
        public static string GetSpecialEditionParameter(string sapParameterName)
        {
            var mapping = BusbarPluginV2_R19_R20_R21.Data.PluginDataStore.IntegrationMappings;
            return mapping.TryResolve("EasyBusbar.SpecialEdition." + sapParameterName, out var result) ? result : null;
        }

        public static bool ShouldExportParameter(Element element, string sapParameterName)
        {
            string specialEditionParameter = GetSpecialEditionParameter(sapParameterName);

            if (string.IsNullOrEmpty(specialEditionParameter))
                return true;

            Parameter flagParameter = element.LookupParameter(specialEditionParameter);
            // A missing flag parameter, an unset value or any integer other than 1 blocks export.
            return flagParameter != null && flagParameter.HasValue && flagParameter.AsInteger() == 1;
        }
    }
}
