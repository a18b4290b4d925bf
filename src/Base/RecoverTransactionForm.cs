/*
 * Each lookup is started by OnShown or by Retry, and every ExecuteRecovery call gets the
 * runInitialiseNow flag given at construction. Recover disables both buttons and shows a waiting
 * text. They stay disabled until the controller calls UpdateDisplay. So the operator can neither
 * retry a running lookup nor close the form before an outcome is shown. Close then ends the form
 * with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelraRix.Eftpos.Base
{
    /// <summary>
    /// Shown while the outcome of an unfinished transaction is looked up through the controller's
    /// ExecuteRecovery. UpdateDisplay shows the outcome and lets the operator retry or close.
    /// </summary>
    public class RecoverTransactionForm : Form
    {
        private readonly EftposControllerBase _Controller;
        /// <summary>
        /// Kept so that a retry passes the same flag as the first lookup.
        /// </summary>
        private readonly bool _RunInitialiseNow;
        private readonly Label _FeedbackLabel = new Label { Dock = DockStyle.Top, Height = 50 };
        private readonly Label _MessageLabel = new Label { Dock = DockStyle.Top, Height = 90 };
        private readonly Button _RetryButton = new Button { Text = "Retry", Enabled = false };
        private readonly Button _CloseButton = new Button { Text = "Close", Enabled = false };

        public RecoverTransactionForm(EftposControllerBase controller, EftposAction action, bool runInitialiseNow)
        {
            _Controller = controller;
            _RunInitialiseNow = runInitialiseNow;
            Text = "Recover " + action.ActionToDo;
            ClientSize = new Size(440, 200);
            StartPosition = FormStartPosition.CenterScreen;

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
            buttons.Controls.AddRange(new Control[] { _RetryButton, _CloseButton });
            Controls.AddRange(new Control[] { _MessageLabel, _FeedbackLabel, buttons });
            // Enter clicks Close, but only does so once UpdateDisplay has enabled it.
            AcceptButton = _CloseButton;

            _RetryButton.Click += (sender, e) => Recover();
            _CloseButton.Click += (sender, e) => DialogResult = DialogResult.OK;
        }

        public string FeedbackText
        {
            get { return _FeedbackLabel.Text; }
            set { _FeedbackLabel.Text = value; }
        }

        public void UpdateDisplay(EftposAction action)
        {
            // Gives two lines, for example Running and then the controller's message, or Succeeded
            // followed by an empty line.
            _MessageLabel.Text = action.EftposStatus + Environment.NewLine + action.Message;
            _RetryButton.Enabled = _CloseButton.Enabled = true;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Recover();
        }

        private void Recover()
        {
            _RetryButton.Enabled = _CloseButton.Enabled = false;
            _MessageLabel.Text = "Checking the outcome of the transaction...";
            _Controller.ExecuteRecovery(_RunInitialiseNow);
        }
    }
}
