// Stand-in for NLog.Windows.Forms.FormControlTarget (the NLog.Windows.Forms package is not on the
// package feed). Written from how the updater uses it: it appends each rendered log line to the
// control named ControlName on the open form named FormName (or replaces the control's text when
// Append is false). Lines logged while that form is not open are dropped.
using System;
using System.Windows.Forms;
using NLog.Targets;

namespace NLog.Windows.Forms
{
    [Target("FormControl")]
    public sealed class FormControlTarget : TargetWithLayout
    {
        /// <summary>Gets or sets the name of the control that receives the log lines.</summary>
        public string ControlName { get; set; }

        /// <summary>Gets or sets the name of the open form that holds the control.</summary>
        public string FormName { get; set; }

        /// <summary>Gets or sets whether lines are appended (true) or replace the text (false).</summary>
        public bool Append { get; set; }

        protected override void Write(LogEventInfo logEvent)
        {
            string text = Layout.Render(logEvent);

            Form form = null;
            foreach (Form f in Application.OpenForms)
            {
                if (f.Name == FormName)
                {
                    form = f;
                    break;
                }
            }

            if (form == null || form.IsDisposed)
                return;

            Control[] found = form.Controls.Find(ControlName, true);
            if (found.Length == 0)
                return;

            Control control = found[0];
            if (control.InvokeRequired)
            {
                // Queued, so a thread that logs never waits on the window's thread.
                try
                {
                    control.BeginInvoke(new Action<Control, string>(SendText), control, text);
                }
                catch (InvalidOperationException)
                {
                    // The window's handle is gone: it is closing.
                }
            }
            else
            {
                SendText(control, text);
            }
        }

        private void SendText(Control control, string text)
        {
            if (control.IsDisposed)
                return;

            TextBoxBase textBox = control as TextBoxBase;
            if (!Append)
                control.Text = text;
            else if (textBox != null)
                textBox.AppendText(text);
            else
                control.Text += text;
        }
    }
}
