/*
 * Runs the controller's action from OnShown, so the work starts only after the dialog is visible.
 * Its one button, which Esc also clicks, asks the controller to stop through CancelSimpleAction.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelraRix.Eftpos.Base
{
    /// <summary>
    /// Shown while a settlement, reprint or logon runs. The controller's ExecuteSimpleAction
    /// closes it.
    /// </summary>
    public class SimpleActionForm : Form
    {
        private readonly EftposControllerBase _Controller;

        public SimpleActionForm(EftposControllerBase controller, EftposAction action)
        {
            _Controller = controller;
            Text = action.ActionToDo.ToString();
            ClientSize = new Size(360, 110);
            StartPosition = FormStartPosition.CenterScreen;

            // The text names the action and says nothing about progress.
            Label label = new Label { Dock = DockStyle.Top, Height = 60, Text = "Running " + action.ActionToDo + ". Please wait..." };
            Button cancelButton = new Button { Text = "Cancel", Dock = DockStyle.Bottom };
            cancelButton.Click += (sender, e) => _Controller.CancelSimpleAction();
            Controls.AddRange(new Control[] { label, cancelButton });
            CancelButton = cancelButton;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _Controller.ExecuteSimpleAction();
        }
    }
}
