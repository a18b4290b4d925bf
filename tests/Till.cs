/*
 * Tests for the SmartConnect controller. Till makes a new temp folder, starts a server program
 * under mono on a free loopback port, waits for its first line of output, and then pairs a
 * controller whose log and printer file are written to that folder. Run sends one action through
 * that controller. Operator presses dialog buttons from a Windows Forms timer while a transaction
 * shows its dialogs. The assembly attribute runs the tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.SmartConnect;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelraRix.Eftpos.SmartConnect.Tests
{
    /// <summary>
    /// A till as the example joins it: the SmartConnect stand-in from stubs/ on a free loopback
    /// port, and a paired controller whose log and receipt printer file lie in a new folder.
    /// </summary>
    public sealed class Till : IDisposable
    {
        public const string PairingCode = "123456";
        /// <summary>
        /// Each Till gets its own folder, which is also the working directory of every process it
        /// starts.
        /// </summary>
        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// FreePort is called once, while the fields are set up and before the constructor body
        /// runs.
        /// </summary>
        public readonly string Url = $"http://127.0.0.1:{FreePort()}/";
        public readonly Process Server;
        public readonly SmartConnectController Controller;

        public Till(int pendingPolls = 0, string outcome = "OK-ACCEPTED")
        {
            Server = Start("SmartConnectServer.exe", $"{Url} {PairingCode} {pendingPolls} {outcome}", true);
            // Blocks until the server writes a line and ignores its content, so pairing does not
            // start before that.
            Server.StandardOutput.ReadLine();
            Controller = NewController();
            // If pairing fails, the constructor fails with the controller's error message.
            Assert.True(Controller.PairTerminal(PairingCode, out string errMsg), errMsg);
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port; the listener is stopped so that
            // the server can take the port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string Printer { get { return Path.Combine(Folder, "printer.txt"); } }
        /// <summary>
        /// Gives an empty string until something has been printed.
        /// </summary>
        public string Receipts { get { return File.Exists(Printer) ? File.ReadAllText(Printer) : ""; } }
        /// <summary>
        /// File.ReadAllText throws if no log file has been written yet.
        /// </summary>
        public string Log { get { return File.ReadAllText(Path.Combine(Folder, "eftpos.log")); } }

        public SmartConnectController NewController(string url = null)
        {
            SettingsObj settings = new SettingsObj { TillName = "Till1", ReceiptPrinterName = Printer };
            // With no url the controller talks to this till's server; any second controller shares
            // the same log and printer file.
            return new SmartConnectController(settings, url ?? Url, "POS01", 3) { LogFileName = Path.Combine(Folder, "eftpos.log") };
        }

        public Process Start(string program, string arguments, bool readOutput = false)
        {
            // The program is looked up in the test binaries' directory. Output is redirected only
            // when the caller will read it.
            return Process.Start(new ProcessStartInfo("mono", $"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program)} {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = readOutput,
                WorkingDirectory = Folder
            });
        }

        public EftposAction Run(EftposAction.eAction actionToDo, decimal payment = 0, decimal cashout = 0)
        {
            EftposAction action = new EftposAction { ActionToDo = actionToDo, AmountPayment = payment, AmountCashout = cashout };
            // Returns the same action object, so the test can inspect it after DoTransaction
            // returns.
            Controller.DoTransaction(action);
            return action;
        }

        public void Dispose()
        {
            // The controller is disposed first. The server may already have exited, so it is
            // killed only if it is still running.
            Controller.Dispose();
            if (!Server.HasExited)
                Server.Kill();
        }
    }

    /// <summary>
    /// The operator at the till: presses the named buttons of the open dialogs in turn, each once
    /// it is enabled and shown, and keeps the texts that the dialog showed at that moment.
    /// </summary>
    public sealed class Operator : IDisposable
    {
        private readonly Queue<string> _Buttons;
        /// <summary>
        /// Ticks come through the message loop, so nothing is pressed while no message loop is
        /// running.
        /// </summary>
        private readonly Timer _Timer = new Timer { Interval = 100 };
        public readonly List<string> Seen = new List<string>();

        public Operator(params string[] buttons)
        {
            _Buttons = new Queue<string>(buttons);
            _Timer.Tick += (sender, e) => PressNext();
            _Timer.Start();
        }

        private static IEnumerable<Control> All(Control control)
        {
            // Yields the control itself and then all of its descendants, depth-first.
            return new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(All));
        }

        private void PressNext()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                // The Count check keeps Peek from throwing once every button has been pressed.
                Button button = All(form).OfType<Button>().FirstOrDefault(b => _Buttons.Count > 0 && b.Text == _Buttons.Peek() && b.Enabled && b.Visible);
                if (button != null)
                {
                    // Records the text of every control in the form, joined by "|", as it looks
                    // before the click.
                    Seen.Add(string.Join("|", All(form).Select(c => c.Text)));
                    _Buttons.Dequeue();
                    // Pressed from the message loop, so that a dialog it opens leaves this timer running.
                    form.BeginInvoke(new Action(button.PerformClick));
                    // Presses at most one button per tick.
                    return;
                }
            }
        }

        public void Dispose()
        {
            // Stops pressing; any buttons still queued are dropped.
            _Timer.Dispose();
        }
    }
}
