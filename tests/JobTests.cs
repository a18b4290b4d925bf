/*
 * Each test builds a Till, runs actions through its controller, and checks the returned action,
 * the printed receipts and the log. Where an Operator is used, it is given the buttons to press in
 * order, and its Seen entries are checked against what the dialogs displayed. The expected texts
 * follow SmartConnectServer. Its ids count up from 00000001 for each server. Amounts reach it in
 * cents. Its \n line ends appear as \r\n in till.Receipts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using WelraRix.Eftpos.Base;
using Xunit;
using Status = WelraRix.Eftpos.Base.EftposAction.eStatus;
using Act = WelraRix.Eftpos.Base.EftposAction.eAction;

namespace WelraRix.Eftpos.SmartConnect.Tests
{
    /// <summary>
    /// One test a job of the controller, against the stand-in, with the dialogs shown.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void PairingTakesTheTerminalsCodeAndReportsAWrongOneOrABadUrl()
        {
            using (Till till = new Till())
            {
                // A wrong code gets the server's own error text back as errMsg; a controller built
                // on a string that is not a URL fails with a message about the unset url.
                Assert.False(till.Controller.PairTerminal("999999", out string errMsg));
                Assert.Equal("The pairing code 999999 is not the one the terminal shows", errMsg);
                Assert.False(till.NewController("not a url").PairTerminal(Till.PairingCode, out errMsg));
                Assert.Contains("url for SmartConnect has not been set", errMsg);
            }
        }

        [Fact]
        public void CardPurchaseSucceedsPrintsItsReceiptAndLogsEachStep()
        {
            using (Till till = new Till(pendingPolls: 1))
            {
                // With one pending poll the first poll answers PENDING and the second completes,
                // which gives the logged still pending and then COMPLETED response.
                EftposAction action = till.Run(Act.Action_AdvancePurchase, 12.50m);

                Assert.Equal(Status.Succeeded, action.EftposStatus);
                // TRAN: followed by the server's AcquirerRef, which is TerminalRef ST000001 joined
                // to transaction id 00000001.
                Assert.Equal("TRAN:ST00000100000001", action.ProviderTxnRef);
                Assert.Equal("VISA", action.CardType);
                Assert.False(action.IsSignedReceipt);
                Assert.Contains("Card.Purchase\r\nTOTAL    $12.50", till.Receipts);
                Assert.Matches("Calling  http://127.0.0.1:[0-9]+/POS/Transaction(.|\n)*still pending(.|\n)*COMPLETED response(.|\n)*exiting succesful=Succeeded", till.Log);
                Assert.StartsWith("IBIS-SC-1.0.0", till.Controller.VersionInfo);
            }
        }

        [Fact]
        public void ZeroAmountIsRefusedAndTheOperatorCancels()
        {
            using (Till till = new Till())
            using (Operator person = new Operator("Cancel"))
            {
                // With no amount given the payment is 0, which the controller refuses and logs, so
                // the status stays NotStarted and the Operator sees one dialog.
                EftposAction action = till.Run(Act.Action_AdvancePurchase);

                Assert.Equal(Status.NotStarted, action.EftposStatus);
                Assert.Contains("A transaction cannot be performed for $0", till.Log);
                Assert.Single(person.Seen);
            }
        }

        /// <summary>
        /// Payment 50 with cash 20 reaches the server as total 70 and cash 20, so it prints
        /// PURCHASE 70 - 20 = 50; a cash advance of 20 arrives with no cash amount, so only the
        /// TOTAL line prints.
        /// </summary>
        [Theory]
        [InlineData(50, 20, "Card.PurchasePlusCash\r\nPURCHASE $50.00\r\nCASH     $20.00\r\nTOTAL    $70.00")]
        [InlineData(0, 20, "Card.CashAdvance\r\nTOTAL    $20.00")]
        public void CashOutIsAddedToTheTotal(decimal payment, decimal cashout, string receipt)
        {
            using (Till till = new Till())
            {
                Assert.Equal(Status.Succeeded, till.Run(Act.Action_AdvancePurchaseCash, payment, cashout).EftposStatus);
                Assert.Contains(receipt, till.Receipts);
            }
        }

        [Fact]
        public void CardRefundIsSignedFor()
        {
            using (Till till = new Till())
            {
                // The refund is given as -8 yet printed as TOTAL $8.00; the server marks an
                // accepted card refund WITH SIG, which comes back as IsSignedReceipt.
                EftposAction action = till.Run(Act.Action_AdvanceRefund, -8);

                Assert.Equal(Status.Succeeded, action.EftposStatus);
                Assert.True(action.IsSignedReceipt);
                Assert.Contains("Card.Refund\r\nTOTAL    $8.00", till.Receipts);
            }
        }

        /// <summary>
        /// QR transactions take the server's transaction id as ProviderTxnRef; a scanned code
        /// reports Alipay, and the empty provider of the other two comes back as qrpayment.
        /// </summary>
        [Theory]
        [InlineData(Act.Action_AdvancePurchaseQRScan, "QR.Consumer.Purchase", "Alipay")]
        [InlineData(Act.Action_AdvancePurchaseQRDisplay, "QR.Merchant.Purchase", "qrpayment")]
        [InlineData(Act.Action_AdvanceRefundQR, "QR.Refund", "qrpayment")]
        public void QRPaymentsTakeTheProviderAndTransactionId(Act actionToDo, string function, string paymentType)
        {
            using (Till till = new Till())
            {
                EftposAction action = till.Run(actionToDo, 10);

                Assert.Equal(Status.Succeeded, action.EftposStatus);
                Assert.Equal(paymentType, action.QRPaymentType);
                Assert.Equal("00000001", action.ProviderTxnRef);
                Assert.Contains(function, till.Receipts);
            }
        }

        [Theory]
        [InlineData("OK-DECLINED", "The card was declined by the EFTPOS provider.")]
        [InlineData("CANCELLED", "The function was cancelled before it was completed.")]
        public void AFailedOutcomeKeepsTheDialogOpenForARetry(string outcome, string feedback)
        {
            // The outcome applies to every transaction, so the retried attempt fails too and runs
            // as transaction 00000002; both attempts show the same feedback before Cancel ends the
            // dialog.
            using (Till till = new Till(outcome: outcome))
            using (Operator person = new Operator("Retry", "Cancel"))
            {
                EftposAction action = till.Run(Act.Action_AdvancePurchase, 5);

                Assert.Equal(Status.Failed, action.EftposStatus);
                Assert.False(action.InTransaction);
                Assert.Contains(feedback, person.Seen[0]);
                Assert.Contains(feedback, person.Seen[1]);
                Assert.Contains("/POS/Transaction/00000002", till.Log);
            }
        }

        [Fact]
        public void SettlementAndReprintPrintTheTerminalsReceipts()
        {
            using (Till till = new Till())
            {
                // Transaction 1 is a 30.00 sale and transaction 2 a 4.00 refund, and the server
                // counts both as accepted in its settlement totals.
                till.Run(Act.Action_AdvancePurchase, 30);
                till.Run(Act.Action_AdvanceRefund, 4);

                Assert.Equal(Status.Succeeded, till.Run(Act.Action_TerminalSettlementEnquiry).EftposStatus);
                Assert.Contains("SALES   1 30.00\r\nREFUNDS 1 4.00", till.Receipts);
                // The reprint returns the server's last card or QR receipt, here the refund's,
                // whose AUTH is its id 00000002 less the first two characters; settlement receipts
                // never replace it.
                Assert.Equal(Status.Succeeded, till.Run(Act.Action_TerminalPrintReceipt).EftposStatus);
                Assert.EndsWith("Card.Refund\r\nTOTAL    $4.00\r\nVISA ************4242 CREDIT\r\nAUTH 000002\r\nOK-ACCEPTED WITH SIG\r\nSIGNATURE ____________\r\n\r\n\r\n", till.Receipts);
                // An accepted cutover zeroes the server's counts, so the next enquiry prints 0 and
                // 0.00 on every line.
                Assert.Equal(Status.Succeeded, till.Run(Act.Action_TerminalSettlementCutover).EftposStatus);
                till.Run(Act.Action_TerminalSettlementEnquiry);
                Assert.EndsWith("SALES   0 0.00\r\nREFUNDS 0 0.00\r\nNET     0.00\r\nOK-ACCEPTED\r\n\r\n\r\n", till.Receipts);
            }
        }

        [Fact]
        public void AFailedSettlementShowsTheReasonInAMessageBox()
        {
            using (Till till = new Till(outcome: "FAILED"))
            using (Operator person = new Operator("OK"))
            {
                // FAILED is not an OK outcome, so the cutover fails, and the reason is shown in a
                // message box that the Operator answers with OK.
                EftposAction action = till.Run(Act.Action_TerminalSettlementCutover);

                Assert.NotEqual(Status.Succeeded, action.EftposStatus);
                Assert.StartsWith("Function failed.", action.Message);
                Assert.Equal("EFTPOS error|OK", person.Seen[0]);
            }
        }

        [Fact]
        public void AReceiptThatCannotBePrintedFailsTheSettlement()
        {
            using (Till till = new Till())
            using (Operator person = new Operator("OK"))
            {
                // The folder does not exist, so File.AppendAllText in PrintReceipt throws, and the
                // controller reports this as a failed settlement.
                till.Controller.Settings.ReceiptPrinterName = Path.Combine(till.Folder, "no such printer", "receipt.txt");
                EftposAction action = till.Run(Act.Action_TerminalSettlementEnquiry);

                Assert.Equal(Status.Failed, action.EftposStatus);
                Assert.StartsWith("An unexpected error occured when printing a receipt.", action.Message);
                Assert.Contains("Error printing from PrintReceiptNow", till.Log);
            }
        }

        [Theory]
        [InlineData(Act.Action_TestConnection)]
        [InlineData(Act.Action_TerminalOpen)]
        [InlineData(Act.Action_TerminalLogOn)]
        public void TerminalHousekeepingSucceedsWithoutTheTerminal(Act actionToDo)
        {
            using (Till till = new Till())
            {
                // These three succeed with the server killed, and only LogOn sets HasLoggedOn.
                till.Server.Kill();
                Assert.Equal(Status.Succeeded, till.Run(actionToDo).EftposStatus);
                Assert.Equal(actionToDo == Act.Action_TerminalLogOn, till.Controller.HasLoggedOn);
            }
        }

        [Fact]
        public void ADelayedOutcomeIsRecovered()
        {
            using (Till till = new Till(outcome: "DELAYED-TRANSACTION"))
            using (Operator person = new Operator("Close"))
            {
                // The first outcome is DELAYED-TRANSACTION, which is not OK, so a recovery
                // follows; the server answers the next poll of transaction 00000001 with
                // OK-ACCEPTED, and the reference stays the same.
                EftposAction action = till.Run(Act.Action_AdvancePurchase, 15);

                Assert.Equal(Status.Succeeded, action.EftposStatus);
                Assert.Equal("TRAN:ST00000100000001", action.ProviderTxnRef);
                Assert.Contains("|Succeeded" + Environment.NewLine, person.Seen[0]);
            }
        }

        [Fact]
        public void AnErrorWhilePollingLeavesTheOutcomeOpen()
        {
            // A hundred pending polls keep the transaction open while the timer, which ticks on
            // the UI thread as the dialog runs, kills the server after the first still pending
            // line; HasExited keeps it from killing twice.
            using (Till till = new Till(pendingPolls: 100))
            using (Operator person = new Operator("Close"))
            using (Timer serviceStops = new Timer { Interval = 100 })
            {
                serviceStops.Tick += (sender, e) =>
                {
                    if (till.Log.Contains("still pending") && !till.Server.HasExited)
                        till.Server.Kill();
                };
                serviceStops.Start();
                EftposAction action = till.Run(Act.Action_AdvancePurchase, 15);

                Assert.Equal(Status.Running, action.EftposStatus);
                Assert.True(action.InTransaction);
                Assert.Contains("There were problems communicating with the EFTPOS hardware", person.Seen[0]);
            }
        }

        [Fact]
        public void TheOperatorsResetRecoversAHungTransaction()
        {
            // Five pending polls outlast the five seconds before Reset appears; after Reset the
            // recovery finds the outcome, because the server keeps counting polls of the same
            // transaction.
            using (Till till = new Till(pendingPolls: 5))
            using (Operator person = new Operator("Reset", "Close"))
            {
                EftposAction action = till.Run(Act.Action_AdvancePurchase, 15);

                Assert.Equal(Status.Succeeded, action.EftposStatus);
                Assert.Contains("CancelPurchaseRefund: Reset clicked by user", till.Log);
                Assert.Contains("|Succeeded" + Environment.NewLine, person.Seen[1]);
            }
        }

        [Theory]
        [InlineData("ExitBeforeRefSet", "Running", "The transaction reference was not saved before failure.")]
        [InlineData("ExitBeforeReturn", "Succeeded", "")]
        [InlineData("ExitBeforeCommit", "Succeeded", "")]
        public void ANewStartRecoversATransactionLeftByACrash(string debugAction, string status, string shown)
        {
            using (Till till = new Till())
            {
                // Example.exe runs the purchase in its own process up to the debug action, and the
                // test waits for that in till.Log before it kills the process.
                Process crashing = till.Start("Example.exe", $"{till.Url} {till.Printer} Action_AdvancePurchase 9 --debug {debugAction}");
                // The debug action's message box waits for the operator; the process exits right after it.
                Stopwatch waited = Stopwatch.StartNew();
                // Waits up to 60 seconds, checking every 200 ms.
                while (!till.Log.Contains("EFTPOS debug action") && waited.Elapsed.TotalSeconds < 60)
                    System.Threading.Thread.Sleep(200);
                crashing.Kill();

                using (Operator person = new Operator("Close"))
                {
                    // After ExitBeforeRefSet the outcome stays Running with the unsaved-reference
                    // message; after the other two the lookup finds the accepted purchase and the
                    // message is empty.
                    till.Controller.RecoverTransaction();
                    Assert.Contains(status + Environment.NewLine + shown, person.Seen[0]);
                }
            }
        }
    }
}
