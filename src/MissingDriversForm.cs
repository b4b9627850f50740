/*
 * Lists hardware problems reported by a scanner and offers, for each one, a Bing search or a
 * Windows Update driver install. The constructor builds the header, grid and footer, then reads
 * the computer's manufacturer through WMI to prefill the OEM domain box. Each refresh clears the
 * grid and its row map, scans on a pool thread and refills both, so a row index always maps to the
 * item shown in that row. Cell clicks look up the row's item in that map and dispatch on the
 * column name. Installing runs on a dedicated STA thread, then triggers a fresh scan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ShortcutsWin
{
internal class MissingDriversForm : Form
{
    private readonly DataGridView _grid;
    private readonly Button _refreshButton;
    private readonly Button _showInstalledButton;
    private readonly Label _summaryLabel;
    private readonly Label _oemLabel;
    private readonly TextBox _oemDomainBox;
    private readonly ProgressBar _progressBar;
    /// <summary>
    /// Keyed by the index that Rows.Add returns. It is cleared together with the grid in
    /// RefreshAsync, so a click can never resolve to an item from an earlier scan.
    /// </summary>
    private readonly Dictionary<int, MissingDriverInfo> _rowMap = new Dictionary<int, MissingDriverInfo>();
    private string _manufacturer = "";
    private string _model = "";
    private string[] _oemDomains = new string[0];
    /// <summary>
    /// Result of the latest scan. InstallDriverAsync reads its count to refuse an install when
    /// nothing was found.
    /// </summary>
    private List<MissingDriverInfo> _missingDrivers = new List<MissingDriverInfo>();

    public MissingDriversForm()
    {
        Text = "Missing Drivers";
        Width = 980;
        Height = 520;
        StartPosition = FormStartPosition.CenterParent;

        TableLayoutPanel layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        // The header is a fixed 60 px, the grid takes all remaining height and the footer is a
        // fixed 40 px.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

        Panel header = new Panel { Dock = DockStyle.Fill };
        _summaryLabel = new Label
        {
            Text = "",
            AutoSize = true,
            Left = 12,
            Top = 8
        };
        _oemLabel = new Label
        {
            Text = "OEM domain:",
            AutoSize = true,
            Left = 12,
            Top = 32
        };
        _oemDomainBox = new TextBox
        {
            Width = 240,
            Height = 22,
            Left = 100,
            Top = 28
        };
        _progressBar = new ProgressBar
        {
            Width = 200,
            Height = 14,
            Top = 10,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        _refreshButton = new Button
        {
            Text = "Refresh",
            Width = 90,
            Height = 26,
            Top = 26,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        _refreshButton.Click += async (sender, args) =>
        {
            await RefreshAsync();
        };
        header.Controls.Add(_summaryLabel);
        header.Controls.Add(_oemLabel);
        header.Controls.Add(_oemDomainBox);
        header.Controls.Add(_progressBar);
        header.Controls.Add(_refreshButton);
        // Keeps the Refresh button and progress bar right-aligned by hand because they are placed
        // with absolute coordinates. For a header 964 px wide, the button's Left is 964 - 90 - 12
        // = 862 and the bar's Left is 862 - 200 - 10 = 652.
        header.Resize += (sender, args) =>
        {
            _refreshButton.Left = header.Width - _refreshButton.Width - 12;
            _progressBar.Left = _refreshButton.Left - _progressBar.Width - 10;
        };

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowTemplate = { Height = 28 },
            BackgroundColor = Color.White
        };

        DataGridViewTextBoxColumn nameColumn = new DataGridViewTextBoxColumn
        {
            Name = "Device",
            HeaderText = "Device",
            FillWeight = 260
        };
        DataGridViewTextBoxColumn idColumn = new DataGridViewTextBoxColumn
        {
            Name = "HardwareId",
            HeaderText = "Hardware ID",
            FillWeight = 260
        };
        DataGridViewTextBoxColumn codeColumn = new DataGridViewTextBoxColumn
        {
            Name = "Problem",
            HeaderText = "Code",
            FillWeight = 50
        };
        DataGridViewButtonColumn officialButtonColumn = new DataGridViewButtonColumn
        {
            Name = "OfficialSearch",
            HeaderText = "Official Search",
            Text = "Official Search",
            UseColumnTextForButtonValue = true,
            FillWeight = 120
        };
        DataGridViewButtonColumn webButtonColumn = new DataGridViewButtonColumn
        {
            Name = "WebSearch",
            HeaderText = "Web Search",
            Text = "Web Search",
            UseColumnTextForButtonValue = true,
            FillWeight = 100
        };
        DataGridViewButtonColumn installButtonColumn = new DataGridViewButtonColumn
        {
            Name = "Install",
            HeaderText = "Install Driver",
            Text = "Install Driver",
            UseColumnTextForButtonValue = true,
            FillWeight = 110
        };
        _grid.Columns.Add(nameColumn);
        _grid.Columns.Add(idColumn);
        _grid.Columns.Add(codeColumn);
        _grid.Columns.Add(officialButtonColumn);
        _grid.Columns.Add(webButtonColumn);
        _grid.Columns.Add(installButtonColumn);
        _grid.CellContentClick += GridCellContentClick;

        Panel footer = new Panel { Dock = DockStyle.Fill };
        _showInstalledButton = new Button
        {
            Text = "Show Installed Drivers",
            Width = 200,
            Height = 26,
            Top = 6,
            Left = 12
        };
        _showInstalledButton.Click += (sender, args) =>
        {
            // A form shown with ShowDialog is not disposed when it closes, so the using block
            // releases it once the dialog returns.
            using (InstalledDriversForm installedDrivers = new InstalledDriversForm())
            {
                installedDrivers.ShowDialog(this);
            }
        };
        footer.Controls.Add(_showInstalledButton);

        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(_grid, 0, 1);
        layout.Controls.Add(footer, 0, 2);

        Controls.Add(layout);

        // Must run after _oemDomainBox is created, because it writes the first known domain into
        // that box.
        LoadSystemInfo();
    }

    /// <summary>
    /// The scan starts only once the window is visible, so the form appears before the possibly
    /// slow scan finishes.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        await RefreshAsync();
    }

    /// <summary>
    /// Reads only the first Win32_ComputerSystem instance. Any WMI failure leaves both values
    /// empty, and then the domain lookup gets an empty manufacturer.
    /// </summary>
    private void LoadSystemInfo()
    {
        string manufacturer = "";
        string model = "";
        try
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
            using (ManagementObjectCollection items = searcher.Get())
            {
                foreach (ManagementObject item in items)
                using (item)
                {
                    manufacturer = Convert.ToString(item["Manufacturer"]) ?? "";
                    model = Convert.ToString(item["Model"]) ?? "";
                    break;
                }
            }
        }
        catch
        {
            manufacturer = "";
            model = "";
        }

        _manufacturer = manufacturer;
        _model = model;
        _oemDomains = ManufacturerDomainMap.GetDomains(manufacturer);
        // The box is filled only when it is still blank, so text the user already typed is never
        // overwritten.
        if (_oemDomains.Length > 0 && string.IsNullOrWhiteSpace(_oemDomainBox.Text))
        {
            _oemDomainBox.Text = _oemDomains[0];
        }
    }

    /// <summary>
    /// Disables the controls and empties the grid before scanning. The scanner runs on a pool
    /// thread, and the await resumes on the UI thread, which makes the grid updates below legal.
    /// </summary>
    private async Task RefreshAsync()
    {
        SetBusy(true, "Scanning for missing drivers...");
        _grid.Rows.Clear();
        _rowMap.Clear();

        List<MissingDriverInfo> drivers = await Task.Run(() => MissingDriverScanner.GetMissingDrivers());
        _missingDrivers = drivers;

        if (drivers.Count == 0)
        {
            _summaryLabel.Text = "No missing drivers found.";
        }
        else
        {
            _summaryLabel.Text = "Missing drivers: " + drivers.Count;
        }

        PopulateGrid(drivers);
        // A null status leaves the summary text set just above in place.
        SetBusy(false, null);
    }

    private void PopulateGrid(List<MissingDriverInfo> drivers)
    {
        foreach (MissingDriverInfo info in drivers)
        {
            // Rows.Add returns the new row's index, which becomes the map key. The problem code is
            // shown as text.
            int index = _grid.Rows.Add(info.Name, info.HardwareId, info.ProblemCode.ToString());
            _rowMap[index] = info;
        }
    }

    private async void GridCellContentClick(object sender, DataGridViewCellEventArgs e)
    {
        // Clicks on the header row or the row header column report index -1 and are ignored.
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
        {
            return;
        }

        MissingDriverInfo info;
        if (!_rowMap.TryGetValue(e.RowIndex, out info))
        {
            return;
        }

        // Dispatches on column Name rather than position, so reordering the columns does not
        // change behavior.
        string columnName = _grid.Columns[e.ColumnIndex].Name;
        if (columnName == "OfficialSearch")
        {
            string oemDomain = GetOemDomainInput();
            // Only Official Search needs a domain. Web Search works without one.
            if (string.IsNullOrWhiteSpace(oemDomain))
            {
                MessageBox.Show("Please enter the OEM domain before using Official Search (e.g. dell.com).", "Missing Drivers", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            OpenSearch(BuildOfficialSearchUrl(info));
            return;
        }

        if (columnName == "WebSearch")
        {
            OpenSearch(BuildWebSearchUrl(info));
            return;
        }

        if (columnName == "Install")
        {
            await InstallDriverAsync(info);
        }
    }

    private string BuildOfficialSearchUrl(MissingDriverInfo info)
    {
        string searchId = GetSearchId(info);
        string siteFilter = BuildSiteFilter();
        string query = (string.IsNullOrWhiteSpace(siteFilter) ? "" : siteFilter + " ") + searchId + " driver";
        return "https://www.bing.com/search?q=" + Uri.EscapeDataString(query);
    }

    private string BuildWebSearchUrl(MissingDriverInfo info)
    {
        string searchId = GetSearchId(info);
        string query = searchId + " driver download";
        return "https://www.bing.com/search?q=" + Uri.EscapeDataString(query);
    }

    /// <summary>
    /// Falls back from hardware ID to PnP device ID to the device name, skipping any that are blank
    /// or whitespace.
    /// </summary>
    private string GetSearchId(MissingDriverInfo info)
    {
        if (!string.IsNullOrWhiteSpace(info.HardwareId))
        {
            return info.HardwareId;
        }
        if (!string.IsNullOrWhiteSpace(info.PnpDeviceId))
        {
            return info.PnpDeviceId;
        }
        return info.Name;
    }

    private string BuildSiteFilter()
    {
        string oemDomain = GetOemDomainInput();
        if (string.IsNullOrWhiteSpace(oemDomain))
        {
            return "";
        }

        return "site:" + oemDomain;
    }

    private string GetOemDomainInput()
    {
        string raw = _oemDomainBox.Text ?? "";
        raw = raw.Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        try
        {
            if (!raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                raw = "https://" + raw;
            }

            Uri uri;
            if (Uri.TryCreate(raw, UriKind.Absolute, out uri))
            {
                string host = uri.Host;
                if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                {
                    host = host.Substring(4);
                }
                return host;
            }
        }
        catch
        {
            return "";
        }

        return "";
    }

    private void OpenSearch(string url)
    {
        try
        {
            // UseShellExecute is needed so the URL is handed to the shell's default browser
            // instead of being run as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            MessageBox.Show("Could not open the browser.", "Missing Drivers", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Asks for confirmation first, then checks for elevation. If the process is not elevated, it
    /// offers a relaunch and closes this form only when the relaunch reports success. In every
    /// non-elevated case it returns without installing.
    /// </summary>
    private async Task InstallDriverAsync(MissingDriverInfo info)
    {
        if (_missingDrivers.Count == 0)
        {
            MessageBox.Show("No missing drivers detected.", "Missing Drivers", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        DialogResult confirm = MessageBox.Show(
            "Install driver updates using Windows Update?",
            "Missing Drivers",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        if (!AdminHelper.IsRunningAsAdmin())
        {
            DialogResult adminResult = MessageBox.Show(
                "Installing drivers requires administrator permissions. Restart as administrator now?",
                "Missing Drivers",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (adminResult == DialogResult.Yes)
            {
                if (AdminHelper.TryRelaunchAsAdmin())
                {
                    Close();
                }
            }
            return;
        }

        SetBusy(true, "Installing driver updates via Windows Update...");
        WindowsUpdateInstallResult result;
        try
        {
            // Runs on an STA thread because the call goes through COM, which the thread pool's MTA
            // threads are not set up for. Exceptions thrown there are rethrown by this await and
            // caught below.
            result = await RunStaTask(() => WindowsUpdateHelper.InstallDriverUpdates());
        }
        catch (COMException comEx)
        {
            result = new WindowsUpdateInstallResult
            {
                Error = WindowsUpdateHelper.FormatComError(comEx)
            };
        }
        catch (Exception ex)
        {
            result = new WindowsUpdateInstallResult
            {
                Error = ex.Message
            };
        }

        // An error takes priority over counts. With 3 updates found, 2 installed and a reboot
        // needed, the text reads "Installed driver updates: 2 of 3. Restart required."
        if (!string.IsNullOrWhiteSpace(result.Error))
        {
            MessageBox.Show(result.Error, "Missing Drivers", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else if (result.UpdatesFound == 0)
        {
            MessageBox.Show("No driver updates available via Windows Update.", "Missing Drivers", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            string message = "Installed driver updates: " + result.Installed + " of " + result.UpdatesFound + ".";
            if (result.RebootRequired)
            {
                message += " Restart required.";
            }
            MessageBox.Show(message, "Missing Drivers", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        SetBusy(false, null);
        // Rescans afterwards so the grid reflects the devices that are still reported after the
        // install.
        await RefreshAsync();
    }

    /// <summary>
    /// Disabling the grid as well as the buttons stops a second search or install from starting
    /// while work is running.
    /// </summary>
    private void SetBusy(bool isBusy, string status)
    {
        _refreshButton.Enabled = !isBusy;
        _showInstalledButton.Enabled = !isBusy;
        _grid.Enabled = !isBusy;
        if (status != null)
        {
            _summaryLabel.Text = status;
        }
        if (isBusy)
        {
            _progressBar.Style = ProgressBarStyle.Marquee;
            _progressBar.MarqueeAnimationSpeed = 30;
        }
        else
        {
            _progressBar.Style = ProgressBarStyle.Blocks;
            // Setting the speed to 0 stops the marquee animation once the bar is back in Blocks
            // style.
            _progressBar.MarqueeAnimationSpeed = 0;
        }
    }

    /// <summary>
    /// Runs func on a new thread set to the STA apartment and exposes its outcome as a task. Both
    /// results and exceptions go through the TaskCompletionSource, so awaiting callers see either
    /// one. IsBackground keeps the thread from holding the process open at exit.
    /// </summary>
    private Task<T> RunStaTask<T>(Func<T> func)
    {
        TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
        Thread thread = new Thread(() =>
        {
            try
            {
                T result = func();
                tcs.SetResult(result);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return tcs.Task;
    }
}
}
