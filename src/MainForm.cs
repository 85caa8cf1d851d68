/*
 * Drives an RFID reader from a Windows Forms window: it connects through a ReaderService, runs
 * single or continuous tag reads, switches GPIO outputs, and loads or saves the reader's stored
 * network and power settings. Continuous reading runs ReadLoop on a long-running task that shares
 * the reader, the seenEpcs set and a cancellation token with the UI thread. StopReading cancels
 * that task, waits up to two seconds and then drives the indicator outputs low. Worker-thread
 * updates reach controls only through AppendRow, Log, SetStatus and SyncButtons, which re-post
 * themselves to the UI thread with BeginInvoke. Load and Save first close any live connection, run
 * the reader call on the thread pool, and Save stays disabled until a Load has succeeded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RFID_Reader_Demo
{
    /// <summary>
    /// RFID reader demo — connect over Ethernet or serial, inventory tags in EPC
    /// / EPC+TID / EPC+TID+User mode, optionally drive the buzzer (GPO5) while reading, and
    /// toggle the two auxiliary indicators (GPO4/GPO5) on demand.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Fixed prefix of the window caption; SetStatus appends the current status message after
        /// it.
        /// </summary>
        private const string BaseTitle = "Velderen RFID Reader Demo";

        /// <summary>
        /// One service instance used by the UI thread, the read loop task and the settings calls;
        /// it is disposed together with the form.
        /// </summary>
        private readonly ReaderService reader = new ReaderService();
        /// <summary>
        /// Handed to ReadOnce on every pass of the continuous loop, so it lives across passes;
        /// Clear empties it under a lock on the set itself, because the worker may be using it.
        /// </summary>
        private readonly HashSet<string> seenEpcs = new HashSet<string>();
        /// <summary>
        /// Created fresh for each Start, then cancelled and disposed by StopReading and set back to
        /// null.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Null or completed whenever no continuous read is running; SyncButtons and btnStart_Click
        /// test it to tell whether a loop is active.
        /// </summary>
        private Task readTask;
        /// <summary>
        /// Incremented only inside AppendRow on the UI thread, so it numbers the list rows and is
        /// reset by Clear.
        /// </summary>
        private int tagCount;
        /// <summary>
        /// Gates Save: set true only after a successful Load, and cleared by any edit of the
        /// address box, a failed Load and a completed Save, so values loaded from one reader are
        /// not written to another address.
        /// </summary>
        private bool settingsLoaded;
        /// <summary>
        /// True while a settings Load or Save task is in flight; it disables Connect, the address
        /// box and both settings buttons so a second async click cannot start while one is still
        /// running.
        /// </summary>
        private bool settingsBusy;
        /// <summary>
        /// Container that owns the ToolTip; it is disposed in Dispose.
        /// </summary>
        private IContainer components;

        public MainForm()
        {
            InitializeComponent();
            // Index 0 selects antenna "1"; PrepareSession later passes SelectedIndex + 1 to the
            // reader.
            cboAntenna.SelectedIndex = 0;
            rbEpcTidUser.Checked = true;
            txtAddress.Text = "192.168.1.100";
            // Subscribed after the default address is set, so the initial value does not trigger
            // it.
            txtAddress.TextChanged += (s, e) => { settingsLoaded = false; SyncButtons(); };
            SyncButtons();
            SetStatus("Idle — enter the reader address and press Connect, or Load its saved settings.");

            // Closing the window runs the same stop-then-disconnect path as the Disconnect button.
            FormClosing += (s, e) => Shutdown();
        }

        // --- connection ---------------------------------------------------

        private void btnConnect_Click(object sender, EventArgs e)
        {
            // Connect runs synchronously on the UI thread, so the window is blocked until it
            // returns or throws; the wait cursor marks that time.
            UseWaitCursor = true;
            try
            {
                string ident = reader.Connect(txtAddress.Text);
                SetStatus("Connected: " + ident);
                Log($"── connected: {ident}");
            }
            catch (Exception ex)
            {
                SetStatus("Connect failed.");
                MessageBox.Show(this, ex.Message, "Connect failed",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                UseWaitCursor = false;
                // Runs on success and failure alike, so the buttons always reflect whether Connect
                // actually left the reader connected.
                SyncButtons();
            }
        }

        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            Shutdown();
            SetStatus("Disconnected.");
            Log("── disconnected");
            SyncButtons();
        }

        // --- reading ------------------------------------------------------

        private void btnStart_Click(object sender, EventArgs e)
        {
            // Ignores a second Start while the previous loop is still running.
            if (readTask != null && !readTask.IsCompleted) return;
            if (!PrepareSession()) return;

            cts = new CancellationTokenSource();
            var token = cts.Token;
            // Mode and the indicator checkbox are read here on the UI thread and passed in as
            // values, so the worker never touches these controls.
            var mode = SelectedMode();
            bool indicators = chkIndicators.Checked;
            // The override is needed because readTask is assigned only below; without it
            // SyncButtons would still see the old null or completed task and leave Start enabled.
            SyncButtons(runningOverride: true);
            SetStatus($"Reading ({ModeLabel(mode)})…");

            // LongRunning asks for a dedicated thread, since ReadLoop blocks until the token is
            // cancelled instead of finishing quickly.
            readTask = Task.Factory.StartNew(() => ReadLoop(mode, indicators, token),
                TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Reads on the UI thread with no seen-set and no cancellation, then adds every returned
        /// row to the list.
        /// </summary>
        private void btnReadOnce_Click(object sender, EventArgs e)
        {
            if (!PrepareSession()) return;
            var mode = SelectedMode();
            SetStatus($"Single read ({ModeLabel(mode)})…");
            try
            {
                if (chkIndicators.Checked) reader.SetReadIndicators(true);
                var rows = reader.ReadOnce(mode, null, CancellationToken.None);
                foreach (var row in rows) AppendRow(row);
                SetStatus($"Single read done — {rows.Count} tag(s).");
            }
            catch (Exception ex)
            {
                SetStatus("Read failed: " + ReaderService.ShortError(ex));
                MessageBox.Show(this, ReaderService.Describe(ex), "Read failed",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Turned off in finally so a failed single read still silences the buzzer. A dropped
                // link fails here as well; that failure was shown above and must not escape the click.
                if (chkIndicators.Checked)
                {
                    try { reader.SetReadIndicators(false); } catch { }
                }
            }
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            StopReading();
            SetStatus($"Stopped — {tagCount} unique tag(s) this session.");
        }

        /// <summary>
        /// Shared precondition for Start and Read once: requires a connection, then sends the
        /// chosen antenna, for example index 2 becomes antenna 3. It returns false after showing a
        /// message if either step fails.
        /// </summary>
        private bool PrepareSession()
        {
            if (!reader.IsConnected)
            {
                MessageBox.Show(this, "Connect to a reader first.", "Not connected",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            try
            {
                reader.ConfigureAntenna(cboAntenna.SelectedIndex + 1);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ReaderService.Describe(ex), "Start failed",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Body of the continuous read task. Each pass calls ReadOnce with the shared seen-set and
        /// appends the rows it returns. A failed pass reports the error and retries after a 200 ms
        /// pause, and the loop ends only when the token is cancelled or an exception escapes the
        /// retry handling.
        /// </summary>
        private void ReadLoop(ReadMode mode, bool indicators, CancellationToken token)
        {
            try
            {
                if (indicators) reader.SetReadIndicators(true);
                while (!token.IsCancellationRequested)
                {
                    List<TagRow> rows;
                    try
                    {
                        rows = reader.ReadOnce(mode, seenEpcs, token);
                    }
                    catch (Exception ex)
                    {
                        // An exception raised while Stop is cancelling is expected and ends the
                        // loop quietly instead of being reported as a read error.
                        if (token.IsCancellationRequested) break;
                        SetStatus($"Read error: {ReaderService.ShortError(ex)} — retrying");
                        // brief pause so a persistent error doesn't spin the CPU
                        if (token.WaitHandle.WaitOne(200)) break;
                        continue;
                    }
                    foreach (var row in rows)
                    {
                        // This break leaves only the foreach; the while condition then sees the
                        // cancellation and ends the loop.
                        if (token.IsCancellationRequested) break;
                        AppendRow(row);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when something outside the per-read retry throws, such as switching the
                // indicators on; during cancellation it stays silent.
                if (!token.IsCancellationRequested) SetStatus("Read loop aborted: " + ReaderService.Describe(ex));
            }
            finally
            {
                // Runs on every exit path, including an aborted loop, so the buzzer is not left
                // sounding after an error. A dropped link fails here as well, and must not skip
                // SyncButtons.
                if (indicators)
                {
                    try { reader.SetReadIndicators(false); } catch { }
                }
                SyncButtons();
            }
        }

        /// <summary>
        /// Cancel and Wait are each wrapped so exceptions from the task or a disposed source cannot
        /// stop the teardown. The two-second wait bounds how long the UI thread blocks when the
        /// loop is stuck in a read.
        /// </summary>
        private void StopReading()
        {
            try { cts?.Cancel(); } catch { }
            try { readTask?.Wait(2000); } catch { }
            // Cleared before SyncButtons below, so the buttons show the idle state even if the
            // task has not finished yet.
            readTask = null;
            if (cts != null) { cts.Dispose(); cts = null; }
            // Drives the outputs low again from the UI side, which covers a loop that did not
            // reach its finally within the wait above. A dropped link fails here, and must not keep
            // Stop, Disconnect or closing the window from finishing.
            if (reader.IsConnected)
            {
                try { reader.SetReadIndicators(false); } catch { }
            }
            SyncButtons();
        }

        /// <summary>
        /// Stops the loop before closing the link, so reading is cancelled and waited for before
        /// the connection it uses goes away.
        /// </summary>
        private void Shutdown()
        {
            StopReading();
            reader.Disconnect();
        }

        /// <summary>
        /// Any state other than the first two radio buttons falls through to EPC + TID + User.
        /// </summary>
        private ReadMode SelectedMode()
        {
            if (rbEpc.Checked) return ReadMode.Epc;
            if (rbEpcTid.Checked) return ReadMode.EpcTid;
            return ReadMode.EpcTidUser;
        }

        private static string ModeLabel(ReadMode mode)
        {
            switch (mode)
            {
                case ReadMode.Epc: return "EPC";
                case ReadMode.EpcTid: return "EPC + TID";
                default: return "EPC + TID + User";
            }
        }

        // --- GPIO ---------------------------------------------------------

        private void btnBuzzer_Click(object sender, EventArgs e)
        {
            // Every GPIO button goes through GpioAction, which checks the connection and turns
            // exceptions into a status line and a dialog.
            GpioAction(() =>
            {
                reader.PulseIndicators(300);
                SetStatus("Pulsed buzzer (GPO5) + aux (GPO4) for 300 ms.");
            });
        }

        private void btnGpoHigh_Click(object sender, EventArgs e)
        {
            GpioAction(() =>
            {
                reader.SetReadIndicators(true);
                SetStatus("GPO 4 + 5 held HIGH — buzzer should be sounding.");
            });
        }

        private void btnGpoLow_Click(object sender, EventArgs e)
        {
            GpioAction(() =>
            {
                reader.SetReadIndicators(false);
                SetStatus("GPO 4 + 5 set low.");
            });
        }

        private void btnReadGpi_Click(object sender, EventArgs e)
        {
            GpioAction(() =>
            {
                string states = reader.ReadGpiStates();
                SetStatus($"GPI: {states}");
                Log($"GPI: {states}");
            });
        }

        /// <summary>
        /// Runs a GPIO operation on the UI thread; when not connected it shows a warning and never
        /// calls the action.
        /// </summary>
        private void GpioAction(Action action)
        {
            if (!reader.IsConnected)
            {
                MessageBox.Show(this, "Connect to a reader first.", "Not connected",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                action();
            }
            catch (Exception ex)
            {
                SetStatus("GPIO failed: " + ReaderService.ShortError(ex));
                MessageBox.Show(this, ReaderService.Describe(ex), "GPIO failed",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // --- saved settings -----------------------------------------------

        private async void btnLoadSettings_Click(object sender, EventArgs e)
        {
            // Trimmed because the address is sent to the reader and compared in Save; an empty box
            // is rejected before anything is closed.
            string address = txtAddress.Text.Trim();
            if (address.Length == 0)
            {
                MessageBox.Show(this, "Enter the reader IP address or COM port first.",
                    "Load settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            CloseLiveSessionForSettings();
            SetSettingsBusy(true);
            SetStatus($"Loading saved settings from {address}…");
            try
            {
                // The reader call runs on the thread pool; after the await, execution resumes on
                // the UI thread, so the text boxes below can be set directly.
                var saved = await Task.Run(() => reader.LoadSettings(address));
                txtIp.Text = saved.Ip;
                txtSubnet.Text = saved.Subnet;
                txtGateway.Text = saved.Gateway;
                txtDns.Text = saved.Dns;
                // Only overwrite the power box when the reader actually reported one — otherwise
                // the value left from a previous load would be silently kept and saved back.
                if (saved.PowerDbm.HasValue)
                    numPower.Value = Math.Max(numPower.Minimum,
                        Math.Min(numPower.Maximum, (decimal)saved.PowerDbm.Value));
                settingsLoaded = true;
                Log($"── saved settings @ {address}: IP {saved.Ip}  mask {saved.Subnet}  " +
                    $"gw {saved.Gateway}  dns {saved.Dns}  MAC {saved.Mac ?? "?"}");
                Log($"   power read/write dBm: {saved.PowerByAntenna ?? "(none reported)"}");
                // Only one status is shown, checked in this order: the DHCP warning takes priority
                // over the missing-power notice.
                if (saved.IsDhcp)
                    SetStatus("Loaded. The reader is on DHCP — saving a static IP switches it to that address.");
                else if (!saved.PowerDbm.HasValue)
                    SetStatus("Loaded. The reader reports no saved power — Save will write the value shown.");
                else
                    SetStatus("Loaded saved settings. Edit and press Save to reader.");
            }
            catch (Exception ex)
            {
                // A failed Load keeps the fields and Save disabled, even if an earlier Load had
                // enabled them.
                settingsLoaded = false;
                SetStatus("Load failed: " + ReaderService.ShortError(ex));
                MessageBox.Show(this, ReaderService.DescribeSettingsError(ex), "Load settings failed",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                SetSettingsBusy(false);
            }
        }

        /// <summary>
        /// Order matters: validate, then confirm, and only then close the live session. A rejected
        /// value or a No leaves the connection untouched.
        /// </summary>
        private async void btnSaveSettings_Click(object sender, EventArgs e)
        {
            string address = txtAddress.Text.Trim();
            var desired = new ReaderSettings
            {
                Ip = txtIp.Text.Trim(),
                Subnet = txtSubnet.Text.Trim(),
                Gateway = txtGateway.Text.Trim(),
                Dns = txtDns.Text.Trim(),
                PowerDbm = (double)numPower.Value,
            };
            bool restart = chkRestart.Checked;

            // Validate returns null when the four addresses are acceptable, otherwise a message to
            // show.
            string problem = NetworkAddress.Validate(desired.Ip, desired.Subnet, desired.Gateway, desired.Dns);
            if (problem != null)
            {
                MessageBox.Show(this, problem, "Check the network settings",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!ConfirmSave(address, desired, restart)) return;

            CloseLiveSessionForSettings();
            SetSettingsBusy(true);
            SetStatus($"Saving settings to {address}…");
            try
            {
                // Returns whether the reader took the restart command. Both outcomes are success —
                // when it didn't, the status says the new IP takes effect after the next restart.
                bool restartCommandSent = await Task.Run(() => reader.SaveSettings(address, desired, restart));

                Log($"── saved to {address}: IP {desired.Ip}  mask {desired.Subnet}  " +
                    $"gw {desired.Gateway}  dns {desired.Dns}  power {desired.PowerDbm:0.0} dBm (all antennas)");
                // Only a network address follows the new IP; a COM or USB address stays, and an
                // unchanged IP needs no update. Setting the box also fires TextChanged, which
                // clears settingsLoaded.
                if (!IsSerialAddress(address) && address != desired.Ip)
                {
                    // Follow the reader onto its new address so the next Load or Connect just works.
                    txtAddress.Text = desired.Ip;
                    Log($"   address box updated to {desired.Ip}");
                }
                // Forces a fresh Load before another Save, because the reader may now hold
                // different values or be restarting.
                settingsLoaded = false;
                SetStatus(restartCommandSent
                    ? "Saved. The reader is restarting — wait about 20 s, then Load to confirm or Connect."
                    : "Saved. A new IP takes effect after the next restart — Load to confirm.");
            }
            catch (Exception ex)
            {
                SetStatus("Save failed: " + ReaderService.ShortError(ex));
                MessageBox.Show(this, ReaderService.DescribeSettingsError(ex) +
                                      "\n\nPress Load to see what the reader currently has.",
                    "Save settings failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                SetSettingsBusy(false);
            }
        }

        /// <summary>
        /// Modal check before writing the reader's network stack. A reader that drops off this
        /// PC's subnet can't be pointed back from here, so the common mistakes are called out.
        /// </summary>
        private bool ConfirmSave(string address, ReaderSettings desired, bool restart)
        {
            // Builds the confirmation text line by line; the restart sentence is chosen from the
            // checkbox value.
            var sb = new StringBuilder();
            sb.AppendLine($"Save these settings on the reader at {address}?");
            sb.AppendLine();
            sb.AppendLine($"IP address:   {desired.Ip}");
            sb.AppendLine($"Subnet mask:  {desired.Subnet}");
            sb.AppendLine($"Gateway:      {desired.Gateway}");
            sb.AppendLine($"DNS:          {desired.Dns}");
            sb.AppendFormat("Power:        {0:0.0} dBm on every antenna", desired.PowerDbm).AppendLine();
            sb.AppendLine();
            sb.Append("They are kept on the reader across restarts and power cycles.");
            sb.AppendLine(restart
                ? " The reader restarts now (about 20 s)."
                : " A new IP takes effect after the next restart.");

            // Serial addresses skip the subnet check, since the reader stays reachable over the
            // port whatever IP it gets.
            bool offSubnet = !IsSerialAddress(address) && !NetworkAddress.IsOnThisPcsNetwork(desired.Ip);
            if (offSubnet)
            {
                sb.AppendLine();
                sb.AppendLine($"Warning: no network adapter on this PC is on {desired.Ip}'s subnet. " +
                              "After saving, this PC can't reach the reader until you give it an " +
                              "address on that subnet (or connect over the serial port).");
            }
            var icon = offSubnet ? MessageBoxIcon.Warning : MessageBoxIcon.Question;
            // When off-subnet, Button2 (No) is the default, so pressing Enter declines the save.
            var defaultButton = offSubnet ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1;
            return MessageBox.Show(this, sb.ToString(), "Save reader settings",
                       MessageBoxButtons.YesNo, icon, defaultButton) == DialogResult.Yes;
        }

        /// <summary>
        /// The settings channel and the live connection can't run at the same time, so close
        /// the live one before any save/load.
        /// </summary>
        private void CloseLiveSessionForSettings()
        {
            // Does nothing when no session is open, so an idle form loses no log line.
            if (!reader.IsConnected) return;
            Shutdown();
            Log("── live connection closed to use the settings channel");
            SyncButtons();
        }

        /// <summary>
        /// Toggles the busy flag, wait cursor and button states together around each settings task.
        /// </summary>
        private void SetSettingsBusy(bool busy)
        {
            settingsBusy = busy;
            UseWaitCursor = busy;
            SyncButtons();
        }

        /// <summary>Heuristic only — the port field is for COM1/COM3/USB0… or an IP/hostname.</summary>
        internal static bool IsSerialAddress(string address)
        {
            return address.StartsWith("com", StringComparison.OrdinalIgnoreCase)
                || address.StartsWith("usb", StringComparison.OrdinalIgnoreCase);
        }

        // --- misc ---------------------------------------------------------

        private void btnClear_Click(object sender, EventArgs e)
        {
            // Clears the seen-set, row counter, list and log together, so numbering restarts at 1.
            lock (seenEpcs) seenEpcs.Clear();
            tagCount = 0;
            lstTags.Items.Clear();
            txtLog.Clear();
            SetStatus("Cleared.");
        }

        /// <summary>
        /// Called from the worker and from Read once; off the UI thread it re-posts itself with
        /// BeginInvoke and returns, so tagCount and the list change only on the UI thread.
        /// </summary>
        private void AppendRow(TagRow row)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<TagRow>(AppendRow), row);
                return;
            }
            ++tagCount;
            var item = new ListViewItem(tagCount.ToString());
            item.SubItems.Add(row.Time.ToString("HH:mm:ss"));
            item.SubItems.Add(row.Antenna.ToString());
            item.SubItems.Add(row.Rssi.ToString());
            item.SubItems.Add(row.Epc);
            // A missing TID or User value shows as a dash in the list, and the matching part is
            // left out of the log line.
            item.SubItems.Add(row.Tid ?? "—");
            item.SubItems.Add(row.UserData ?? "—");
            lstTags.Items.Add(item);
            item.EnsureVisible();

            var sb = new StringBuilder();
            sb.AppendFormat("[Ant{0} {1}dBm] EPC={2}", row.Antenna, row.Rssi, row.Epc);
            if (row.Tid != null) sb.Append("  TID=").Append(row.Tid);
            if (row.UserData != null) sb.Append("  USER=").Append(row.UserData);
            Log(sb.ToString());
        }

        /// <summary>
        /// Same re-post pattern as AppendRow; lines queued with BeginInvoke appear in the order
        /// they were posted.
        /// </summary>
        private void Log(string line)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(Log), line);
                return;
            }
            txtLog.AppendText(line + Environment.NewLine);
        }

        /// <summary>
        /// An empty or null message resets the caption to the bare title; otherwise it becomes
        /// "title — message".
        /// </summary>
        private void SetStatus(string msg)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(SetStatus), msg);
                return;
            }
            lblStatus.Text = msg;
            Text = string.IsNullOrEmpty(msg) ? BaseTitle : $"{BaseTitle} — {msg}";
        }

        /// <summary>
        /// Recomputes the enabled state of the connection, read, GPIO and settings controls from
        /// the current flags; it is safe to call from any thread because it re-posts itself to the
        /// UI thread. runningOverride replaces the readTask check when it is given.
        /// </summary>
        private void SyncButtons(bool? runningOverride = null)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<bool?>(SyncButtons), runningOverride);
                return;
            }
            bool connected = reader.IsConnected;
            bool running = runningOverride ?? (readTask != null && !readTask.IsCompleted);

            btnConnect.Enabled = !connected && !settingsBusy;
            btnDisconnect.Enabled = connected;
            txtAddress.Enabled = !connected && !settingsBusy;

            btnStart.Enabled = connected && !running;
            btnReadOnce.Enabled = connected && !running;
            btnStop.Enabled = connected && running;
            // Mode and antenna stay locked while running because ReadLoop received them when it
            // started.
            grpMode.Enabled = !running;
            cboAntenna.Enabled = !running;

            btnBuzzer.Enabled = connected;
            btnGpoHigh.Enabled = connected;
            btnGpoLow.Enabled = connected;
            btnReadGpi.Enabled = connected;

            // Settings are edited independently of the live session (the two can't be open at the
            // same time), but Load must have succeeded before the loaded values can be Saved back.
            bool editable = settingsLoaded && !settingsBusy;
            txtIp.Enabled = editable;
            txtSubnet.Enabled = editable;
            txtGateway.Enabled = editable;
            txtDns.Enabled = editable;
            numPower.Enabled = editable;
            chkRestart.Enabled = editable;
            btnLoadSettings.Enabled = !settingsBusy;
            btnSaveSettings.Enabled = editable;
        }

        /// <summary>
        /// Disposes the component container (the ToolTip) and the reader service when the form is
        /// disposed, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
                reader?.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer-style layout

        /// <summary>
        /// Controls created and placed in InitializeComponent; grpMode is enabled and disabled as a
        /// whole by SyncButtons.
        /// </summary>
        private GroupBox grpConn;
        private Label lblAddress;
        private TextBox txtAddress;
        private Label lblAntenna;
        private ComboBox cboAntenna;
        private Button btnConnect;
        private Button btnDisconnect;
        private GroupBox grpMode;
        private RadioButton rbEpc;
        private RadioButton rbEpcTid;
        private RadioButton rbEpcTidUser;
        private GroupBox grpRead;
        private Button btnStart;
        private Button btnReadOnce;
        private Button btnStop;
        private CheckBox chkIndicators;
        private GroupBox grpGpio;
        private Button btnBuzzer;
        private Button btnGpoHigh;
        private Button btnGpoLow;
        private Button btnReadGpi;
        private GroupBox grpSettings;
        private Label lblIp;
        private TextBox txtIp;
        private Label lblSubnet;
        private TextBox txtSubnet;
        private Label lblGateway;
        private TextBox txtGateway;
        private Label lblDns;
        private TextBox txtDns;
        private Label lblPower;
        private NumericUpDown numPower;
        private Label lblPowerHint;
        private CheckBox chkRestart;
        private Button btnLoadSettings;
        private Button btnSaveSettings;

        /// <summary>Tooltip target for hover descriptions on the saved-settings group and its fields.</summary>
        private ToolTip tips;

        private ListView lstTags;
        private ColumnHeader colNo;
        private ColumnHeader colTime;
        private ColumnHeader colAnt;
        private ColumnHeader colRssi;
        private ColumnHeader colEpc;
        private ColumnHeader colTid;
        private ColumnHeader colUser;
        private TextBox txtLog;
        private Button btnClear;
        private Label lblStatus;

        /// <summary>
        /// Builds the fixed layout: five numbered group boxes across the top, then the tag list,
        /// log, Clear button and status line, anchored so the list grows with the window. In
        /// numPower's decimal(int[]) values the fourth element holds the scale: 65536 is 1 &lt;&lt;
        /// 16, a scale of 1, so { 5, 0, 0, 65536 } is 5 / 10 = 0.5. The range is 0 to 33 and the
        /// start value is 30. The handlers are wired here, and the tooltips hang off the components
        /// container.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tips = new System.Windows.Forms.ToolTip(this.components);
            this.grpConn = new System.Windows.Forms.GroupBox();
            this.lblAddress = new System.Windows.Forms.Label();
            this.txtAddress = new System.Windows.Forms.TextBox();
            this.lblAntenna = new System.Windows.Forms.Label();
            this.cboAntenna = new System.Windows.Forms.ComboBox();
            this.btnConnect = new System.Windows.Forms.Button();
            this.btnDisconnect = new System.Windows.Forms.Button();
            this.grpMode = new System.Windows.Forms.GroupBox();
            this.rbEpc = new System.Windows.Forms.RadioButton();
            this.rbEpcTid = new System.Windows.Forms.RadioButton();
            this.rbEpcTidUser = new System.Windows.Forms.RadioButton();
            this.grpRead = new System.Windows.Forms.GroupBox();
            this.btnStart = new System.Windows.Forms.Button();
            this.btnReadOnce = new System.Windows.Forms.Button();
            this.btnStop = new System.Windows.Forms.Button();
            this.chkIndicators = new System.Windows.Forms.CheckBox();
            this.grpGpio = new System.Windows.Forms.GroupBox();
            this.btnBuzzer = new System.Windows.Forms.Button();
            this.btnGpoHigh = new System.Windows.Forms.Button();
            this.btnGpoLow = new System.Windows.Forms.Button();
            this.btnReadGpi = new System.Windows.Forms.Button();
            this.grpSettings = new System.Windows.Forms.GroupBox();
            this.lblIp = new System.Windows.Forms.Label();
            this.txtIp = new System.Windows.Forms.TextBox();
            this.lblSubnet = new System.Windows.Forms.Label();
            this.txtSubnet = new System.Windows.Forms.TextBox();
            this.lblGateway = new System.Windows.Forms.Label();
            this.txtGateway = new System.Windows.Forms.TextBox();
            this.lblDns = new System.Windows.Forms.Label();
            this.txtDns = new System.Windows.Forms.TextBox();
            this.lblPower = new System.Windows.Forms.Label();
            this.numPower = new System.Windows.Forms.NumericUpDown();
            this.lblPowerHint = new System.Windows.Forms.Label();
            this.chkRestart = new System.Windows.Forms.CheckBox();
            this.btnLoadSettings = new System.Windows.Forms.Button();
            this.btnSaveSettings = new System.Windows.Forms.Button();
            this.lstTags = new System.Windows.Forms.ListView();
            this.colNo = new System.Windows.Forms.ColumnHeader();
            this.colTime = new System.Windows.Forms.ColumnHeader();
            this.colAnt = new System.Windows.Forms.ColumnHeader();
            this.colRssi = new System.Windows.Forms.ColumnHeader();
            this.colEpc = new System.Windows.Forms.ColumnHeader();
            this.colTid = new System.Windows.Forms.ColumnHeader();
            this.colUser = new System.Windows.Forms.ColumnHeader();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.btnClear = new System.Windows.Forms.Button();
            this.lblStatus = new System.Windows.Forms.Label();
            this.grpConn.SuspendLayout();
            this.grpMode.SuspendLayout();
            this.grpRead.SuspendLayout();
            this.grpGpio.SuspendLayout();
            this.grpSettings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numPower)).BeginInit();
            this.SuspendLayout();
            //
            // grpConn
            //
            this.grpConn.Text = "1 · Connection";
            this.grpConn.Location = new System.Drawing.Point(12, 12);
            this.grpConn.Size = new System.Drawing.Size(390, 100);
            this.grpConn.Controls.Add(this.lblAddress);
            this.grpConn.Controls.Add(this.txtAddress);
            this.grpConn.Controls.Add(this.lblAntenna);
            this.grpConn.Controls.Add(this.cboAntenna);
            this.grpConn.Controls.Add(this.btnConnect);
            this.grpConn.Controls.Add(this.btnDisconnect);
            //
            // lblAddress
            //
            this.lblAddress.Text = "IP / COM:";
            this.lblAddress.Location = new System.Drawing.Point(12, 28);
            this.lblAddress.Size = new System.Drawing.Size(62, 20);
            this.lblAddress.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // txtAddress
            //
            this.txtAddress.Location = new System.Drawing.Point(78, 26);
            this.txtAddress.Size = new System.Drawing.Size(160, 22);
            //
            // lblAntenna
            //
            this.lblAntenna.Text = "Antenna:";
            this.lblAntenna.Location = new System.Drawing.Point(248, 28);
            this.lblAntenna.Size = new System.Drawing.Size(58, 20);
            this.lblAntenna.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // cboAntenna
            //
            this.cboAntenna.Location = new System.Drawing.Point(306, 26);
            this.cboAntenna.Size = new System.Drawing.Size(66, 24);
            this.cboAntenna.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboAntenna.Items.AddRange(new object[] { "1", "2", "3", "4" });
            //
            // btnConnect
            //
            this.btnConnect.Text = "Connect";
            this.btnConnect.Location = new System.Drawing.Point(78, 58);
            this.btnConnect.Size = new System.Drawing.Size(120, 30);
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
            //
            // btnDisconnect
            //
            this.btnDisconnect.Text = "Disconnect";
            this.btnDisconnect.Location = new System.Drawing.Point(206, 58);
            this.btnDisconnect.Size = new System.Drawing.Size(120, 30);
            this.btnDisconnect.Click += new System.EventHandler(this.btnDisconnect_Click);
            //
            // grpMode
            //
            this.grpMode.Text = "2 · Read mode";
            this.grpMode.Location = new System.Drawing.Point(414, 12);
            this.grpMode.Size = new System.Drawing.Size(230, 100);
            this.grpMode.Controls.Add(this.rbEpc);
            this.grpMode.Controls.Add(this.rbEpcTid);
            this.grpMode.Controls.Add(this.rbEpcTidUser);
            //
            // rbEpc
            //
            this.rbEpc.Text = "EPC only  (fastest)";
            this.rbEpc.Location = new System.Drawing.Point(14, 22);
            this.rbEpc.Size = new System.Drawing.Size(200, 22);
            //
            // rbEpcTid
            //
            this.rbEpcTid.Text = "EPC + TID";
            this.rbEpcTid.Location = new System.Drawing.Point(14, 46);
            this.rbEpcTid.Size = new System.Drawing.Size(200, 22);
            //
            // rbEpcTidUser
            //
            this.rbEpcTidUser.Text = "EPC + TID + User";
            this.rbEpcTidUser.Location = new System.Drawing.Point(14, 70);
            this.rbEpcTidUser.Size = new System.Drawing.Size(200, 22);
            //
            // grpRead
            //
            this.grpRead.Text = "3 · Read";
            this.grpRead.Location = new System.Drawing.Point(12, 118);
            this.grpRead.Size = new System.Drawing.Size(390, 96);
            this.grpRead.Controls.Add(this.btnStart);
            this.grpRead.Controls.Add(this.btnReadOnce);
            this.grpRead.Controls.Add(this.btnStop);
            this.grpRead.Controls.Add(this.chkIndicators);
            //
            // btnStart
            //
            this.btnStart.Text = "Start";
            this.btnStart.Location = new System.Drawing.Point(12, 24);
            this.btnStart.Size = new System.Drawing.Size(116, 32);
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            //
            // btnReadOnce
            //
            this.btnReadOnce.Text = "Read once";
            this.btnReadOnce.Location = new System.Drawing.Point(136, 24);
            this.btnReadOnce.Size = new System.Drawing.Size(116, 32);
            this.btnReadOnce.Click += new System.EventHandler(this.btnReadOnce_Click);
            //
            // btnStop
            //
            this.btnStop.Text = "Stop";
            this.btnStop.Location = new System.Drawing.Point(260, 24);
            this.btnStop.Size = new System.Drawing.Size(116, 32);
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            //
            // chkIndicators
            //
            this.chkIndicators.Text = "Buzzer (GPO5) + GPO4 on while reading";
            this.chkIndicators.Checked = true;
            this.chkIndicators.Location = new System.Drawing.Point(14, 64);
            this.chkIndicators.Size = new System.Drawing.Size(320, 22);
            //
            // grpGpio
            //
            this.grpGpio.Text = "4 · Buzzer + GPIO";
            this.grpGpio.Location = new System.Drawing.Point(414, 118);
            this.grpGpio.Size = new System.Drawing.Size(230, 96);
            this.grpGpio.Controls.Add(this.btnBuzzer);
            this.grpGpio.Controls.Add(this.btnGpoHigh);
            this.grpGpio.Controls.Add(this.btnGpoLow);
            this.grpGpio.Controls.Add(this.btnReadGpi);
            //
            // btnBuzzer
            //
            this.btnBuzzer.Text = "Beep 300ms";
            this.btnBuzzer.Location = new System.Drawing.Point(14, 22);
            this.btnBuzzer.Size = new System.Drawing.Size(100, 28);
            this.btnBuzzer.Click += new System.EventHandler(this.btnBuzzer_Click);
            //
            // btnReadGpi
            //
            this.btnReadGpi.Text = "Read GPI";
            this.btnReadGpi.Location = new System.Drawing.Point(120, 22);
            this.btnReadGpi.Size = new System.Drawing.Size(96, 28);
            this.btnReadGpi.Click += new System.EventHandler(this.btnReadGpi_Click);
            //
            // btnGpoHigh
            //
            this.btnGpoHigh.Text = "GPO 4+5 ON";
            this.btnGpoHigh.Location = new System.Drawing.Point(14, 56);
            this.btnGpoHigh.Size = new System.Drawing.Size(100, 28);
            this.btnGpoHigh.Click += new System.EventHandler(this.btnGpoHigh_Click);
            //
            // btnGpoLow
            //
            this.btnGpoLow.Text = "GPO 4+5 OFF";
            this.btnGpoLow.Location = new System.Drawing.Point(120, 56);
            this.btnGpoLow.Size = new System.Drawing.Size(96, 28);
            this.btnGpoLow.Click += new System.EventHandler(this.btnGpoLow_Click);
            //
            // grpSettings
            //
            this.grpSettings.Text = "5 · Saved reader settings";
            this.grpSettings.Location = new System.Drawing.Point(656, 12);
            this.grpSettings.Size = new System.Drawing.Size(252, 218);
            this.grpSettings.Controls.Add(this.lblIp);
            this.grpSettings.Controls.Add(this.txtIp);
            this.grpSettings.Controls.Add(this.lblSubnet);
            this.grpSettings.Controls.Add(this.txtSubnet);
            this.grpSettings.Controls.Add(this.lblGateway);
            this.grpSettings.Controls.Add(this.txtGateway);
            this.grpSettings.Controls.Add(this.lblDns);
            this.grpSettings.Controls.Add(this.txtDns);
            this.grpSettings.Controls.Add(this.lblPower);
            this.grpSettings.Controls.Add(this.numPower);
            this.grpSettings.Controls.Add(this.lblPowerHint);
            this.grpSettings.Controls.Add(this.chkRestart);
            this.grpSettings.Controls.Add(this.btnLoadSettings);
            this.grpSettings.Controls.Add(this.btnSaveSettings);
            //
            // lblIp / txtIp
            //
            this.lblIp.Text = "IP address";
            this.lblIp.Location = new System.Drawing.Point(12, 25);
            this.lblIp.Size = new System.Drawing.Size(74, 20);
            this.lblIp.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.txtIp.Location = new System.Drawing.Point(88, 24);
            this.txtIp.Size = new System.Drawing.Size(150, 22);
            //
            // lblSubnet / txtSubnet
            //
            this.lblSubnet.Text = "Subnet mask";
            this.lblSubnet.Location = new System.Drawing.Point(12, 51);
            this.lblSubnet.Size = new System.Drawing.Size(74, 20);
            this.lblSubnet.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.txtSubnet.Location = new System.Drawing.Point(88, 50);
            this.txtSubnet.Size = new System.Drawing.Size(150, 22);
            //
            // lblGateway / txtGateway
            //
            this.lblGateway.Text = "Gateway";
            this.lblGateway.Location = new System.Drawing.Point(12, 77);
            this.lblGateway.Size = new System.Drawing.Size(74, 20);
            this.lblGateway.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.txtGateway.Location = new System.Drawing.Point(88, 76);
            this.txtGateway.Size = new System.Drawing.Size(150, 22);
            //
            // lblDns / txtDns
            //
            this.lblDns.Text = "DNS";
            this.lblDns.Location = new System.Drawing.Point(12, 103);
            this.lblDns.Size = new System.Drawing.Size(74, 20);
            this.lblDns.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.txtDns.Location = new System.Drawing.Point(88, 102);
            this.txtDns.Size = new System.Drawing.Size(150, 22);
            //
            // lblPower / numPower
            //
            this.lblPower.Text = "Power (dBm)";
            this.lblPower.Location = new System.Drawing.Point(12, 129);
            this.lblPower.Size = new System.Drawing.Size(74, 20);
            this.lblPower.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.numPower.Location = new System.Drawing.Point(88, 128);
            this.numPower.Size = new System.Drawing.Size(64, 22);
            this.numPower.DecimalPlaces = 1;
            this.numPower.Increment = new decimal(new int[] { 5, 0, 0, 65536 }); // 0.5 dBm steps
            this.numPower.Minimum = new decimal(new int[] { 0, 0, 0, 0 });
            this.numPower.Maximum = new decimal(new int[] { 33, 0, 0, 0 });      // reader's 0–33 dBm range
            this.numPower.Value = new decimal(new int[] { 30, 0, 0, 0 });
            this.lblPowerHint.Text = "all antennas";
            this.lblPowerHint.Location = new System.Drawing.Point(156, 129);
            this.lblPowerHint.Size = new System.Drawing.Size(84, 20);
            this.lblPowerHint.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblPowerHint.ForeColor = System.Drawing.SystemColors.GrayText;
            //
            // chkRestart
            //
            this.chkRestart.Text = "Restart reader after saving";
            this.chkRestart.Checked = true;
            this.chkRestart.Location = new System.Drawing.Point(14, 154);
            this.chkRestart.Size = new System.Drawing.Size(226, 22);
            //
            // btnLoadSettings / btnSaveSettings
            //
            this.btnLoadSettings.Text = "Load";
            this.btnLoadSettings.Location = new System.Drawing.Point(12, 180);
            this.btnLoadSettings.Size = new System.Drawing.Size(110, 28);
            this.btnLoadSettings.Click += new System.EventHandler(this.btnLoadSettings_Click);
            this.btnSaveSettings.Text = "Save to reader";
            this.btnSaveSettings.Location = new System.Drawing.Point(128, 180);
            this.btnSaveSettings.Size = new System.Drawing.Size(110, 28);
            this.btnSaveSettings.Click += new System.EventHandler(this.btnSaveSettings_Click);
            //
            // tooltips
            //
            this.tips.SetToolTip(this.grpSettings,
                "Settings stored in the reader's flash — still in force after a restart or power cycle.\n" +
                "Works on the IP / COM address in box 1; no connection needed.");
            this.tips.SetToolTip(this.btnLoadSettings,
                "Read the settings saved on the reader.\n" +
                "Closes the live connection first — the two can't run at the same time.");
            this.tips.SetToolTip(this.btnSaveSettings,
                "Write these five values into the reader's saved settings.\n" +
                "Everything else stored on the reader is kept as it is.");
            this.tips.SetToolTip(this.numPower,
                "Transmit power for every antenna, in dBm (0–33).\n1-port readers top out at 30 dBm.");
            this.tips.SetToolTip(this.chkRestart,
                "Restart the reader (about 20 s) so a new IP takes effect immediately.");
            //
            // lstTags
            //
            this.lstTags.Location = new System.Drawing.Point(12, 236);
            this.lstTags.Size = new System.Drawing.Size(896, 240);
            this.lstTags.View = System.Windows.Forms.View.Details;
            this.lstTags.FullRowSelect = true;
            this.lstTags.GridLines = true;
            this.lstTags.HideSelection = false;
            this.lstTags.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
                                  | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.colNo.Text = "#"; this.colNo.Width = 40;
            this.colTime.Text = "Time"; this.colTime.Width = 70;
            this.colAnt.Text = "Ant"; this.colAnt.Width = 40;
            this.colRssi.Text = "RSSI"; this.colRssi.Width = 50;
            this.colEpc.Text = "EPC"; this.colEpc.Width = 210;
            this.colTid.Text = "TID"; this.colTid.Width = 180;
            this.colUser.Text = "User"; this.colUser.Width = 300;
            this.lstTags.Columns.AddRange(new System.Windows.Forms.ColumnHeader[]
            {
                this.colNo, this.colTime, this.colAnt, this.colRssi, this.colEpc, this.colTid, this.colUser
            });
            //
            // txtLog
            //
            this.txtLog.Location = new System.Drawing.Point(12, 484);
            this.txtLog.Size = new System.Drawing.Size(794, 110);
            this.txtLog.Multiline = true;
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtLog.Font = new System.Drawing.Font("Consolas", 8.5f);
            this.txtLog.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left
                                 | System.Windows.Forms.AnchorStyles.Right;
            //
            // btnClear
            //
            this.btnClear.Text = "Clear";
            this.btnClear.Location = new System.Drawing.Point(814, 484);
            this.btnClear.Size = new System.Drawing.Size(94, 30);
            this.btnClear.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
            //
            // lblStatus
            //
            this.lblStatus.Location = new System.Drawing.Point(12, 600);
            this.lblStatus.Size = new System.Drawing.Size(896, 20);
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblStatus.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left
                                    | System.Windows.Forms.AnchorStyles.Right;
            //
            // MainForm
            //
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(920, 628);
            this.MinimumSize = new System.Drawing.Size(936, 580);
            this.Text = BaseTitle;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Controls.Add(this.grpConn);
            this.Controls.Add(this.grpMode);
            this.Controls.Add(this.grpRead);
            this.Controls.Add(this.grpGpio);
            this.Controls.Add(this.grpSettings);
            this.Controls.Add(this.lstTags);
            this.Controls.Add(this.txtLog);
            this.Controls.Add(this.btnClear);
            this.Controls.Add(this.lblStatus);
            this.grpConn.ResumeLayout(false);
            this.grpMode.ResumeLayout(false);
            this.grpRead.ResumeLayout(false);
            this.grpGpio.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.numPower)).EndInit();
            this.grpSettings.ResumeLayout(false);
            this.grpSettings.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
