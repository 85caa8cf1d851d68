/*
 * Runs MainForm tests on one shared STA thread that is fed by a static queue. Run posts a test to
 * that thread, blocks until it ends, and rethrows any failure on the calling thread. Each driver
 * makes its own temp folder. Unless told otherwise, it also starts a StandInReader on a fresh
 * loopback address and shows the form with that address typed in. While messages are pumped, a
 * WinForms timer closes every other open form with Yes and records its caption. Helpers read the
 * form's private fields by reflection and pump messages until a condition holds or five seconds
 * pass.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ReaderStandIn;
using RFID_Reader_Demo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RFID_Reader_Demo.Tests
{
    /// <summary>
    /// MainForm shown as Program shows it, beside a stand-in reader on an address of its own. Every
    /// form test runs on one UI thread, since Mono's WinForms wants a single one.
    /// </summary>
    internal sealed class FormDriver : IDisposable
    {
        private static readonly BlockingCollection<Action> UiQueue = StartUiThread();
        private static int lastHost = 9;

        public readonly MainForm Form = new MainForm();
        public readonly string Address = NextAddress();
        /// <summary>Captions of the dialogs the form opened, each answered Yes (or OK).</summary>
        public readonly List<string> Dialogs = new List<string>();
        public readonly string SettingsPath;
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so every driver gets a new folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "rfid-test-" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter standInOutput = new StringWriter();
        private readonly StandInReader standIn;
        private readonly Task standInRun;
        /// <summary>
        /// A Forms timer ticks on the UI thread only while messages are pumped: during Pump,
        /// WaitFor, or a modal dialog's own loop, which is where it answers dialogs.
        /// </summary>
        private readonly System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer { Interval = 50 };

        public static void Run(Action<FormDriver> test, bool withReader = true)
        {
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                UiQueue.Add(() =>
                {
                    try
                    {
                        // The driver, and so the form and timer, is created on the UI thread; the
                        // using block disposes it even when the test throws.
                        using (var driver = new FormDriver(withReader)) test(driver);
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            // ExceptionDispatchInfo rethrows the test's exception with its original stack trace
            // instead of a new one from here.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        public static string NextAddress()
        {
            return "127.0.0." + Interlocked.Increment(ref lastHost);
        }

        private FormDriver(bool withReader)
        {
            Directory.CreateDirectory(folder);
            SettingsPath = Path.Combine(folder, "reader-settings.txt");
            if (withReader)
            {
                string tags = Path.Combine(folder, "tags.txt");
                // The test's own copy of tags.txt can be deleted by DropReaderAtNextInventory
                // without affecting later tests.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tags.txt"), tags);
                standIn = new StandInReader(tags, SettingsPath, standInOutput);
                // StandInReader.Run blocks while it serves, so it runs on a pool thread; waiting
                // for its listening line keeps a Connect in the test from arriving before the
                // listener is up.
                standInRun = Task.Run(() => standIn.Run(Address));
                WaitForStandIn($"listening on {Address}:");
            }
            answerer.Tick += (s, e) =>
            {
                // A snapshot, since closing dialogs can change Application.OpenForms while it is
                // being enumerated.
                foreach (Form dialog in new ArrayList(Application.OpenForms))
                {
                    if (dialog == Form) continue;
                    Dialogs.Add(dialog.Text);
                    // Setting DialogResult on a modal form ends its ShowDialog with Yes.
                    dialog.DialogResult = DialogResult.Yes;
                }
            };
            answerer.Start();
            Form.Show();
            Get<TextBox>("txtAddress").Text = Address;
        }

        public string Status => Get<Label>("lblStatus").Text;
        public string Log => Get<TextBox>("txtLog").Text;
        public ListView.ListViewItemCollection Rows => Get<ListView>("lstTags").Items;
        public bool IsConnected => Get<ReaderService>("reader").IsConnected;

        public string StandInOutput
        {
            get { lock (standInOutput) return standInOutput.ToString(); }
        }

        public T Get<T>(string field)
        {
            // A misspelt field name makes GetField return null and GetValue throw
            // NullReferenceException; a wrong T throws InvalidCastException.
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public void Click(string button)
        {
            Get<Button>(button).PerformClick();
        }

        /// <summary>The cells of one list row from the antenna on: Ant, RSSI, EPC, TID, User.</summary>
        public string[] Cells(int row)
        {
            // SubItems[0] is the item's own text; skipping two columns leaves the antenna column
            // first.
            return Rows[row].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(2).Select(c => c.Text).ToArray();
        }

        /// <summary>The level the stand-in last printed for a GPO pin, or null.</summary>
        public string LastGpo(int pin)
        {
            string line = StandInOutput.Split('\n').LastOrDefault(l => l.StartsWith($"GPO{pin} "));
            return line?.Trim().Split(' ')[1];
        }

        /// <summary>Pumps the form's messages until the condition holds; fails after 5 s.</summary>
        public void WaitFor(Func<bool> condition, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what + "; status: " + Status);
                Pump(20);
            }
        }

        public void WaitForStandIn(string text)
        {
            WaitFor(() => StandInOutput.Contains(text), "the stand-in to print: " + text);
        }

        /// <summary>
        /// Takes the stand-in's tags.txt away, so that it drops the live connection in the middle of
        /// the next inventory, as a pulled cable would.
        /// </summary>
        public void DropReaderAtNextInventory()
        {
            File.Delete(Path.Combine(folder, "tags.txt"));
        }

        public void Pump(int ms)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            do
            {
                // Runs pending form messages and timer ticks, the answerer included; the do-while
                // gives one pass even for 0 ms.
                Application.DoEvents();
                Thread.Sleep(10);
            } while (DateTime.UtcNow < until);
        }

        public void Dispose()
        {
            // A test may already have closed the form.
            if (!Form.IsDisposed) Form.Close();
            Form.Dispose();
            answerer.Dispose();
            // Stop closes the listener, so AcceptTcpClient throws and Run returns; the wait is
            // capped at 5 s.
            standIn?.Stop();
            standInRun?.Wait(5000);
            Directory.Delete(folder, true);
        }

        private static BlockingCollection<Action> StartUiThread()
        {
            var queue = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                // GetConsumingEnumerable blocks until the next action is queued; as a background
                // thread it does not keep the process alive.
                foreach (var action in queue.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            // The apartment state must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return queue;
        }
    }
}
