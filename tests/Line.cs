using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// All tests share the one RS485 line of stubs/line.sh and the one window.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DSPBootloader.Tests
{
    internal static class Line
    {
        // The end of the line that the board stand-in answers, node 1 (C1P1) only.
        public const string PortName = "/dev/ttyUSB0";

        // Firmware 2.3 for 0x3E8000..0x3E83FF: its metablock (version 1.0) is the second record.
        public static readonly string[] Firmware =
        {
            ":02000004003EBC",
            ":0C8000000100020300803E00FF833E00F0",
            ":10801000000102030405060708090A0B0C0D0E0FE8",
            ":00000001FF",
        };

        // The program, started once as it starts itself: by its Main, on a thread of its own.
        // Windows Forms hands all posted events to that one thread.
        private static readonly Lazy<Form1> Window = new Lazy<Form1>(() =>
        {
            new Thread(() => AppDomain.CurrentDomain.ExecuteAssembly(typeof(Form1).Assembly.Location)).Start();
            PumpUntil(() => Application.OpenForms.OfType<Form1>().Any());
            Form1 form = Application.OpenForms.OfType<Form1>().Single();

            // The window's Load lets other calls in before its end; the device list is filled last.
            PumpUntil(() => (bool)form.Invoke((Func<bool>)(() => Find<ComboBox>(form, "DeviceOption").SelectedIndex == 0)));
            return form;
        });

        // Runs a test on the window's thread, where the bootloader's events arrive.
        public static void Run(Action<Form1> test)
        {
            Exception failure = null;
            Window.Value.Invoke((Action)(() =>
            {
                try
                {
                    test(Window.Value);
                }
                catch (Exception e)
                {
                    failure = e;
                }
            }));
            if (failure != null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        // Runs this thread's message loop until done() holds, for 20 s at most.
        public static void PumpUntil(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        public static string WriteHexFile(params string[] lines)
        {
            string fileName = Path.GetTempFileName();
            File.WriteAllLines(fileName, lines);
            return fileName;
        }
    }
}
