/*
 * Holds one action's request and outcome as public read-write properties only, so both
 * XmlSerializer and the reflection copy in EftposControllerBase carry every field across.
 */
namespace WelraRix.Eftpos.Base
{
    /// <summary>
    /// One eftpos action with its amounts and outcome. It is saved with XmlSerializer so that a
    /// transaction can be recovered after the process stops.
    /// </summary>
    public class EftposAction
    {
        public enum eAction
        {
            Action_TestConnection,
            Action_TerminalOpen,
            Action_TerminalClose,
            Action_TerminalLogOn,
            Action_TerminalLogOff,
            Action_TerminalSettlementCutover,
            Action_TerminalSettlementEnquiry,
            Action_TerminalPrintReceipt,
            Action_AdvancePurchase,
            Action_AdvancePurchaseCash,
            Action_AdvanceRefund,
            Action_AdvancePurchaseQRScan,
            Action_AdvancePurchaseQRDisplay,
            Action_AdvanceRefundQR
        }

        /// <summary>
        /// JobTests expect NotStarted after the $0 refusal, Running when polling breaks off with
        /// the outcome open, and Failed for a declined or cancelled outcome.
        /// </summary>
        public enum eStatus
        {
            NotStarted,
            Running,
            Succeeded,
            Failed
        }

        public eAction ActionToDo { get; set; }
        public eStatus EftposStatus { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// In JobTests this stays true when polling breaks off before an outcome, and is false
        /// after a failed outcome.
        /// </summary>
        public bool InTransaction { get; set; }
        public decimal AmountPayment { get; set; }
        public decimal AmountCashout { get; set; }
        public string IbisTxnRef { get; set; }
        public string ProviderTxnRef { get; set; }
        public string RecoveryUrl { get; set; }
        public string CardType { get; set; }
        public string QRPaymentType { get; set; }
        public bool IsSignedReceipt { get; set; }
    }
}
