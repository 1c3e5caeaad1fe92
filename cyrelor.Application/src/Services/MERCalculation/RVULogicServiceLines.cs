/*
 * Holds plain data for fee calculation with no behaviour. RVULogicServiceLines describes one
 * service line's fee, RVU, add-on flag and units. FeeScheduleData describes one fee schedule row
 * keyed by CPT code, modifier, region, specialty and place of service, with its PAR and non-PAR
 * amounts, RVU, conversion factor and percentile values.
 */
namespace cyrelor.Application.Services.MERCalculation
{
    public class RVULogicServiceLines
    {
        public Guid ServiceLineId { get; set; }
        public decimal FeeAmount { get; set; } = 0;
        public decimal RVU { get; set; }
        public bool IsAddon { get; set; }
        /// <summary>
        /// Units defaults to 1, so a line that sets no units counts once.
        /// </summary>
        public double Units { get; set; } = 1;

    }
    public class FeeScheduleData
    {
        public string CPTCode { get; set; } = string.Empty;
        public string? Modifier { get; set; } = null!;
        public decimal NonPARAmount { get; set; }
        public decimal PARAmount { get; set; }
        public decimal NonParFeeAmount { get; set; }
        public string FeeScheduleType { get; set; }
        public string Region { get; set; }
        public string? ProviderSpecialty { get; set; }
        public decimal RVU { get; set; }
        public decimal ConversionFactor { get; set; }
        public decimal Percentile50 { get; set; }
        public decimal Percentile60 { get; set; }
        public decimal Percentile70 { get; set; }
        public decimal Percentile80 { get; set; }
        public decimal Percentile90 { get; set; }
        public decimal Percentile75 { get; set; }
        public decimal Percentile85 { get; set; }
        public decimal Percentile95 { get; set; }
        public string PlaceOfService { get; set; } = string.Empty;
        public bool IsAddOn { get; set; } = false;
    }

}
