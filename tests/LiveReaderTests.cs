/*
 * Drives the main window through FormDriver.Run, with a fresh run for each test, by clicking
 * controls by name. It then checks the status text, the log, the grid rows, the dialogs shown and
 * the GPO levels that the reader printed. Most tests begin by clicking btnConnect. The last test
 * instead builds two ReaderService objects against d.Address. Assertions made right after a click
 * expect the outcome at once. Anything that arrives later goes through d.WaitFor or
 * d.WaitForStandIn.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RFID_Reader_Demo.Tests
{
    /// <summary>The jobs of the live connection, through MainForm, against the stand-in's tags.txt.</summary>
    public class LiveReaderTests
    {
        [Fact]
        public void Connect_then_Disconnect()
        {
            FormDriver.Run(d =>
            {
                d.Click("btnConnect");
                // The whole status string is compared, so any change to the connect message breaks
                // this test.
                Assert.Equal("Connected: Stand-in UHF RFID reader, 4 antennas (simulated, no device)", d.Status);
                Assert.Contains("── connected: Stand-in UHF RFID reader", d.Log);
                Assert.True(d.Get<Button>("btnStart").Enabled);

                d.Click("btnDisconnect");
                Assert.Equal("Disconnected.", d.Status);
                Assert.False(d.IsConnected);
                Assert.True(d.Get<Button>("btnConnect").Enabled);
                // Checks the reader's own output, so the socket must really close on the reader's
                // side, not just in the form.
                d.WaitForStandIn("Connection closed.");
            });
        }

        [Fact]
        public void Connect_where_no_reader_listens_shows_the_failure()
        {
            // withReader: false leaves nothing listening at the address, so Connect has to fail.
            FormDriver.Run(d =>
            {
                d.Click("btnConnect");
                // Dialogs gets one entry per dialog shown, and exactly one is expected.
                Assert.Equal(new[] { "Connect failed" }, d.Dialogs);
                Assert.Equal("Connect failed.", d.Status);
                Assert.False(d.Get<Button>("btnStart").Enabled);
            }, withReader: false);
        }

        [Fact]
        public void Read_once_fills_the_columns_that_each_mode_reads_on_the_chosen_antenna()
        {
            FormDriver.Run(d =>
            {
                d.Click("btnConnect");
                // Index 1 is the second antenna, so every row below shows "2" in its first column.
                d.Get<ComboBox>("cboAntenna").SelectedIndex = 1;
                d.Get<RadioButton>("rbEpc").Checked = true;
                d.Click("btnReadOnce");
                d.Get<RadioButton>("rbEpcTid").Checked = true;
                d.Click("btnReadOnce");
                d.Get<RadioButton>("rbEpcTidUser").Checked = true;
                d.Click("btnReadOnce");

                Assert.Equal("Single read done — 2 tag(s).", d.Status);
                // Each single read appends its tags as new rows: 2 tags × 3 modes = 6 rows.
                Assert.Equal(6, d.Rows.Count);
                // The columns are antenna, RSSI, EPC, TID and User. Row 0 comes from the EPC-only
                // read, so TID and User show dashes.
                Assert.Equal(new[] { "2", "-51", "300000000000000000000004", "—", "—" }, d.Cells(0));
                // Rows 2–3 come from the EPC+TID read, so row 3 has a TID but still no User data.
                Assert.Equal(new[] { "2", "-70", "300000000000000000000005", "E2000000000000000000A005", "—" }, d.Cells(3));
                Assert.Equal(new[] { "2", "-51", "300000000000000000000004", "E2000000000000000000A004", "CAFE0000BEEF0000" },
                    d.Cells(4));
                Assert.Contains("[Ant2 -70dBm] EPC=300000000000000000000005  TID=E2000000000000000000A005  USER=0000000000000000", d.Log);
            });
        }

        [Fact]
        public void A_dropped_link_fails_the_single_read_with_a_dialog_and_Disconnect_still_closes()
        {
            FormDriver.Run(d =>
            {
                d.Click("btnConnect");
                // Arranges for the reader to break the link when the next inventory starts.
                d.DropReaderAtNextInventory();
                // The indicators box is on without being set, so the failed read also has GPO work
                // in flight.
                Assert.True(d.Get<CheckBox>("chkIndicators").Checked);
                d.Click("btnReadOnce");
                Assert.Equal(new[] { "Read failed" }, d.Dialogs);
                Assert.Equal("Read failed: The reader closed the connection.", d.Status);

                // Disconnect must still work and clear IsConnected after the link was lost.
                d.Click("btnDisconnect");
                Assert.Equal("Disconnected.", d.Status);
                Assert.False(d.IsConnected);
            });
        }

        [Fact]
        public void Start_then_Stop_reads_each_tag_once_with_the_indicators_high()
        {
            FormDriver.Run(d =>
            {
                d.Click("btnConnect");
                d.Click("btnStart");
                // LastGpo gives the last level the reader printed for that output. Both must be
                // high while continuous reading runs.
                d.WaitFor(() => d.Rows.Count == 3 && d.LastGpo(4) == "high" && d.LastGpo(5) == "high",
                    "three tags with GPO4/5 high");
                // Several more rounds, which see the same tags again.
                d.Pump(500);
                // Tags seen again in later rounds add no rows, so the count stays at 3.
                Assert.Equal(3, d.Rows.Count);
                Assert.False(d.Get<Button>("btnStart").Enabled);

                d.Click("btnStop");
                // Stopping counts unique tags and drives both outputs back low.
                Assert.Equal("Stopped — 3 unique tag(s) this session.", d.Status);
                Assert.Equal("low", d.LastGpo(4));
                Assert.Equal("low", d.LastGpo(5));
                // Column 2 is the EPC, and all three rows must hold different ones.
                Assert.Equal(3, Enumerable.Range(0, 3).Select(i => d.Cells(i)[2]).Distinct().Count());

                // The connection stays usable after Stop.
                d.Click("btnReadOnce");
                Assert.Equal("Single read done — 3 tag(s).", d.Status);
            });
        }

        [Fact]
        public void Beep_pulses_both_indicators_for_300_ms()
        {
            FormDriver.Run(d =>
            {
                d.Click("btnConnect");
                // Click returns only after the pulse ends, so at least 300 ms must pass.
                var clock = Stopwatch.StartNew();
                d.Click("btnBuzzer");
                Assert.True(clock.ElapsedMilliseconds >= 300);
                // Both outputs go high before either goes low. "\r" is removed so Windows line
                // endings don't break the match.
                Assert.Contains("GPO4 high\nGPO5 high\nGPO4 low\nGPO5 low", d.StandInOutput.Replace("\r", ""));
                Assert.Equal("Pulsed buzzer (GPO5) + aux (GPO4) for 300 ms.", d.Status);
            });
        }

        [Fact]
        public void Gpo_on_then_off_drives_both_outputs()
        {
            FormDriver.Run(d =>
            {
                d.Click("btnConnect");
                // One button drives both outputs. LastGpo reads them back from the reader's
                // output.
                d.Click("btnGpoHigh");
                Assert.Equal("high", d.LastGpo(4));
                Assert.Equal("high", d.LastGpo(5));
                Assert.Equal("GPO 4 + 5 held HIGH — buzzer should be sounding.", d.Status);

                d.Click("btnGpoLow");
                Assert.Equal("low", d.LastGpo(4));
                Assert.Equal("low", d.LastGpo(5));
                Assert.Equal("GPO 4 + 5 set low.", d.Status);
            });
        }

        [Fact]
        public void Read_gpi_shows_the_input_levels()
        {
            FormDriver.Run(d =>
            {
                d.Click("btnConnect");
                d.Click("btnReadGpi");
                // The status is set at once, but the log line may arrive later, hence the WaitFor.
                Assert.Equal("GPI: GPI1 low, GPI2 high", d.Status);
                d.WaitFor(() => d.Log.Contains("GPI: GPI1 low, GPI2 high"), "the GPI line in the log");
            });
        }

        [Fact]
        public void Clear_empties_the_list_and_log_and_starts_a_new_session()
        {
            FormDriver.Run(d =>
            {
                d.Click("btnConnect");
                d.Click("btnStart");
                d.WaitFor(() => d.Rows.Count == 3, "three tags");
                d.Click("btnStop");

                // Clear is clicked after Stop, so no round can add rows after the list is emptied.
                d.Click("btnClear");
                Assert.Empty(d.Rows);
                Assert.Equal("", d.Log);
                Assert.Equal("Cleared.", d.Status);

                // The tags of the last session count as new again.
                d.Click("btnStart");
                d.WaitFor(() => d.Rows.Count == 3, "the same three tags after Clear");
                d.Click("btnStop");
                Assert.Equal("Stopped — 3 unique tag(s) this session.", d.Status);
            });
        }

        [Fact]
        public void Closing_the_window_stops_the_read_and_disconnects()
        {
            FormDriver.Run(d =>
            {
                d.Click("btnConnect");
                d.Click("btnStart");
                d.WaitFor(() => d.Rows.Count == 3 && d.LastGpo(5) == "high", "reading with the buzzer on");

                // Closing while reading must stop the loop, drop the outputs low and close the
                // connection.
                d.Form.Close();
                Assert.False(d.IsConnected);
                Assert.Equal("low", d.LastGpo(4));
                Assert.Equal("low", d.LastGpo(5));
                d.WaitForStandIn("Connection closed.");
            });
        }

        [Fact]
        public void A_second_connection_is_refused_while_the_reader_is_busy()
        {
            FormDriver.Run(d =>
            {
                // Both services are used outside the form, and the using blocks dispose them at
                // the end.
                using (var first = new ReaderService())
                using (var second = new ReaderService())
                {
                    first.Connect(d.Address);
                    // The second Connect throws while the first holds the reader, and its message
                    // says "busy".
                    var refused = Assert.Throws<InvalidOperationException>(() => second.Connect(d.Address));
                    Assert.Contains("busy", refused.Message);
                    Assert.False(second.IsConnected);
                    // The first connection still works after the refusal.
                    Assert.Equal("GPI1 low, GPI2 high", first.ReadGpiStates());
                }
            });
        }
    }
}
