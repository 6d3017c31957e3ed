/*
 * Each method here ends in Views.CustomMessageBox.Show, so dialogs get one look and a localized
 * title. A default title is looked up through Localizer only when the caller passes null; an empty
 * string is kept as given. The typed helpers (error, warning, info, question, confirmation) fix
 * the button set and icon and pick their own localized title before delegating to the ownerless
 * Show overload.
 */
using System.Windows;

namespace SolleTec.Services
{
    /// <summary>
    /// Merkezi mesaj kutusu servisi - Tüm MessageBox çağrıları bu servis üzerinden geçer
    /// </summary>
    public static class MessageBoxService
    {
        /// <summary>
        /// Shows the dialog without an explicit owner window and returns whatever button result
        /// CustomMessageBox reports.
        /// </summary>
        public static MessageBoxResult Show(string message, string? title = null, 
            MessageBoxButton buttons = MessageBoxButton.OK, 
            MessageBoxImage icon = MessageBoxImage.None)
        {
            string effectiveTitle = title ?? Localization.Localizer.Get("CommonMessageTitle");
            return Views.CustomMessageBox.Show(message, effectiveTitle, buttons, icon);
        }

        /// <summary>
        /// Same as the ownerless overload, but passes owner through; a null owner is forwarded as
        /// is.
        /// </summary>
        public static MessageBoxResult Show(Window? owner, string message, string? title = null,
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None)
        {
            string effectiveTitle = title ?? Localization.Localizer.Get("CommonMessageTitle");
            return Views.CustomMessageBox.Show(owner, message, effectiveTitle, buttons, icon);
        }

        /// <summary>
        /// Because the error title is substituted here, the CommonMessageTitle fallback inside Show
        /// is never reached from this helper; the warning and info helpers behave the same way.
        /// </summary>
        public static void ShowError(string message, string? title = null)
        {
            Show(message, title ?? Localization.Localizer.Get("CommonErrorTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowWarning(string message, string? title = null)
        {
            Show(message, title ?? Localization.Localizer.Get("CommonWarningTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void ShowInfo(string message, string? title = null)
        {
            Show(message, title ?? Localization.Localizer.Get("CommonInfoTitle"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Returns the raw Yes/No result, so a caller must compare it itself; ShowConfirmation
        /// below does that comparison.
        /// </summary>
        public static MessageBoxResult ShowQuestion(string message, string? title = null)
        {
            return Show(message, title ?? Localization.Localizer.Get("CommonQuestionTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        public static bool ShowConfirmation(string message, string? title = null)
        {
            var result = Show(message, title ?? Localization.Localizer.Get("CommonConfirmTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Only an explicit Yes gives true; No or any other result from the dialog gives false.
            return result == MessageBoxResult.Yes;
        }
    }
}
