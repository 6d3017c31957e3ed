/*
 * Collects the inputs for a custom scan: one or more folders, a recursion flag and a file-type
 * index, all read through the public properties once the dialog returns true. On load, saved
 * settings choose the file type, fill the size note and offer up to 8 recent folders that still
 * exist. The folder list is an observable collection bound to the list box. Every change to it
 * refreshes the hint, the folder count and the start button, so a scan can only start with at
 * least one folder. Starting puts the chosen folders at the front of the saved recent list before
 * closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Services;

namespace SolleTec.Views
{
    /// <summary>
    /// Custom Scan icin secenekler penceresi.
    /// Taranacak klasorler (birden fazla), alt klasorlerin dahil edilmesi ve
    /// tarama dosya turu buradan secilir; en az bir klasor secilmeden tarama
    /// baslatilamaz.
    /// </summary>
    public partial class CustomScanOptionsWindow : Window
    {
        private readonly ObservableCollection<string> _folders = new ObservableCollection<string>();

        /// <summary>
        /// Each read builds a new list, so changing it does not affect the dialog's folders.
        /// </summary>
        public List<string> SelectedFolders => _folders.ToList();
        public bool Recursive => chkRecursive.IsChecked == true;
        /// <summary>
        /// The index follows the order used on load: 0 for the default, 1 for "Executable" and 2
        /// for "Document".
        /// </summary>
        public int ScanTypeFilter => cmbFileType.SelectedIndex;

        public CustomScanOptionsWindow()
        {
            InitializeComponent();
            FoldersListBox.ItemsSource = _folders;
            // Add and remove both raise this event, which keeps the hint, count and start button
            // current without separate calls.
            _folders.CollectionChanged += (s, e) => UpdateFolderUiState();
            Loaded += CustomScanOptionsWindow_Loaded;
        }

        private void CustomScanOptionsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var settings = SettingsManager.Load();
                // Any other stored value, including null, selects index 0.
                cmbFileType.SelectedIndex = settings.ScanFileType == "Executable" ? 1
                                         : settings.ScanFileType == "Document" ? 2 : 0;

                lblSizeInfo.Text = settings.SkipLargeFilesEnabled
                    ? Localizer.Format("CustomScanOptionsSizeInfoSkip", settings.SkipFileSizeMB)
                    : Localizer.Get("CustomScanOptionsSizeInfoNone");

                // Son kullanilan klasorler (en yeniden eskiye, en fazla 8).
                var recents = (settings.RecentCustomScanFolders ?? new List<string>())
                    .Where(p => !string.IsNullOrWhiteSpace(p) && Directory.Exists(p))
                    .Take(8)
                    .ToList();
                // When no recent folder passes the filter, the panel's visibility is left as it
                // is.
                if (recents.Count > 0)
                {
                    RecentFoldersItemsControl.ItemsSource = recents;
                    RecentFoldersPanel.Visibility = Visibility.Visible;
                }

                // Needed because no collection change has fired yet, so the empty hint and the
                // disabled start button would otherwise not be set.
                UpdateFolderUiState();
            }
            catch (Exception ex)
            {
                // An error here skips the remaining load steps, but the window stays open and
                // usable.
                LoggingService.LogError("CustomScanOptionsWindow yuklenirken hata", nameof(CustomScanOptionsWindow), ex);
            }
        }

        // ---- Klasorler ----

        private void UpdateFolderUiState()
        {
            EmptyFoldersHint.Visibility = _folders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            btnStart.IsEnabled = _folders.Count > 0;
            lblFolderCount.Text = _folders.Count.ToString();
        }

        /// <summary>Klasoru listeye ekler; bossa veya zaten listede varsa (sondaki \ isaretini yok sayarak) sessizce atlar.</summary>
        private void AddFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            // For example, "C:\Data\" and "c:\data" count as the same folder, while the list
            // stores the first path exactly as it was given.
            var normalized = path.TrimEnd('\\', '/');
            if (_folders.Any(f => string.Equals(f.TrimEnd('\\', '/'), normalized, StringComparison.OrdinalIgnoreCase)))
                return;
            _folders.Add(path);
        }

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new FolderBrowseDialog { Owner = this };
            if (dialog.ShowDialog() == true)
                AddFolder(dialog.SelectedPath);
        }

        private void RecentFolder_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is string path)
                AddFolder(path);
        }

        private void RemoveFolder_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string path)
                _folders.Remove(path);
        }

        // ---- Baslat / Iptal ----

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            if (_folders.Count == 0)
                return;
            // Secilen klasorleri basa alarak son 8 ozel tarama klasoru listesini guncelle.
            try
            {
                SettingsManager.Update(settings =>
                {
                    var recents = _folders
                        .Concat(settings.RecentCustomScanFolders ?? new List<string>())
                        .Where(p => !string.IsNullOrWhiteSpace(p))
                        .Select(p => p.TrimEnd('\\', '/').EndsWith(":") ? p.TrimEnd('\\', '/') + "\\" : p.TrimEnd('\\', '/'))
                        .GroupBy(p => p, StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First())
                        .Take(8)
                        .ToList();
                    settings.RecentCustomScanFolders = recents;
                });
            }
            catch (Exception ex)
            {
                // A failed save is only logged, and the dialog still closes with a true result.
                LoggingService.LogDebug("Son kullanilan klasorler kaydedilemedi: " + ex.Message, nameof(CustomScanOptionsWindow));
            }
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                    DragMove();
            }
            catch (InvalidOperationException) { }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Cancel_Click(null, null);
        }
    }
}
