/*
 * Shapes the SmartConnect reply that the controller reads: RootObject holds the transaction
 * status, error and polling flag, while Data holds the function, result codes, receipt and
 * references.
 */
namespace WelraRix.Eftpos.SmartConnect
{
    public class SmartConnectResponse
    {
        public class RootObject
        {
            public RootObject()
            {
                // New instances start with an empty Data, so data is not null unless it is set to
                // null later.
                data = new Data();
            }

            public string transactionId { get; set; }
            public string transactionTimeStamp { get; set; }
            public string merchantId { get; set; }
            public string deviceId { get; set; }
            public string transactionStatus { get; set; }
            public Data data { get; set; }
            public string error { get; set; }
            public string result { get; set; }
            /// <summary>
            /// Any non-blank error text, such as "timeout", marks the response as failed;
            /// whitespace alone does not.
            /// </summary>
            public bool HasError { get { return !string.IsNullOrWhiteSpace(error); } }
            /// <summary>
            /// The controller reads this to tell a polling-URL reply from a reply to the initial
            /// request.
            /// </summary>
            public bool IsPolling { get; set; }
        }

        public class Data
        {
            public string TransactionResult { get; set; }
            public string Receipt { get; set; }
            public string RequestId { get; set; }
            public string AcquirerRef { get; set; }
            public string AccountType { get; set; }
            public string Timestamp { get; set; }
            /// <summary>
            /// The controller reads Result for the outcome of a call and TransactionResult for the
            /// payment's own result.
            /// </summary>
            public string Result { get; set; }
            public string result { get; set; }
            public string Function { get; set; }
            public string AuthId { get; set; }
            public string CardPan { get; set; }
            public string AmountTotal { get; set; }
            public string Merchant { get; set; }
            public string CardType { get; set; }
            public string TerminalRef { get; set; }
            public string PosData { get; set; }
            public string PollingUrl { get; set; }
            public string QrPaymentProvider { get; set; }
            public string QrPaymentProcessor { get; set; }
        }
    }
}
