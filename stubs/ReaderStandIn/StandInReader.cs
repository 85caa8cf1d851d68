// Stand-in for the RFID reader device, which can't be had here. It answers ReaderService's line
// protocol on the reader's TCP port, from the tag field and GPI levels in tags.txt and the saved
// settings in reader-settings.txt, and prints each GPO change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ReaderStandIn
{
    public class StandInReader
    {
        /// <summary>The same port as ReaderService.ReaderPort.</summary>
        public const int Port = 8160;
        // One inventory round takes about this long, so a continuous read doesn't spin.
        private const int RoundMs = 100;
        private static readonly string[] SettingKeys =
        {
            "IP", "MASK", "GATEWAY", "DNS", "DHCP", "MAC",
            "READPOWER1", "WRITEPOWER1", "READPOWER2", "WRITEPOWER2",
            "READPOWER3", "WRITEPOWER3", "READPOWER4", "WRITEPOWER4",
        };

        private readonly string tagsPath;
        private readonly string settingsPath;
        private readonly TextWriter output;
        private readonly Dictionary<int, bool> gpo = new Dictionary<int, bool>();
        private int antenna = 1;
        private TcpListener listener;
        private TcpClient current;
        private Task session;
        private volatile string restartAddress;

        public StandInReader(string tagsPath, string settingsPath, TextWriter output)
        {
            this.tagsPath = tagsPath;
            this.settingsPath = settingsPath;
            this.output = output;
        }

        /// <summary>
        /// Serves one connection at a time until Stop, or until a restart finds no address of
        /// this machine to listen on.
        /// </summary>
        public void Run(string address)
        {
            if (!File.Exists(settingsPath)) WriteSettings(Defaults(address));
            Listen(address);
            while (true)
            {
                ServeUntilStopped();
                address = restartAddress;
                restartAddress = null;
                if (address == null) return;
                try
                {
                    Listen(address);
                }
                catch (Exception ex) when (ex is SocketException || ex is FormatException)
                {
                    Print($"Restarted on {address}, which this machine does not hold: the reader is now out of reach ({ex.Message}).");
                    return;
                }
            }
        }

        public void Stop()
        {
            listener?.Stop();
            current?.Close();
        }

        private void Listen(string address)
        {
            listener = new TcpListener(IPAddress.Parse(address), Port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Print($"Stand-in reader listening on {address}:{Port}");
        }

        private void ServeUntilStopped()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    return;
                }
                // A connection that its client has just closed is given a moment to end, so that a
                // live connection closed for the settings channel does not count as busy.
                if (session != null && !session.Wait(1000))
                {
                    Refuse(client);
                    continue;
                }
                session = Task.Factory.StartNew(() => Serve(client), TaskCreationOptions.LongRunning);
            }
        }

        private void Refuse(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                stream.ReadTimeout = 1000;
                // The command is read first, so the client sees the refusal as its reply.
                try { new StreamReader(stream, Encoding.ASCII).ReadLine(); } catch (IOException) { }
                Write(stream, "ERR busy: another connection is open");
            }
            Print("Refused a second connection: another one is open.");
        }

        private void Serve(TcpClient client)
        {
            current = client;
            Print("Connection opened.");
            using (client)
            {
                var stream = client.GetStream();
                var input = new StreamReader(stream, Encoding.ASCII);
                try
                {
                    string line;
                    while ((line = input.ReadLine()) != null)
                    {
                        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (words.Length == 0) continue;
                        var reply = new StringBuilder();
                        try
                        {
                            string text = Answer(words, reply);
                            reply.Append("OK").Append(text);
                        }
                        catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException)
                        {
                            reply.Clear().Append("ERR ").Append(ex.Message);
                        }
                        Write(stream, reply.ToString());
                        if (restartAddress != null) break;
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
            Print("Connection closed.");
            if (restartAddress != null) listener.Stop();
        }

        /// <summary>Does one command; data lines go into <paramref name="data"/>, and the text after OK is returned.</summary>
        private string Answer(string[] words, StringBuilder data)
        {
            switch (words[0])
            {
                case "ID":
                    return " Stand-in UHF RFID reader, 4 antennas (simulated, no device)";
                case "ANT":
                    int chosen = int.Parse(words[1], CultureInfo.InvariantCulture);
                    if (chosen < 1 || chosen > 4) throw new ArgumentException("antenna must be 1-4");
                    antenna = chosen;
                    return "";
                case "INV":
                    int fields = words[1] == "EPC" ? 3 : words[1] == "TID" ? 4 : words[1] == "USER" ? 5 : 0;
                    if (fields == 0) throw new ArgumentException("mode must be EPC, TID or USER");
                    Thread.Sleep(RoundMs);
                    int count = 0;
                    foreach (string[] tag in DataLines().Where(l => l[0] == antenna.ToString(CultureInfo.InvariantCulture)))
                    {
                        data.Append(string.Join(" ", tag.Take(fields))).Append('\n');
                        count++;
                    }
                    return " " + count;
                case "GPO":
                    int pin = int.Parse(words[1], CultureInfo.InvariantCulture);
                    bool high = words[2] == "1";
                    if (!gpo.TryGetValue(pin, out bool was) || was != high) Print($"GPO{pin} {(high ? "high" : "low")}");
                    gpo[pin] = high;
                    return "";
                case "GPI":
                    string[] levels = DataLines().FirstOrDefault(l => l[0] == "GPI");
                    return levels == null ? "" : " " + string.Join(" ", levels.Skip(1));
                case "GET":
                    foreach (var pair in ReadSettings()) data.Append(pair.Key).Append('=').Append(pair.Value).Append('\n');
                    return "";
                case "SET":
                    var settings = ReadSettings();
                    foreach (string assignment in words.Skip(1))
                    {
                        string[] pair = assignment.Split(new[] { '=' }, 2);
                        if (pair.Length != 2 || !settings.ContainsKey(pair[0])) throw new ArgumentException("unknown setting " + assignment);
                        settings[pair[0]] = pair[1];
                    }
                    WriteSettings(settings);
                    Print("Saved settings: " + string.Join(" ", words.Skip(1)));
                    return "";
                case "RESTART":
                    restartAddress = ReadSettings()["IP"];
                    Print($"Restarting onto the saved IP {restartAddress}.");
                    return " restarting";
                default:
                    throw new ArgumentException("unknown command " + words[0]);
            }
        }

        /// <summary>tags.txt is read on every use, so edits show while the stand-in runs.</summary>
        private IEnumerable<string[]> DataLines()
        {
            return File.ReadAllLines(tagsPath)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static Dictionary<string, string> Defaults(string address)
        {
            var settings = new Dictionary<string, string>
            {
                ["IP"] = address, ["MASK"] = "255.255.255.0", ["GATEWAY"] = "0.0.0.0", ["DNS"] = "0.0.0.0",
                ["DHCP"] = "0", ["MAC"] = "02:00:00:00:00:01",
            };
            foreach (string key in SettingKeys.Where(k => k.Contains("POWER"))) settings[key] = "30.0";
            return settings;
        }

        private Dictionary<string, string> ReadSettings()
        {
            return File.ReadAllLines(settingsPath)
                .Select(l => l.Split(new[] { '=' }, 2))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
        }

        private void WriteSettings(Dictionary<string, string> settings)
        {
            File.WriteAllLines(settingsPath, SettingKeys.Select(k => k + "=" + settings[k]));
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text + "\n");
            stream.Write(bytes, 0, bytes.Length);
        }

        private void Print(string line)
        {
            lock (output) output.WriteLine(line);
        }
    }
}
