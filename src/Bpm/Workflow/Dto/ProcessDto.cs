/*
 * Carries a process version's fields, but with start and end types as plain ints rather than the
 * ProcessStartType enum used on Process.
 */
namespace Bpm.Workflow.Dto
{
    public class ProcessDto
    {
        public int? TenantId { get; set; }

        public string ProcessGuid { get; set; }

        public string Version { get; set; }

        public string ProcessName { get; set; }

        public string ProcessCode { get; set; }

        public int StartType { get; set; }

        public string StartExpression { get; set; }

        public int EndType { get; set; }

        public string EndExpression { get; set; }

        public string XmlContent { get; set; }
    }
}
