/*
 * Plain data holder for a duct join: the new duct, its first, last and intermediate busbar
 * records, and its end points.
 */
using Autodesk.Revit.DB;

using System.Collections.Generic;

namespace BusbarPluginV2_R22.Managers
{
    public class JoinInformationBag
    {
        public Element NewDuct { get; set; }

        public BusbarDirectionInfoBag FirstElement { get; set; }

        public BusbarDirectionInfoBag LastElement { get; set; }

        /// <summary>
        /// Null until assigned, since it has no initializer.
        /// </summary>
        public List<BusbarDirectionInfoBag> PartElements { get; set; }

        public List<XYZ> EndPointOfNewDuct { get; set; }
    }
}
