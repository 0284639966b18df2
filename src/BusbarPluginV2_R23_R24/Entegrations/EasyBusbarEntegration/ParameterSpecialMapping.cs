using Autodesk.Revit.DB;
using BusbarPluginV2_R23_R24.Data;

namespace BusbarPluginV2_R23_R24.Entegrations.EasyBusbarEntegration
{
    /// <summary>
    /// SAP code → EasyBusbar parametre ismi eslestirmesini yonetir.
    /// </summary>
    public static class ParameterSpecialMapping
    {
        /// <summary>
        /// EasyBusbar SpecialEdition parametre ismini resolve eder.
        /// "EasyBusbar.SpecialEdition.{ParamName}" anahtarini dener.
        /// </summary>
        public static string GetSpecialEditionParameter(string sapParameterName)
        {
            // Mapping keys carry this prefix; an unmapped name returns null.
            string sapParam = $"EasyBusbar.SpecialEdition.{sapParameterName}";

            if (!PluginDataStore.IntegrationMappings.TryResolve(sapParam, out string easyBusbarParam))
            {
                return null;
            }

            return easyBusbarParam;
        }
        
        /// <summary>
        /// Parametrenin export edilip edilmeyecegine karar verir.
        /// Eslestirme yoksa export et.
        /// EasyBusbar.SpecialEdition.{SAPParamName} = 1 ise export et.
        /// Degilse atla.
        /// </summary>
        public static bool ShouldExportParameter(Element element, string sapParameterName)
        {
            string easyBusbarParam = GetSpecialEditionParameter(sapParameterName);
            // Without a configured flag nothing can suppress the parameter, so export by default.
            if (string.IsNullOrEmpty(easyBusbarParam))
                return true;

            Parameter param = element.LookupParameter(easyBusbarParam);
            
            // Once a flag is mapped, a missing parameter, no value or any integer but 1 skips
            // export.
            return param != null && param.HasValue && param.AsInteger() == 1;
        }
    }
}
