/*
 * Adapts the SmartConnect API to the EFTPOS controller base. DoTransaction handles each action:
 * some it settles directly, and for others it shows a modal SimpleActionForm or
 * PurchaseRefundForm, each given this controller. ExecuteSimpleAction and ExecutePurchaseRefund
 * call the API and map the response into the shared _EftposAction status, message and references,
 * print any receipt, then close or refresh the open form. API events stream status text into
 * whichever form is open and persist the transaction reference as it arrives. A transaction still
 * Running is handed to RecoverTransaction, and ExecuteRecovery polls the saved URL to settle it.
 */
using WelraRix.Eftpos.Base;
using System;
using System.Windows.Forms;

namespace WelraRix.Eftpos.SmartConnect
{
    public class SmartConnectController : EftposControllerBase, IDisposable
    {
        /// <summary>
        /// Created in the constructor and used for every terminal call; its events are wired to the
        /// handlers below.
        /// </summary>
        private SmartConnectApi SmartConnectApi { get; set; }
        /// <summary>
        /// Text for the operator about the last purchase, refund or recovery result; set by
        /// PurchaseRefundResponse and ResolveOKResponse, and read by UpdatePurchaseRefundForm and
        /// the Ok branch of ExecuteRecovery.
        /// </summary>
        private string LastPurchaseRefundFeedback { get; set; }

        public SmartConnectController(SettingsObj settings, string baseUrl, string ibisSystemCode
            , int timeoutSeconds) : base(settings)
        {
            SmartConnectApi = new SmartConnectApi(baseUrl, settings.TillName, ibisSystemCode
                , timeoutSeconds);

            // Handlers are attached once here, so log lines, references and status text raised
            // during any later API call reach this controller.
            this.SmartConnectApi.LogEvent += SmartConnectApi_LogEvent;
            this.SmartConnectApi.TransactionRefReceivedEvent +=
                SmartConnectApi_TransactionRefReceivedEvent;
            this.SmartConnectApi.StatusUpdateEvent += SmartConnectApi_StatusUpdateEvent;
        }

        /// <summary>
        /// Routes status text by IsRecovery: normal updates are appended to the purchase/refund
        /// form and recovery updates replace the recovery form's text, and either is dropped when
        /// its form is not open; DoEvents processes pending window messages so the new text is
        /// painted.
        /// </summary>
        private void SmartConnectApi_StatusUpdateEvent(object sender, TextEventArgs e)
        {
            if (e.IsRecovery == false && _PurchaseRefundForm != null)
            {
                _PurchaseRefundForm.SetExtraFeedbackText(e.Text + Environment.NewLine);
                Application.DoEvents();
            }

            if (e.IsRecovery && _RecoverTransactionForm != null)
            {
                _RecoverTransactionForm.FeedbackText = e.Text + Environment.NewLine;
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Stores the reference and polling URL on the action and saves it at once, so that
        /// ExecuteRecovery, after LoadLastTransaction, has a RecoveryUrl to poll; without the save,
        /// recovery falls back to Result_Unknown.
        /// </summary>
        private void SmartConnectApi_TransactionRefReceivedEvent(object sender,
            TransactionRefReceivedArgs e)
        {
            _EftposAction.ProviderTxnRef = e.TransactionRef;
            _EftposAction.RecoveryUrl = e.PollingUrl;

            // The debug exit sits before SaveTransaction, so the process ends with the reference
            // received but not yet persisted.
            if (DebugAction == EftposDebugActions.eAction.ExitBeforeRefSet)
            {
                LogAdd("EFTPOS debug action 4004 - 'ExitBeforeRefSet'", false);
                MessageBox.Show("EFTPOS debug action 4004 - 'ExitBeforeRefSet'");
                Environment.Exit(0);
            }
            SaveTransaction();
        }

        private void SmartConnectApi_LogEvent(object sender, TextEventArgs e)
        {
            LogAdd(e.Text, true);
        }

        public override string VersionInfo
        {
            get
            {
                return "IBIS-SC-"
                    + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Runs one non-payment terminal function while the SimpleActionForm is shown, then hands
        /// the response to SimpleActionResponse; actions outside the four cases fail and close the
        /// form without calling the API.
        /// </summary>
        public override void ExecuteSimpleAction()
        {
            SetIbisTxnRef();
            SmartConnectResponse.RootObject r = null;

            switch (_EftposAction.ActionToDo)
            {
                case EftposAction.eAction.Action_TerminalSettlementCutover:
                    r = SmartConnectApi.SettlementCutover();
                    break;

                case EftposAction.eAction.Action_TerminalSettlementEnquiry:
                    r = SmartConnectApi.SettlementEnquiry();
                    break;

                case EftposAction.eAction.Action_TerminalPrintReceipt:
                    r = SmartConnectApi.ReprintReceipt();
                    break;

                case EftposAction.eAction.Action_TerminalLogOn:
                    r = SmartConnectApi.Logon();
                    break;

                default:
                    _EftposAction.Message = "This function is not available for SmartConnect";
                    _EftposAction.EftposStatus = EftposAction.eStatus.Failed;
                    _SimpleActionForm.DialogResult = DialogResult.OK;
                    return;
            }

            SimpleActionResponse(r);
        }

        /// <summary>
        /// Prints any receipt, then sets status and message from the response; logon is judged by
        /// TransactionResult, other functions by data.Result, and every path that does not return
        /// early ends by setting the form's DialogResult, which closes it.
        /// </summary>
        private void SimpleActionResponse(SmartConnectResponse.RootObject response)
        {
            // A response with an error skips printing and goes straight to result checking.
            if (!response.HasError)
                SimpleActionPrintReceipt(response);
            // A receipt that could not be printed has failed the action already.
            if (_EftposAction.EftposStatus == EftposAction.eStatus.Failed)
                return;

            string errorLogTemplate = "";
            if (response.data.Function == SmartConnectApi.Function_AcquirerLogon)
            {
                // Reset first so that any result other than OkAccepted, including a pending one,
                // leaves the terminal marked as not logged on.
                HasLoggedOn = false;
                if (response.data.TransactionResult == SmartConnectApi.TransResult_OkAccepted)
                {
                    HasLoggedOn = true;
                    LogAdd("Logged on successfully", true);
                    _EftposAction.EftposStatus = EftposAction.eStatus.Succeeded;
                }
                else
                {
                    string errorText = "";
                    // A Pending status means the outcome is unknown, so the message leaves out
                    // response.error and only points to the log.
                    if (response.transactionStatus == SmartConnectApi.TransactionStatus_Pending)
                    {
                        errorText = "The logon response is delayed, so Ibis cannot determine if the logon was successful.";
                        // With errorText E and log name L this yields "E", a blank line, then "See
                        // the Ibis eftpos log 'L' for more details.".
                        errorLogTemplate = string.Format("{1}{0}{0}See the Ibis eftpos log '{2}' for more details."
                           , Environment.NewLine, errorText, LogFileName);
                    }
                    else
                    {
                        errorText = "Could not logon.";
                        errorLogTemplate = string.Format("{1}{0}{2}{0}See the Ibis eftpos log '{3}' for more details."
                           , Environment.NewLine, errorText, response.error, LogFileName);
                    }

                    LogResponse(errorText, response);

                    _EftposAction.Message = errorLogTemplate;
                }
                _SimpleActionForm.DialogResult = DialogResult.OK;
                return;
            }

            // Non-logon functions succeed on data.Result alone; any other value takes the error
            // path below.
            if (response.data.Result == SmartConnectApi.Result_Ok)
            {
                _EftposAction.EftposStatus = EftposAction.eStatus.Succeeded;
            }
            else
            {
                string errorText = "";
                if (response.transactionStatus == SmartConnectApi.TransactionStatus_Pending)
                {
                    errorText = "The function response is delayed, so Ibis cannot determine if the function was successful.";
                    errorLogTemplate = string.Format("{1}{0}{0}See the Ibis eftpos log '{2}' for more details."
                       , Environment.NewLine, errorText, LogFileName);
                }
                else
                {
                    errorText = "Function failed.";
                    errorLogTemplate = string.Format("{1}{0}{2}{0}See the Ibis eftpos log '{3}' for more details."
                       , Environment.NewLine, errorText, response.error, LogFileName);
                }

                LogResponse(errorText, response);

                _EftposAction.Message = errorLogTemplate;
            }

            _SimpleActionForm.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Writes one log entry: the message with a full stop, then Function, TransactionId,
        /// TransactionStatus and Error, each on its own line indented by two tabs.
        /// </summary>
        private void LogResponse(string message, SmartConnectResponse.RootObject response)
        {
            string logText = string.Format("{1}.{0}Function:{2}{0}TransactionId:{3}"
              + "{0}TransactionStatus:{4}{0}Error:{5}"
              , (Environment.NewLine + "\t\t"), message, response.data.Function
              , response.transactionId, response.transactionStatus, response.error);

            LogAdd(logText, true);
        }

        /// <summary>
        /// Entry point for every action: works on _EftposAction after base.DoTransaction, either
        /// settling the action here or showing a modal form, then calls CopyPropertiesFrom with the
        /// caller's object and the working action.
        /// </summary>
        public override void DoTransaction(EftposAction eftposAction)
        {
            base.DoTransaction(eftposAction);
            _Message = "";
            switch (_EftposAction.ActionToDo)
            {
                case EftposAction.eAction.Action_TestConnection:
                    _EftposAction.EftposStatus = EftposAction.eStatus.Succeeded;
                    break;

                case EftposAction.eAction.Action_TerminalOpen:
                case EftposAction.eAction.Action_TerminalClose:
                case EftposAction.eAction.Action_TerminalLogOff:
                    LogAdd(string.Format("Skipped {0} - not supported by SmartConnect"
                        , _EftposAction.ActionToDo.ToString()), false);
                    _EftposAction.EftposStatus = EftposAction.eStatus.Succeeded;
                    break;

                // Logon here marks success and sets HasLoggedOn without calling the terminal; the
                // API Logon call is reached only through ExecuteSimpleAction.
                case EftposAction.eAction.Action_TerminalLogOn:
                    _EftposAction.EftposStatus = EftposAction.eStatus.Succeeded;
                    this.HasLoggedOn = true;
                    break;

                case EftposAction.eAction.Action_TerminalSettlementCutover:
                case EftposAction.eAction.Action_TerminalSettlementEnquiry:
                case EftposAction.eAction.Action_TerminalPrintReceipt:

                    // ShowDialog blocks until SimpleActionResponse, SimpleActionPrintReceipt, the
                    // unsupported-action branch or CancelSimpleAction sets the form's
                    // DialogResult.
                    _SimpleActionForm = new SimpleActionForm(this, _EftposAction);
                    _SimpleActionForm.ShowDialog();
                    _SimpleActionForm.Dispose();

                    // Anything short of Succeeded, including a cancel, shows LastMessage in an
                    // error box.
                    if (_EftposAction.EftposStatus != EftposAction.eStatus.Succeeded)
                    {
                        MessageBox.Show("The EFTPOS Action could not be completed because of the following errors:\r\n\r\n"
                            + LastMessage, "EFTPOS error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    break;

                case EftposAction.eAction.Action_AdvancePurchase:
                case EftposAction.eAction.Action_AdvancePurchaseCash:
                case EftposAction.eAction.Action_AdvanceRefund:
                case EftposAction.eAction.Action_AdvancePurchaseQRScan:
                case EftposAction.eAction.Action_AdvancePurchaseQRDisplay:
                case EftposAction.eAction.Action_AdvanceRefundQR:

                    // The form stays referenced after disposal; the field is replaced on the next
                    // purchase or refund.
                    _PurchaseRefundForm = new PurchaseRefundForm(this, _EftposAction);
                    Cursor.Current = Cursors.Default;
                    _PurchaseRefundForm.ShowDialog();
                    LogAdd("DoTransaction: Finished ShowDialog, about to call Dispose", false);
                    _PurchaseRefundForm.Dispose();

                    LogAdd("DoTransaction: form exited", false);
                    // Running after the form closes means the outcome was left unresolved
                    // (delayed, indeterminate, an unknown result code, or a reset), so the
                    // recovery screen is shown before returning.
                    if (_EftposAction.EftposStatus == EftposAction.eStatus.Running)
                    {
                        LogAdd("DoTransaction: entering recover transaction after eftpos screen shown", false);
                        RecoverTransaction();
                    }
                    break;

                default:
                    // Throwing here means CopyPropertiesFrom and the exit log are not reached for
                    // unhandled actions.
                    throw new ArgumentException(string.Format(
                        "ActionToDo: {0} not implemented or incorrect value passed", _EftposAction.ToString()));
            }

            // Runs after every handled action, before the debug exit and the final log line.
            CopyPropertiesFrom(eftposAction, _EftposAction);

            if (DebugAction == EftposDebugActions.eAction.ExitBeforeCommit)
            {
                LogAdd("EFTPOS debug action 3003 - 'ExitBeforeCommit'", false);
                MessageBox.Show("EFTPOS debug action 3003 - 'ExitBeforeCommit'");
                Environment.Exit(0);
            }
            LogAdd("DoTransaction: exiting succesful=" + _EftposAction.EftposStatus.ToString(), false);
        }

        /// <summary>
        /// Runs the purchase or refund while PurchaseRefundForm is open; amounts are made positive,
        /// so a cashout of -20.00 and a payment of -30.00 are sent as 20.00 and 30.00.
        /// </summary>
        public override void ExecutePurchaseRefund()
        {
            decimal cashout = Math.Abs(_EftposAction.AmountCashout);
            decimal purchase = Math.Abs(_EftposAction.AmountPayment);

            //An error will occur if the amounts add up to zero.
            if (purchase + cashout == 0)
            {
                // With both amounts zero, it only logs and returns: no API call is made and the
                // form is not closed from here.
                LogAdd(new Exception("A transaction cannot be performed for $0"));
                return; //We dont want to run a transaction of $0
            }

            // Status is set to Running and saved before the terminal call, so a crash during the
            // call leaves a Running record that recovery can pick up.
            _EftposAction.EftposStatus = EftposAction.eStatus.Running;
            _EftposAction.InTransaction = true;
            SaveTransaction();

            SmartConnectResponse.RootObject response = null;

            switch (_EftposAction.ActionToDo)
            {
                case EftposAction.eAction.Action_AdvancePurchase:
                case EftposAction.eAction.Action_AdvancePurchaseCash:
                    response = SmartConnectApi.Purchase(purchase, cashout);
                    break;

                case EftposAction.eAction.Action_AdvanceRefund:
                    response = SmartConnectApi.Refund(purchase);
                    break;

                case EftposAction.eAction.Action_AdvancePurchaseQRScan:
                    response = SmartConnectApi.QRScanPurchase(purchase);
                    break;

                case EftposAction.eAction.Action_AdvancePurchaseQRDisplay:
                    response = SmartConnectApi.QRDisplayPurchase(purchase);
                    break;

                case EftposAction.eAction.Action_AdvanceRefundQR:
                    response = SmartConnectApi.QRRefund(purchase);
                    break;

                default:
                    throw new Exception(string.Format(
                    "{0} is not a valid action type for method DoPurchaseRefund", _EftposAction.ActionToDo));
            }

            // The result is saved again so the persisted record matches the interpreted outcome.
            PurchaseRefundResponse(response);
            SaveTransaction();

            // Succeeded and Running both close the form (Running then leads DoTransaction into
            // recovery); Failed keeps it open and shows the feedback.
            switch (_EftposAction.EftposStatus)
            {
                case EftposAction.eStatus.Succeeded:
                    _PurchaseRefundForm.DialogResult = DialogResult.OK;
                    break;

                case EftposAction.eStatus.Running:
                    _PurchaseRefundForm.DialogResult = DialogResult.OK;
                    break;

                case EftposAction.eStatus.Failed:
                    // BeginInvoke queues UpdatePurchaseRefundForm on the form's UI thread, showing
                    // the feedback and re-enabling the controls.
                    _PurchaseRefundForm.BeginInvoke(new BasicDelegate(UpdatePurchaseRefundForm));
                    break;
            }
        }

        /// <summary>
        /// Shared by the initial call and recovery polling: prints any receipt, then sets
        /// LastPurchaseRefundFeedback and the action's status from the response; Running with
        /// InTransaction true marks an outcome that recovery must still resolve.
        /// </summary>
        private void PurchaseRefundResponse(SmartConnectResponse.RootObject response)
        {
            if (DebugAction == EftposDebugActions.eAction.ExitBeforeReturn)
            {
                LogAdd("EFTPOS debug action 2002 - 'ExitBeforeReturn'", false);
                MessageBox.Show("EFTPOS debug action 2002 - 'ExitBeforeReturn'");
                Environment.Exit(0);
            }

            bool receiptPrintedOk = false;
            // With data null no receipt is printed and receiptPrintedOk stays false, so the
            // print-error suffix is added at the end.
            if (response.data != null)
            {
                receiptPrintedOk = PrintReceiptNow(response.data.Receipt, out string err);
                // The duplicate is printed only when the setting is on and the first copy printed.
                if (receiptPrintedOk && Settings.PrintDuplicateEftposReceipt)
                    receiptPrintedOk = PrintReceiptNow(response.data.Receipt, out err);
            }

            LastPurchaseRefundFeedback = "";
            if (!response.HasError)
            {
                // The first switch only picks feedback text; status for non-Ok results is set in
                // the second switch, and Result_Ok delegates both to ResolveOKResponse.
                switch (response.data.Result)
                {
                    case SmartConnectApi.Result_Ok:
                        ResolveOKResponse(response);
                        break;

                    case SmartConnectApi.Result_Cancelled:
                        LastPurchaseRefundFeedback = "The function was cancelled before it was completed.";
                        break;

                    case SmartConnectApi.Result_Failed:
                        LastPurchaseRefundFeedback = "The function failed.";
                        break;

                    case SmartConnectApi.Result_FailedInterface:
                        LastPurchaseRefundFeedback = "The function failed because of a communications or interface error.";
                        break;

                    case SmartConnectApi.Result_DelayedTransaction:
                        LastPurchaseRefundFeedback = "The function result is still pending as the transaction is taking longer than expected.";
                        break;
                }

                switch (response.data.Result)
                {
                    case SmartConnectApi.Result_Cancelled:
                    case SmartConnectApi.Result_Failed:
                    case SmartConnectApi.Result_FailedInterface:
                        LogAdd(LastPurchaseRefundFeedback, true);

                        // A polled response that is not yet Completed is kept Running so recovery
                        // can try again; a failure on the initial call or a completed poll is
                        // final.
                        if (response.IsPolling && response.transactionStatus != SmartConnectApi.TransactionStatus_Completed)
                        {
                            LogResponse("PurchaseRefundResponse: calling polling url", response);
                            _EftposAction.EftposStatus = EftposAction.eStatus.Running;
                            _EftposAction.InTransaction = true;
                        }
                        else
                        {
                            LogResponse("PurchaseRefundResponse: calling initial transaction", response);
                            _EftposAction.EftposStatus = EftposAction.eStatus.Failed;
                            _EftposAction.InTransaction = false;
                        }
                        break;

                    case SmartConnectApi.Result_DelayedTransaction:

                        if (response.IsPolling)
                            LogResponse("PurchaseRefundResponse: calling polling url", response);
                        else
                            LogResponse("PurchaseRefundResponse: calling initial transaction.", response);

                        _EftposAction.EftposStatus = EftposAction.eStatus.Running;
                        _EftposAction.InTransaction = true;
                        break;
                }
            }
            else
            {
                // An error while polling leaves the outcome unknown, so the action stays Running;
                // an error on the initial call fails it.
                if (response.IsPolling)
                {
                    LastPurchaseRefundFeedback = string.Format("The transaction outcome could not be determined.{0}{1}",
                        Environment.NewLine, response.error);
                    LogResponse("PurchaseRefundResponse: running recovery Indeterminate", response);
                    _EftposAction.EftposStatus = EftposAction.eStatus.Running;
                    _EftposAction.InTransaction = true;
                }
                else
                {
                    LastPurchaseRefundFeedback = string.Format("The transaction failed.{0}{1}", Environment.NewLine, response.error);
                    LogResponse("PurchaseRefundResponse: running purchase/refund Failed", response);
                    _EftposAction.EftposStatus = EftposAction.eStatus.Failed;
                    _EftposAction.InTransaction = false;
                }
            }

            // For example "The function failed." becomes "The function failed. PRINT ERROR.See
            // log.".
            if (!receiptPrintedOk)
                LastPurchaseRefundFeedback += " PRINT ERROR.See log.";
        }

        /// <summary>
        /// Maps the TransactionResult of an Ok response to the action's status, card or QR details
        /// and feedback text; declines, cancels and failures are final, and an unrecognised code
        /// stays Running for recovery.
        /// </summary>
        private void ResolveOKResponse(SmartConnectResponse.RootObject response)
        {
            switch (response.data.TransactionResult)
            {
                case SmartConnectApi.TransResult_OkAccepted:
                    LogAdd(string.Format("ResolveOKResponse OKAccepted for :{0} "
                        , response.data.Function), false);
                    _EftposAction.EftposStatus = EftposAction.eStatus.Succeeded;

                    // Functions not listed here still end Succeeded but get no card type or
                    // provider reference.
                    switch (response.data.Function)
                    {
                        case SmartConnectApi.Function_CardPurchase:
                        case SmartConnectApi.Function_CardCashAdvance:
                        case SmartConnectApi.Function_CardPurchasePlusCash:
                        case SmartConnectApi.Function_CardRefund:
                            _EftposAction.CardType = response.data.CardType;
                            // For example AcquirerRef 123456 is stored as "TRAN:123456", replacing
                            // the reference saved by the reference-received event.
                            _EftposAction.ProviderTxnRef = string.Format("TRAN:{0}"
                                , response.data.AcquirerRef);
                            _EftposAction.EftposStatus = EftposAction.eStatus.Succeeded;
                            break;

                        case SmartConnectApi.Function_QRConsumerPurchase:
                        case SmartConnectApi.Function_QRMerchantPurchase:
                        case SmartConnectApi.Function_QRRefund:
                            string qrType = response.data.QrPaymentProvider;
                            // A blank provider falls back to PaymentType_DefaultQR; QR results use
                            // the response transactionId as the provider reference.
                            if (string.IsNullOrWhiteSpace(response.data.QrPaymentProvider))
                                qrType = SmartConnectApi.PaymentType_DefaultQR;

                            _EftposAction.QRPaymentType = qrType;
                            _EftposAction.ProviderTxnRef = response.transactionId;
                            _EftposAction.EftposStatus = EftposAction.eStatus.Succeeded;
                            break;
                    }
                    break;

                case SmartConnectApi.TransResult_Cancelled:
                    LastPurchaseRefundFeedback = "The transaction was cancelled before it was completed.";
                    LogAdd(LastPurchaseRefundFeedback, true);
                    _EftposAction.EftposStatus = EftposAction.eStatus.Failed;
                    _EftposAction.InTransaction = false;
                    break;

                case SmartConnectApi.TransResult_OkDeclined:
                    LastPurchaseRefundFeedback = "The card was declined by the EFTPOS provider.";
                    LogAdd(LastPurchaseRefundFeedback, true);
                    _EftposAction.EftposStatus = EftposAction.eStatus.Failed;
                    _EftposAction.InTransaction = false;
                    break;

                case SmartConnectApi.TransResult_OkUnavailable:
                    LastPurchaseRefundFeedback = "Problem with the up-stream EFTPOS.Transaction cannot be prcoessed at this time.";
                    LogAdd(LastPurchaseRefundFeedback, true);
                    _EftposAction.EftposStatus = EftposAction.eStatus.Failed;
                    _EftposAction.InTransaction = false;
                    break;

                case SmartConnectApi.TransResult_Failed:
                    LastPurchaseRefundFeedback = "The Transaction failed.";
                    LogAdd(LastPurchaseRefundFeedback, true);
                    _EftposAction.EftposStatus = EftposAction.eStatus.Failed;
                    _EftposAction.InTransaction = false;
                    break;

                case SmartConnectApi.TransResult_FailedInterface:
                    LastPurchaseRefundFeedback = "The Transaction failed because of a communication or interface error.";
                    LogAdd(LastPurchaseRefundFeedback, true);
                    _EftposAction.EftposStatus = EftposAction.eStatus.Failed;
                    _EftposAction.InTransaction = false;
                    break;

                default:
                    LastPurchaseRefundFeedback = "The EFTPOS result returned is unknown and not handled by WelraRix.";
                    LogAdd(LastPurchaseRefundFeedback, true);
                    _EftposAction.EftposStatus = EftposAction.eStatus.Running;
                    _EftposAction.InTransaction = true;
                    break;
            }
        }

        /// <summary>
        /// Reloads the last saved transaction, polls its RecoveryUrl through the same
        /// PurchaseRefundResponse path, saves the result, then queues a recovery form refresh
        /// carrying a message chosen by the result code.
        /// </summary>
        public override void ExecuteRecovery(bool runInitialiseNow = false)
        {
            LoadLastTransaction();
            string resultCode = "";

            LogAdd("Beginning GetTransResult", false);
            // No saved URL means the reference never arrived or was not saved, so no poll is made
            // and the Unknown message is shown.
            if (string.IsNullOrWhiteSpace(_EftposAction.RecoveryUrl))
                resultCode = SmartConnectApi.Result_Unknown;
            else
            {
                SmartConnectResponse.RootObject response = SmartConnectApi.GetTransResult(
                    _EftposAction.RecoveryUrl);
                PurchaseRefundResponse(response);

                // The null-conditional reads give a null code when data is missing, which falls to
                // the default message.
                resultCode = response?.data?.Result;
                SaveTransaction();
            }

            string userMessage = "";
            switch (resultCode)
            {
                case SmartConnectApi.Result_Ok:
                    // Result_Ok covers both approvals and declines, so the feedback set by
                    // ResolveOKResponse is shown; it is empty on approval.
                    _EftposAction.Message = LastPurchaseRefundFeedback;
                    _RecoverTransactionForm.BeginInvoke(new BasicDelegate(UpdateRecoverTransactionForm));
                    break;

                case SmartConnectApi.Result_DelayedTransaction:
                    userMessage = string.Format("The transaction is taking longer than expected to complete, so the outcome is not known at this time.Check all your EFTPOS connections and try again.");
                    _EftposAction.Message = userMessage;
                    _RecoverTransactionForm.BeginInvoke(new BasicDelegate(UpdateRecoverTransactionForm));
                    break;

                case SmartConnectApi.Result_Unknown:
                    userMessage = "The transaction reference was not saved before failure.The outcome of the transaction cannot be determined by Ibis.You will need to fail this transaction and complete the sale manually.";
                    _EftposAction.Message = userMessage;
                    _RecoverTransactionForm.BeginInvoke(new BasicDelegate(UpdateRecoverTransactionForm));
                    break;

                // Also taken for Cancelled, Failed and FailedInterface results and for an errored
                // poll with no Result.
                default:
                    userMessage = string.Format("There were problems communicating with the EFTPOS hardware{0}"
                    + "See the Ibis eftpos log '{1}' for more details.{0}Check all your EFTPOS connections and try again."
                    , Environment.NewLine, LogFileName);
                    _EftposAction.Message = userMessage;
                    _RecoverTransactionForm.BeginInvoke(new BasicDelegate(UpdateRecoverTransactionForm));
                    break;
            }
        }

        /// <summary>
        /// Used only for simple actions: a missing data block or a print failure fails the action,
        /// puts the error text in Message and closes the form.
        /// </summary>
        private void SimpleActionPrintReceipt(SmartConnectResponse.RootObject response)
        {
            bool receiptPrintedOk;
            string err;

            if (response.data == null)
            {
                err = response.error;
                receiptPrintedOk = false;
            }
            else
                receiptPrintedOk = PrintReceiptNow(response.data.Receipt, out err);

            if (!receiptPrintedOk)
            {
                _EftposAction.Message = err;
                _EftposAction.EftposStatus = EftposAction.eStatus.Failed;
                _SimpleActionForm.DialogResult = DialogResult.OK;
                return;
            }
        }

        /// <summary>
        /// Returns true when the receipt printed or was empty or whitespace, which counts as
        /// nothing to print; otherwise false with a message for the operator.
        /// </summary>
        private bool PrintReceiptNow(string receiptText, out string err)
        {
            err = "";
            if (string.IsNullOrWhiteSpace(receiptText))
                return true;

            try
            {
                // Converts line feeds for printing and adds two blank lines, so "A\nB" becomes
                // "A\r\nB\r\n\r\n".
                receiptText = receiptText.Replace("\n", "\r\n") + "\r\n\r\n";
                // The signature flag is set from the text on every printed receipt, so a later
                // receipt overwrites it.
                _EftposAction.IsSignedReceipt = receiptText.Contains("WITH SIG");

                PrintReceipt(receiptText);
                return true;
            }
            catch (Exception ex)
            {
                // The operator message only points to the log; the printer name and base exception
                // text are logged.
                err = string.Format("An unexpected error occured when printing a receipt.{0}"
                    + "See the Ibis eftpos log '{1}' for more details."
                    , Environment.NewLine, LogFileName);
                LogAdd(string.Format("Error printing from PrintReceiptNow : '{0}'{1}{2}",
                        Settings.ReceiptPrinterName, Environment.NewLine
                        , ex.GetBaseException().Message), true);
                return false;
            }
        }

        /// <summary>
        /// Shows the failure on the still-open purchase/refund form; called through BeginInvoke
        /// from ExecutePurchaseRefund.
        /// </summary>
        private void UpdatePurchaseRefundForm()
        {
            _PurchaseRefundForm.ConfigureResetTimer();
            _PurchaseRefundForm.FeedbackText = LastPurchaseRefundFeedback;
            _PurchaseRefundForm.ControlsEnabled = true;
        }

        private void UpdateRecoverTransactionForm()
        {
            _RecoverTransactionForm.UpdateDisplay(_EftposAction);
        }

        /// <summary>
        /// A reset does not end the transaction: it is treated as unresolved and sent through the
        /// recovery screen.
        /// </summary>
        public override void CancelPurchaseRefund()
        {
            LogAdd("CancelPurchaseRefund: Reset clicked by user", true);
            _EftposAction.EftposStatus = EftposAction.eStatus.Running;
            RecoverTransaction();
        }
        public override void CancelSimpleAction()
        {
            LogAdd("CancelSimpleAction: Cancelled by user", true);
            _SimpleActionForm.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Shows the recovery screen modally, then clears the field so later status events are no
        /// longer routed to it.
        /// </summary>
        public override void RecoverTransaction()
        {
            _EftposAction.EftposStatus = EftposAction.eStatus.Running;

            _RecoverTransactionForm = new RecoverTransactionForm(this, _EftposAction, false);
            var screenRes = _RecoverTransactionForm.ShowDialog();
            _RecoverTransactionForm.Dispose();
            _RecoverTransactionForm = null;

            // Any result except Abort also closes the purchase/refund form if one is still
            // referenced; Abort leaves it as it is.
            if (screenRes != DialogResult.Abort)
            {
                if (_PurchaseRefundForm != null)
                    _PurchaseRefundForm.DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Logs the call, then returns the API's pairing result and error message unchanged.
        /// </summary>
        public bool PairTerminal(string pairingCode, out string errMsg)
        {
            LogAdd("Calling PairTerminal", false);
            return SmartConnectApi.PairTerminal(pairingCode, out errMsg);
        }
    }
}
