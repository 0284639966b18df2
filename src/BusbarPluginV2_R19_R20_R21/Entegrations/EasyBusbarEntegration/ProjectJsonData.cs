/*
 * Holds one project's type, name, unit and owner, with its element records as the children list.
 */
using System.Collections.Generic;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration
{
    public class ProjectJsonData
    {
        public string type { get; set; }
        public string projectName { get; set; }
        public string unit { get; set; }
        public string owner { get; set; }
        public List<ElementJsonDatas> children { get; set; }
    }
}
