/*
 * Per-line outcome record: element count, produced item count, success flag and error text, which
 * GetSummaryReport prints except for the error text.
 */
namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport
{
    /// <summary>
    /// Line işleme detayları
    /// </summary>
    public class LineProcessingDetail
    {
        public string LineId { get; set; }
        public int ElementCount { get; set; }
        public int ProcessedItemCount { get; set; }
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
    }
}
