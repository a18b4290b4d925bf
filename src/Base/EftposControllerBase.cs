using System;
using System.IO;
using System.Xml.Serialization;

namespace WelraRix.Eftpos.Base
{
    /// <summary>
    /// What every eftpos controller shares: the current action, its dialogs, the eftpos log, the
    /// saved last transaction and receipt printing.
    /// </summary>
    public abstract class EftposControllerBase
    {
        protected EftposAction _EftposAction = new EftposAction();
        protected PurchaseRefundForm _PurchaseRefundForm;
        protected SimpleActionForm _SimpleActionForm;
        protected RecoverTransactionForm _RecoverTransactionForm;
        protected string _Message;

        protected EftposControllerBase(SettingsObj settings)
        {
            Settings = settings;
        }

        public SettingsObj Settings { get; private set; }
        public EftposDebugActions.eAction DebugAction { get; set; }
        public bool HasLoggedOn { get; set; }
        public string LastMessage { get { return _EftposAction.Message; } }
        public string LogFileName { get; set; } = Path.GetFullPath("eftpos.log");

        /// <summary>
        /// The saved last transaction lies beside the log.
        /// </summary>
        public string LastTransactionPath
        {
            get { return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(LogFileName)), "LastTransaction.xml"); }
        }

        public virtual string VersionInfo
        {
            get { return GetType().Assembly.GetName().Version.ToString(); }
        }

        /// <summary>
        /// Appends one timestamped line to the log. The flag marks lines that come from the
        /// provider's service.
        /// </summary>
        public void LogAdd(string text, bool isProviderText)
        {
            File.AppendAllText(LogFileName, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}"
                , DateTime.Now, isProviderText ? "*" : " ", text, Environment.NewLine));
        }

        public void LogAdd(Exception ex)
        {
            LogAdd("ERROR: " + ex.Message, false);
        }

        public void SaveTransaction()
        {
            using (StreamWriter writer = new StreamWriter(LastTransactionPath))
            {
                new XmlSerializer(typeof(EftposAction)).Serialize(writer, _EftposAction);
            }
        }

        /// <summary>
        /// Reads the saved transaction into the current action. With nothing saved the current
        /// action stays as it is.
        /// </summary>
        public void LoadLastTransaction()
        {
            if (!File.Exists(LastTransactionPath))
                return;

            using (StreamReader reader = new StreamReader(LastTransactionPath))
            {
                CopyPropertiesFrom(_EftposAction, (EftposAction)new XmlSerializer(typeof(EftposAction)).Deserialize(reader));
            }
        }

        public void SetIbisTxnRef()
        {
            if (string.IsNullOrWhiteSpace(_EftposAction.IbisTxnRef))
                _EftposAction.IbisTxnRef = DateTime.Now.ToString("yyyyMMddHHmmssfff");
        }

        public void CopyPropertiesFrom(EftposAction target, EftposAction source)
        {
            foreach (var property in typeof(EftposAction).GetProperties())
                property.SetValue(target, property.GetValue(source));
        }

        /// <summary>
        /// Sends the text raw to the receipt printer, a device or file path, and throws when it
        /// can't.
        /// </summary>
        public void PrintReceipt(string receiptText)
        {
            File.AppendAllText(Settings.ReceiptPrinterName, receiptText);
        }

        /// <summary>
        /// Makes the current action a copy of the caller's. The controller copies the result back.
        /// </summary>
        public virtual void DoTransaction(EftposAction eftposAction)
        {
            _EftposAction = new EftposAction();
            CopyPropertiesFrom(_EftposAction, eftposAction);
        }

        public abstract void ExecuteSimpleAction();
        public abstract void ExecutePurchaseRefund();
        public abstract void ExecuteRecovery(bool runInitialiseNow = false);
        public abstract void CancelPurchaseRefund();
        public abstract void CancelSimpleAction();
        public abstract void RecoverTransaction();

        public void Dispose()
        {
            _PurchaseRefundForm?.Dispose();
            _SimpleActionForm?.Dispose();
            _RecoverTransactionForm?.Dispose();
        }
    }
}
