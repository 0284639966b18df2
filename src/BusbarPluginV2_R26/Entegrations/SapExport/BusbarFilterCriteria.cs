/*
 * Plain holder for busbar filter values; RequiredParameterNames stays null until a list is
 * assigned.
 */
using System.Collections.Generic;

namespace BusbarPluginV2_R26.Entegrations.SapExport
{
    public class BusbarFilterCriteria
    {
        public string RequiredSpartValue { get; set; }
        public int RequiredStraightValue { get; set; }
        public List<string> RequiredParameterNames { get; set; }
    }
}
