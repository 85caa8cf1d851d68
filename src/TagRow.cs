using System;

namespace RFID_Reader_Demo
{
    /// <summary>One tag seen by an inventory round.</summary>
    public class TagRow
    {
        public DateTime Time { get; set; }
        public int Antenna { get; set; }
        /// <summary>Signal strength in dBm.</summary>
        public int Rssi { get; set; }
        public string Epc { get; set; }
        /// <summary>Null unless the read mode reads TID.</summary>
        public string Tid { get; set; }
        /// <summary>Null unless the read mode reads User memory.</summary>
        public string UserData { get; set; }
    }
}
