/*
 * Shows a modal WinForms prompt about a crash or a log report and returns what the user chose.
 * Show runs ShowHere on a new STA thread and blocks until the window closes, so callers on any
 * thread get an answer; if anything throws, it returns null. ShowHere picks its wording from the
 * prompt's mode, adds the note, email and auto-send fields only when it is asking, shows the
 * preview, and builds the answer from the button that was clicked.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BravoTra.Diagnostics;

/// <summary>
/// Preview is the read-only text shown as what will be or was sent; AutoSend is the checkbox's
/// starting state.
/// </summary>
public sealed record CrashPrompt(CrashPromptMode Mode, string AppName, string Preview, bool AutoSend);

/// <summary>The thinking behind the when/how-to-send prompt: what to show, and how to honour its answer.</summary>
public static class CrashDialog
{
    public static CrashAnswer Show(CrashPrompt prompt)
    {
        // Stays null if the thread cannot start or ShowHere throws, since both failures are
        // swallowed.
        CrashAnswer result = null;
        try
        {
            var thread = new Thread(() =>
            {
                try { Application.EnableVisualStyles(); result = ShowHere(prompt); } catch { }
            });
            // WinForms dialogs need a single-threaded apartment, and it must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }
        catch { }
        return result;
    }

    static CrashAnswer ShowHere(CrashPrompt p)
    {
        var (title, heading, intro) = p.Mode switch
        {
            CrashPromptMode.Crash => (p.AppName + " has to close", "Sorry, " + p.AppName + " ran into a problem and has to close.",
                "Sending us the details helps us fix it quickly. Nothing else on your PC is sent."),
            CrashPromptMode.CrashAlreadySent => (p.AppName + " has to close", "Sorry, " + p.AppName + " ran into a problem and has to close.",
                "The details were sent to us automatically so we can fix it. You can turn this off in Settings."),
            CrashPromptMode.Pending => (p.AppName + " closed unexpectedly", p.AppName + " closed unexpectedly last time.",
                "Would you like to send us the details so we can fix it? Nothing else on your PC is sent."),
            _ => ("Send logs to support", "Tell us what went wrong and we'll take a look.",
                "Your recent log is sent with your note, so we can see what happened. Nothing else on your PC is sent."),
        };
        // False only for CrashAlreadySent, where the report is already gone: no input fields, no
        // checkbox and a single OK button.
        bool asking = p.Mode != CrashPromptMode.CrashAlreadySent;

        using var form = new Form
        {
            Text = title, Width = 580, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen, TopMost = true, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Font = new Font("Segoe UI", 9f),
        };
        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(16), WrapContents = false };
        panel.Controls.Add(Label(heading, bold: true));
        panel.Controls.Add(Label(intro));

        var note = new TextBox { Multiline = true, Width = 520, Height = 56, ScrollBars = ScrollBars.Vertical };
        var contact = new TextBox { Width = 520 };
        if (asking)
        {
            panel.Controls.Add(Label(p.Mode == CrashPromptMode.SendLogs ? "What happened?" : "What were you doing? (optional)"));
            panel.Controls.Add(note);
            panel.Controls.Add(Label("Your email, if you'd like a reply (optional)"));
            panel.Controls.Add(contact);
        }
        panel.Controls.Add(Label(asking ? "What will be sent:" : "What was sent:"));
        // Converting CRLF to LF first keeps existing CRLF from becoming CR CR LF; the multiline
        // TextBox only breaks lines on CRLF, so "a\r\nb\nc" becomes "a\r\nb\r\nc".
        panel.Controls.Add(new TextBox { Text = p.Preview.Replace("\r\n", "\n").Replace("\n", "\r\n"), ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Width = 520, Height = 150, Font = new Font("Consolas", 8.5f) });
        var always = new CheckBox { Text = "Always send reports automatically", AutoSize = true, Checked = p.AutoSend };
        // The checkbox is always created so the click handler can read it; when hidden, it still
        // holds p.AutoSend.
        if (asking && p.Mode != CrashPromptMode.SendLogs) panel.Controls.Add(always);

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Width = 520, Height = 40, Margin = new Padding(0, 10, 0, 0) };
        CrashAnswer answer = null;
        Button ResultButton(string text, bool send)
        {
            var button = new Button { Text = text, Width = 100, Height = 30 };
            button.Click += (_, _) =>
            {
                // The OK button passes false, so the answer never asks to send when nothing was
                // asked.
                answer = new CrashAnswer(send && asking, note.Text.Trim(), contact.Text.Trim(), always.Checked);
                form.Close();
            };
            return button;
        }
        if (asking)
        {
            var send = ResultButton("Send", true);
            // With right-to-left flow the first control added sits rightmost, so Don't send or
            // Cancel is at the right edge and Send to its left.
            buttons.Controls.Add(ResultButton(p.Mode == CrashPromptMode.SendLogs ? "Cancel" : "Don't send", false));
            buttons.Controls.Add(send);
            form.AcceptButton = send;
        }
        else
        {
            var ok = ResultButton("OK", false);
            buttons.Controls.Add(ok);
            form.AcceptButton = ok;
        }
        panel.Controls.Add(buttons);
        form.Controls.Add(panel);
        form.ShowDialog();
        // Null when the window is closed without a button, such as from the title bar.
        return answer;
    }

    /// <summary>
    /// A zero height in MaximumSize leaves height free while capping width at 520, so auto-sized
    /// labels wrap; a null font inherits the form's.
    /// </summary>
    internal static Label Label(string text, bool bold = false) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(0, 4, 0, 4),
        Font = bold ? new Font("Segoe UI", 11f, FontStyle.Bold) : null,
    };
}
