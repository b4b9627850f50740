/*
 * Shows the installed drivers in a read-only grid. RefreshAsync fills the grid when the form first
 * appears and again on each Refresh click. It runs MissingDriverScanner.GetInstalledDrivers on a
 * thread-pool thread and adds the rows after the await. SetBusy wraps each load, disabling the
 * button and grid so a second refresh cannot start mid-load.
 */
using System;
using System.Windows.Forms;

namespace ShortcutsWin
{
    internal class InstalledDriversForm : Form
    {
        private readonly DataGridView _grid;
        private readonly Button _refreshButton;
        private readonly Label _summaryLabel;
        private readonly ProgressBar _progressBar;

        public InstalledDriversForm()
        {
            Text = "Installed Drivers";
            Width = 980;
            Height = 520;
            StartPosition = FormStartPosition.CenterParent;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2
            };
            // The header row is fixed at 40 pixels and the grid row takes all remaining height.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var header = new Panel { Dock = DockStyle.Fill };
            _summaryLabel = new Label { Text = "", AutoSize = true, Left = 12, Top = 12 };
            _progressBar = new ProgressBar { Width = 200, Height = 14, Top = 12, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _refreshButton = new Button { Text = "Refresh", Width = 90, Height = 26, Top = 6, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _refreshButton.Click += async (sender, args) => await RefreshAsync();

            header.Controls.Add(_summaryLabel);
            header.Controls.Add(_progressBar);
            header.Controls.Add(_refreshButton);
            // Each resize right-aligns the button 12 pixels from the edge and the bar 10 pixels
            // left of it, so a 900-wide header puts the button at 798 and the bar at 588.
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
                RowTemplate = { Height = 24 },
                BackgroundColor = System.Drawing.Color.White
            };

            // With Fill sizing, widths follow the weights 240:140:110:80:140, so Device gets
            // 240/710 of the grid width, about a third.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Device", HeaderText = "Device", FillWeight = 240 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Provider", HeaderText = "Provider", FillWeight = 140 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Version", HeaderText = "Version", FillWeight = 110 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Inf", HeaderText = "INF", FillWeight = 80 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Manufacturer", HeaderText = "Manufacturer", FillWeight = 140 });

            layout.Controls.Add(header, 0, 0);
            layout.Controls.Add(_grid, 0, 1);
            Controls.Add(layout);
        }

        /// <summary>
        /// Starts the first load once the form is visible; the override cannot return a Task, so it
        /// is async void.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            await RefreshAsync();
        }

        private async System.Threading.Tasks.Task RefreshAsync()
        {
            SetBusy(true, "Loading installed drivers...");
            // Old rows are cleared before the await, so the grid stays empty while the scan runs.
            _grid.Rows.Clear();
            // The WMI query blocks, so it runs off the UI thread; the continuation resumes on the
            // UI thread, where adding rows is allowed.
            var drivers = await System.Threading.Tasks.Task.Run(() => MissingDriverScanner.GetInstalledDrivers());
            foreach (var driver in drivers)
            {
                // Cell values follow the column order set in the constructor: Device, Provider,
                // Version, INF, Manufacturer.
                _grid.Rows.Add(new object[] { driver.DeviceName, driver.Provider, driver.Version, driver.InfName, driver.Manufacturer });
            }
            _summaryLabel.Text = "Installed drivers: " + drivers.Count;
            // Passing null keeps the count just written to the label instead of overwriting it.
            SetBusy(false, null);
        }

        private void SetBusy(bool isBusy, string status)
        {
            _refreshButton.Enabled = !isBusy;
            _grid.Enabled = !isBusy;
            if (status != null)
            {
                _summaryLabel.Text = status;
            }

            if (isBusy)
            {
                // Marquee animates without a known total; the Blocks style and speed 0 below stop
                // the animation when idle.
                _progressBar.Style = ProgressBarStyle.Marquee;
                _progressBar.MarqueeAnimationSpeed = 30;
            }
            else
            {
                _progressBar.Style = ProgressBarStyle.Blocks;
                _progressBar.MarqueeAnimationSpeed = 0;
            }
        }
    }
}
