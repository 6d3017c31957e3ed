/*
 * Turns a JSON scan report into a modal summary dialog. ShowResult builds the window, fills it
 * through Populate and then shows it. Populate reads the counts, the remnant flag and each note
 * into NoteItem rows. It then picks one banner through SetBanner. Bad or empty input does not
 * throw; it sets the error banner instead.
 */
using SolleTec.Localization;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace SolleTec.Views
{
    public partial class RansomScanResultWindow : Window
    {
        /// <summary>
        /// Private, so instances come only from ShowResult; the minimize button is hidden for this
        /// dialog.
        /// </summary>
        private RansomScanResultWindow()
        {
            InitializeComponent();
            if (WindowControls != null)
                WindowControls.MinimizeButton.Visibility = Visibility.Collapsed;
        }

        public static void ShowResult(string json, Window owner)
        {
            var wnd = new RansomScanResultWindow();
            if (owner != null) wnd.Owner = owner;
            // Populate runs before ShowDialog because ShowDialog blocks until the window closes.
            wnd.Populate(json);
            wnd.ShowDialog();
        }

        private void Populate(string json)
        {
            int scanned = 0, notesOnly = 0, encryptedOnly = 0;
            bool remnant = false, hasError = false;
            var items = new List<NoteItem>();

            try
            {
                // Blank input counts as an error, and all counts stay at zero.
                if (string.IsNullOrWhiteSpace(json)) { hasError = true; }
                else
                {
                    JObject parsed = JObject.Parse(json);
                    if (parsed["error"] != null) hasError = true;
                    // A missing key yields a null nullable cast, so absent fields fall back to 0
                    // or false.
                    scanned = (int?)parsed["files_scanned"] ?? 0;
                    notesOnly = (int?)parsed["notes_found"] ?? 0;
                    encryptedOnly = (int?)parsed["encrypted_files_found"] ?? 0;
                    remnant = (bool?)parsed["remnant_detected"] ?? false;

                    if (parsed["notes"] is JArray notesArr)
                    {
                        foreach (JToken note in notesArr)
                        {
                            string illshayRows = "";
                            if (note["iocs"] is JArray iocsArr)
                            {
                                var rows = new List<string>();
                                foreach (JToken ioc in iocsArr)
                                    rows.Add(((string)ioc["type"]) + ": " + ((string)ioc["value"]));
                                // Two IOCs become one line, for example "type: value   •   type:
                                // value"; a note without an iocs array gets an empty string.
                                illshayRows = string.Join("   •   ", rows);
                            }

                            // A note without a family shows "generic", and one without a score
                            // shows 0.
                            items.Add(new NoteItem
                            {
                                Path = (string)note["path"],
                                Meta = Localizer.Format("RansomScanResultNoteMetaFormat", (string)note["family"] ?? "generic", (int?)note["score"] ?? 0),
                                Iocs = illshayRows,
                            });
                        }
                    }
                }
            }
            catch
            {
                // Any parse or cast failure lands here, and the counts and items read before the
                // failure are still displayed.
                hasError = true;
            }

            // Only the scanned count gets thousands separators, so 12345 shows as 12,345.
            TxtScanned.Text = scanned.ToString("N0");
            TxtNotes.Text = notesOnly.ToString();
            TxtEncrypted.Text = encryptedOnly.ToString();

            // Error outranks remnant, and remnant outranks clean, so a report with both an error
            // and a remnant shows only the error banner.
            if (hasError)
            {
                SetBanner("#FBB01C", "!", Localizer.Get("RansomScanResultErrorTitle"), Localizer.Get("RansomScanResultErrorSub"));
            }
            else if (remnant)
            {
                SetBanner("#DC2626", "⚠", Localizer.Get("RansomScanResultRemnantTitle"), Localizer.Format("RansomScanResultRemnantSubFormat", notesOnly, encryptedOnly));
            }
            else
            {
                SetBanner("#22C55E", "✓", Localizer.Get("RansomScanResultCleanTitle"), Localizer.Format("RansomScanResultCleanSubFormat", scanned.ToString("N0")));
            }

            NotesList.ItemsSource = items;
            // The notes panel stays collapsed when no notes were parsed.
            NotesPanel.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetBanner(string hex, string icon, string title, string sub)
        {
            // One hue drives the whole banner: the icon and title are opaque, the background uses
            // alpha 26 (about 10%), and the border uses alpha 90 (about 35%).
            var color = (Color)ColorConverter.ConvertFromString(hex);
            var brush = new SolidColorBrush(color);
            StatusIcon.Text = icon;
            StatusIcon.Foreground = brush;
            StatusTitle.Text = title;
            StatusTitle.Foreground = brush;
            StatusSub.Text = sub;
            StatusBanner.Background = new SolidColorBrush(Color.FromArgb(26, color.R, color.G, color.B));
            StatusBanner.BorderBrush = new SolidColorBrush(Color.FromArgb(90, color.R, color.G, color.B));
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // Exceptions from DragMove are swallowed so a failed drag cannot crash the dialog.
                try { DragMove(); }
                catch { }
            }
        }

        /// <summary>
        /// Display row bound to NotesList, one per note in the report.
        /// </summary>
        public class NoteItem
        {
            public string Path { get; set; }
            public string Meta { get; set; }
            public string Iocs { get; set; }
        }
    }
}
