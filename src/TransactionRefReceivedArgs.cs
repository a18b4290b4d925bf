/*
 * Event data holding a started transaction's reference and the URL for checking its outcome, both
 * set only in the constructor.
 */
using System;

namespace WelraRix.Eftpos.SmartConnect
{
    public class TransactionRefReceivedArgs : EventArgs
    {
        public TransactionRefReceivedArgs(String transactionRef, String pollingUrl)
        {
            TransactionRef = transactionRef;
            PollingUrl = pollingUrl;
        }
        public String TransactionRef { get; private set; }
        public String PollingUrl { get; private set; }
    }
}
