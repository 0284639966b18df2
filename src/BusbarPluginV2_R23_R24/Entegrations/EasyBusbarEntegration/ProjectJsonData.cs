/*
 * Plain settable container for a project's type, name, unit and owner, plus its child element
 * records.
 */
using System.Collections.Generic;

namespace BusbarPluginV2_R23_R24.Entegrations.EasyBusbarEntegration
{
    public class ProjectJsonData
    {
        public string type { get; set; }
        public string projectName { get; set; }
        public string unit { get; set; }
        public string owner { get; set; }
        /// <summary>
        /// Starts null; nothing here creates the list, so callers must assign it.
        /// </summary>
        public List<ElementJsonDatas> children { get; set; }
    }
}
