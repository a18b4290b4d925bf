/*
 * Every attempt, the first from OnShown and each later one from Retry, goes through StartAttempt,
 * which calls ExecutePurchaseRefund and checks DialogResult once that call returns. The controller
 * reports back through FeedbackText, SetExtraFeedbackText and ControlsEnabled, and
 * ConfigureResetTimer hides Reset again. A five-second WinForms timer is started with each
 * attempt, fires once and then shows Reset. Reset's click goes to CancelPurchaseRefund and does
 * not close the form itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelraRix.Eftpos.Base
{
    /// <summary>
    /// Shown while a purchase or refund runs. Each attempt calls the controller's
    /// ExecutePurchaseRefund, which closes the form or, on a failure, enables it again for a retry.
    /// Reset appears a few seconds into an attempt so that a hung transaction can be abandoned.
    /// </summary>
    public class PurchaseRefundForm : Form
    {
        private readonly EftposControllerBase _Controller;
        private readonly Label _FeedbackLabel = new Label { Dock = DockStyle.Top, Height = 50 };
        private readonly Label _ExtraFeedbackLabel = new Label { Dock = DockStyle.Top, Height = 50 };
        private readonly Button _RetryButton = new Button { Text = "Retry" };
        private readonly Button _CancelButton = new Button { Text = "Cancel" };
        private readonly Button _ResetButton = new Button { Text = "Reset", Visible = false };
        private readonly Timer _ResetTimer = new Timer { Interval = 5000 };

        public PurchaseRefundForm(EftposControllerBase controller, EftposAction action)
        {
            _Controller = controller;
            Text = action.ActionToDo.ToString();
            ClientSize = new Size(440, 200);
            StartPosition = FormStartPosition.CenterScreen;

            Label amountsLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 40,
                Text = string.Format("Amount: ${0:0.00}   Cash-out: ${1:0.00}", action.AmountPayment, action.AmountCashout)
            };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
            buttons.Controls.AddRange(new Control[] { _RetryButton, _CancelButton, _ResetButton });
            // Docking starts with the control added last, so buttons take the bottom and the
            // amounts label, the last Top-docked one, sits highest, above the feedback lines.
            Controls.AddRange(new Control[] { _ExtraFeedbackLabel, _FeedbackLabel, amountsLabel, buttons });
            // Esc clicks Cancel, which ends the dialog with DialogResult.Cancel.
            CancelButton = _CancelButton;

            _RetryButton.Click += (sender, e) => StartAttempt();
            _CancelButton.Click += (sender, e) => DialogResult = DialogResult.Cancel;
            _ResetButton.Click += (sender, e) => _Controller.CancelPurchaseRefund();
            // The timer stops itself on its first tick, so Reset appears only once per attempt,
            // 5000 ms after it began.
            _ResetTimer.Tick += (sender, e) =>
            {
                _ResetTimer.Stop();
                _ResetButton.Visible = true;
            };
        }

        public string FeedbackText
        {
            get { return _FeedbackLabel.Text; }
            set { _FeedbackLabel.Text = value; }
        }

        /// <summary>
        /// The getter reads only Retry; the setter drives Retry and Cancel together and leaves
        /// Reset alone, so a running attempt can still be reset.
        /// </summary>
        public bool ControlsEnabled
        {
            get { return _RetryButton.Enabled; }
            set { _RetryButton.Enabled = _CancelButton.Enabled = value; }
        }

        public void SetExtraFeedbackText(string text)
        {
            _ExtraFeedbackLabel.Text = text;
        }

        /// <summary>
        /// Only stops the timer and hides Reset; calling it before the five seconds pass keeps
        /// Reset from appearing for that attempt.
        /// </summary>
        public void ConfigureResetTimer()
        {
            _ResetTimer.Stop();
            _ResetButton.Visible = false;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            StartAttempt();
        }

        private void StartAttempt()
        {
            // Disabling Retry and Cancel first keeps a second attempt from starting while this one
            // runs.
            ControlsEnabled = false;
            FeedbackText = "";
            SetExtraFeedbackText("");
            _ResetTimer.Start();
            _Controller.ExecutePurchaseRefund();

            // Still open with nothing running, as after the $0 refusal: the operator can cancel.
            if (DialogResult == DialogResult.None)
            {
                ConfigureResetTimer();
                _CancelButton.Enabled = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is not held in a components container, so it has to be disposed here.
            if (disposing)
                _ResetTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
