/*
 * Plain data holder that pairs a diagnostic title and content text with an Ok or Error status.
 */
using SolleTec.Services;
using SolleTec.Localization;
using SolleTec.Controls;

namespace SolleTec.Views
{
    public class DiagnosticResult
    {
        public string Title { get; set; }
        public string Content { get; set; }
        public DiagnosticStatus Status { get; set; }
    }

    public enum DiagnosticStatus
    {
        Ok,
        Error
    }
}
