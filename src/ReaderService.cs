using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RFID_Reader_Demo
{
    /// <summary>
    /// Talks to the reader over TCP or a serial port. Each command is one line, answered by zero
    /// or more data lines and a closing "OK …" or "ERR …" line.
    /// </summary>
    public class ReaderService : IDisposable
    {
        /// <summary>The reader's TCP port, for the live connection and the settings channel alike.</summary>
        public const int ReaderPort = 8160;
        // A reader that has not answered by then is taken to be absent or hung.
        private const int TimeoutMs = 3000;
        // The antenna combo offers 1–4, and a save writes the power of each of them.
        private const int AntennaCount = 4;

        // Volatile rather than locked: SyncButtons reads IsConnected on the UI thread and must
        // not wait behind an inventory round.
        private volatile Channel live;

        public bool IsConnected => live != null;

        /// <summary>Opens the live connection and returns the identification the reader reports.</summary>
        public string Connect(string address)
        {
            Disconnect();
            var channel = Channel.Open(address);
            try
            {
                string ident = channel.Exchange("ID", null);
                live = channel;
                return ident;
            }
            catch
            {
                channel.Dispose();
                throw;
            }
        }

        public void Disconnect()
        {
            var channel = live;
            live = null;
            channel?.Dispose();
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>Sets the antenna (1–4) that the next inventories use.</summary>
        public void ConfigureAntenna(int antenna)
        {
            Live.Exchange("ANT " + antenna, null);
        }

        /// <summary>
        /// One inventory round. When <paramref name="seen"/> is given, EPCs already in it are
        /// left out and new ones are added to it.
        /// </summary>
        public List<TagRow> ReadOnce(ReadMode mode, HashSet<string> seen, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var lines = new List<string>();
            Live.Exchange("INV " + (mode == ReadMode.Epc ? "EPC" : mode == ReadMode.EpcTid ? "TID" : "USER"), lines);
            var rows = new List<TagRow>();
            foreach (string line in lines)
            {
                // antenna rssi epc [tid [user]], with as many fields as the mode asked for
                string[] fields = line.Split(' ');
                var row = new TagRow
                {
                    Time = DateTime.Now,
                    Antenna = int.Parse(fields[0], CultureInfo.InvariantCulture),
                    Rssi = int.Parse(fields[1], CultureInfo.InvariantCulture),
                    Epc = fields[2],
                    Tid = mode != ReadMode.Epc ? fields[3] : null,
                    UserData = mode == ReadMode.EpcTidUser ? fields[4] : null,
                };
                if (seen != null)
                {
                    // The UI thread clears the set under the same lock.
                    lock (seen)
                    {
                        if (!seen.Add(row.Epc)) continue;
                    }
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>Drives GPO4 (aux) and GPO5 (buzzer) high or low.</summary>
        public void SetReadIndicators(bool on)
        {
            Live.Exchange("GPO 4 " + (on ? 1 : 0), null);
            Live.Exchange("GPO 5 " + (on ? 1 : 0), null);
        }

        /// <summary>Both indicators high for <paramref name="ms"/>, then low.</summary>
        public void PulseIndicators(int ms)
        {
            SetReadIndicators(true);
            Thread.Sleep(ms);
            SetReadIndicators(false);
        }

        /// <summary>The GPI input levels, as one short line such as "GPI1 low, GPI2 high".</summary>
        public string ReadGpiStates()
        {
            string[] levels = Live.Exchange("GPI", null).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var states = new List<string>();
            for (int i = 0; i < levels.Length; i++)
                states.Add($"GPI{i + 1} {(levels[i] == "1" ? "high" : "low")}");
            return string.Join(", ", states);
        }

        /// <summary>Reads the settings saved on the reader, over a settings channel of its own.</summary>
        public ReaderSettings LoadSettings(string address)
        {
            var lines = new List<string>();
            using (var channel = Channel.Open(address)) channel.Exchange("GET", lines);

            var values = new Dictionary<string, string>();
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && eq < line.Length - 1) values[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            string Value(string key) => values.TryGetValue(key, out string v) ? v : null;

            var saved = new ReaderSettings
            {
                Ip = Value("IP"),
                Subnet = Value("MASK"),
                Gateway = Value("GATEWAY"),
                Dns = Value("DNS"),
                Mac = Value("MAC"),
                IsDhcp = Value("DHCP") == "1",
            };
            var powers = new List<string>();
            for (int antenna = 1; antenna <= AntennaCount; antenna++)
            {
                string read = Value("READPOWER" + antenna), write = Value("WRITEPOWER" + antenna);
                if (read == null && write == null) continue;
                powers.Add($"{antenna}: {read ?? "?"}/{write ?? "?"}");
                if (saved.PowerDbm == null && read != null)
                    saved.PowerDbm = double.Parse(read, CultureInfo.InvariantCulture);
            }
            saved.PowerByAntenna = powers.Count > 0 ? string.Join("  ", powers) : null;
            return saved;
        }

        /// <summary>
        /// Saves the IP, mask, gateway and DNS as static settings and the power on every antenna;
        /// every other saved value stays. Returns whether the reader took the restart command.
        /// </summary>
        public bool SaveSettings(string address, ReaderSettings desired, bool restart)
        {
            var command = new StringBuilder("SET");
            command.Append($" IP={desired.Ip} MASK={desired.Subnet} GATEWAY={desired.Gateway} DNS={desired.Dns} DHCP=0");
            if (desired.PowerDbm.HasValue)
            {
                string power = desired.PowerDbm.Value.ToString("0.0", CultureInfo.InvariantCulture);
                for (int antenna = 1; antenna <= AntennaCount; antenna++)
                    command.Append($" READPOWER{antenna}={power} WRITEPOWER{antenna}={power}");
            }
            using (var channel = Channel.Open(address))
            {
                channel.Exchange(command.ToString(), null);
                if (!restart) return false;
                try
                {
                    channel.Exchange("RESTART", null);
                    return true;
                }
                catch (InvalidOperationException)
                {
                    // The settings are written either way; a refused restart only delays the new IP.
                    return false;
                }
            }
        }

        /// <summary>One line for the status bar.</summary>
        public static string ShortError(Exception ex)
        {
            return ex.Message.Replace("\r", "").Replace('\n', ' ');
        }

        /// <summary>The dialog text: what failed, and what to check.</summary>
        public static string Describe(Exception ex)
        {
            if (ex is InvalidOperationException)
                return ex.Message + "\n\nCheck the antenna and read mode, then try again.";
            return "The reader stopped answering: " + ex.Message + "\n\nCheck that the reader is powered and " +
                   "its network or serial cable is plugged in, then Disconnect and Connect again.";
        }

        /// <summary>The dialog text of a failed load or save of the saved settings.</summary>
        public static string DescribeSettingsError(Exception ex)
        {
            return "The reader's saved settings could not be read or written: " + ex.Message + "\n\n" +
                   "Likely causes:\n" +
                   "• no reader at that address: check the IP or COM port, the cable and the reader's power;\n" +
                   "• the reader is busy with another connection: close other programs that use it, then try again.";
        }

        private Channel Live => live ?? throw new InvalidOperationException("Not connected to a reader.");

        /// <summary>One open connection, over a TCP socket or a serial port; the protocol is the same.</summary>
        private sealed class Channel : IDisposable
        {
            private readonly IDisposable transport;
            private readonly StreamReader input;
            private readonly StreamWriter output;

            private Channel(IDisposable transport, Stream stream)
            {
                this.transport = transport;
                input = new StreamReader(stream, Encoding.ASCII);
                output = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\n", AutoFlush = true };
            }

            public static Channel Open(string address)
            {
                if (MainForm.IsSerialAddress(address))
                {
                    var port = new SerialPort(address, 115200, Parity.None, 8, StopBits.One)
                    {
                        ReadTimeout = TimeoutMs,
                        WriteTimeout = TimeoutMs,
                    };
                    try
                    {
                        port.Open();
                        return new Channel(port, port.BaseStream);
                    }
                    catch (Exception ex)
                    {
                        port.Dispose();
                        throw new IOException($"Serial port {address} could not be opened: {ex.Message}", ex);
                    }
                }

                var client = new TcpClient();
                try
                {
                    var pending = client.BeginConnect(address, ReaderPort, null, null);
                    if (!pending.AsyncWaitHandle.WaitOne(TimeoutMs))
                        throw new IOException($"No reader answered at {address} (port {ReaderPort}) within {TimeoutMs / 1000} s.");
                    client.EndConnect(pending);
                    var stream = client.GetStream();
                    stream.ReadTimeout = TimeoutMs;
                    stream.WriteTimeout = TimeoutMs;
                    return new Channel(client, stream);
                }
                catch (SocketException ex)
                {
                    client.Close();
                    throw new IOException($"No reader answered at {address} (port {ReaderPort}): {ex.Message}.", ex);
                }
                catch
                {
                    client.Close();
                    throw;
                }
            }

            /// <summary>
            /// Sends one command and returns the text after its OK, adding any data lines to
            /// <paramref name="data"/>. The read loop and the UI thread share the connection, so
            /// the command and its reply are one locked exchange.
            /// </summary>
            public string Exchange(string command, List<string> data)
            {
                lock (this)
                {
                    output.WriteLine(command);
                    while (true)
                    {
                        string line = input.ReadLine();
                        if (line == null) throw new IOException("The reader closed the connection.");
                        if (line == "OK" || line.StartsWith("OK ")) return line.Substring(2).Trim();
                        if (line.StartsWith("ERR"))
                            throw new InvalidOperationException($"The reader refused \"{command}\": {line.Substring(3).Trim()}");
                        data?.Add(line);
                    }
                }
            }

            public void Dispose()
            {
                // Taken so a connection is not closed in the middle of another thread's exchange.
                lock (this) transport.Dispose();
            }
        }
    }
}
