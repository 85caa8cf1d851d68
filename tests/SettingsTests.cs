/*
 * Tests the reader's settings channel and the address checks. Load tests write KEY=value lines to
 * d.SettingsPath, click btnLoadSettings, wait for a status that starts with "Loaded", then check
 * the text boxes and the log. Save tests edit those boxes, click btnSaveSettings and read the file
 * back key by key. The last two tests call NetworkAddress with no form. Validate returns null for
 * good input, or else a message that names the bad field. IsOnThisPcsNetwork checks an address
 * against this PC's adapters.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RFID_Reader_Demo.Tests
{
    /// <summary>Load and Save of the reader's saved settings, through MainForm, and the address rules.</summary>
    public class SettingsTests
    {
        // Antenna 1 reports no saved power, so the power box shows antenna 2's read power.
        private const string Saved =
            "IP={0}\nMASK=255.255.255.0\nGATEWAY=127.0.0.254\nDNS=127.0.0.53\nDHCP=1\nMAC=02:00:00:AA:BB:CC\n" +
            "READPOWER1=\nWRITEPOWER1=\nREADPOWER2=27.5\nWRITEPOWER2=26.0\n" +
            "READPOWER3=30.0\nWRITEPOWER3=30.0\nREADPOWER4=30.0\nWRITEPOWER4=30.0\n";

        private static void Load(FormDriver d)
        {
            // {0} is filled with d.Address, so the saved IP matches the address the form uses.
            File.WriteAllText(d.SettingsPath, string.Format(Saved, d.Address));
            d.Click("btnLoadSettings");
            // Loading finishes after the click returns, so the test waits for the status.
            d.WaitFor(() => d.Status.StartsWith("Loaded"), "the settings to load");
        }

        private static string SavedValue(FormDriver d, string key)
        {
            return File.ReadAllLines(d.SettingsPath).Single(l => l.StartsWith(key + "=")).Substring(key.Length + 1);
        }

        [Fact]
        public void Load_shows_the_saved_settings_and_enables_Save()
        {
            FormDriver.Run(d =>
            {
                // Save stays disabled until a Load has filled the fields.
                Assert.False(d.Get<Button>("btnSaveSettings").Enabled);
                Load(d);
                Assert.Equal(d.Address, d.Get<TextBox>("txtIp").Text);
                Assert.Equal("255.255.255.0", d.Get<TextBox>("txtSubnet").Text);
                Assert.Equal("127.0.0.254", d.Get<TextBox>("txtGateway").Text);
                Assert.Equal("127.0.0.53", d.Get<TextBox>("txtDns").Text);
                Assert.Equal(27.5m, d.Get<NumericUpDown>("numPower").Value);
                Assert.Contains("MAC 02:00:00:AA:BB:CC", d.Log);
                // Antenna 1 has no saved values and is left out of the power line.
                Assert.Contains("power read/write dBm: 2: 27.5/26.0  3: 30.0/30.0  4: 30.0/30.0", d.Log);
                // DHCP=1 in the file makes the status mention DHCP.
                Assert.StartsWith("Loaded. The reader is on DHCP", d.Status);
                Assert.True(d.Get<Button>("btnSaveSettings").Enabled);
            });
        }

        [Fact]
        public void Save_writes_the_five_values_and_keeps_the_others()
        {
            FormDriver.Run(d =>
            {
                Load(d);
                d.Get<TextBox>("txtSubnet").Text = "255.255.0.0";
                d.Get<TextBox>("txtGateway").Text = "127.0.0.1";
                d.Get<TextBox>("txtDns").Text = "127.0.0.2";
                d.Get<NumericUpDown>("numPower").Value = 25.5m;
                // With restart off, the reader keeps running and the status gives the "next
                // restart" wording.
                d.Get<CheckBox>("chkRestart").Checked = false;
                d.Click("btnSaveSettings");
                d.WaitFor(() => d.Status.StartsWith("Saved."), "the save");

                // Saving asks for confirmation first, and the driver answers it.
                Assert.Equal(new[] { "Save reader settings" }, d.Dialogs);
                Assert.Equal("Saved. A new IP takes effect after the next restart — Load to confirm.", d.Status);
                Assert.Equal(d.Address, SavedValue(d, "IP"));
                Assert.Equal("255.255.0.0", SavedValue(d, "MASK"));
                Assert.Equal("127.0.0.1", SavedValue(d, "GATEWAY"));
                Assert.Equal("127.0.0.2", SavedValue(d, "DNS"));
                // Saving the edited static values writes DHCP as 0.
                Assert.Equal("0", SavedValue(d, "DHCP"));
                Assert.Equal("02:00:00:AA:BB:CC", SavedValue(d, "MAC"));
                // The one power value goes to the read and write power of every antenna, including
                // antenna 1, which was empty.
                foreach (string key in new[] { "READPOWER1", "WRITEPOWER1", "READPOWER4", "WRITEPOWER4" })
                    Assert.Equal("25.5", SavedValue(d, key));
                // The connection address follows the saved IP, and Save is disabled again until
                // the next Load.
                Assert.Equal(d.Address, d.Get<TextBox>("txtAddress").Text);
                Assert.False(d.Get<Button>("btnSaveSettings").Enabled);
            });
        }

        [Fact]
        public void Save_with_a_new_ip_and_restart_follows_the_reader_there()
        {
            FormDriver.Run(d =>
            {
                Load(d);
                // The reader moves to this address when it restarts.
                string newIp = FormDriver.NextAddress();
                d.Get<TextBox>("txtIp").Text = newIp;
                // chkRestart keeps its checked default here, so the reader restarts on the new IP.
                d.Click("btnSaveSettings");
                d.WaitFor(() => d.Status.StartsWith("Saved."), "the save");
                Assert.Equal("Saved. The reader is restarting — wait about 20 s, then Load to confirm or Connect.", d.Status);
                Assert.Equal(newIp, d.Get<TextBox>("txtAddress").Text);

                // Load only succeeds once the reader is listening at the new address.
                d.WaitForStandIn($"listening on {newIp}:");
                d.Click("btnLoadSettings");
                d.WaitFor(() => d.Status.StartsWith("Loaded"), "the load from the new address");
                Assert.Equal(newIp, d.Get<TextBox>("txtIp").Text);
                Assert.StartsWith("Loaded saved settings.", d.Status);
                Assert.Contains($"── saved settings @ {newIp}: IP {newIp}", d.Log);
            });
        }

        [Fact]
        public void Save_with_an_invalid_mask_warns_and_writes_nothing()
        {
            FormDriver.Run(d =>
            {
                Load(d);
                string before = File.ReadAllText(d.SettingsPath);
                d.Get<TextBox>("txtSubnet").Text = "255.0.255.0";
                d.Click("btnSaveSettings");
                Assert.Equal(new[] { "Check the network settings" }, d.Dialogs);
                // The file is compared whole, so the save must not have written anything at all.
                Assert.Equal(before, File.ReadAllText(d.SettingsPath));
            });
        }

        [Fact]
        public void Load_with_an_empty_address_warns()
        {
            FormDriver.Run(d =>
            {
                d.Get<TextBox>("txtAddress").Text = "";
                d.Click("btnLoadSettings");
                Assert.Equal(new[] { "Load settings" }, d.Dialogs);
                // An empty address must stop before any connection reaches the reader.
                Assert.DoesNotContain("Connection opened.", d.StandInOutput);
            });
        }

        [Fact]
        public void Load_while_connected_closes_the_live_connection_first()
        {
            FormDriver.Run(d =>
            {
                d.Click("btnConnect");
                Load(d);
                // Closing the live connection for Load shows no dialog, only a log line.
                Assert.Empty(d.Dialogs);
                Assert.False(d.IsConnected);
                Assert.Contains("── live connection closed to use the settings channel", d.Log);
                Assert.Equal(d.Address, d.Get<TextBox>("txtIp").Text);
            });
        }

        [Fact]
        public void Validate_names_the_first_field_that_is_wrong()
        {
            Assert.Null(NetworkAddress.Validate("192.168.1.100", "255.255.255.0", "192.168.1.1", "8.8.8.8"));
            Assert.Null(NetworkAddress.Validate("10.0.0.5", "255.255.255.255", "0.0.0.0", "10.0.0.1"));

            // Three octets, an octet of 256, an empty octet and a non-digit each fail as an IP
            // address.
            Assert.Contains("IP address", NetworkAddress.Validate("192.168.1", "255.255.255.0", "192.168.1.1", "8.8.8.8"));
            Assert.Contains("IP address", NetworkAddress.Validate("192.168.1.256", "255.255.255.0", "192.168.1.1", "8.8.8.8"));
            Assert.Contains("IP address", NetworkAddress.Validate("192.168..1", "255.255.255.0", "192.168.1.1", "8.8.8.8"));
            Assert.Contains("IP address", NetworkAddress.Validate("192.168.1.x", "255.255.255.0", "192.168.1.1", "8.8.8.8"));
            Assert.Contains("not contiguous", NetworkAddress.Validate("192.168.1.100", "255.0.255.0", "192.168.1.1", "8.8.8.8"));
            // A mask with three octets fails the format check before the contiguity check.
            Assert.Contains("subnet mask", NetworkAddress.Validate("192.168.1.100", "255.255.255", "192.168.1.1", "8.8.8.8"));
            Assert.Contains("gateway", NetworkAddress.Validate("192.168.1.100", "255.255.255.0", "", "8.8.8.8"));
            // Five octets fail as a DNS address.
            Assert.Contains("DNS", NetworkAddress.Validate("192.168.1.100", "255.255.255.0", "192.168.1.1", "8.8.8.8.8"));
        }

        [Fact]
        public void IsOnThisPcsNetwork_matches_an_adapters_subnet()
        {
            // The loopback adapter holds 127.0.0.1/8.
            Assert.True(NetworkAddress.IsOnThisPcsNetwork("127.0.0.42"));
            Assert.False(NetworkAddress.IsOnThisPcsNetwork("203.0.113.7"));
            // Text that is not an address gives false instead of throwing.
            Assert.False(NetworkAddress.IsOnThisPcsNetwork("not an address"));
        }
    }
}
