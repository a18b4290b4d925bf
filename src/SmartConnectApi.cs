/*
 * Drives a payment terminal through a REST service. Each operation method builds a transaction
 * carrying register identity from the constructor values and sends it with RestSharp. For
 * transactions it then polls the returned polling URL until the status is no longer pending.
 * Execute turns every HTTP reply into a non-null RootObject with an error text instead of
 * throwing, and the operation methods also turn exceptions into RootObject errors, so callers
 * inspect error rather than catch. Progress and diagnostics go out through three events raised on
 * the calling thread, which stays blocked for the whole polling phase.
 */
using static WelraRix.Eftpos.SmartConnect.SmartConnectResponse;
using RestSharp;
using System;
using System.Diagnostics;
using System.Threading;

namespace WelraRix.Eftpos.SmartConnect
{
    public class SmartConnectApi
    {
        /// <summary>
        /// TransactionType values sent to the service; Purchase, Refund, the QR methods and the
        /// simple actions each pick one of these.
        /// </summary>
        public const String Function_TerminalGetStatus = "Terminal.GetStatus";
        public const String Function_AcquirerLogon = "Acquirer.Logon";
        public const String Function_AcquirerSettlementInquiry = "Acquirer.Settlement.Inquiry";
        public const String Function_AcquirerSettlementCutover = "Acquirer.Settlement.Cutover";
        public const String Function_JournalReprintReceipt = "Journal.ReprintReceipt";
        public const String Function_CardPurchase = "Card.Purchase";
        public const String Function_CardCashAdvance = "Card.CashAdvance";
        public const String Function_CardPurchasePlusCash = "Card.PurchasePlusCash";
        public const String Function_CardRefund = "Card.Refund";
        public const String Function_QRConsumerPurchase = "QR.Consumer.Purchase";
        public const String Function_QRMerchantPurchase = "QR.Merchant.Purchase";
        public const String Function_QRRefund = "QR.Refund";

        public const String TransResult_OkAccepted = "OK-ACCEPTED";
        public const String TransResult_OkDeclined = "OK-DECLINED";
        public const String TransResult_OkUnavailable = "OK-UNAVAILABLE";
        public const String TransResult_OkDelayed = "OK-DELAYED";
        public const String TransResult_Cancelled = "CANCELLED";
        public const String TransResult_Failed = "FAILED";
        public const String TransResult_FailedInterface = "FAILED-INTERFACE";

        public const String Result_Ok = "OK";
        public const String Result_Cancelled = "CANCELLED";
        public const String Result_Failed = "FAILED";
        public const String Result_FailedInterface = "FAILED-INTERFACE";
        public const String Result_DelayedTransaction = "DELAYED-TRANSACTION";
        public const String Result_Unknown = "UNKNOWN";
        /// <summary>
        /// transactionStatus values: PENDING keeps the polling loop running, and COMPLETED makes
        /// Execute log the raw response body.
        /// </summary>
        public const String TransactionStatus_Completed = "COMPLETED";
        public const String TransactionStatus_Pending = "PENDING";

        public const String PaymentType_DefaultQR = "qrpayment";

        /// <summary>
        /// Raised before polling starts, so the caller can keep the transaction id and polling URL
        /// for a later GetTransResult call.
        /// </summary>
        protected virtual void OnTransactionRefReceived(String transactionRef, String pollingUrl)
        {
            TransactionRefReceivedArgs e = new TransactionRefReceivedArgs(transactionRef, pollingUrl);
            TransactionRefReceivedEvent?.Invoke(this, e);
        }

        protected virtual void OnLog(String text)
        {
            TextEventArgs e = new TextEventArgs(text, false);
            LogEvent?.Invoke(this, e);
        }

        /// <summary>
        /// isRecovery is true only for updates from timed polling, which GetTransResult uses;
        /// polling that follows a new transaction passes false.
        /// </summary>
        protected virtual void OnStatusUpdate(String text, Boolean isRecovery)
        {
            TextEventArgs e = new TextEventArgs(text, isRecovery);
            StatusUpdateEvent?.Invoke(this, e);
        }


        public event EventHandler<TransactionRefReceivedArgs> TransactionRefReceivedEvent;
        public event EventHandler<TextEventArgs> LogEvent;
        public event EventHandler<TextEventArgs> StatusUpdateEvent;


        private String BaseUrl { get; set; }
        private String TillName { get; set; }
        private String IbisSystemCode { get; set; }
        /// <summary>
        /// Upper bound for timed polling, in seconds; it is compared with elapsed time only when
        /// polling runs with useTimeout.
        /// </summary>
        private int MaxWaitPollSeconds { get; set; }

        public SmartConnectApi(String baseUrl, String tillName, String ibisSystemCode, int maxWaitPollSeconds)
        {
            BaseUrl = baseUrl;
            TillName = tillName;
            IbisSystemCode = ibisSystemCode;
            MaxWaitPollSeconds = maxWaitPollSeconds;
        }

        /// <summary>
        /// Accepts only absolute http or https URLs; a null or relative BaseUrl fails TryCreate and
        /// gives false.
        /// </summary>
        public bool IsValidBaseUrl()
        {
            if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out Uri uriResult))
            {
                return false;
            }
            else
            {
                return uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps;
            }
        }

        /// <summary>
        /// Builds a new RestClient for each call and always returns a response with non-null Data,
        /// folding transport failures and unparsed bodies into Data.error, so callers check an
        /// error string rather than catch.
        /// </summary>
        private IRestResponse<RootObject> Execute(RestRequest request, String url, Boolean isPolling)
        {
            var client = new RestClient();
            client.BaseUrl = new Uri(url);
            OnLog($"Calling  {url}");
            IRestResponse<RootObject> response = client.Execute<RootObject>(request);
            
            // Deserialisation produced nothing, for example from an empty body or a timeout, so a
            // placeholder object carries the status text.
            if (response.Data == null)
            {
                response.Data = new RootObject();
                response.Data.error =$"An unexpected problem occurred.Response : {response.ResponseStatus}. Status: {response.StatusDescription} ";
            }

            // A transport or deserialisation exception replaces any earlier message with the
            // message of its innermost exception.
            if (response.ErrorException != null)
            {
                response.Data.error = $"An unexpected error occurred : {response.ErrorException.GetBaseException().Message}";
            }

            if (response.Data.transactionStatus == TransactionStatus_Completed)
            {
                OnLog($"{TransactionStatus_Completed} response : {response.Content}");
            }

            // When no error is set yet but the body filled neither data.Function nor result, the
            // raw content is read as an error message.
            if (!response.Data.HasError && response.Data.data.Function == null && response.Data.result == null)
            {                
                response.Content = response.Content.Replace("\"", "'"); //Handle error with single quotes instead of double quotes
                // Example: the body {'error:':'Bad code'} loses its prefix, closing brace and
                // quotes, which leaves the error text Bad code.
                if (response.Content.StartsWith("{'error:':'"))
                {
                    response.Data.error = response.Content.Replace("{'error:':'", "").Replace("}", "").Replace("'", "");
                }
                else
                {
                    response.Data.error = $"An unexpected problem occurred.Response : {response.ResponseStatus},Status: {response.StatusDescription} ";
                }
            }
            // Marks whether this reply came from the polling GET, so callers can tell failures on
            // initiation from failures while polling.
            response.Data.IsPolling = isPolling;          

            return response;
        }

        /// <summary>
        /// Throws when BaseUrl is invalid; every caller wraps this call in a try and turns the
        /// exception into an error RootObject.
        /// </summary>
        private SmartConnectTransaction CreateBaseTransaction()
        {
            if (!IsValidBaseUrl())
            {
                throw new Exception($"The url for SmartConnect has not been set or appears to be invalid.{Environment.NewLine}This must be fixed before you can use SmartConnect Eftpos.");
            }

            // The register id joins a fixed prefix, IbisSystemCode and TillName, so each till of a
            // system pairs and transacts under its own id.
            return new SmartConnectTransaction
            {
                POSRegisterID = $"CONTOSO_{IbisSystemCode}_{TillName}",
                POSVendorName = "Contoso Systems",
                POSBusinessName = IbisSystemCode,
            };
        }

        private RootObject ExecutePairing(SmartConnectTransaction transaction, String pairingCode)
        {
            // Resolving an absolute path drops any path already in BaseUrl and keeps only its
            // scheme, host and port.
            String url = new Uri(new Uri(BaseUrl), $"/POS/Pairing/{pairingCode}").ToString();
            return ExecuteRequest(transaction, Method.PUT, url).Data;
        }

        private RootObject ExecuteTransaction(SmartConnectTransaction transaction)
        {
            String url = new Uri(new Uri(BaseUrl), "/POS/Transaction").ToString();
            return ExecuteRequest(transaction, Method.POST, url).Data;
        }

        /// <summary>
        /// Polling requests send no parameters and mark their result as polling.
        /// </summary>
        private RootObject ExecuteGet(String url)
        {
            RestRequest request = new RestRequest(Method.GET);
            return Execute(request, url, true).Data;
        }
        
        /// <summary>
        /// Always adds the four identity fields and adds the optional fields only when they are
        /// set.
        /// </summary>
        private IRestResponse<RootObject> ExecuteRequest(SmartConnectTransaction transaction, Method method, String url)
        {
            int dollarsToCents = 100;

            RestRequest request = new RestRequest(method);
            request.AddParameter("POSRegisterID", transaction.POSRegisterID);
            request.AddParameter("POSBusinessName", transaction.POSBusinessName);
            request.AddParameter("POSVendorName", transaction.POSVendorName);
            request.AddParameter("TransactionMode", transaction.TransactionMode);

            if (!String.IsNullOrWhiteSpace(transaction.TransactionType))
            {
                request.AddParameter("TransactionType", transaction.TransactionType);
            }
            if (!String.IsNullOrWhiteSpace(transaction.POSRegisterName))
            {
                request.AddParameter("POSRegisterName", transaction.POSRegisterName);
            }
            if (transaction.Date.HasValue)
            {
                // The date is sent as eight digits: year, month and day.
                request.AddParameter("Date", transaction.Date?.ToString("yyyyMMdd"));
            }

            // Amounts are held in dollars and sent in cents without trailing zeros, so 12.34
            // becomes 1234 and 0.5 becomes 50.
            if (transaction.AmountTotal.HasValue)
            {
                // Must change dollars to cents.
                request.AddParameter("AmountTotal", string.Format("{0:0.##}", transaction.AmountTotal * dollarsToCents));
            }

            if (transaction.AmountCash.HasValue)
            {
                // Must change dollars to cents.
                request.AddParameter("AmountCash", string.Format("{0:0.##}", transaction.AmountCash * dollarsToCents));
            }

            return Execute(request, url, false);
        }

        /// <summary>
        /// Sends the pairing code with the register name. Success means the service returned no
        /// error text. Any exception, including an invalid BaseUrl, becomes errMsg.
        /// </summary>
        public bool PairTerminal(string pairingCode, out String errMsg)
        {
            try
            {
                SmartConnectTransaction transaction = CreateBaseTransaction();
                transaction.POSRegisterName = TillName;
                RootObject rootObject = ExecutePairing(transaction, pairingCode);
                errMsg = rootObject.error;
            }
            catch (Exception ex)
            {
                errMsg = CreateErrorResponse(ex, false).error;
            }

            return String.IsNullOrWhiteSpace(errMsg);
        }

        public RootObject Logon()
        {
            return ExecuteSimpleAction(Function_AcquirerLogon);
        }

        public RootObject SettlementEnquiry()
        {
            return ExecuteSimpleAction(Function_AcquirerSettlementInquiry);
        }

        public RootObject SettlementCutover()
        {
            return ExecuteSimpleAction(Function_AcquirerSettlementCutover);
        }

        public RootObject ReprintReceipt()
        {
            return ExecuteSimpleAction(Function_JournalReprintReceipt);
        }
        
        /// <summary>
        /// Simple actions send no amount and do not raise TransactionRefReceivedEvent, but they
        /// still block while their outcome is polled.
        /// </summary>
        private RootObject ExecuteSimpleAction( String transactionType)
        {
            try
            {
                SmartConnectTransaction baseTransaction = CreateBaseTransaction();
                baseTransaction.TransactionType = transactionType;
                return InitiateTransaction(baseTransaction, false);
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, false);
            }
        }

        /// <summary>
        /// BaseUrl is appended so that a configuration problem appears in the error text.
        /// </summary>
        private RootObject CreateErrorResponse( Exception ex, Boolean isPolling )
        {
            RootObject errorResponse = new RootObject
            {
                error = $"{ex.GetBaseException().Message}{Environment.NewLine}BaseUrl: {BaseUrl}",
                IsPolling = isPolling
            };

            return errorResponse;
        }

        /// <summary>
        /// Resumes the outcome check for a known polling URL with the MaxWaitPollSeconds limit, so
        /// unlike polling after a new transaction it cannot block indefinitely.
        /// </summary>
        public RootObject GetTransResult(String pollingUrl)
        {
            try
            {
                return PollForTransactionResponse(pollingUrl, true);
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, true);
            }
        }

        /// <summary>
        /// Refunds raise TransactionRefReceivedEvent before polling, like purchases.
        /// </summary>
        public RootObject Refund(Decimal refundAmount)
        {
            try
            {
                SmartConnectTransaction baseTransaction = CreateBaseTransaction();
                baseTransaction.TransactionType = Function_CardRefund;
                baseTransaction.AmountTotal = refundAmount;
                return InitiateTransaction(baseTransaction, true);
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, false);
            }
        }

        public RootObject QRScanPurchase(Decimal purchaseAmount)
        {
            return QRPurchaseRefund(purchaseAmount, Function_QRConsumerPurchase);
        }

        public RootObject QRDisplayPurchase(Decimal purchaseAmount)
        {
            return QRPurchaseRefund(purchaseAmount, Function_QRMerchantPurchase);
        }

        public RootObject QRRefund(Decimal refundAmount)
        {
            return QRPurchaseRefund(refundAmount, Function_QRRefund);
        }

        private RootObject QRPurchaseRefund(Decimal amount, String function)
        {
            try
            {
                SmartConnectTransaction baseTransaction = CreateBaseTransaction();
                baseTransaction.TransactionType = function;
                baseTransaction.AmountTotal = amount;
                return InitiateTransaction(baseTransaction, true);
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, false);
            }
        }

        public RootObject Purchase(Decimal purchaseAmount, Decimal cashoutAmount)
        {
            try
            {
                SmartConnectTransaction baseTransaction = CreateBaseTransaction();

                baseTransaction.TransactionType = Function_CardPurchase;
                baseTransaction.AmountTotal = purchaseAmount;

                // The cash amount picks the function. Purchase 0 with cash 20 gives CashAdvance
                // with total 20. Purchase 50 with cash 20 gives PurchasePlusCash with total 70 and
                // AmountCash 20. Cash 0 leaves a plain Purchase of 50.
                if (cashoutAmount > 0)
                {
                    if (purchaseAmount == 0)
                    {
                        baseTransaction.TransactionType = Function_CardCashAdvance;
                    }
                    else
                    {
                        baseTransaction.TransactionType = Function_CardPurchasePlusCash;
                        baseTransaction.AmountCash = cashoutAmount;
                    }

                    // AmountTotal always includes the cash part, so the service receives the full
                    // amount charged.
                    baseTransaction.AmountTotal += cashoutAmount;
                }

                return InitiateTransaction(baseTransaction, true);
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, false);
            }
        }

        /// <summary>
        /// Repeats the GET every two seconds while the status is PENDING and no error came back,
        /// then returns the last response; without useTimeout there is no time limit.
        /// </summary>
        private RootObject PollForTransactionResponse(String pollingUrl, bool useTimeout)
        {
            Stopwatch timeoutCheck = Stopwatch.StartNew();
            Boolean isPolling = true;
            int pollingUpdateIndicatorIndex = 0;

            //Default response object if no response found
            RootObject responseObject = null;

            while (isPolling)
            {
                OnLog("In polling loop.Calling ExecuteGet");
                responseObject = ExecuteGet(pollingUrl);
                responseObject.IsPolling = true;

                // Any status other than PENDING, including a missing one, ends the loop.
                isPolling = (responseObject.transactionStatus == TransactionStatus_Pending);

                if (responseObject.HasError)
                {
                    OnLog("Error found in response. Stopping polling loop");
                    isPolling = false;
                }

                //Stop polling if we're told to by the calling method or if we have timed out
                if (isPolling && useTimeout)
                {
                    // The limit is checked only after a poll, so the total time can pass it by up
                    // to one sleep and one request.
                    if (timeoutCheck.Elapsed.TotalSeconds > MaxWaitPollSeconds)
                    {
                        OnLog($"Max Wait on polling of {MaxWaitPollSeconds} seconds reached. Stopping polling loop.");
                        isPolling = false;
                    }
                }

                if (isPolling)
                {
                    if (useTimeout)
                    {
                        // Example: with a limit of 60 and 45.7 seconds elapsed, the cast truncates
                        // to 45 and 15 seconds are reported; the clamp stops the count from going
                        // below zero.
                        int secondsRemaining = MaxWaitPollSeconds - (int)timeoutCheck.Elapsed.TotalSeconds;
                        if (secondsRemaining < 0)
                        {
                            secondsRemaining = 0;
                        }
                        OnStatusUpdate($"The transaction is still in progress with an unknown outcome.{Environment.NewLine}Transaction outcome check will stop in {secondsRemaining} seconds.", true);
                    }
                    else
                    {
                        // Counts from 1 to 10 and then wraps to 0, so the update shows zero to ten
                        // trailing dots as an activity indicator.
                        pollingUpdateIndicatorIndex++;
                        if (pollingUpdateIndicatorIndex > 10)
                        {
                            //reset
                            pollingUpdateIndicatorIndex = 0;
                        }

                        OnStatusUpdate("The transaction is still in progress with an unknown outcome." + new string('.', pollingUpdateIndicatorIndex), false);
                    }


                    OnLog("In polling loop.Outcome still pending.Sleeping thread for 2 seconds.");
                    // Blocks the calling thread, and every event raised in this loop runs on that
                    // same thread.
                    Thread.Sleep(2000);
                }
            }

            return responseObject;
        }

        /// <summary>
        /// Two phases with separate error handling: failures while posting yield IsPolling false,
        /// and failures after the post, while raising the event or polling, yield IsPolling true.
        /// </summary>
        private RootObject InitiateTransaction(SmartConnectTransaction transaction, Boolean raiseTransactionRef)
        {
            RootObject response = null;
            try
            {

                OnStatusUpdate("Initiating transaction. Please Wait...", false);
                response = ExecuteTransaction(transaction);

                // An error on the first post returns at once, so no event is raised and nothing is
                // polled.
                if (response.HasError)
                {
                    return response;
                }
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, false);
            }
            
            try
            {
                if (raiseTransactionRef)
                {
                    OnTransactionRefReceived(response.transactionId, response.data.PollingUrl);
                }
                // Polling here has no time limit and ends only on a status other than pending or
                // on an error.
                return PollForTransactionResponse(response.data.PollingUrl, false);
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, true);
            }
        }
    }
}
