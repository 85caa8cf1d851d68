namespace RFID_Reader_Demo
{
    /// <summary>The settings saved in the reader's flash, as loaded or to be saved.</summary>
    public class ReaderSettings
    {
        public string Ip { get; set; }
        public string Subnet { get; set; }
        public string Gateway { get; set; }
        public string Dns { get; set; }
        public string Mac { get; set; }
        /// <summary>Saved read power of the first antenna that reports one; null when none does.</summary>
        public double? PowerDbm { get; set; }
        /// <summary>Each antenna's saved read/write power, for the log.</summary>
        public string PowerByAntenna { get; set; }
        public bool IsDhcp { get; set; }
    }
}
