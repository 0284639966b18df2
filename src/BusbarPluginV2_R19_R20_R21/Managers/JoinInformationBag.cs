using Autodesk.Revit.DB;
using System.Collections.Generic;


namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// Plain holder with no defaults; every property, including both lists, stays null until a
    /// caller assigns it.
    /// </summary>
    public class JoinInformationBag
    {
        public Element NewDuct { get; set; } // 조인 시 새로 생긴 덕트
        public BusbarDirectionInfoBag FirstElement { get; set; } // 조인 시 엔드포인트가 맞닿아 있는 old elemnet
        public BusbarDirectionInfoBag LastElement { get; set; } // 조인 시 엔드포인트가 맞닿아 있는 old element
        public List<BusbarDirectionInfoBag> PartElements { get; set; } // 조인 시 old-element 사이에 부분적으로 겹쳐있드 partOfolel-element들
        public List<XYZ> EndPointOfNewDuct {  get; set; }

    }
}
