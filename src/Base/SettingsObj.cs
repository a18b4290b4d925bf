namespace WelraRix.Eftpos.Base
{
    /// <summary>
    /// The POS's settings that the eftpos controllers read.
    /// </summary>
    public class SettingsObj
    {
        public string TillName { get; set; }
        /// <summary>
        /// The printer device or file path that receipts are written to.
        /// </summary>
        public string ReceiptPrinterName { get; set; }
        public bool PrintDuplicateEftposReceipt { get; set; }
    }
}
