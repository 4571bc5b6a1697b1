/*
 * Scans either a disk image file or local drives for deleted files, lets the user narrow the
 * results by text and file type, and recovers the selected files to a chosen file or folder. All
 * long work goes through RunAsync, which stores its CancellationTokenSource in `operation`; while
 * that is set, UpdateView disables most controls and the start methods return early. A finished
 * scan stores its list in `files`, and RefreshResultsAsync filters that list on a background task
 * into the grid, debounced by filterTimer and cancelled through `filtering`. Drive scans without
 * administrator rights relaunch the process elevated and close this window. Status text is kept as
 * a key plus arguments so ApplyLanguage can translate it again after a language change.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;

namespace SackRecover;

internal sealed class MainWindow : Form
{
    /// <summary>
    /// Normal palette. Every styled control checks HighContrast first and uses SystemColors instead
    /// of these values when it is on.
    /// </summary>
    private static readonly Color Canvas = Color.FromArgb(236, 241, 248), Surface = Color.White, Ink = Color.FromArgb(19, 33, 54),
        Secondary = Color.FromArgb(63, 80, 105), Divider = Color.FromArgb(213, 222, 235), Tint = Color.FromArgb(238, 244, 254),
        Accent = Color.FromArgb(23, 72, 164), AccentHover = Color.FromArgb(19, 59, 136);
    /// <summary>
    /// Read once when the type is initialized, so switching high contrast while the window is open
    /// does not restyle it.
    /// </summary>
    private static readonly bool HighContrast = SystemInformation.HighContrast;
    private readonly Button open = ActionButton();
    private readonly Button scanAll = ActionButton();
    private readonly Button chooseDrives = ActionButton();
    private readonly Button excludeScanTypes = ActionButton();
    private readonly Button save = ActionButton(), cancel = ActionButton(), clear = ActionButton(), excludeTypes = ActionButton();
    /// <summary>
    /// Items are Language.Choice objects and are shown through their Name property. Changing the
    /// choice is handled in the constructor.
    /// </summary>
    private readonly ComboBox language = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        DisplayMember = nameof(Language.Choice.Name),
        Width = 150,
        Anchor = AnchorStyles.Right,
        Margin = Padding.Empty
    };
    private readonly TextBox filter = new() { Dock = DockStyle.Fill };
    private readonly ComboBox typeFilter = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Dock = DockStyle.Fill,
        Margin = new(0, 0, 8, 0)
    };
    private readonly Label intro = Caption(), sourceCaption = Caption(), scanOptions = Caption(), protection = Caption(), resultTitle = Caption();
    private readonly Label sourceLabel = SingleLine(), status = SingleLine(), count = SingleLine(), selection = SingleLine();
    /// <summary>
    /// Marquee bar shown only during operations that are not scans, such as recovery, drive
    /// discovery and update download. The animation speed is set to 0 when the system turns UI
    /// effects off.
    /// </summary>
    private readonly ProgressBar recoveryActivity = new()
    {
        Dock = DockStyle.Fill,
        Height = 7,
        Margin = new(0, 4, 10, 0),
        Visible = false,
        Style = ProgressBarStyle.Marquee,
        MarqueeAnimationSpeed = SystemInformation.UIEffectsEnabled ? 40 : 0
    };
    private readonly Label emptyTitle = new() { AutoSize = true, Anchor = AnchorStyles.None, TextAlign = ContentAlignment.MiddleCenter };
    private readonly Label emptyDetail = new() { AutoSize = true, Anchor = AnchorStyles.None, TextAlign = ContentAlignment.MiddleCenter };
    private readonly ToolTip hints = new();
    private readonly DataGridView grid = new()
    {
        Dock = DockStyle.Fill,
        AutoGenerateColumns = false,
        ReadOnly = true,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false,
        MultiSelect = true,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        RowHeadersVisible = false,
        BorderStyle = BorderStyle.None,
        CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
        ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
        ColumnHeadersHeight = 43
    };
    /// <summary>
    /// Placeholder pane. Two 50% rows surround three auto-sized rows, which keeps the icon and both
    /// texts centred vertically.
    /// </summary>
    private readonly TableLayoutPanel empty = new()
    {
        Dock = DockStyle.Fill,
        ColumnCount = 1,
        RowCount = 5,
        TabStop = false
    };
    private readonly TableLayoutPanel scanPane = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1 };
    private readonly Label scanTitle = Caption(), scanStage = Caption(), scanProgress = Caption(), scanFound = Caption(), scanTime = Caption();
    private readonly Panel scanTrack = new() { Dock = DockStyle.Fill, Height = 8, Margin = new(0, 12, 0, 7) };
    /// <summary>
    /// Times the current scan for the elapsed label and also supplies the animation phase used by
    /// PaintScanTrack.
    /// </summary>
    private readonly Stopwatch scanClock = new();
    private readonly System.Windows.Forms.Timer scanTimer = new();
    /// <summary>
    /// Latest per-drive position reported by a drive scan. Null means nothing has been reported
    /// yet, and PaintScanTrack then draws a single segment in progress.
    /// </summary>
    private (string Target, int Done, int Total)? scanPosition;
    private RecoveryImage? image;
    /// <summary>
    /// The complete, unfiltered result list of the last successful scan. The grid is bound to
    /// either this list or a filtered array made from it.
    /// </summary>
    private IReadOnlyList<DeletedFile> files = [];
    /// <summary>
    /// Types hidden from the current results. This is only a view filter, and SetResults clears it
    /// whenever a new scan lands.
    /// </summary>
    private HashSet<FileKind> excludedKinds = [];
    /// <summary>
    /// Types passed into the next scan, whether it comes from the UI or from the command-line
    /// exclusions of an elevated relaunch.
    /// </summary>
    private HashSet<FileKind> scanExcludedKinds;
    /// <summary>
    /// `operation` is non-null for exactly as long as RunAsync is running. `filtering` is non-null
    /// while a background filter pass is in progress.
    /// </summary>
    private CancellationTokenSource? operation, filtering;
    private readonly Icon appIcon = new(typeof(MainWindow), "SackRecover.ico");
    private readonly NotifyIcon trayIcon = new();
    private readonly System.Windows.Forms.Timer filterTimer = new() { Interval = 180 };
    /// <summary>
    /// Status key and arguments are kept alongside the rendered text so that ApplyLanguage can
    /// render them again in a new language.
    /// </summary>
    private string statusKey = nameof(AppText.PickDestination);
    private object[] statusArgs = [];
    /// <summary>
    /// `closing` is set when the user closes the window during an operation. The close is
    /// postponed, and RunAsync calls Close again once the operation has unwound.
    /// </summary>
    private bool scanning, closing;
    /// <summary>
    /// Null after an image scan. An empty array means all drives. The value selects the source
    /// label, the empty-pane hint and the fourth column header.
    /// </summary>
    private string[]? scannedDrives;
    private bool scannedWithExclusions;
    private readonly Button updateButton = ActionButton();
    /// <summary>
    /// 15 × 60 × 1000 = 900,000 ms, so the update check repeats every quarter hour.
    /// </summary>
    private readonly System.Windows.Forms.Timer updateTimer = new() { Interval = 15 * 60 * 1000 };
    private readonly CancellationTokenSource updateChecks = new();
    private UpdateRelease? availableUpdate;
    /// <summary>
    /// True from the first keystroke through the end of the filter pass. It covers both the
    /// debounce wait and the background work.
    /// </summary>
    private bool FilterPending => filterTimer.Enabled || filtering is not null;
    /// <summary>
    /// Reports no selection while a filter is pending. Rows from the old data source then cannot be
    /// recovered or double-clicked.
    /// </summary>
    private int SelectedRowCount => FilterPending ? 0 : grid.Rows.GetRowCount(DataGridViewElementStates.Selected);
    private DeletedFile? SelectedFile => SelectedRowCount == 1 ? grid.SelectedRows[0].DataBoundItem as DeletedFile : null;

    /// <summary>
    /// Both arguments come from the command line of an elevated relaunch. startupDrives is null for
    /// a normal start; an empty array requests a scan of all drives.
    /// </summary>
    public MainWindow(string[]? startupDrives = null, FileKind[]? startupExclusions = null)
    {
        scanExcludedKinds = startupExclusions?.ToHashSet() ?? [];
        BuildLayout();
        Icon = appIcon;
        trayIcon.Icon = appIcon;
        // Text is set in BuildLayout, so this assignment must come after that call.
        trayIcon.Text = Text;
        trayIcon.DoubleClick += (_, _) =>
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        };
        // The tray icon and the update checks start only once the window is first shown.
        Shown += (_, _) =>
        {
            trayIcon.Visible = true;
            StartUpdateChecks();
        };
        updateButton.Click += async (_, _) => await InstallUpdateAsync();
        open.Click += async (_, _) => await OpenAsync();
        scanAll.Click += async (_, _) => await ScanDrivesAsync([]);
        chooseDrives.Click += async (_, _) => await ChooseDrivesAsync();
        save.Click += async (_, _) => await SaveAsync();
        cancel.Click += (_, _) => CancelOperation();
        clear.Click += (_, _) => ClearSearch();
        excludeTypes.Click += async (_, _) => await ExcludeTypesAsync();
        excludeScanTypes.Click += (_, _) => ExcludeScanTypes();
        // Each keystroke cancels any running filter pass and restarts the 180 ms debounce.
        // UpdateView runs at once, so the grid is disabled and the count shows filtering while
        // typing continues.
        filter.TextChanged += (_, _) =>
        {
            CancelFilter();
            filterTimer.Stop();
            filterTimer.Start();
            UpdateView();
        };
        // While an operation runs, this tick does nothing and the timer stays enabled. It fires
        // again every 180 ms and refreshes once the operation ends.
        filterTimer.Tick += async (_, _) =>
        {
            if (operation is null) await RefreshResultsAsync();
        };
        // A committed type choice refreshes straight away without the debounce. Programmatic index
        // changes do not raise this event, so ResetFilters and TranslateLayout do not trigger it.
        typeFilter.SelectionChangeCommitted += async (_, _) => await RefreshResultsAsync();
        grid.SelectionChanged += (_, _) => UpdateSelection();
        // A double-click on the header has RowIndex -1 and is ignored. Double-click recovery
        // applies only when exactly one row is selected.
        grid.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0 && SelectedRowCount == 1) await SaveAsync(); };
        // The interface switches language even when Change reports that the choice could not be
        // saved; only a status message reports that failure.
        language.SelectedIndexChanged += (_, _) =>
        {
            if (language.SelectedItem is Language.Choice choice && choice != Language.Current)
            {
                var saved = Language.Change(choice);
                ApplyLanguage();
                if (!saved) SetStatus(nameof(AppText.LanguageSaveError));
            }
        };
        // Fills in every text once the layout exists, including the initial status from statusKey.
        ApplyLanguage();
        ActiveControl = scanAll;
        // fromStartup makes a missing admin right produce a status message instead of another
        // elevation attempt, so the elevated instance never relaunches itself.
        if (startupDrives is not null)
            Shown += async (_, _) => await ScanDrivesAsync(startupDrives, true);
    }

    private async Task OpenAsync()
    {
        using var dialog = new OpenFileDialog
        {
            Title = Language.Tr(AppText.OpenDialog),
            Filter = Language.Tr(AppText.OpenFilter),
            CheckFileExists = true
        };
        // A cancelled dialog returns before any state changes.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // Exclusions are captured on the UI thread before the background scan starts, so later
        // edits do not affect this scan.
        HashSet<FileKind> excluded = scanExcludedKinds;
        // Passing the file name as scanPath makes RunAsync show the scan pane and use ScanFailed
        // as its failure status.
        await RunAsync(nameof(AppText.Scanning), async token =>
        {
            // The new image stays separate from `image` until its scan succeeds. On any exception,
            // including cancellation, it is disposed, and the previous image and results remain in
            // place.
            var pending = new RecoveryImage(dialog.FileName);
            IReadOnlyList<DeletedFile> result;
            try
            {
                var counter = CountScanFiles(token);
                result = await Task.Run(() => pending.ScanAsync(token, counter, excluded), token);
                // If the scan returned normally after cancellation was requested, its result is
                // thrown away here rather than shown.
                token.ThrowIfCancellationRequested();
            }
            catch
            {
                pending.Dispose();
                throw;
            }

            // The old image is disposed only after the new one has scanned successfully.
            image?.Dispose();
            image = pending;
            // A null scannedDrives marks the results as coming from the image, which changes the
            // fourth column header to the sector label.
            scannedDrives = null;
            scannedWithExclusions = excluded.Count > 0;
            SetResults(result);
            SetStatus(files.Count == 0 ? nameof(AppText.OpenAnother) : nameof(AppText.PickFile));
        }, dialog.FileName);
    }

    /// <summary>
    /// An empty `requested` array means all drives, and it is passed on that way to discovery, to
    /// the relaunch arguments and to DriveSource.
    /// </summary>
    private async Task ScanDrivesAsync(string[] requested, bool fromStartup = false)
    {
        // Guards against starting a scan while another operation runs, for example from a second
        // Shown handler or a stray click.
        if (operation is not null) return;
        HashSet<FileKind> excluded = scanExcludedKinds;
        // Without administrator rights the scan does not run here. The request is handed to an
        // elevated copy of the process, or it is only reported.
        if (!WindowsVolumes.IsAdministrator())
        {
            if (fromStartup)
            {
                SetStatus(nameof(AppText.DriveAdminRequired));
                return;
            }

            try
            {
                // The shell "runas" verb asks Windows to start an elevated copy. The arguments
                // rebuild the request: "--scan-all", or "--scan-drives" followed by each drive
                // name, then optionally "--exclude-types" with the kind names joined by commas.
                var start = new ProcessStartInfo(Environment.ProcessPath!)
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };
                start.ArgumentList.Add(requested.Length == 0 ? "--scan-all" : "--scan-drives");
                foreach (var drive in requested) start.ArgumentList.Add(drive);
                if (excluded.Count > 0)
                {
                    start.ArgumentList.Add("--exclude-types");
                    start.ArgumentList.Add(string.Join(',', excluded));
                }
                // A null process means nothing was started, and it is reported the same as a
                // refusal.
                using var elevated = Process.Start(start);
                if (elevated is null)
                {
                    SetStatus(nameof(AppText.DriveAdminRequired));
                    return;
                }
                // On success this window closes and the elevated instance takes over the scan.
                Close();
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // Native error 1223 gets its own status and no message box. Any other Win32
                // failure also shows the exception text.
                SetStatus(nameof(AppText.DriveAdminCancelled));
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                SetStatus(nameof(AppText.DriveAdminRequired));
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return;
        }

        // Skipped-drive messages leave the lambda through this variable. The message box appears
        // only after RunAsync has re-enabled the controls and hidden the scan pane.
        var skipped = Array.Empty<string>();
        await RunAsync(nameof(AppText.DiscoveringDrives), async token =>
        {
            var discovered = await Task.Run(() => WindowsVolumes.Discover(requested), token);
            // The continuation after the discovery await resumes on the UI thread, so this
            // Progress posts back there. The token check drops late reports from an operation that
            // was cancelled or has already finished.
            var progress = new Progress<(string Target, int Done, int Total)>(drive =>
            {
                if (operation?.Token == token && !token.IsCancellationRequested)
                {
                    ShowScanPosition(drive);
                    SetStatus(nameof(AppText.ScanningHint));
                }
            });
            var counter = CountScanFiles(token);
            var result = await Task.Run(
                () => RecoveryImage.ScanVolumesAsync(discovered.Volumes, progress, token, counter, excluded), token);
            token.ThrowIfCancellationRequested();
            // Reasons from both the discovery step and the scan step, in that order.
            string[] messages =
            [
                ..discovered.Skipped,
                ..result.Skipped
            ];
            // No scanned volume counts as a failure. RunAsync shows the combined text in a warning
            // box, and the previous results stay.
            if (result.Scanned == 0)
                throw new IOException(string.Join(
                    "\n\n",
                    new[] { Language.Tr(AppText.NoScannableDrives) }.Concat(messages)));

            // Drive results have no image, so the old one is disposed and cleared.
            image?.Dispose();
            image = null;
            scannedDrives = requested;
            scannedWithExclusions = excluded.Count > 0;
            SetResults(result.Files);
            skipped = messages;
            // For example, 2 scanned volumes and 1 skipped give DriveSummary(2, 1).
            SetStatus(nameof(AppText.DriveSummary), result.Scanned, skipped.Length);
        }, DriveSource(requested));

        // Not shown when the window is closing, because RunAsync has already requested Close by
        // then.
        if (!closing && skipped.Length > 0)
            MessageBox.Show(this, string.Join("\n\n", skipped), Language.Tr(AppText.SkippedDrives), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task SaveAsync()
    {
        if (operation is not null || SelectedRowCount == 0) return;
        // Rows are ordered by grid index, so recovery order and the progress numbering follow the
        // list on screen, not the click order.
        var selected = grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(row => row.Index).Select(row => row.DataBoundItem)
            .OfType<DeletedFile>().ToArray();
        if (selected.Length == 0) return;
        var destination = PickRecoveryDestination(selected);
        if (destination is null) return;

        // Captured on the UI thread so that the background call uses the image that was current
        // when Save was pressed.
        var current = image;
        RecoveryBatchResult? batch = null;
        // The status verb is chosen by the first file: a file without a Drive uses Copying, and
        // any other uses CheckingAndCopying.
        await RunAsync(selected[0].Drive is null ? nameof(AppText.Copying) : nameof(AppText.CheckingAndCopying), async token =>
        {
            // The index is 1-based. Each report is ignored once the operation has been cancelled
            // or replaced. Each phase is translated through its enum name.
            IProgress<(int Index, RecoveryPhase Phase)> progress = new Progress<(int Index, RecoveryPhase Phase)>(step =>
            {
                if (operation?.Token == token && !token.IsCancellationRequested)
                    SetStatus(nameof(AppText.RecoveryProgress), step.Index, selected.Length,
                        Language.Tr(step.Phase.ToString()));
            });
            if (selected.Length == 1)
            {
                // A single file goes to the overload that takes one file and reports phases only,
                // always under index 1.
                await Task.Run(() => RecoveryBatch.RecoverAsync(
                        current!, selected[0], destination,
                        token, phase => progress.Report((1, phase))),
                    token);
                SetStatus(nameof(AppText.Saved), destination);
            }
            else
            {
                // Several files go to the batch overload, which returns the counts and error texts
                // used below.
                batch = await Task.Run(() => RecoveryBatch.RecoverAsync(
                    current!, selected, destination, token, progress), token);
                SetStatus(batch.Cancelled ? nameof(AppText.RecoveryBatchCancelled) : nameof(AppText.RecoveryBatchSummary),
                    batch.Saved, batch.Failed);
            }
        });

        // batch is null after a single-file save or an exception, and the lifted comparison is
        // then false. Details are shown only when at least one file failed.
        if (!closing && batch?.Failed > 0)
        {
            var message = Language.Tr(
                batch.Cancelled ? AppText.RecoveryBatchCancelled : AppText.RecoveryBatchSummary,
                batch.Saved, batch.Failed);
            MessageBox.Show(this, message + "\n\n" + string.Join("\n\n", batch.Errors), Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private string? PickRecoveryDestination(DeletedFile[] selected)
    {
        // One file gets a Save dialog prefilled with the suggested name, with no extension added
        // and no overwrite prompt. Several files get a folder picker instead.
        if (selected.Length == 1)
        {
            using var dialog = new SaveFileDialog
            {
                Title = Language.Tr(AppText.SaveDialog),
                FileName = RecoveryBatch.SuggestedName(selected[0]),
                AddExtension = false,
                OverwritePrompt = false
            };
            return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
        }

        using var folder = new FolderBrowserDialog
        {
            Description = Language.Tr(AppText.RecoveryFolder),
            UseDescriptionForTitle = true
        };
        return folder.ShowDialog(this) == DialogResult.OK ? folder.SelectedPath : null;
    }

    private async Task ChooseDrivesAsync()
    {
        if (operation is not null) return;
        List<DriveVolume>? volumes = null;
        // The previous status is restored after a successful discovery, so the discovering message
        // does not linger while the picker is open.
        string previousKey = statusKey;
        object[] previousArgs = statusArgs;
        // No scanPath is passed, so discovery shows the small activity bar instead of the scan
        // pane.
        await RunAsync(nameof(AppText.DiscoveringDrives), async token =>
        {
            var discovered = await Task.Run(() => WindowsVolumes.Discover(), token);
            token.ThrowIfCancellationRequested();
            // An empty discovery is an error here, which also guarantees that PickChecklist
            // receives at least one label.
            if (discovered.Volumes.Count == 0)
                throw new IOException(string.Join(
                    "\n\n",
                    new[] { Language.Tr(AppText.NoScannableDrives) }.Concat(discovered.Skipped)));
            volumes = discovered.Volumes;
            SetStatus(previousKey, previousArgs);
        }, Language.Tr(AppText.DrivePickerTitle));
        // volumes stays null after a failure or cancellation.
        if (volumes is null || closing) return;

        var selected = PickDriveNames(volumes);
        // Runs after RunAsync has returned, so `operation` is null again and the guard in
        // ScanDrivesAsync lets the scan start.
        if (selected is not null) await ScanDrivesAsync(selected);
    }

    private string[]? PickDriveNames(IReadOnlyList<DriveVolume> volumes)
    {
        // Each label is the drive name, four spaces, then the file-system format in upper case.
        var labels = volumes.Select(volume => volume.Name + "    " + volume.Format.ToUpperInvariant()).ToArray();
        var selected = PickChecklist(
            Language.Tr(AppText.DrivePickerTitle), Language.Tr(AppText.DrivePickerHint),
            Language.Tr(AppText.ScanSelected), labels);
        // Checked indices are mapped back to drive names in the same order as `volumes`.
        return selected?.Select(index => volumes[index].Name).ToArray();
    }

    private async Task ExcludeTypesAsync()
    {
        // Changes which kinds the current results hide, then filters the existing list again
        // without rescanning.
        var selected = PickExcludedKinds(excludedKinds, nameof(AppText.ExcludeTypesTitle),
            nameof(AppText.ExcludeTypesHint));
        if (selected is null) return;
        excludedKinds = selected;
        await RefreshResultsAsync();
    }

    private void ExcludeScanTypes()
    {
        // Only stores the kinds for the next scan. UpdateView then shows their number on the
        // button.
        var selected = PickExcludedKinds(scanExcludedKinds, nameof(AppText.ExcludeScanTypesTitle),
            nameof(AppText.ExcludeScanTypesHint));
        if (selected is null) return;
        scanExcludedKinds = selected;
        UpdateView();
    }

    private HashSet<FileKind>? PickExcludedKinds(ISet<FileKind> current, string title, string hint)
    {
        // Unknown is not offered as a choice, so the index positions here differ from the type
        // dropdown, which includes it.
        var kinds = Enum.GetValues<FileKind>().Where(kind => kind != FileKind.Unknown).ToArray();
        // Each label is looked up by the key "Type" plus the enum name.
        var labels = kinds.Select(kind => Language.Tr($"Type{kind}")).ToArray();
        // Indices of the kinds already in the set, used to pre-check them.
        var checks = Enumerable.Range(0, kinds.Length).Where(index => current.Contains(kinds[index])).ToArray();
        var selected = PickChecklist(
            Language.Tr(title),
            Language.Tr(hint),
            Language.Tr(AppText.ApplyFilters),
            labels,
            allowEmpty: true,
            initialChecks: checks);
        // Null means the dialog was cancelled. An empty set is a valid answer, because both
        // callers pass allowEmpty.
        return selected?.Select(index => kinds[index]).ToHashSet();
    }

    /// <summary>
    /// Modal checklist dialog. It returns the checked indices after OK, or null after Cancel or
    /// close.
    /// </summary>
    private int[]? PickChecklist(
        string title, string hint, string confirm, string[] labels, bool allowEmpty = false,
        int[]? initialChecks = null)
    {
        using var dialog = new Form
        {
            Text = title,
            Icon = appIcon,
            Font = Font,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            AutoScaleMode = AutoScaleMode.Dpi,
            AutoScaleDimensions = new(96, 96),
            ClientSize = new(440, 290),
            ShowInTaskbar = false,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var text = Caption();
        text.Text = hint;
        text.Margin = new(0, 0, 0, 8);
        var list = new CheckedListBox
        {
            CheckOnClick = true,
            Dock = DockStyle.Fill,
            IntegralHeight = false,
            AccessibleName = title,
            Margin = Padding.Empty
        };
        list.Items.AddRange(labels);
        foreach (var index in initialChecks ?? []) list.SetItemChecked(index, true);
        // labels must not be empty, because selecting index 0 of an empty list throws.
        list.SelectedIndex = 0;

        var accept = ActionButton();
        accept.Text = confirm;
        accept.DialogResult = DialogResult.OK;
        // Without allowEmpty, the confirm button starts disabled until something is checked.
        accept.Enabled = allowEmpty || list.CheckedIndices.Count > 0;
        SetButtonStyle(accept, true);

        var decline = ActionButton();
        decline.Text = Language.Tr(AppText.Cancel);
        decline.DialogResult = DialogResult.Cancel;
        SetButtonStyle(decline, primary: false);

        // ItemCheck fires before the state changes, so CheckedIndices still holds the old count
        // and is adjusted by one. For example, with 2 items checked, unchecking one gives 2 - 1 =
        // 1, and OK stays enabled.
        list.ItemCheck += (_, e) =>
        {
            int count = list.CheckedIndices.Count + (e.NewValue == CheckState.Checked ? 1 : -1);
            accept.Enabled = allowEmpty || count > 0;
            SetButtonStyle(accept, true);
        };
        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            Anchor = AnchorStyles.Right,
            WrapContents = false,
            Margin = new(0, 10, 0, 0)
        };
        // Added decline first, so the confirm button sits on the right end of the row.
        actions.Controls.AddRange([decline, accept]);
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new(16),
            ColumnCount = 1,
            RowCount = 3
        };
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.Controls.Add(text, 0, 0);
        layout.Controls.Add(list, 0, 1);
        layout.Controls.Add(actions, 0, 2);
        dialog.Controls.Add(layout);
        dialog.AcceptButton = accept;
        dialog.CancelButton = decline;
        dialog.ActiveControl = list;
        return dialog.ShowDialog(this) == DialogResult.OK
            ? list.CheckedIndices.Cast<int>().ToArray() : null;
    }

    private async Task RefreshResultsAsync()
    {
        // Stops the debounce so a queued tick does not start a second pass for the same input.
        filterTimer.Stop();
        CancelFilter();
        string query = filter.Text.Trim();
        // The dropdown index is cast straight to FileKind, and -1 is clamped to 0. Index 0 counts
        // as no type filter, as it does in UpdateView.
        var kind = (FileKind)Math.Max(0, typeFilter.SelectedIndex);
        var excluded = excludedKinds;
        bool filterTypes = kind != FileKind.Unknown || excluded.Count > 0;
        // With no text and no type constraint, the full list is shown without a background pass.
        if (query.Length == 0 && !filterTypes)
        {
            ShowResults(files);
            return;
        }

        // Each pass has its own source. Storing it in `filtering` lets a newer keystroke cancel
        // this pass; `using` disposes it when the method returns.
        using var cancellation = new CancellationTokenSource();
        filtering = cancellation;
        UpdateView();
        // Snapshot of the list, so the background pass works on the results that existed when it
        // started.
        var source = files;
        // IgnoreCase with IgnoreNonSpace makes "resume" match "Résumé" in the original path,
        // following the current culture's rules.
        var comparison = CultureInfo.CurrentCulture.CompareInfo;
        try
        {
            var matches = await Task.Run(() => source.Where(file =>
            {
                // Checked for every file, so a cancelled pass stops partway through a large list.
                cancellation.Token.ThrowIfCancellationRequested();
                return (!filterTypes || FileKinds.Matches(file.Name, kind, excluded)) &&
                    (query.Length == 0 ||
                        comparison.IndexOf(file.OriginalPath, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
            }).ToArray(), cancellation.Token);
            // Only an uncancelled pass publishes its matches. A cancelled one leaves `filtering`
            // to whatever newer pass replaced it.
            if (!cancellation.IsCancellationRequested)
            {
                filtering = null;
                ShowResults(matches);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Only signals the pass. Its source is disposed by the RefreshResultsAsync call that created
    /// it.
    /// </summary>
    private void CancelFilter()
    {
        filtering?.Cancel();
        filtering = null;
    }

    private void ShowResults(IReadOnlyList<DeletedFile> result)
    {
        // Rebinding the grid also refreshes the view and clears the selection, so no row from the
        // old list stays selected.
        grid.DataSource = result;
        UpdateView();
        ResetSelection();
    }

    private void SetResults(IReadOnlyList<DeletedFile> result)
    {
        // Every new result list clears all view filters, which also binds the full list to the
        // grid.
        files = result;
        ResetFilters();
    }

    private void CancelOperation()
    {
        // Only requests cancellation. Clean-up happens in RunAsync's finally block once the action
        // stops, and the button is disabled so it cannot be requested twice.
        operation?.Cancel();
        cancel.Enabled = false;
        if (scanning) scanStage.Text = Language.Tr(AppText.Cancelling);
        SetStatus(nameof(AppText.Cancelling));
    }

    /// <summary>
    /// Recomputes enabled, visible and text state from `operation`, `scanning`, the filters and the
    /// results. It is called after nearly every state change.
    /// </summary>
    private void UpdateView()
    {
        bool ready = operation is null;
        RefreshUpdateButton();
        // Rows currently bound, which is the filtered count when a filter is applied.
        int visible = grid.Rows.Count;
        bool drives = scannedDrives is not null;
        bool hasContent = image is not null || drives;
        open.Enabled = ready;
        scanAll.Enabled = ready;
        chooseDrives.Enabled = ready;
        excludeScanTypes.Enabled = ready;
        excludeScanTypes.Text = scanExcludedKinds.Count == 0
            ? Language.Tr(AppText.ExcludeScanTypes)
            : Language.Tr(AppText.ExcludeScanTypesCount, scanExcludedKinds.Count);
        language.Enabled = ready;
        filter.Enabled = ready && files.Count > 0;
        typeFilter.Enabled = filter.Enabled;
        excludeTypes.Enabled = filter.Enabled;
        excludeTypes.Text = excludedKinds.Count == 0
            ? Language.Tr(AppText.ExcludeTypes)
            : Language.Tr(AppText.ExcludeTypesCount, excludedKinds.Count);
        bool filterTypes = typeFilter.SelectedIndex > 0 || excludedKinds.Count > 0;
        // Clear is offered only while filtering is allowed and a text or type constraint is
        // actually set.
        clear.Enabled = filter.Enabled && (filter.TextLength > 0 || filterTypes);
        cancel.Visible = !ready;
        // Enabled only until cancellation has been requested on the running operation.
        cancel.Enabled = operation is { IsCancellationRequested: false };
        recoveryActivity.Visible = !ready && !scanning;
        // Exactly one of the grid, the empty pane and the scan pane is visible: the scan pane
        // while scanning, otherwise the grid when rows are bound and the empty pane when none are.
        grid.Visible = !scanning && visible > 0;
        grid.Enabled = ready && !FilterPending;
        empty.Visible = !scanning && visible == 0;
        scanPane.Visible = scanning;
        count.ForeColor = HighContrast ? SystemColors.WindowText : Secondary;
        // Priority order: scanning, filtering, nothing scanned yet, filtered counts, then the
        // totals. For example, 3 rows visible out of 120 found gives FilteredCount(3, 120).
        count.Text = scanning
            ? Language.Tr(AppText.ScanningShort)
            : FilterPending
            ? Language.Tr(AppText.FilteringResults)
            : !hasContent
                ? Language.Tr(AppText.NoResultsYet)
                : filter.Text.Trim().Length > 0 || filterTypes
                    ? Language.Tr(AppText.FilteredCount, visible, files.Count)
                    : files.Count == 1
                        ? Language.Tr(AppText.FoundOne)
                        : Language.Tr(AppText.FoundMany, files.Count);
        (string titleKey, string detailKey) = !hasContent
            ? (nameof(AppText.WelcomeTitle), nameof(AppText.WelcomeHint))
            : files.Count == 0
                ? scannedWithExclusions ? (nameof(AppText.NoMatchesTitle), nameof(AppText.NoScanMatchesHint))
                    : (nameof(AppText.NoDeletedTitle), drives ? nameof(AppText.NoDeletedDriveHint) : nameof(AppText.NoDeletedHint))
                : (nameof(AppText.NoMatchesTitle), nameof(AppText.NoMatchesHint));
        emptyTitle.Text = Language.Tr(titleKey);
        emptyDetail.Text = Language.Tr(detailKey);
        // Column 3 is bound to Origin. Its header reads as a drive for drive results and as a
        // sector for image results.
        grid.Columns[3].HeaderText = Language.Tr(drives ? AppText.DriveColumn : AppText.Sector);
        grid.Columns[3].ToolTipText = Language.Tr(drives ? AppText.DriveColumnHint : AppText.SectorHint);
        SetButtonStyle(cancel, false);
        SetButtonStyle(clear, false);
        SetButtonStyle(excludeTypes, false);
        SetButtonStyle(chooseDrives, false);
        SetButtonStyle(excludeScanTypes, false);
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        // No selection is reported during a scan, so Save stays disabled.
        int selectedCount = scanning ? 0 : SelectedRowCount;
        var single = selectedCount == 1 ? SelectedFile : null;
        // Several rows show a count. A single drive result shows "drive · name", a single image
        // result shows its name, and no row shows the no-selection text.
        selection.Text = selectedCount > 1
            ? Language.Tr(AppText.SelectedFiles, selectedCount)
            : single?.Drive is { } drive
                ? drive.Name + " · " + single.Name
                : single?.Name ?? Language.Tr(AppText.NoSelection);
        hints.SetToolTip(selection, single?.OriginalPath);
        save.Text = selectedCount > 1 ? Language.Tr(AppText.RecoverMultiple, selectedCount)
            : Language.Tr(AppText.Recover);
        save.Enabled = operation is null && selectedCount > 0;
        SetButtonStyle(open, false);
        // Scan All looks primary only while Save cannot be used, so a single button stands out as
        // primary at a time.
        SetButtonStyle(scanAll, !save.Enabled);
        SetButtonStyle(save, true);
    }

    private void ResetSelection()
    {
        // Clearing CurrentCell as well as the selection leaves no row current or highlighted after
        // rebinding.
        grid.CurrentCell = null;
        grid.ClearSelection();
        UpdateSelection();
    }

    private void SetSource(string? path)
    {
        // A null path shows the no-image text and removes the tooltip.
        sourceLabel.Text = path ?? Language.Tr(AppText.NoImage);
        hints.SetToolTip(sourceLabel, path);
    }

    private void SetCurrentSource()
    {
        // Drive results take precedence, and the label falls back to the image path or to null.
        SetSource(scannedDrives is not null ? DriveSource(scannedDrives) : image?.PathOnDisk);
    }

    /// <summary>
    /// An empty list reads as all drives, otherwise the names are joined with commas, as in "C:,
    /// D:".
    /// </summary>
    private static string DriveSource(string[] drives) => drives.Length == 0
        ? Language.Tr(AppText.AllDrivesSource) : string.Join(", ", drives);

    private void SetStatus(string key, params object[] args)
    {
        // Stored so ApplyLanguage can render the same message again. The tooltip holds the full
        // text because the label may be cut off with an ellipsis.
        statusKey = key;
        statusArgs = args;
        status.Text = Language.Tr(key, args);
        hints.SetToolTip(status, status.Text);
    }

    private void ApplyLanguage()
    {
        // Layout stays suspended while many texts change, so the window lays itself out once.
        SuspendLayout();
        TranslateLayout();
        SetCurrentSource();
        SetStatus(statusKey, statusArgs);
        UpdateView();
        ResumeLayout();
    }

    private void ClearSearch()
    {
        ResetFilters();
        filter.Focus();
    }

    private void ResetFilters()
    {
        // Also clears the view exclusions, which the Clear button resets along with the search
        // text.
        excludedKinds = [];
        filter.Clear();
        typeFilter.SelectedIndex = 0;
        // Clearing the text raises TextChanged, which restarts the debounce. Stopping it here
        // avoids a second refresh after the full list has been shown directly.
        filterTimer.Stop();
        CancelFilter();
        ShowResults(files);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Each shortcut acts only when its control is enabled, so a shortcut cannot start work
        // that the UI has disabled.
        if (keyData == (Keys.Control | Keys.O) && open.Enabled)
        {
            open.PerformClick();
            return true;
        }
        if (keyData == (Keys.Control | Keys.F) && filter.Enabled)
        {
            filter.Focus();
            filter.SelectAll();
            return true;
        }
        // During an operation, Escape cancels it. Only otherwise does Escape in the search box
        // clear the filters.
        if (keyData == Keys.Escape && cancel.Enabled)
        {
            CancelOperation();
            return true;
        }
        if (keyData == Keys.Escape && filter.Focused && clear.Enabled)
        {
            ClearSearch();
            return true;
        }
        // Enter in the grid recovers the selection before the grid handles the key itself.
        if (keyData == Keys.Enter && grid.ContainsFocus && save.Enabled)
        {
            save.PerformClick();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing is postponed during an operation. RunAsync calls Close again after clean-up, and
        // `operation` is null by then, so the second close goes through.
        if (operation is not null)
        {
            e.Cancel = true;
            closing = true;
            CancelOperation();
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Update checks are cancelled first, so a check still in flight does not touch the window
        // afterwards.
        updateChecks.Cancel();
        updateChecks.Dispose();
        updateTimer.Dispose();
        CancelFilter();
        image?.Dispose();
        filterTimer.Dispose();
        scanTimer.Dispose();
        hints.Dispose();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        // appIcon is disposed only after the base form, which uses it as its Icon, has been
        // disposed.
        if (disposing) trayIcon.Dispose();
        base.Dispose(disposing);
        if (disposing) appIcon.Dispose();
    }

    /// <summary>
    /// Three rows: a header with branding and language, the main area with the source panel and the
    /// results, and a footer with the selection, status and recovery buttons.
    /// </summary>
    private void BuildLayout()
    {
        SuspendLayout();
        Text = "SackRecover";
        Font = new Font("Segoe UI", 10F);
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1080, 660);
        MinimumSize = new Size(740, 540);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = HighContrast ? SystemColors.Window : Canvas;
        ForeColor = HighContrast ? SystemColors.WindowText : Ink;

        var title = Caption();
        title.Text = "SackRecover";
        StyleHeading(title, 19F);
        title.ForeColor = HighContrast ? SystemColors.WindowText : Surface;
        intro.ForeColor = HighContrast ? SystemColors.WindowText : Color.FromArgb(199, 214, 237);
        var mark = new Panel { Size = new Size(40, 40), Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 12, 0) };
        // The app icon is drawn into the mark panel on every paint.
        mark.Paint += (_, e) => e.Graphics.DrawIcon(appIcon, mark.ClientRectangle);
        var brand = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 2,
            Margin = Padding.Empty
        };
        brand.ColumnStyles.Add(new(SizeType.AutoSize));
        brand.ColumnStyles.Add(new(SizeType.Percent, 100));
        brand.Controls.Add(mark, 0, 0);
        brand.Controls.Add(Stack(title, intro), 1, 0);
        language.Items.AddRange(Language.Choices.ToArray());
        // Preselects the current language. The constructor's handler is attached later and ignores
        // a choice equal to Language.Current anyway.
        language.SelectedItem = Language.Current;
        var headerActions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        updateButton.Margin = new(0, 0, 8, 0);
        headerActions.Controls.Add(updateButton);
        headerActions.Controls.Add(language);
        var header = SplitBand(brand, headerActions);
        header.Padding = new(22, 13, 22, 13);
        header.BackColor = HighContrast ? SystemColors.Window : Ink;

        var source = BuildSourcePanel();
        var search = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 3,
            Margin = Padding.Empty,
            Padding = new(16, 0, 16, 12)
        };
        // The search box takes the remaining width, the type dropdown gets a fixed 137 px and
        // Clear gets its natural width.
        search.ColumnStyles.Add(new(SizeType.Percent, 100));
        search.ColumnStyles.Add(new(SizeType.Absolute, 137));
        search.ColumnStyles.Add(new(SizeType.AutoSize));
        filter.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        filter.Margin = new(0, 0, 8, 0);
        typeFilter.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        clear.Padding = new(8, 0, 8, 0);
        clear.MinimumSize = new(0, 32);
        excludeTypes.MinimumSize = new(0, 32);
        excludeTypes.Padding = new(8, 0, 8, 0);
        search.Controls.Add(filter, 0, 0);
        search.Controls.Add(typeFilter, 1, 0);
        search.Controls.Add(clear, 2, 0);
        StyleHeading(resultTitle, 16F);
        count.Margin = new(0, 1, 0, 0);
        // The results heading and count sit on the left, with the exclude-types button on the
        // right.
        var results = SplitBand(Stack(resultTitle, count), excludeTypes);
        results.Padding = new(16, 13, 16, 10);

        ConfigureGrid();
        BuildEmptyPane();
        BuildScanPane();
        // The three panes are docked to fill this same panel and UpdateView shows one at a time.
        // The 1 px top padding shows the divider colour as a line.
        var contents = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = new(0, 1, 0, 0),
            BackColor = HighContrast ? SystemColors.WindowText : Divider
        };
        contents.Controls.Add(grid);
        contents.Controls.Add(empty);
        contents.Controls.Add(scanPane);
        var work = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = Padding.Empty,
            BackColor = HighContrast ? SystemColors.Window : Surface
        };
        work.RowStyles.Add(new(SizeType.AutoSize));
        work.RowStyles.Add(new(SizeType.AutoSize));
        work.RowStyles.Add(new(SizeType.Percent, 100));
        work.Controls.Add(results, 0, 0);
        work.Controls.Add(search, 0, 1);
        work.Controls.Add(contents, 0, 2);

        var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = new(18, 16, 18, 16) };
        // The source panel gets a fixed 266 px column, and the results take the rest of the width.
        actions.ColumnStyles.Add(new(SizeType.Absolute, 266));
        actions.ColumnStyles.Add(new(SizeType.Percent, 100));
        actions.RowStyles.Add(new(SizeType.Percent, 100));
        actions.Controls.Add(source, 0, 0);
        actions.Controls.Add(work, 1, 0);

        var recoveryActions = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Anchor = AnchorStyles.Right,
            Margin = Padding.Empty
        };
        cancel.Margin = new(0, 0, 6, 0);
        recoveryActions.Controls.AddRange([cancel, save]);
        selection.Font = new Font(Font, FontStyle.Bold);
        status.ForeColor = HighContrast ? SystemColors.WindowText : Secondary;
        var statusLines = Stack(selection, status);
        // A third auto-sized row holds the activity bar under the status line.
        statusLines.RowCount = 3;
        statusLines.RowStyles.Add(new(SizeType.AutoSize));
        statusLines.Controls.Add(recoveryActivity, 0, 2);
        var footer = SplitBand(statusLines, recoveryActions);
        footer.Padding = new(20, 10, 20, 10);
        footer.BackColor = HighContrast ? SystemColors.Window : Surface;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        root.ColumnStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.Controls.Add(header, 0, 0);
        root.Controls.Add(actions, 0, 1);
        root.Controls.Add(footer, 0, 2);
        Controls.Add(root);
        ResumeLayout();
    }

    private TableLayoutPanel BuildSourcePanel()
    {
        // Seven auto-sized rows hold the content, and the last 100% row absorbs the spare height
        // so everything stays at the top.
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 8,
            Margin = new(0, 0, 14, 0),
            Padding = new(14, 14, 14, 12),
            BackColor = HighContrast ? SystemColors.Window : Color.FromArgb(226, 235, 247)
        };
        panel.ColumnStyles.Add(new(SizeType.Percent, 100));
        for (int rowIndex = 0; rowIndex < 7; rowIndex++) panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.RowStyles.Add(new(SizeType.Percent, 100));
        StyleHeading(sourceCaption, 13F);
        StyleHeading(scanOptions, 10F);
        sourceLabel.Margin = new(0, 2, 0, 10);
        scanOptions.Margin = new(0, 14, 0, 6);
        // The source buttons fill the column width and left-align their text.
        foreach (var button in new[] { scanAll, chooseDrives, open, excludeScanTypes })
        {
            button.Dock = DockStyle.Fill;
            button.TextAlign = ContentAlignment.MiddleLeft;
        }
        scanAll.Margin = new(0, 0, 0, 6);
        chooseDrives.Margin = new(0, 0, 0, 6);
        panel.Controls.Add(SplitBand(sourceCaption, protection), 0, 0);
        panel.Controls.Add(sourceLabel, 0, 1);
        panel.Controls.Add(scanAll, 0, 2);
        panel.Controls.Add(chooseDrives, 0, 3);
        panel.Controls.Add(open, 0, 4);
        panel.Controls.Add(scanOptions, 0, 5);
        panel.Controls.Add(excludeScanTypes, 0, 6);
        return panel;
    }

    private void BuildEmptyPane()
    {
        StyleHeading(emptyTitle, 16F);
        emptyTitle.Margin = new(8, 0, 8, 6);
        emptyDetail.MaximumSize = new(340, 0);
        emptyDetail.Margin = new(8, 0, 8, 0);
        empty.BackColor = HighContrast ? SystemColors.Window : Surface;
        // Icon drawn in a 64-unit design space and scaled to the panel's real size. It shows a
        // page with a folded corner, a line of text and a magnifier.
        var mark = new Panel { Size = new(64, 64), Anchor = AnchorStyles.None, Margin = new(0, 0, 0, 12) };
        mark.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // If the panel is 96×96, both factors are 1.5, and every coordinate below grows by the
            // same amount.
            e.Graphics.ScaleTransform(mark.Width / 64F, mark.Height / 64F);
            using var halo = new SolidBrush(HighContrast ? SystemColors.Window : Tint);
            using var stroke = new Pen(HighContrast ? SystemColors.WindowText : Accent, 2)
            {
                LineJoin = LineJoin.Round,
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            };
            e.Graphics.FillEllipse(halo, 0, 0, 64, 64);
            e.Graphics.DrawPolygon(stroke, [new Point(20, 16), new Point(34, 16), new Point(42, 24), new Point(42, 45), new Point(20, 45)]);
            e.Graphics.DrawLines(stroke, [new Point(34, 16), new Point(34, 24), new Point(42, 24)]);
            e.Graphics.DrawLine(stroke, 25, 30, 33, 30);
            // The lens is filled with the halo colour first, so the page outline under it is
            // hidden before the ring is drawn.
            e.Graphics.FillEllipse(halo, 31, 31, 16, 16);
            e.Graphics.DrawEllipse(stroke, 31, 31, 16, 16);
            e.Graphics.DrawLine(stroke, 45, 45, 51, 51);
        };
        empty.ColumnStyles.Add(new(SizeType.Percent, 100));
        empty.RowStyles.Add(new(SizeType.Percent, 50));
        for (int row = 0; row < 3; row++) empty.RowStyles.Add(new(SizeType.AutoSize));
        empty.RowStyles.Add(new(SizeType.Percent, 50));
        empty.Controls.Add(mark, 0, 1);
        empty.Controls.Add(emptyTitle, 0, 2);
        empty.Controls.Add(emptyDetail, 0, 3);
    }

    private void TranslateLayout()
    {
        intro.Text = Language.Tr(AppText.Intro);
        sourceCaption.Text = Language.Tr(AppText.SourceImage);
        scanOptions.Text = Language.Tr(AppText.ScanOptions);
        protection.Text = Language.Tr(AppText.ReadOnly);
        resultTitle.Text = Language.Tr(AppText.DeletedFiles);
        open.Text = Language.Tr(AppText.Open);
        scanAll.Text = Language.Tr(AppText.ScanAll);
        chooseDrives.Text = Language.Tr(AppText.ChooseDrives);
        save.Text = Language.Tr(AppText.Recover);
        cancel.Text = Language.Tr(AppText.Cancel);
        clear.Text = Language.Tr(AppText.Clear);
        language.AccessibleName = Language.Tr(AppText.Language);
        filter.PlaceholderText = Language.Tr(AppText.SearchPlaceholder);
        filter.AccessibleName = Language.Tr(AppText.SearchName);
        typeFilter.AccessibleName = Language.Tr(AppText.TypeFilter);
        // Clearing the items resets the index, so it is saved first and restored afterwards. The
        // same kind stays selected because the items are rebuilt in the same enum order.
        int selectedType = Math.Max(0, typeFilter.SelectedIndex);
        typeFilter.Items.Clear();
        typeFilter.Items.AddRange(Enum.GetValues<FileKind>().Select(kind => Language.Tr($"Type{kind}")).ToArray());
        typeFilter.SelectedIndex = selectedType;
        grid.AccessibleName = resultTitle.Text;
        recoveryActivity.AccessibleName = Language.Tr(AppText.RecoveringFiles);
        grid.Columns[0].HeaderText = Language.Tr(AppText.File);
        grid.Columns[1].HeaderText = Language.Tr(AppText.Folder);
        grid.Columns[2].HeaderText = Language.Tr(AppText.Size);
        hints.SetToolTip(language, language.AccessibleName);
        hints.SetToolTip(open, Language.Tr(AppText.OpenHint));
        hints.SetToolTip(scanAll, Language.Tr(AppText.ScanAllHint));
        hints.SetToolTip(chooseDrives, Language.Tr(AppText.ChooseDrivesHint));
        hints.SetToolTip(excludeScanTypes, Language.Tr(AppText.ExcludeScanTypesHint));
        hints.SetToolTip(filter, Language.Tr(AppText.SearchHint));
        hints.SetToolTip(save, Language.Tr(AppText.RecoverHint));
        hints.SetToolTip(cancel, Language.Tr(AppText.CancelHint));
        // Repaints the grid so that cell formatting, such as the root-folder label and the size
        // culture, uses the new language.
        grid.Invalidate();
    }

    private void ConfigureGrid()
    {
        grid.RowTemplate.Height = 32;
        // Column order matters: UpdateView and TranslateLayout address these columns by index 0 to
        // 3.
        grid.Columns.Add(new DataGridViewTextBoxColumn
        { DataPropertyName = nameof(DeletedFile.Name), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 55, MinimumWidth = 122 });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        { DataPropertyName = nameof(DeletedFile.Folder), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 45, MinimumWidth = 96 });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        { DataPropertyName = nameof(DeletedFile.Size), Width = 92, DefaultCellStyle = new() { Alignment = DataGridViewContentAlignment.MiddleRight } });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        { DataPropertyName = nameof(DeletedFile.Origin), Width = 88, DefaultCellStyle = new() { Alignment = DataGridViewContentAlignment.MiddleRight } });
        foreach (DataGridViewColumn column in grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
        grid.BackgroundColor = HighContrast ? SystemColors.Window : Surface;
        grid.GridColor = HighContrast ? SystemColors.WindowText : Divider;
        grid.DefaultCellStyle.Padding = new(9, 0, 9, 0);
        if (!HighContrast)
        {
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Canvas;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Ink;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Canvas;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Ink;
            grid.ColumnHeadersDefaultCellStyle.Font = new(Font, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.Padding = new(9, 0, 9, 0);
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.DefaultCellStyle.BackColor = Surface;
            grid.DefaultCellStyle.ForeColor = Ink;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(247, 250, 254);
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(215, 230, 253);
            grid.DefaultCellStyle.SelectionForeColor = Ink;
        }
        grid.CellFormatting += (_, e) =>
        {
            // An empty folder string is shown as the translated root-folder label.
            if (e.ColumnIndex == 1 && e.Value is string folder && folder == "") e.Value = Language.Tr(AppText.RootFolder);
            if (e.ColumnIndex == 2 && e.Value is long size)
            {
                // Binary units with at most one decimal, in the selected language's culture. For
                // example, 1536 gives "1.5 KiB", 1048576 gives "1 MiB", and 999 gives "999 B" with
                // digit grouping.
                e.Value = size switch
                {
                    >= 1024L * 1024 * 1024 =>
                        $"{(size / 1073741824.0).ToString("0.#", Language.Current.Culture)} GiB",
                    >= 1024L * 1024 =>
                        $"{(size / 1048576.0).ToString("0.#", Language.Current.Culture)} MiB",
                    >= 1024 =>
                        $"{(size / 1024.0).ToString("0.#", Language.Current.Culture)} KiB",
                    _ => $"{size.ToString("N0", Language.Current.Culture)} B"
                };
                // Marks the value as final, so the grid does not convert the string any further.
                e.FormattingApplied = true;
            }
        };
    }

    /// <summary>
    /// Two labels stacked in auto-sized rows that together take only the height they need.
    /// </summary>
    private static TableLayoutPanel Stack(Label top, Label bottom)
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty
        };
        panel.ColumnStyles.Add(new(SizeType.Percent, 100));
        panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.Controls.Add(top, 0, 0);
        panel.Controls.Add(bottom, 0, 1);
        return panel;
    }

    /// <summary>
    /// The left control takes all spare width, and the right control keeps its natural size at the
    /// far end.
    /// </summary>
    private static TableLayoutPanel SplitBand(Control left, Control right)
    {
        var band = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 2,
            Margin = Padding.Empty
        };
        band.ColumnStyles.Add(new(SizeType.Percent, 100));
        band.ColumnStyles.Add(new(SizeType.AutoSize));
        band.Controls.Add(left, 0, 0);
        band.Controls.Add(right, 1, 0);
        return band;
    }

    private void StyleHeading(Label label, float size)
    {
        // Uses the form's ForeColor, so it gives the right colour only after BuildLayout has set
        // it. The header title overrides it afterwards.
        label.ForeColor = ForeColor;
        label.Font = new Font(Font.FontFamily, size, FontStyle.Bold);
    }

    private static Label Caption() => new()
    {
        AutoSize = true,
        Margin = Padding.Empty,
        ForeColor = HighContrast ? SystemColors.WindowText : Secondary
    };
    /// <summary>
    /// Fixed-height label that cuts long text with an ellipsis. Mnemonics are off, so "&amp;" in a
    /// file name or path is shown literally.
    /// </summary>
    private static Label SingleLine() => new()
    {
        Dock = DockStyle.Fill,
        Height = 23,
        AutoEllipsis = true,
        Margin = Padding.Empty,
        UseMnemonic = false
    };
    /// <summary>
    /// Flat, self-sizing button. In high contrast the system style is kept and SetButtonStyle
    /// leaves it alone.
    /// </summary>
    private static Button ActionButton() => new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Anchor = AnchorStyles.Right,
        MinimumSize = new(0, 38),
        Padding = new(13, 0, 13, 0),
        Margin = Padding.Empty,
        FlatStyle = HighContrast ? FlatStyle.System : FlatStyle.Flat
    };

    private static void SetButtonStyle(Button button, bool primary)
    {
        // High contrast keeps the system colours.
        if (HighContrast) return;
        // Only an enabled primary button is strong. A disabled primary looks like any disabled
        // button, with a Canvas background.
        bool strong = primary && button.Enabled;
        button.BackColor = strong ? Accent : button.Enabled ? Surface : Canvas;
        button.ForeColor = strong ? Color.White : Ink;
        button.FlatAppearance.BorderColor = strong ? Accent : Divider;
        button.FlatAppearance.MouseOverBackColor = strong ? AccentHover : Canvas;
        button.FlatAppearance.MouseDownBackColor = strong ? AccentHover : Divider;
    }

    private void BuildScanPane()
    {
        scanPane.BackColor = HighContrast ? SystemColors.Window : Surface;
        scanPane.ColumnStyles.Add(new(SizeType.Percent, 100));
        scanPane.RowStyles.Add(new(SizeType.Percent, 100));

        // Card centred in the pane by Anchor None inside the 100% cell, at least 367 px wide and
        // otherwise sized to its content.
        var panel = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Anchor = AnchorStyles.None,
            ColumnCount = 1,
            RowCount = 5,
            MinimumSize = new(367, 0),
            Padding = new(17, 12, 17, 12),
            BackColor = HighContrast ? SystemColors.Window : Tint
        };
        panel.ColumnStyles.Add(new(SizeType.Percent, 100));
        for (int index = 0; index < 5; index++) panel.RowStyles.Add(new(SizeType.AutoSize));
        StyleHeading(scanTitle, 16F);
        scanStage.Margin = new(0, 5, 0, 0);
        scanTime.Anchor = AnchorStyles.Right;
        StyleHeading(scanFound, 15F);
        scanFound.Margin = new(0, 8, 0, 0);
        panel.Controls.Add(scanTitle, 0, 0);
        panel.Controls.Add(scanStage, 0, 1);
        panel.Controls.Add(scanFound, 0, 2);
        panel.Controls.Add(scanTrack, 0, 3);
        panel.Controls.Add(SplitBand(scanProgress, scanTime), 0, 4);
        scanPane.Controls.Add(panel, 0, 0);
        scanTrack.Paint += PaintScanTrack;
        scanTimer.Tick += (_, _) => UpdateScanTime();
    }

    private void BeginScanPane(string messageKey)
    {
        // Cleared, so the track starts as a single in-progress segment until the first drive
        // report arrives.
        scanPosition = null;
        scanTitle.Text = Language.Tr(AppText.ScanningTitle);
        scanStage.Text = Language.Tr(messageKey);
        scanProgress.Text = Language.Tr(AppText.ReadOnly);
        scanFound.Text = Language.Tr(AppText.ScanFound, 0);
        scanClock.Restart();
        // 50 ms animates the track at about 20 frames per second. With UI effects off, it ticks
        // once a second and only the clock updates.
        scanTimer.Interval = SystemInformation.UIEffectsEnabled ? 50 : 1000;
        UpdateScanTime();
        scanTimer.Start();
    }

    /// <summary>
    /// Progress for the running file count. It is created on the UI thread, and reports from a
    /// cancelled or replaced operation are ignored.
    /// </summary>
    private IProgress<int> CountScanFiles(CancellationToken token) => new Progress<int>(found =>
    {
        if (operation?.Token == token && !token.IsCancellationRequested)
            scanFound.Text = Language.Tr(AppText.ScanFound, found);
    });

    private void ShowScanPosition((string Target, int Done, int Total) drive)
    {
        scanPosition = drive;
        // Done is the 1-based drive now being scanned, so Done - 1 drives are finished. Drive 2 of
        // 3 reports 1 of 3 processed.
        scanStage.Text = Language.Tr(AppText.DriveProgress, drive.Target, drive.Done, drive.Total);
        scanProgress.Text = Language.Tr(AppText.ScanProcessed, drive.Done - 1, drive.Total);
        scanTrack.Invalidate();
    }

    private void EndScanPane()
    {
        scanTimer.Stop();
        scanClock.Stop();
    }

    private void UpdateScanTime()
    {
        var elapsed = scanClock.Elapsed;
        // Hours are not wrapped at a day, so 25 hours and 5 minutes shows "25:05:00".
        scanTime.Text = Language.Tr(AppText.ScanElapsed,
            $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}");
        scanTrack.Invalidate();
    }

    private void PaintScanTrack(object? sender, PaintEventArgs e)
    {
        // Image scans, and drive scans before their first report, are drawn as one drive, current
        // and unfinished.
        var (_, done, total) = scanPosition ?? ("", 1, 1);
        // A single segment has no gap. Otherwise the gap is 5 px at 96 DPI, scaled and at least 2;
        // at 144 DPI it is 144 × 5 / 96 = 7.
        int gap = total == 1 ? 0 : Math.Max(2, (int)e.Graphics.DpiX * 5 / 96);
        int width = scanTrack.ClientSize.Width - (total - 1) * gap;
        int height = scanTrack.ClientSize.Height;
        // Nothing is drawn when the width is less than 1 px per segment or the height is zero.
        if (width < total || height <= 0) return;
        using var inactive = new SolidBrush(HighContrast ? SystemColors.GrayText : Color.FromArgb(201, 217, 245));
        using var complete = new SolidBrush(HighContrast ? SystemColors.WindowText : Accent);
        using var progress = new SolidBrush(HighContrast ? SystemColors.Highlight : Color.FromArgb(67, 112, 204));
        for (int index = 0; index < total; index++)
        {
            // Integer edges shared between neighbours make the segments exactly fill the width.
            // With a 310 px track, 3 drives and a 5 px gap, the width is 300 and segments start at
            // 0, 105 and 210, each 100 px wide.
            int x = index * width / total + index * gap;
            int segment = (index + 1) * width / total - index * width / total;
            // Segments before the current drive are complete. The current one and those after it
            // start as inactive.
            e.Graphics.FillRectangle(index < done - 1 ? complete : inactive, x, 0, segment, height);
            if (index == done - 1)
            {
                // A block one third of the segment wide moves across the current segment. The
                // cosine easing over a 2.1 s cycle puts it at the left edge at phase 0 and at the
                // right edge at phase 0.5.
                int moving = Math.Max(1, segment / 3);
                double phase = scanClock.ElapsedMilliseconds % 2100 / 2100D;
                // With the slow one-second timer, the block sits still in the middle.
                int offset = scanTimer.Interval == 50
                    ? (int)((segment - moving) * (1 - Math.Cos(phase * 2 * Math.PI)) / 2)
                    : (segment - moving) / 2;
                e.Graphics.FillRectangle(progress, x + offset, 0, moving, height);
            }
        }
    }

    private void StartUpdateChecks()
    {
        bool installed;
        // Only an installed copy checks for updates. Failing to read the install state simply
        // disables the checks.
        try { installed = AppUpdates.IsInstalled(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return;
        }
        if (!installed) return;
        // The tick handler is attached here rather than in the constructor, so copies that are not
        // installed never poll.
        updateTimer.Tick += async (_, _) => await CheckForUpdateAsync();
        updateTimer.Start();
        // The first check starts at once without being awaited. CheckForUpdateAsync handles its
        // expected failures itself.
        _ = CheckForUpdateAsync();
    }

    private async Task CheckForUpdateAsync()
    {
        var token = updateChecks.Token;
        try
        {
            var release = await AppUpdates.CheckAsync(token);
            // After the window closes, a late result is dropped without touching any control.
            if (token.IsCancellationRequested) return;
            availableUpdate = release;
            RefreshUpdateButton();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            // No connection is common; automatic discovery simply tries again later.
        }
    }

    private void RefreshUpdateButton()
    {
        // Visible only while a release is known. It is disabled during any operation, like the
        // other start buttons.
        updateButton.Visible = availableUpdate is not null;
        updateButton.Enabled = operation is null;
        if (availableUpdate is { } release)
        {
            updateButton.Text = Language.Tr(AppText.UpdateAvailable, release.Version);
            SetButtonStyle(updateButton, true);
        }
    }

    private async Task InstallUpdateAsync()
    {
        // Acts only when an update is known and no operation is running.
        if (operation is not null || availableUpdate is not { } release) return;
        // No is the default button, so pressing Enter does not start the update.
        var answer = MessageBox.Show(
            this,
            Language.Tr(AppText.UpdateConfirm, release.Version),
            Text,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes) return;

        bool launched = false;
        await RunAsync(nameof(AppText.UpdateDownloading), async token =>
        {
            try
            {
                await AppUpdates.StartInstallerAsync(release, Language.Current.Id, token);
                launched = true;
            }
            catch (Exception ex) when (ex is HttpRequestException or System.Security.SecurityException ||
                ex is OperationCanceledException && !token.IsCancellationRequested)
            {
                throw new IOException(Language.Tr(AppText.UpdateFailed), ex);
            }
        }, failureKey: nameof(AppText.UpdateFailed));
        // Closes only after the installer has started. IsDisposed guards against a window that has
        // already closed.
        if (launched && !IsDisposed) Close();
    }

    /// <summary>
    /// Runs one operation at a time with a shared cancel, status and view handling. A non-null
    /// scanPath also shows the scan pane and sets the source label. Cancellation sets the Cancelled
    /// status; I/O, access, Win32 and argument errors set a failure status and show their message
    /// after clean-up.
    /// </summary>
    private async Task RunAsync(string messageKey, Func<CancellationToken, Task> action,
        string? scanPath = null, string? failureKey = null)
    {
        using var cancellation = new CancellationTokenSource();
        // Kept to detect whether the action replaced the results, which decides the selection
        // reset below.
        var previousFiles = files;
        string? errorDetails = null;
        operation = cancellation;
        scanning = scanPath is not null;
        if (scanning)
        {
            SetSource(scanPath);
            BeginScanPane(messageKey);
        }
        SetStatus(messageKey);
        UpdateView();
        try
        {
            // The action starts on the UI thread, so its state changes after each await also
            // happen there.
            await action(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            SetStatus(nameof(AppText.Cancelled));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            System.ComponentModel.Win32Exception or ArgumentException)
        {
            // An explicit failureKey wins. Otherwise the choice between scan and copy failure uses
            // `scanning`, which is still set here because the finally block has not run yet.
            SetStatus(failureKey ?? (scanning ? nameof(AppText.ScanFailed) : nameof(AppText.CopyFailed)));
            errorDetails = ex.Message;
        }
        finally
        {
            // Always runs, so `operation` is cleared and the controls come back even after an
            // exception that is not caught here.
            operation = null;
            EndScanPane();
            scanning = false;
            SetCurrentSource();
            UpdateView();
            // After a scan that produced a new list, the selection is cleared once more because
            // the controls have just been enabled again.
            if (scanPath is not null && !ReferenceEquals(files, previousFiles)) ResetSelection();
            // A close postponed in OnFormClosing happens now that `operation` is null.
            if (closing) Close();
        }
        // The error box appears after clean-up, so the window is usable behind it. It is skipped
        // when the window is closing.
        if (!closing && errorDetails is not null)
            MessageBox.Show(this, errorDetails, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
