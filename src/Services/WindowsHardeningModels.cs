/*
 * Plain data holders for a Windows hardening check. Findings describe detected issues as display
 * text, and a result collects the actions applied together with counts of those that succeeded and
 * failed.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolleTec.Services
{
    public sealed class WindowsVulnerabilityFinding
    {
        public string Title { get; set; }
        public string SeverityCode { get; set; }
        public string Severity { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        public string Recommendation { get; set; }
    }

    public sealed class WindowsHardeningResult
    {
        public List<WindowsHardeningAction> Actions { get; set; } = new List<WindowsHardeningAction>();
        /// <summary>
        /// Both counts are recomputed from Actions on every read, so they follow later changes to
        /// the list.
        /// </summary>
        public int SuccessCount => Actions.Count(a => a.Success);
        public int FailedCount => Actions.Count(a => !a.Success);
    }

    public sealed class WindowsHardeningAction
    {
        public string Name { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
