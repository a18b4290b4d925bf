// A stand-in for the SmartConnect cloud service and the payment terminal it drives, neither of which
// can be had here. It serves on loopback only what SmartConnectApi calls: pairing, transactions and
// their polling URLs, computing each answer from the requests it has had.
// Start: mono SmartConnectServer.exe PREFIX [PAIRING_CODE] [PENDING_POLLS] [OUTCOME]
//   PREFIX        for example http://127.0.0.1:5080/
//   PAIRING_CODE  the code the terminal shows (default 123456)
//   PENDING_POLLS polls answered PENDING before the outcome (default 1)
//   OUTCOME       OK-ACCEPTED (default), OK-DECLINED, OK-UNAVAILABLE, CANCELLED, FAILED,
//                 FAILED-INTERFACE or DELAYED-TRANSACTION (delayed once, then accepted)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace SmartConnectServer
{
    class Program
    {
        const string Merchant = "STAND-IN MERCHANT";
        const string TerminalRef = "ST000001";
        const string Delayed = "DELAYED-TRANSACTION";

        class Transaction
        {
            public string Id, Function, TimeStamp;
            public decimal Total, Cash;
            public int Polls;
            public Dictionary<string, object> Data;
        }

        static string Prefix, PairingCode, Outcome;
        static int PendingPolls;
        static readonly HashSet<string> PairedRegisters = new HashSet<string>();
        static readonly Dictionary<string, Transaction> Transactions = new Dictionary<string, Transaction>();
        static int SalesCount, RefundsCount;
        static decimal SalesTotal, RefundsTotal;
        static string LastReceipt;

        static void Main(string[] args)
        {
            Prefix = args[0];
            PairingCode = args.Length > 1 ? args[1] : "123456";
            PendingPolls = args.Length > 2 ? int.Parse(args[2]) : 1;
            Outcome = args.Length > 3 ? args[3] : "OK-ACCEPTED";

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(Prefix);
            listener.Start();
            Console.WriteLine($"SmartConnect stand-in on {Prefix}: pairing code {PairingCode}, {PendingPolls} pending polls, outcome {Outcome}");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                string path = request.Url.AbsolutePath;
                var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                Console.WriteLine($"{request.HttpMethod} {path} {form}");

                string answer;
                if (request.HttpMethod == "PUT" && path.StartsWith("/POS/Pairing/"))
                    answer = Pair(path.Substring("/POS/Pairing/".Length), form["POSRegisterID"]);
                else if (request.HttpMethod == "POST" && path == "/POS/Transaction")
                    answer = Json(Start(form));
                else if (request.HttpMethod == "GET" && path.StartsWith("/POS/Transaction/"))
                    answer = Json(Poll(path.Substring("/POS/Transaction/".Length)));
                else
                    answer = Json(Error($"{request.HttpMethod} {path} is not served"));

                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static string Json(object value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }

        static Dictionary<string, object> Error(string message)
        {
            return new Dictionary<string, object> { { "error", message } };
        }

        static string Pair(string code, string registerId)
        {
            if (code != PairingCode)
                return "{\"error:\":\"The pairing code " + code + " is not the one the terminal shows\"}";
            PairedRegisters.Add(registerId);
            return Json(new Dictionary<string, object> { { "result", $"{registerId} paired with terminal {TerminalRef}" } });
        }

        static Dictionary<string, object> Start(System.Collections.Specialized.NameValueCollection form)
        {
            if (!PairedRegisters.Contains(form["POSRegisterID"] ?? ""))
                return Error($"The POS register {form["POSRegisterID"]} is not paired with a terminal");

            Transaction transaction = new Transaction
            {
                Id = (Transactions.Count + 1).ToString("D8"),
                Function = form["TransactionType"],
                TimeStamp = DateTime.Now.ToString("s"),
                Total = Cents(form["AmountTotal"]),
                Cash = Cents(form["AmountCash"])
            };
            Transactions[transaction.Id] = transaction;
            return Envelope(transaction, "PENDING", new Dictionary<string, object>
            {
                { "Function", transaction.Function },
                { "PollingUrl", $"{Prefix.TrimEnd('/')}/POS/Transaction/{transaction.Id}" }
            });
        }

        static decimal Cents(string amount)
        {
            return amount == null ? 0 : decimal.Parse(amount, CultureInfo.InvariantCulture) / 100;
        }

        static Dictionary<string, object> Envelope(Transaction transaction, string status, Dictionary<string, object> data)
        {
            return new Dictionary<string, object>
            {
                { "transactionId", transaction.Id },
                { "transactionTimeStamp", transaction.TimeStamp },
                { "merchantId", Merchant },
                { "deviceId", TerminalRef },
                { "transactionStatus", status },
                { "data", data }
            };
        }

        static Dictionary<string, object> Poll(string id)
        {
            if (!Transactions.TryGetValue(id, out Transaction transaction))
                return Error($"There is no transaction {id}");
            // A fixed count of polls from the command line is answered PENDING here, whereas a
            // real terminal stays pending until the cardholder finishes.
            if (transaction.Polls++ < PendingPolls)
                return Envelope(transaction, "PENDING", new Dictionary<string, object> { { "Function", transaction.Function } });

            // The outcome is decided once; a delayed one is accepted when it is asked for again.
            if (transaction.Data == null)
                transaction.Data = Complete(transaction, Outcome);
            else if ((string)transaction.Data["Result"] == Delayed)
                transaction.Data = Complete(transaction, "OK-ACCEPTED");
            return Envelope(transaction, "COMPLETED", transaction.Data);
        }

        static Dictionary<string, object> Complete(Transaction transaction, string outcome)
        {
            bool isOk = outcome.StartsWith("OK-");
            bool accepted = outcome == "OK-ACCEPTED";
            bool isCard = transaction.Function.StartsWith("Card.");
            bool isRefund = transaction.Function.EndsWith("Refund");
            var data = new Dictionary<string, object>
            {
                { "Function", transaction.Function },
                { "Result", isOk ? "OK" : outcome },
                { "TransactionResult", outcome == Delayed ? "OK-DELAYED" : outcome },
                { "AmountTotal", (transaction.Total * 100).ToString("0.##", CultureInfo.InvariantCulture) },
                { "RequestId", Guid.NewGuid().ToString() },
                { "Timestamp", DateTime.Now.ToString("s") },
                { "Merchant", Merchant },
                { "TerminalRef", TerminalRef }
            };

            StringBuilder receipt = new StringBuilder($"{Merchant}\nTERMINAL {TerminalRef}\n{transaction.Function}\n");
            switch (transaction.Function)
            {
                case "Acquirer.Logon":
                    receipt.Append(accepted ? "LOGON OK\n" : "");
                    break;
                case "Acquirer.Settlement.Inquiry":
                case "Acquirer.Settlement.Cutover":
                    receipt.Append($"SALES   {SalesCount} {SalesTotal:0.00}\nREFUNDS {RefundsCount} {RefundsTotal:0.00}\n"
                        + $"NET     {SalesTotal - RefundsTotal:0.00}\n");
                    if (accepted && transaction.Function == "Acquirer.Settlement.Cutover")
                    {
                        SalesCount = RefundsCount = 0;
                        SalesTotal = RefundsTotal = 0;
                        receipt.Append("NEW SETTLEMENT PERIOD STARTED\n");
                    }
                    break;
                case "Journal.ReprintReceipt":
                    data["Receipt"] = LastReceipt ?? receipt + "NO TRANSACTION TO REPRINT\n";
                    return data;
                default:
                    if (transaction.Cash > 0)
                        receipt.Append($"PURCHASE ${transaction.Total - transaction.Cash:0.00}\nCASH     ${transaction.Cash:0.00}\n");
                    receipt.Append($"TOTAL    ${transaction.Total:0.00}\n");
                    if (isCard)
                    {
                        // Every card transaction here reports the same VISA card, masked number
                        // and CREDIT account, whereas a real terminal reports the card that was
                        // presented.
                        data["CardType"] = "VISA";
                        data["CardPan"] = "************4242";
                        data["AcquirerRef"] = TerminalRef + transaction.Id;
                        data["AuthId"] = transaction.Id.Substring(2);
                        data["AccountType"] = "CREDIT";
                        receipt.Append($"VISA ************4242 CREDIT\nAUTH {data["AuthId"]}\n");
                    }
                    else if (transaction.Function == "QR.Consumer.Purchase")
                    {
                        // Only a code scanned from the consumer's wallet names its provider.
                        data["QrPaymentProvider"] = "Alipay";
                    }
                    else
                    {
                        data["QrPaymentProvider"] = "";
                    }
                    if (accepted)
                    {
                        if (isRefund) { RefundsCount++; RefundsTotal += transaction.Total; }
                        else { SalesCount++; SalesTotal += transaction.Total; }
                    }
                    break;
            }
            // A card refund is signed for by the customer.
            receipt.Append(outcome + (accepted && isCard && isRefund ? " WITH SIG\nSIGNATURE ____________\n" : "\n"));
            data["Receipt"] = receipt.ToString();
            if (isCard || transaction.Function.StartsWith("QR."))
                LastReceipt = data["Receipt"].ToString();
            return data;
        }
    }
}
