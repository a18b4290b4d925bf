using System;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.SmartConnect;

namespace Example
{
    /// <summary>
    /// Does the point-of-sale program's part: builds the settings and the controller, then runs one
    /// command and prints what comes back.
    /// Usage: Example.exe BASE_URL PRINTER_FILE COMMAND [PAYMENT [CASHOUT]]
    ///        [--till NAME] [--system CODE] [--duplicate] [--debug ExitBeforeRefSet|ExitBeforeReturn|ExitBeforeCommit] [--timeout SECONDS]
    /// COMMAND is pair CODE, recover, or an action such as Action_AdvancePurchase.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string Option(string name, string fallback)
            {
                int index = Array.IndexOf(args, name);
                return index < 0 ? fallback : (index + 1 < args.Length && !args[index + 1].StartsWith("--") ? args[index + 1] : "");
            }

            SettingsObj settings = new SettingsObj
            {
                TillName = Option("--till", "Till1"),
                ReceiptPrinterName = args[1],
                PrintDuplicateEftposReceipt = Option("--duplicate", null) != null
            };
            using (SmartConnectController controller = new SmartConnectController(settings, args[0], Option("--system", "POS01")
                , int.Parse(Option("--timeout", "30"))))
            {
                controller.DebugAction = (EftposDebugActions.eAction)Enum.Parse(typeof(EftposDebugActions.eAction), Option("--debug", "None"));
                Console.WriteLine($"{controller.VersionInfo}, log {controller.LogFileName}");

                if (args[2] == "pair")
                {
                    bool paired = controller.PairTerminal(args[3], out string errMsg);
                    Console.WriteLine($"Paired: {paired} {errMsg}");
                    return paired ? 0 : 1;
                }

                EftposAction action = new EftposAction();
                if (args[2] == "recover")
                {
                    controller.RecoverTransaction();
                    // The controller keeps the recovered outcome in the saved last transaction.
                    if (File.Exists(controller.LastTransactionPath))
                        using (StreamReader reader = new StreamReader(controller.LastTransactionPath))
                        {
                            action = (EftposAction)new XmlSerializer(typeof(EftposAction)).Deserialize(reader);
                        }
                    // The message of an outcome that could not be looked up is not saved.
                    action.Message = controller.LastMessage;
                }
                else
                {
                    action.ActionToDo = (EftposAction.eAction)Enum.Parse(typeof(EftposAction.eAction), args[2]);
                    action.AmountPayment = args.Length > 3 && !args[3].StartsWith("--") ? decimal.Parse(args[3], CultureInfo.InvariantCulture) : 0;
                    action.AmountCashout = args.Length > 4 && !args[4].StartsWith("--") ? decimal.Parse(args[4], CultureInfo.InvariantCulture) : 0;
                    controller.DoTransaction(action);
                }

                Console.WriteLine($"EftposStatus: {action.EftposStatus}{Environment.NewLine}Message: {action.Message}"
                    + $"{Environment.NewLine}ProviderTxnRef: {action.ProviderTxnRef}{Environment.NewLine}CardType: {action.CardType}"
                    + $"{Environment.NewLine}QRPaymentType: {action.QRPaymentType}{Environment.NewLine}IsSignedReceipt: {action.IsSignedReceipt}"
                    + $"{Environment.NewLine}InTransaction: {action.InTransaction}");
                return action.EftposStatus == EftposAction.eStatus.Succeeded ? 0 : 1;
            }
        }
    }
}
