/*
 * Decides whether a mapping rule may be exported for a given element, based on flag parameters on
 * that element.
 */
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport
{
    public static class SapExportRules
    {

        public static bool IsEnabled(Autodesk.Revit.DB.Element element, string ruleKey)
        {
            // These four rule keys are disabled when the element's KXDirection parameter is an
            // integer equal to 2. Any other value, or a missing parameter, leaves the decision to
            // the checks below.
            if (ruleKey == "Mapping.PENCERE_OLCUSU_B" ||
                ruleKey == "Mapping.PENCERE_OLCUSU_A_ARKA" ||
                ruleKey == "Mapping.PENCERE_SAYISI_ARKA" ||
                ruleKey == "Mapping.PENCERE_OLCUSU_B_ARKA")
            {
                var kxParam = element.LookupParameter(ParameterNames.KXDirection);
                if (kxParam != null && kxParam.HasValue &&
                    kxParam.StorageType == Autodesk.Revit.DB.StorageType.Integer &&
                    kxParam.AsInteger() == 2)
                {
                    return false;
                }
            }

            // The four dimension rules are enabled only when their SpecialEdition flag is an
            // integer parameter equal to 1, so a missing flag disables them. Every other rule key
            // is enabled.
            string flagName = null;
            switch (ruleKey)
            {
                case "Mapping.UZUNLUK":
                    flagName = ParameterNames.SpecialEditionA;
                    break;
                case "Mapping.A_OLCUSU":
                    flagName = ParameterNames.SpecialEditionAT;
                    break;
                case "Mapping.B_OLCUSU":
                    flagName = ParameterNames.SpecialEditionBT;
                    break;
                case "Mapping.C_OLCUSU":
                    flagName = ParameterNames.SpecialEditionCT;
                    break;
            }

            if (flagName == null)
            {
                return true;
            }

            var flagParam = element.LookupParameter(flagName);
            return flagParam != null 
                && flagParam.HasValue 
                && flagParam.StorageType == Autodesk.Revit.DB.StorageType.Integer
                && flagParam.AsInteger() == 1;
        }
    }

}
