/*
 * Drives the running window through controls found by name: opening and closing the port, a failed
 * open, and device checks that are answered and unanswered. Every test body runs through Line.Run
 * on the window's thread, where the bootloader's events arrive, and waits for a procedure to end
 * with Line.PumpUntil.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DSPBootloader.Tests
{
    // Each test leaves the port closed and C1P1 chosen.
    public class FormTests
    {
        /// <summary>
        /// Controls that must be enabled exactly while a port is open.
        /// </summary>
        private static readonly string[] PortControls = { "DeviceOption", "CheckDeviceBTN", "LoadFileBTN", "UpgradeBTN", "CanAgentChecker" };

        private static void Open(Form1 form, string portName)
        {
            ComboBox ports = Line.Find<ComboBox>(form, "CommPortOption");
            // A null name selects no port at all, which FailedOpenLeavesTheWindowAsItWas relies
            // on.
            if (portName != null && !ports.Items.Contains(portName))
            {
                ports.Items.Add(portName);
            }

            ports.SelectedItem = portName;
            Line.Find<Button>(form, "OpenCommBTN").PerformClick();
        }

        private static void AssertPortControls(Form1 form, bool enabled)
        {
            Assert.Equal(enabled ? "Close" : "Open", Line.Find<Button>(form, "OpenCommBTN").Text);
            Assert.All(PortControls, name => Assert.Equal(enabled, Line.Find<Control>(form, name).Enabled));
        }

        [Fact]
        public void OpenAndCloseThePort()
        {
            Line.Run(form =>
            {
                Assert.Equal("EV TI DSP Bootloader V1.0.0.0", form.Text);
                Assert.Contains(Line.PortName, Line.Find<ComboBox>(form, "CommPortOption").Items.Cast<string>());
                Assert.Equal("C1P1", Line.Find<ComboBox>(form, "DeviceOption").SelectedItem);

                Open(form, Line.PortName);
                AssertPortControls(form, true);
                Line.Find<Button>(form, "OpenCommBTN").PerformClick();
                AssertPortControls(form, false);
            });
        }

        [Fact]
        public void FailedOpenLeavesTheWindowAsItWas()
        {
            Line.Run(form =>
            {
                // Neither an empty selection nor a port name with no device behind it may switch
                // the window into the open state.
                foreach (string portName in new[] { null, "/dev/ttyUSB9" })
                {
                    Open(form, portName);
                    AssertPortControls(form, false);
                }
            });
        }

        [Fact]
        public void CheckTheDeviceChosenInTheList()
        {
            Line.Run(form =>
            {
                Open(form, Line.PortName);
                Button check = Line.Find<Button>(form, "CheckDeviceBTN");
                TextBox log = Line.Find<TextBox>(form, "ProcessInfo");
                ComboBox devices = Line.Find<ComboBox>(form, "DeviceOption");

                // The button stays disabled while the procedure runs, so its re-enabling marks the
                // end.
                check.PerformClick();
                Assert.False(check.Enabled);
                Line.PumpUntil(() => check.Enabled);
                Assert.Contains("Bootloader version: 1.0\r\n", log.Text);

                devices.SelectedItem = "C1P2";
                check.PerformClick();
                Line.PumpUntil(() => check.Enabled);
                // The board answers node 1 only, so C1P2 gets no reply. The test expects the log
                // to have been cleared since the first check's version line.
                Assert.Contains("C1P2 does not answer\r\n", log.Text);
                Assert.DoesNotContain("Bootloader version", log.Text);

                devices.SelectedItem = "C1P1";
                Line.Find<Button>(form, "OpenCommBTN").PerformClick();
            });
        }
    }
}
