/*
 * Plain settable container with no logic, holding a Revit element, busbar direction entries and
 * points for one join.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace BusbarPluginV2_R23_R24.Managers
{
    public class JoinInformationBag
    {
        public Element NewDuct { get; set; }
        public BusbarDirectionInfoBag FirstElement        { get; set; }
        public BusbarDirectionInfoBag LastElement         { get; set; }
        /// <summary>
        /// Neither list is created here; both stay null until a caller assigns them.
        /// </summary>
        public List<BusbarDirectionInfoBag> PartElements  { get; set; }
        public List<XYZ> EndPointOfNewDuct                { get; set; }
    }
}
