/*
 * Holds the inputs and output of busbar sheet creation: an options object naming the line and its
 * element ids, choosing which views, text labels and schedule to produce, with a title block and a
 * scale and sheet position per view, plus extra existing views to place; and a result carrying the
 * created sheet and a list of warnings. The types carry no logic beyond their defaults.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using BusbarPluginV2_R19_R20_R21.Helpers;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// Only the isometric view is on by default; every other view, the labels and the schedule
    /// start off, and every list starts empty rather than null so callers can add to it directly.
    /// </summary>
    public class BusbarSheetOptions
    {
        public string LineId   { get; set; }
        public string LineName { get; set; }

        public List<ElementId> LineElementIds { get; set; } = new List<ElementId>();

        public bool IsProductionSheet { get; set; }

        public bool CreateIsometricView { get; set; } = true;
        public bool CreateTopView       { get; set; }
        public bool CreateFrontView     { get; set; }
        public bool CreateLeftView      { get; set; }
        public bool CreateRightView     { get; set; }
        public bool CreateIsoTextLabels { get; set; }

        public ElementId TitleBlockTypeId  { get; set; }
        public bool      CreateSchedule         { get; set; }
        public ElementId ScheduleTemplateId     { get; set; }

        public List<string> TextLabelParameterNames { get; set; } = new List<string>();

        public int IsometricScale { get; set; } = 50;
        public int TopScale       { get; set; } = 100;
        public int FrontScale     { get; set; } = 100;
        public int LeftScale      { get; set; } = 100;
        public int RightScale     { get; set; } = 100;

        /// <summary>
        /// Each view has its own X/Y pair; the schedule's pair has no matching scale property.
        /// </summary>
        public double IsoPosX     { get; set; } = 1.7;
        public double IsoPosY     { get; set; } = 1.4;
        public double TopPosX     { get; set; } = 0.4;
        public double TopPosY     { get; set; } = 1.5;
        public double FrontPosX   { get; set; } = 0.4;
        public double FrontPosY   { get; set; } = 0.7;
        public double LeftPosX    { get; set; } = 2.15;
        public double LeftPosY    { get; set; } = 0.7;
        public double RightPosX   { get; set; } = 2.45;
        public double RightPosY   { get; set; } = 0.7;
        public double SchedPosX   { get; set; } = 1.2;
        public double SchedPosY   { get; set; } = 0.45;

        public List<string> ScheduleParameterNames { get; set; } = new List<string>();
        public List<BusbarSheetExtraPlacement> ExtraPlacements { get; set; } = new List<BusbarSheetExtraPlacement>();
    }

    public class BusbarSheetExtraPlacement
    {
        public ElementId ViewId { get; set; }
        public string    Name   { get; set; }
        public double    PosX   { get; set; }
        public double    PosY   { get; set; }
        public int       Scale  { get; set; }
    }

    public class BusbarSheetResult
    {
        public ViewSheet                Sheet    { get; set; }
        /// <summary>
        /// Warnings has only a getter, so the list can be added to but not replaced.
        /// </summary>
        public List<string>             Warnings { get; } = new List<string>();
    }
}
