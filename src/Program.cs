/*
 * Builds a fixed-size launcher window whose buttons start system tools, open a web page, run shell
 * commands, show a driver dialog or switch the display to Extend mode. The constructor resolves
 * each tool path from the system folder once, creates two rows of buttons, and wires each Click to
 * a launch helper. It then sets the button icons before adding the buttons to the form. The launch
 * helpers share one pattern: build a ProcessStartInfo with shell execution, optionally add the
 * runas verb, and turn any exception into a warning box. Main runs the form on an STA thread until
 * it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Management;

namespace ShortcutsWin
{
    /// <summary>
    /// Plain holder for one device record; string fields start empty rather than null, and
    /// ProblemCode starts at 0.
    /// </summary>
    internal class MissingDriverInfo
    {
        public string Name = "";
        public string HardwareId = "";
        public string PnpDeviceId = "";
        public int ProblemCode = 0;
    }

    /// <summary>
    /// Plain holder for one driver record; every field starts as an empty string so readers need no
    /// null checks.
    /// </summary>
    internal class InstalledDriverInfo
    {
        public string DeviceName = "";
        public string Provider = "";
        public string Version = "";
        public string InfName = "";
        public string Manufacturer = "";
    }

    /// <summary>
    /// Plain holder for an update run's outcome: counts start at 0, Error starts empty, and
    /// RebootRequired starts false.
    /// </summary>
    internal class WindowsUpdateInstallResult
    {
        public string Error = "";
        public int UpdatesFound = 0;
        public int Installed = 0;
        public bool RebootRequired = false;
    }

    internal class MainForm : Form
    {
        private const string QuickRefUrl = "https://quickref.me";
        /// <summary>
        /// Passed verbatim inside the -Command quotes by RunPowerShellCommand, so it downloads a
        /// script and pipes it to Invoke-Expression in an elevated PowerShell.
        /// </summary>
        private const string WindowsUtilitiesCommand = "iwr -useb https://christitus.com/win | iex";
        private readonly Button _cmdButton;
        private readonly Button _powershellButton;
        private readonly Button _monitorsButton;
        private readonly Button _msconfigButton;
        private readonly Button _missingDriversButton;
        private readonly Button _quickRefButton;
        private readonly Button _windowsUtilitiesButton;
        private readonly Button _ubuntuButton;
        private readonly Button _tasksButton;
        /// <summary>
        /// Tool paths are resolved once in the constructor and reused both for launching and for
        /// icon extraction.
        /// </summary>
        private readonly string _cmdPath;
        private readonly string _powerShellPath;
        private readonly string _displaySwitchPath;
        private readonly string _msconfigPath;
        private readonly string _wslPath;

        public MainForm()
        {
            Text = "ShortcutsWin";
            Width = 1100;
            Height = 270;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            // Tools are located under the system folder by full path rather than looked up on
            // PATH.
            var systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
            _cmdPath = Path.Combine(systemDir, "cmd.exe");
            _powerShellPath = Path.Combine(systemDir, "WindowsPowerShell\\v1.0\\powershell.exe");
            _displaySwitchPath = Path.Combine(systemDir, "DisplaySwitch.exe");
            _msconfigPath = Path.Combine(systemDir, "msconfig.exe");
            _wslPath = Path.Combine(systemDir, "wsl.exe");

            // Buttons are laid out by hand in two rows at Top 60 and 120, each Left set 20 pixels
            // past the previous button's right edge; for example CMD spans 20 to 170, so
            // PowerShell starts at 190.
            _cmdButton = new Button
            {
                Text = "CMD",
                Width = 150,
                Height = 44,
                Left = 20,
                Top = 60
            };
            _cmdButton.Click += (sender, args) => RunElevated(_cmdPath);

            _powershellButton = new Button
            {
                Text = "PowerShell",
                Width = 150,
                Height = 44,
                Left = 190,
                Top = 60
            };
            _powershellButton.Click += (sender, args) => RunElevated(_powerShellPath);

            _monitorsButton = new Button
            {
                Text = "MultipleMonitors",
                Width = 170,
                Height = 44,
                Left = 360,
                Top = 60
            };
            _monitorsButton.Click += (sender, args) => EnsureAllMonitorsActive();

            _msconfigButton = new Button
            {
                Text = "MSConfig",
                Width = 150,
                Height = 44,
                Left = 550,
                Top = 60
            };
            _msconfigButton.Click += (sender, args) => RunElevated(_msconfigPath);

            _missingDriversButton = new Button
            {
                Text = "MissingDrivers",
                Width = 190,
                Height = 44,
                Left = 720,
                Top = 60
            };
            _missingDriversButton.Click += (sender, args) =>
            {
                // ShowDialog blocks this window until the dialog closes, and the using block
                // disposes it right after.
                using (var dialog = new MissingDriversForm())
                {
                    dialog.ShowDialog(this);
                }
            };

            _quickRefButton = new Button
            {
                Text = "QuickRef",
                Width = 120,
                Height = 44,
                Left = 930,
                Top = 60
            };
            _quickRefButton.Click += (sender, args) => OpenUrl(QuickRefUrl);

            _windowsUtilitiesButton = new Button
            {
                Text = "WindowsUtilities",
                Width = 190,
                Height = 44,
                Left = 20,
                Top = 120
            };
            _windowsUtilitiesButton.Click += (sender, args) => RunPowerShellCommand(WindowsUtilitiesCommand, true);

            _ubuntuButton = new Button
            {
                Text = "Ubuntu",
                Width = 150,
                Height = 44,
                Left = 230,
                Top = 120
            };
            _ubuntuButton.Click += (sender, args) => RunCmdCommand("ubuntu", true, true);

            _tasksButton = new Button
            {
                Text = "Tasks",
                Width = 150,
                Height = 44,
                Left = 400,
                Top = 120
            };
            _tasksButton.Click += (sender, args) => RunCmdCommand("tasklist", true, true);

            // Icons are applied after all buttons exist; the monitors button then has its
            // extracted image replaced by the drawn one.
            ApplyButtonIcon(_cmdButton, _cmdPath, SystemIcons.Application);
            ApplyButtonIcon(_powershellButton, _powerShellPath, SystemIcons.Application);
            ApplyButtonIcon(_monitorsButton, _displaySwitchPath, SystemIcons.Application);
            ApplyButtonIcon(_msconfigButton, _msconfigPath, SystemIcons.Application);
            ApplyButtonIcon(_missingDriversButton, _msconfigPath, SystemIcons.Application);
            ApplyButtonIcon(_quickRefButton, _msconfigPath, SystemIcons.Application);
            ApplyButtonIcon(_windowsUtilitiesButton, _powerShellPath, SystemIcons.Application);
            ApplyButtonIcon(_ubuntuButton, _wslPath, SystemIcons.Application);
            ApplyButtonIcon(_tasksButton, _cmdPath, SystemIcons.Application);
            _monitorsButton.Image = CreateMonitorsIcon();
            _monitorsButton.ImageAlign = ContentAlignment.MiddleLeft;
            _monitorsButton.TextAlign = ContentAlignment.MiddleRight;

            Controls.Add(_cmdButton);
            Controls.Add(_powershellButton);
            Controls.Add(_monitorsButton);
            Controls.Add(_msconfigButton);
            Controls.Add(_missingDriversButton);
            Controls.Add(_quickRefButton);
            Controls.Add(_windowsUtilitiesButton);
            Controls.Add(_ubuntuButton);
            Controls.Add(_tasksButton);
        }

        /// <summary>
        /// With UseShellExecute true, the runas verb asks Windows to start the program elevated,
        /// which shows a UAC prompt. Declining the prompt throws, so a cancel and a real start
        /// failure both end in the same warning.
        /// </summary>
        private void RunElevated(string fileName)
        {
            try
            {
                var startInfo = new ProcessStartInfo(fileName)
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };
                Process.Start(startInfo);
            }
            catch
            {
                MessageBox.Show("Operation cancelled or failed to start.", "ShortcutsWin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shell execution hands the URL to the default browser instead of treating it as an
        /// executable path.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                var startInfo = new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                };
                Process.Start(startInfo);
            }
            catch
            {
                MessageBox.Show("Could not open the browser.", "ShortcutsWin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Builds a command line like -NoProfile -ExecutionPolicy Bypass -Command "text", so
        /// profile scripts are skipped and the script policy is relaxed for this process only.
        /// </summary>
        private void RunPowerShellCommand(string command, bool elevated)
        {
            try
            {
                var startInfo = new ProcessStartInfo(_powerShellPath)
                {
                    UseShellExecute = true,
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"" + command + "\""
                };
                if (elevated)
                {
                    startInfo.Verb = "runas";
                }
                Process.Start(startInfo);
            }
            catch
            {
                MessageBox.Show("Operation cancelled or failed to start.", "ShortcutsWin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void RunCmdCommand(string command, bool elevated, bool keepOpen)
        {
            try
            {
                // /k leaves the console open after the command ends and /c closes it; for example
                // the Tasks button yields "/k tasklist", so the list stays readable.
                var prefix = keepOpen ? "/k " : "/c ";
                var startInfo = new ProcessStartInfo(_cmdPath)
                {
                    UseShellExecute = true,
                    Arguments = prefix + command
                };
                if (elevated)
                {
                    startInfo.Verb = "runas";
                }
                Process.Start(startInfo);
            }
            catch
            {
                MessageBox.Show("Operation cancelled or failed to start.", "ShortcutsWin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Icon.ExtractAssociatedIcon throws when the file is missing, so both a null result and an
        /// exception fall back to the supplied icon. The image is always scaled to 20 by 20 and
        /// placed left of right-aligned text.
        /// </summary>
        private void ApplyButtonIcon(Button button, string filePath, Icon fallbackIcon)
        {
            try
            {
                using (var icon = Icon.ExtractAssociatedIcon(filePath))
                {
                    if (icon != null)
                    {
                        button.Image = new Bitmap(icon.ToBitmap(), new Size(20, 20));
                    }
                    else
                    {
                        button.Image = new Bitmap(fallbackIcon.ToBitmap(), new Size(20, 20));
                    }
                }
            }
            catch
            {
                button.Image = new Bitmap(fallbackIcon.ToBitmap(), new Size(20, 20));
            }

            button.ImageAlign = ContentAlignment.MiddleLeft;
            button.TextAlign = ContentAlignment.MiddleRight;
        }

        /// <summary>
        /// Draws a 24 by 24 picture of two overlapping screens: the left one spans x 2 to 14 and
        /// the right one x 10 to 22, offset by 8 across and 4 down. The caller takes ownership of
        /// the returned bitmap.
        /// </summary>
        private Image CreateMonitorsIcon()
        {
            var bitmap = new Bitmap(24, 24);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // Starting from Transparent keeps the button background visible around the
                // drawing.
                graphics.Clear(Color.Transparent);

                using (var borderPen = new Pen(Color.FromArgb(30, 90, 200), 2))
                using (var fillBrush = new SolidBrush(Color.FromArgb(90, 150, 255)))
                using (var iconBrush = new SolidBrush(Color.FromArgb(30, 90, 200)))
                {
                    var left = new Rectangle(2, 3, 12, 8);
                    var right = new Rectangle(10, 7, 12, 8);

                    graphics.FillRectangle(fillBrush, left);
                    graphics.DrawRectangle(borderPen, left);

                    graphics.FillRectangle(fillBrush, right);
                    graphics.DrawRectangle(borderPen, right);

                    // The first two bars sit just under each screen as necks, and the wider two
                    // below them as bases.
                    graphics.FillRectangle(iconBrush, new Rectangle(6, 12, 6, 2));
                    graphics.FillRectangle(iconBrush, new Rectangle(14, 16, 6, 2));
                    graphics.FillRectangle(iconBrush, new Rectangle(4, 14, 10, 2));
                    graphics.FillRectangle(iconBrush, new Rectangle(12, 18, 10, 2));
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Goes ahead when either Windows' active screen count or the helper's connected count
        /// exceeds one. For example one active screen with two connected monitors still switches
        /// modes, and the "Additional monitor" message is shown.
        /// </summary>
        private void EnsureAllMonitorsActive()
        {
            var screens = Screen.AllScreens.Length;
            var connectedMonitors = DisplayHelper.GetConnectedMonitorCount();
            if (connectedMonitors <= 1 && screens <= 1)
            {
                MessageBox.Show("Only one monitor detected.", "ShortcutsWin", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var result = DisplayHelper.SetExtendMode();
            // Any nonzero return counts as failure and is shown as eight hex digits, so a result
            // of 5 reads "0x00000005".
            if (result != 0)
            {
                var hex = "0x" + result.ToString("X8");
                MessageBox.Show("Failed to enable all monitors. Error " + hex + ".", "ShortcutsWin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var message = screens > 1 ? "Multiple monitors detected. Display mode set to Extend." : "Additional monitor detected. Display mode set to Extend.";
            MessageBox.Show(message, "ShortcutsWin", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs and other
        /// COM-based features.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Blocks, pumping messages, until the main window closes, which ends the program.
            Application.Run(new MainForm());
        }
    }
}
