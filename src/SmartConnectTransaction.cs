/*
 * Holds the request fields for a SmartConnect transaction; the date and amounts are nullable so
 * they can stay unset, and TransactionMode starts as ASYNC unless it is set.
 */
using System;

namespace WelraRix.Eftpos.SmartConnect
{
    /// <summary>
    /// JSON data transformation object for serialising and deserialising SmartConnect transctions.
    /// </summary>
    public class SmartConnectTransaction
    {
        public string POSRegisterID { get; set; }
        public string POSBusinessName { get; set; }
        public string POSVendorName { get; set; }
        public string POSRegisterName { get; set; }
        public string TransactionType { get; set; }
        public string TransactionMode { get; set; } = "ASYNC";
        public DateTime? Date { get; set; }
        public decimal? AmountTotal { get; set; }
        public decimal? AmountCash { get; set; }
    }
}
