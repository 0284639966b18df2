/*
 * Holds join data: a new element, first and last direction bags, other part elements, and the new
 * element's end points.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace BusbarPluginV2_R27.Managers
{
    public class JoinInformationBag
    {
        public Element NewDuct { get; set; }
        public BusbarDirectionInfoBag FirstElement { get; set; }
        public BusbarDirectionInfoBag LastElement { get; set; }

        public List<BusbarDirectionInfoBag> PartElements { get; set; }
        public List<XYZ> EndPointOfNewDuct { get; set; }
    }
}
