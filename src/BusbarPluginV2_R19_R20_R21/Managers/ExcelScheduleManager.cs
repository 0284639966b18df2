/*
 * Plain data types describing a bill-of-materials schedule request and its outcome. They cover
 * columns with fallback parameter names, template choices, template fields, the request with sort
 * levels and group keys, and a result with counters and lists of skipped items. Their only
 * behavior is that a template option shows its Label when converted to text.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    public sealed class BomScheduleColumn
    {
        public string Key { get; set; }
        public string Header { get; set; }
        public bool IsCount { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add names without a null check.
        /// </summary>
        public List<string> CandidateParameterNames { get; set; } = new List<string>();
    }

    public sealed class BomScheduleTemplateOption
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public bool IsViewTemplate { get; set; }
        public string CategoryName { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// List controls that display items through ToString will show Label rather than the type
        /// name.
        /// </summary>
        public override string ToString() => Label;
    }

    public sealed class BomTemplateField
    {
        public string Header { get; set; }
        public string ParameterName { get; set; }
        public bool IsCount { get; set; }
    }

    public sealed class BomScheduleRequest
    {
        public string Name { get; set; }
        public ElementId TemplateId { get; set; }
        public bool Itemize { get; set; }
        public bool ReplaceExisting { get; set; }
        public List<BomScheduleColumn> Columns { get; set; } = new List<BomScheduleColumn>();
        public List<KeyValuePair<string, bool>> SortLevels { get; set; } = new List<KeyValuePair<string, bool>>();
        public Dictionary<string, string> GroupKeyByUid { get; set; } = new Dictionary<string, string>();
    }

    public sealed class BomScheduleResult
    {
        public ViewSchedule Schedule { get; set; }
        public int ListedElementCount { get; set; }
        public int ElementsOutsideCategory { get; set; }
        public int ElementsWithoutKey { get; set; }
        public int FilledParameterCopies { get; set; }
        public string TemplateCategoryName { get; set; }
        /// <summary>
        /// Both skipped lists are get-only and start empty, so callers add to them and cannot
        /// replace them.
        /// </summary>
        public List<string> SkippedColumns { get; } = new List<string>();
        public List<string> SkippedSortLevels { get; } = new List<string>();
    }
}
