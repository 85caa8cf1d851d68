namespace RFID_Reader_Demo
{
    /// <summary>Which tag memory banks an inventory reads besides the EPC.</summary>
    public enum ReadMode
    {
        Epc,
        EpcTid,
        EpcTidUser,
    }
}
