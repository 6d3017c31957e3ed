/*
 * A modal folder picker that lets the user walk from a list of ready drives down through
 * subfolders and returns the chosen directory in SelectedPath. NavigateTo is the hub: it lists a
 * path's subdirectories on a background task, then refreshes the folder list, breadcrumb, info
 * labels and button states, and records the path in two history stacks. The drive view sits
 * outside the history; ShowMyComputer shows it by clearing _currentPath. The _isNavigating flag is
 * shared by every input handler so that no new navigation starts while a listing is pending.
 * Ok_Click validates whatever the path box holds before closing with a true result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolleTec.Controls;
using SolleTec.Localization;
using SolleTec.Services;

namespace SolleTec.Views
{
    public partial class FolderBrowseDialog : Window
    {
        /// <summary>
        /// Null means the drive view is shown; it is set only after a successful listing in
        /// NavigateTo and cleared only by ShowMyComputer.
        /// </summary>
        private string _currentPath;
        /// <summary>
        /// True from the start of NavigateTo until its finally block, including the awaited
        /// background listing; handlers and button states check it to ignore input meanwhile.
        /// </summary>
        private bool _isNavigating;
        /// <summary>
        /// Assigned only in Ok_Click after the path passes every check; it stays null when the
        /// dialog is cancelled.
        /// </summary>
        public string SelectedPath { get; private set; }
        /// <summary>
        /// Once a folder has been visited, the top entry is the current location, so going back
        /// needs at least two entries.
        /// </summary>
        private readonly Stack<string> _backHistory = new Stack<string>();
        /// <summary>
        /// Cleared whenever a new path is pushed onto the back stack, because forward entries
        /// belong to the branch that was left.
        /// </summary>
        private readonly Stack<string> _forwardHistory = new Stack<string>();

        /// <summary>
        /// This label text also acts as a marker in the path box: Ok and Go treat it like empty
        /// input, and NavigateTo shows the drive view for it.
        /// </summary>
        private string RootLabel => Localizer.Get("FolderBrowseRootLabel");

        public FolderBrowseDialog()
        {
            // Must run before the handlers are attached and before LoadDrives, since both use the
            // named controls it creates.
            InitializeComponent();

            StateChanged += FolderBrowseDialog_StateChanged;
            Loaded += FolderBrowseDialog_Loaded;
            ViewModeCombo.SelectionChanged += ViewModeCombo_SelectionChanged;
            DrivesItemsControl.SelectionChanged += DrivesItemsControl_SelectionChanged;

            LoadDrives();
            UpdateButtonStates();
        }

        /// <summary>
        /// Runs once the window is loaded: the view mode is applied from the combo's current index,
        /// then the initial drive view is shown.
        /// </summary>
        private void FolderBrowseDialog_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyViewMode(ViewModeCombo.SelectedIndex);
            ShowMyComputer();
        }

        private void FolderBrowseDialog_StateChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// DragMove throws InvalidOperationException when the left button is no longer down by the
        /// time it runs, so that case is swallowed.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            }
            catch (System.InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Escape cancels, and plain Enter and Backspace map to Go and Up; Enter and Backspace with
        /// any modifier held are left alone.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Cancel_Click(null, null);
                return;
            }

            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
            {
                Go_Click(null, null);
                return;
            }

            if (e.Key == Key.Back && Keyboard.Modifiers == ModifierKeys.None)
            {
                Up_Click(null, null);
            }
        }

        /// <summary>
        /// Marking the event handled keeps Enter from bubbling on to a window-level KeyDown
        /// handler, which would otherwise run Go a second time.
        /// </summary>
        private void PathTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Go_Click(null, null);
                e.Handled = true;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The path box is used rather than _currentPath, so a subfolder picked in the list
                // (which copies its path here) wins over the folder being viewed.
                var pathToSelect = PathTextBox.Text.Trim();

                if (string.IsNullOrEmpty(pathToSelect) || pathToSelect == RootLabel)
                {
                    MessageBoxService.ShowWarning(
                        Localizer.Get("FolderBrowseSelectFolderMessage"),
                        Localizer.Get("FolderBrowseNoFolderTitle"));
                    return;
                }

                if (!Directory.Exists(pathToSelect))
                {
                    MessageBoxService.ShowError(
                        Localizer.Format("FolderBrowseInvalidPathMessage", pathToSelect),
                        Localizer.Get("FolderBrowseInvalidPathTitle"));
                    return;
                }

                try
                {
                    // The listing is only a readability probe; its result is discarded, and a
                    // denied directory is rejected before it can be returned.
                    Directory.GetDirectories(pathToSelect);
                }
                catch (System.UnauthorizedAccessException)
                {
                    MessageBoxService.ShowError(
                        Localizer.Format("FolderBrowseAccessDeniedMessage", pathToSelect),
                        Localizer.Get("FolderBrowseAccessDeniedTitle"));
                    return;
                }
                catch (Exception ex)
                {
                    MessageBoxService.ShowError(
                        Localizer.Format("FolderBrowseAccessErrorMessage", ex.Message),
                        Localizer.Get("FolderBrowseAccessErrorTitle"));
                    return;
                }

                SelectedPath = pathToSelect;
                // Setting DialogResult closes a window shown with ShowDialog; anything thrown
                // along the way reaches the outer catch and is logged and shown.
                DialogResult = true;

                LoggingService.LogUserAction($"Folder selected: {pathToSelect}", "FolderBrowseDialog");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error in Ok_Click", "FolderBrowseDialog", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("FolderBrowseErrorMessageFormat", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // SelectedPath is left untouched, so a cancelled dialog reports null.
            DialogResult = false;
        }

        /// <summary>
        /// Example: with back [C:\, C:\A, C:\A\B], B is moved to the forward stack and C:\A, the
        /// new top, is loaded without being pushed again.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (_backHistory.Count > 1 && !_isNavigating)
            {
                var current = _backHistory.Pop();
                _forwardHistory.Push(current);
                NavigateTo(_backHistory.Peek(), false);
            }
        }

        /// <summary>
        /// The popped path goes back onto the back stack as the new current entry; false keeps
        /// NavigateTo from pushing it a second time and clearing the forward stack.
        /// </summary>
        private void Forward_Click(object sender, RoutedEventArgs e)
        {
            if (_forwardHistory.Count > 0 && !_isNavigating)
            {
                var forward = _forwardHistory.Pop();
                _backHistory.Push(forward);
                NavigateTo(forward, false);
            }
        }

        /// <summary>
        /// Example: from C:\A\B this loads C:\A. At a drive root GetParent gives null, so for a
        /// ready drive the root itself is reloaded; the history is not grown because it matches the
        /// top entry.
        /// </summary>
        private void Up_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPath != null && !_isNavigating)
            {
                try

                {
                    var parentDir = Directory.GetParent(_currentPath);
                    if (parentDir != null && parentDir.Exists)
                    {
                        NavigateTo(parentDir.FullName, true);
                    }
                    else
                    {
                        // Don't allow going above drive root
                        var drive = new DriveInfo(_currentPath);
                        if (drive.IsReady)
                        {
                            NavigateTo(drive.RootDirectory.FullName, true);
                        }
                        else
                        {
                            // Already at root, show "My Computer"
                            ShowMyComputer();
                        }
                    }
                }
                catch
                {
                    // If any error, go to "My Computer"
                    ShowMyComputer();
                }
            }
            else
            {
                // With no current folder there is nothing above, so the drive view is simply
                // refreshed.
                ShowMyComputer();
            }
        }

        /// <summary>
        /// Typed text is loaded as given; empty input or the drive-view label does nothing.
        /// </summary>
        private void Go_Click(object sender, RoutedEventArgs e)
        {
            var path = PathTextBox.Text.Trim();

            if (!string.IsNullOrEmpty(path) && path != RootLabel)
            {
                NavigateTo(path, true);
            }
        }

        /// <summary>
        /// Does not touch either history stack, so Back from the drive view returns to the entry
        /// below the last folder visited, not to that folder.
        /// </summary>
        private void ShowMyComputer()
        {
            _currentPath = null;

            PathTextBox.Text = RootLabel;
            FolderListView.ItemsSource = null;

            EmptyStatePanel.Visibility = Visibility.Collapsed;
            DrivesSection.Visibility = Visibility.Visible;

            UpdateBreadcrumb();
            UpdateFolderInfo();
            UpdateButtonStates();

            lblStatus.Text = Localizer.Get("FolderBrowseStatusSelectDrive");
            lblSelectedPath.Text = "";
        }

        /// <summary>
        /// Runs only from the constructor, so the list shows the drives that were ready when the
        /// dialog opened, as root paths such as C:\.
        /// </summary>
        private void LoadDrives()
        {
            try
            {
                var drives = DriveInfo.GetDrives()
                    .Where(d => d.IsReady)
                    .Select(d => d.RootDirectory.FullName)
                    .ToList();

                DrivesItemsControl.ItemsSource = drives;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error loading drives", "FolderBrowseDialog", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("FolderBrowseLoadDrivesErrorMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// Clearing the selection lets the same drive be picked again; the SelectionChanged raised
        /// by clearing it has no string item and so does nothing.
        /// </summary>
        private void DrivesItemsControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DrivesItemsControl.SelectedItem is string driveLetter && !_isNavigating)
            {
                NavigateTo(driveLetter, true);
                DrivesItemsControl.SelectedItem = null;
            }
        }

        /// <summary>
        /// A double-click opens the selected folder and adds it to the history.
        /// </summary>
        private void FolderListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (FolderListView.SelectedItem is FolderInfo folder && !_isNavigating)
            {
                NavigateTo(folder.Path, true);
            }
        }

        /// <summary>
        /// A single selection only copies the folder's path into the path box and label so Ok will
        /// return it; with nothing selected, both fall back to the folder being viewed.
        /// </summary>
        private void FolderListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FolderListView.SelectedItem is FolderInfo folder)
            {
                lblSelectedPath.Text = folder.Path;
                PathTextBox.Text = folder.Path;
                btnOk.IsEnabled = true;
            }
            else if (_currentPath != null)
            {
                lblSelectedPath.Text = _currentPath;
                PathTextBox.Text = _currentPath;
                btnOk.IsEnabled = true;
            }
        }

        /// <summary>
        /// async void: the flag is set before the first await, so a second call arriving while the
        /// listing runs returns at once. Paths are stored exactly as given, so "C:\A" and "C:\A\"
        /// count as different history entries.
        /// </summary>
        private async void NavigateTo(string path, bool addToHistory = true)
        {
            if (_isNavigating) return;
            _isNavigating = true;
            lblStatus.Text = Localizer.Get("Loading");

            try
            {
                // This return still passes through finally, which clears the flag and refreshes
                // the buttons.
                if (string.IsNullOrEmpty(path) || path == RootLabel)
                {
                    ShowMyComputer();
                    return;
                }

                // Listing runs off the UI thread so a slow drive does not freeze the window;
                // exceptions thrown inside resurface at the await and reach the catches below.
                // Folders are sorted by Name with the default string comparer.
                var folders = await System.Threading.Tasks.Task.Run(() =>
                {
                    if (!Directory.Exists(path))
                    {
                        return null;
                    }
                    return Directory.GetDirectories(path)
                        .Select(d => new FolderInfo(d))
                        .OrderBy(f => f.Name)
                        .ToList();
                });

                // A missing path leaves the previous list, _currentPath and history unchanged.
                if (folders == null)
                {
                    MessageBoxService.ShowError(
                        Localizer.Format("FolderBrowsePathNotFoundMessage", path),
                        Localizer.Get("FolderBrowsePathNotFoundTitle"));
                    _isNavigating = false;
                    return;
                }

                FolderListView.ItemsSource = folders;
                _currentPath = path;
                PathTextBox.Text = path;
                DrivesSection.Visibility = Visibility.Collapsed;

                // An empty folder swaps the list for the empty-state panel, so the Visibility of
                // both must be set on every load.
                if (folders.Count == 0)
                {
                    EmptyStatePanel.Visibility = Visibility.Visible;
                    FolderListView.Visibility = Visibility.Collapsed;
                }
                else
                {
                    EmptyStatePanel.Visibility = Visibility.Collapsed;
                    FolderListView.Visibility = Visibility.Visible;
                }

                if (addToHistory)
                {
                    // Example: with back [C:\, C:\A] and forward [C:\A\B], opening C:\X pushes it
                    // and clears forward; reloading C:\A, which is already the top, changes
                    // nothing.
                    if (_backHistory.Count == 0 || _backHistory.Peek() != path)
                    {
                        _backHistory.Push(path);
                        _forwardHistory.Clear();
                    }
                }

                UpdateBreadcrumb();
                UpdateFolderInfo();
                // The flag is still true here, so this call disables navigation; the call in
                // finally restores the real states.
                UpdateButtonStates();

                lblStatus.Text = GetLoadedFolderStatus(folders.Count);
                lblSelectedPath.Text = path;
                PathTextBox.Text = path;
                // Set after UpdateButtonStates, which disabled Ok because the flag was still true.
                btnOk.IsEnabled = true;

                LoggingService.LogDebug($"Navigated to: {path}", "FolderBrowseDialog");
            }
            catch (UnauthorizedAccessException)
            {
                // Access errors from the listing leave the previous view in place, with only the
                // status text changed.
                MessageBoxService.ShowError(
                    Localizer.Format("FolderBrowseAccessDeniedMessage", path),
                    Localizer.Get("FolderBrowseAccessDeniedTitle"));
                lblStatus.Text = Localizer.Get("FolderBrowseStatusAccessDenied");
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Error navigating to {path}", "FolderBrowseDialog", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("FolderBrowseAccessErrorMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
                lblStatus.Text = Localizer.Get("FolderBrowseStatusErrorLoading");
            }
            finally
            {
                // Clearing the flag before recomputing the button states is what re-enables Back,
                // Forward, Up and Ok after every outcome.
                _isNavigating = false;
                UpdateButtonStates();
            }
        }

        /// <summary>
        /// Rebuilt from scratch from _currentPath. The drive-view button always comes first, then
        /// one button per path segment.
        /// </summary>
        private void UpdateBreadcrumb()
        {
            BreadcrumbPanel.Children.Clear();

            if (_currentPath == null)
            {
                var btn = new Button
                {
                    Content = RootLabel,
                    Style = (Style)Resources["BreadcrumbButton"]
                };
                btn.Click += (s, e) => ShowMyComputer();
                BreadcrumbPanel.Children.Add(btn);
            }
            else
            {
                var myComputerBtn = new Button
                {
                    Content = RootLabel,
                    Style = (Style)Resources["BreadcrumbButton"]
                };
                myComputerBtn.Click += (s, e) => ShowMyComputer();
                BreadcrumbPanel.Children.Add(myComputerBtn);

                // Empty parts are dropped, so "C:\Data\Logs" and "C:\Data\Logs\" both give [C:,
                // Data, Logs].
                var segments = _currentPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    .Where(p => !string.IsNullOrEmpty(p)).ToList();

                for (int i = 0; i < segments.Count; i++)
                {
                    var separator = new TextBlock
                    {
                        Text = " > ",
                        Foreground = (System.Windows.Media.Brush)Resources["TextBrush"],
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(4, 0, 4, 0)
                    };
                    BreadcrumbPanel.Children.Add(separator);

                    // Example: segments [C:, Data, Logs] give the button targets "C:\", "C:\Data\"
                    // and "C:\Data\Logs\"; the trailing separator keeps "C:" from being read as a
                    // drive-relative path.
                    var segmentPath = string.Join(Path.DirectorySeparatorChar.ToString(), segments.Take(i + 1));
                    // For drive roots (e.g., "C:"), append directory separator to get "C:\"
                    if (segmentPath.EndsWith(":"))
                    {
                        segmentPath += Path.DirectorySeparatorChar;
                    }
                    else if (!segmentPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        segmentPath += Path.DirectorySeparatorChar;
                    }

                    var btn = new Button
                    {
                        Content = segments[i],
                        Style = (Style)Resources["BreadcrumbButton"]
                    };

                    // segmentPath is declared inside the loop, so each lambda captures its own
                    // target rather than the last one.
                    btn.Click += (s, e) => NavigateTo(segmentPath, true);
                    BreadcrumbPanel.Children.Add(btn);
                }
            }
        }

        /// <summary>
        /// Counts subdirectories again, synchronously on the UI thread, separately from the listing
        /// done in NavigateTo.
        /// </summary>
        private void UpdateFolderInfo()
        {
            if (_currentPath == null)
            {
                lblCurrentPath.Text = Localizer.Format("FolderBrowseCurrentPath", RootLabel);
                lblFolderCount.Text = Localizer.Get("FolderBrowseFolderCountEmpty");
            }
            else
            {
                try
                {
                    var dirInfo = new DirectoryInfo(_currentPath);
                    var folderCount = Directory.GetDirectories(_currentPath).Length;

                    // Falls back to the full path when DirectoryInfo.Name is empty.
                    var displayName = string.IsNullOrEmpty(dirInfo.Name) ? dirInfo.FullName : dirInfo.Name;
                    lblCurrentPath.Text = Localizer.Format("FolderBrowseCurrentPath", displayName);
                    lblFolderCount.Text = GetFolderCountText(folderCount);
                }
                catch
                {
                    lblCurrentPath.Text = Localizer.Format("FolderBrowseCurrentPath", _currentPath);
                    lblFolderCount.Text = Localizer.Get("FolderBrowseFolderCountEmpty");
                }
            }
        }

        /// <summary>
        /// Only exactly 1 takes the singular text; 0 and larger counts use the plural.
        /// </summary>
        private string GetFolderCountText(int folderCount)
        {
            return folderCount == 1
                ? Localizer.Format("FolderBrowseFolderCountSingle", folderCount)
                : Localizer.Format("FolderBrowseFolderCountPlural", folderCount);
        }

        private string GetLoadedFolderStatus(int folderCount)
        {
            return folderCount == 1
                ? Localizer.Format("FolderBrowseLoadedSingle", folderCount)
                : Localizer.Format("FolderBrowseLoadedPlural", folderCount);
        }

        private void UpdateButtonStates()
        {
            // More than one entry is needed because the top of the back stack is the current
            // folder.
            btnBack.IsEnabled = _backHistory.Count > 1 && !_isNavigating;
            btnForward.IsEnabled = _forwardHistory.Count > 0 && !_isNavigating;
            btnUp.IsEnabled = _currentPath != null && !_isNavigating;
            // In the drive view the path box holds the non-empty root label, so Ok stays enabled,
            // and Ok_Click then shows the select-a-folder warning.
            btnOk.IsEnabled = (_currentPath != null || !string.IsNullOrEmpty(PathTextBox.Text.Trim())) && !_isNavigating;
        }

        private void ViewModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyViewMode(ViewModeCombo.SelectedIndex);
        }

        private void ApplyViewMode(int idx)
        {
            // Returns without change while the list control is not yet available.
            if (FolderListView == null)
            {
                return;
            }

            try
            {
                switch (idx)
                {
                    case 0:
                        // Index 0 uses the grid view from Resources; setting ItemTemplate to null
                        // lets that view's columns render the items.
                        FolderListView.View = (ViewBase)Resources["DetailsView"];
                        FolderListView.ItemTemplate = null;
                        FolderListView.ItemsPanel = (System.Windows.Controls.ItemsPanelTemplate)Resources["ListPanel"];
                        break;
                    case 1:
                        // The other modes clear View so that the item template takes over from the
                        // grid view.
                        FolderListView.View = null;
                        FolderListView.ItemTemplate = (DataTemplate)Resources["FolderListItemTemplate"];
                        FolderListView.ItemsPanel = (System.Windows.Controls.ItemsPanelTemplate)Resources["ListPanel"];
                        break;
                    default:
                        FolderListView.View = null;
                        FolderListView.ItemTemplate = (DataTemplate)Resources["FolderTileItemTemplate"];
                        // Any index other than 0 or 1 gets the tile template in a horizontal
                        // WrapPanel, built here in code, so tiles flow into rows.
                        var wrapPanel = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.WrapPanel));
                        wrapPanel.SetValue(System.Windows.Controls.WrapPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
                        var panelTemplate = new System.Windows.Controls.ItemsPanelTemplate { VisualTree = wrapPanel };
                        FolderListView.ItemsPanel = panelTemplate;
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged, and the list keeps whatever view was set before.
                LoggingService.LogError("Error applying view mode", "FolderBrowseDialog", ex);
            }
        }
    }
}
