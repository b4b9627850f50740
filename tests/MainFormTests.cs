/*
 * Drives MainForm and DisplayHelper and checks the file named by STUB_LOG. The tests expect each
 * started program and each SetDisplayConfig call to add one line to that file. xUnit builds a new
 * instance per test, so each test gets its own empty log and Dispose removes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ShortcutsWin.Tests
{
    /// <summary>
    /// Clicks MainForm's buttons and reads what the stand-ins in stubs/ logged.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates an empty file, so ReadAllLines works before anything is logged.
        /// </summary>
        private readonly string _log = Path.GetTempFileName();

        public MainFormTests()
        {
            Environment.SetEnvironmentVariable("STUB_LOG", _log);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STUB_LOG", null);
            File.Delete(_log);
        }

        [Fact]
        public void ButtonsStartTheirProgramsWithTheirArguments()
        {
            // MainForm starts PowerShell by a path relative to the working directory, as stubs/run.sh does.
            Environment.CurrentDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs");
            using (var form = new MainForm())
            {
                form.Show();
                Assert.Equal(9, form.Controls.OfType<Button>().Count());
                var buttons = new[] { "CMD", "Tasks", "Ubuntu", "PowerShell", "WindowsUtilities", "MSConfig" };
                for (var i = 0; i < buttons.Length; i++)
                {
                    form.Controls.OfType<Button>().Single(b => b.Text == buttons[i]).PerformClick();
                    // Started processes log in their own time, so wait for i + 1 lines before the
                    // next click; after the third click it waits for three lines, which keeps the
                    // log in click order.
                    WaitForLines(i + 1);
                }
            }

            // Each line is the executable followed by its arguments, in click order.
            Assert.Equal(new[]
            {
                "cmd.exe",
                "cmd.exe /k tasklist",
                "cmd.exe /k ubuntu",
                "powershell.exe",
                "powershell.exe -NoProfile -ExecutionPolicy Bypass -Command \"iwr -useb https://christitus.com/win | iex\"",
                "msconfig.exe"
            }, File.ReadAllLines(_log));
        }

        [Fact]
        public void SetExtendModeSetsTheExtendTopology()
        {
            // 0 is the Windows success code.
            Assert.Equal(0, DisplayHelper.SetExtendMode());
            Assert.Equal(new[] { "SetDisplayConfig extend" }, File.ReadAllLines(_log));
        }

        private void WaitForLines(int count)
        {
            // Polls up to 100 times, 50 ms apart, for about five seconds. On timeout it returns
            // quietly and the later assertion reports the mismatch.
            for (var i = 0; i < 100 && File.ReadAllLines(_log).Length < count; i++)
            {
                Thread.Sleep(50);
            }
        }
    }
}
