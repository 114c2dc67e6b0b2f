/*
 * Windows Forms UI used while handling requests. UiDispatcher moves dialog code onto the thread
 * that created its hidden owner window, PasswordDialog builds a DPI-scaled password prompt, and
 * OriginConsent asks once per website and stores each yes under a per-user registry key. Require
 * checks the registry first and only reaches a dialog through UiDispatcher.Run for an origin not
 * yet stored; a no ends in a 403 AgentException. Origins are stored lower-cased, and ShowManager
 * can only clear the whole list at once.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PelveNo
{
    /// <summary>
    /// Dialog step that receives the hidden owner window and returns the dialog's result.
    /// </summary>
    internal delegate T OwnerDialog<T>(Form owner);

    // Runs dialogs on a hidden window created on this thread, always on the
    // UI thread. WinForms dialogs owned by a window become topmost and
    // modal to that window, which keeps them in front of the browser.
    internal sealed class UiDispatcher
    {
        /// <summary>
        /// Bound to the thread that constructs it (Program does so on the main thread before
        /// Application.Run), so Invoke marshals there and needs that message loop running.
        /// </summary>
        private readonly Form owner;

        public UiDispatcher()
        {
            owner = new Form();
            owner.Text = Program.DisplayName;
            owner.FormBorderStyle = FormBorderStyle.None;
            owner.ShowInTaskbar = false;
            owner.StartPosition = FormStartPosition.Manual;
            owner.Size = new Size(1, 1);
            // Kept 1x1 and far off-screen so showing it to own a dialog leaves nothing visible.
            owner.Location = new Point(-32000, -32000);
            owner.TopMost = true;
            // Creates the window handle without showing it.
            if (owner.Handle == System.IntPtr.Zero) throw new System.InvalidOperationException("Cannot create the dialog owner window.");
        }

        public T Run<T>(OwnerDialog<T> dialog)
        {
            // True when called from a request thread; that thread then blocks in Invoke until the
            // dialog closes on the UI thread.
            if (owner.InvokeRequired)
            {
                try
                {
                    return (T)owner.Invoke((System.Func<T>)(() => ShowWithOwner(dialog)));
                }
                catch (System.Reflection.TargetInvocationException wrapped)
                {
                    // Mono wraps what the dialog step threw; it is rethrown as it is, as on Windows.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(wrapped.InnerException).Throw();
                    // Not reached, since Throw always throws; it only ends the catch block.
                    throw;
                }
            }
            // Already on the owner's thread, so the dialog runs directly.
            return ShowWithOwner(dialog);
        }

        private T ShowWithOwner<T>(OwnerDialog<T> dialog)
        {
            // Shown and activated so the dialog it owns comes to the front; hidden again even if
            // the dialog throws.
            owner.Show();
            owner.Activate();
            try
            {
                return dialog(owner);
            }
            finally
            {
                owner.Hide();
            }
        }
    }

    // Password prompt for password-protected certificate files (.p12/.pfx).
    // USB tokens have no password: there the smart card PIN is
    // entered by the Windows CSP itself at signing time.
    internal static class PasswordDialog
    {
        /// <summary>
        /// Returns the typed text, possibly empty, or null when Skip, Escape or closing the window
        /// cancels; error is shown in red under the box, for example after a wrong password.
        /// </summary>
        public static string Ask(IWin32Window owner, string fileName, string error)
        {
            using (Form form = new Form())
            {
                // All sizes below are 96-DPI values multiplied by this scale; at 144 DPI it is
                // 1.5, so the 400-wide client area becomes 600.
                float scale = DpiScale(form);
                form.Text = "LanvoNo Sign Agent - certificate password";
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ShowInTaskbar = false;
                form.TopMost = true;
                form.ClientSize = new Size(Scaled(400, scale), Scaled(160, scale));

                Label label = new Label();
                label.Text = "Enter the password of the certificate file:\n" + fileName;
                label.SetBounds(Scaled(12, scale), Scaled(12, scale), Scaled(376, scale), Scaled(36, scale));

                TextBox password = new TextBox();
                password.UseSystemPasswordChar = true;
                password.SetBounds(Scaled(12, scale), Scaled(54, scale), Scaled(376, scale), Scaled(24, scale));

                Label status = new Label();
                status.Text = error ?? "";
                status.ForeColor = Color.Firebrick;
                status.SetBounds(Scaled(12, scale), Scaled(84, scale), Scaled(376, scale), Scaled(32, scale));

                Button ok = new Button();
                ok.Text = "OK";
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(Scaled(226, scale), Scaled(122, scale), Scaled(78, scale), Scaled(28, scale));

                Button cancel = new Button();
                cancel.Text = "Skip";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(Scaled(310, scale), Scaled(122, scale), Scaled(78, scale), Scaled(28, scale));

                form.Controls.AddRange(new Control[] { label, password, status, ok, cancel });
                // Enter triggers OK and Escape triggers Skip.
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Activated and focused once shown, so typing goes straight into the password box.
                form.Shown += delegate { form.Activate(); password.Focus(); };

                return form.ShowDialog(owner) == DialogResult.OK ? password.Text : null;
            }
        }

        private static float DpiScale(Control control)
        {
            using (Graphics graphics = control.CreateGraphics())
            {
                // 96 DPI is the Windows default, giving scale 1.0.
                return graphics.DpiX / 96.0f;
            }
        }

        private static int Scaled(int value, float scale)
        {
            // Math.Round rounds halves to even: 122 at scale 1.25 gives 152.5, which becomes 152.
            return (int)System.Math.Round(value * scale);
        }
    }

    // Per-website consent, remembered in HKCU (so this Windows user decides).
    internal sealed class OriginConsent
    {
        /// <summary>
        /// One string value per allowed origin, named by the lower-cased origin with data "1",
        /// under HKEY_CURRENT_USER.
        /// </summary>
        private const string KeyPath = @"Software\ralrevel-agent\AllowedOrigins";
        private readonly UiDispatcher ui;

        public OriginConsent(UiDispatcher ui)
        {
            this.ui = ui;
        }

        // Throws a 403 AgentException when the website is not allowed to use
        // the digital signature.
        public void Require(string origin)
        {
            // An origin allowed earlier passes here without any dialog.
            if (IsAllowed(origin)) return;
            // Runs on the UI thread through the dispatcher; the request thread waits here until
            // the user answers.
            bool allowed = ui.Run(owner => Ask(origin, owner));
            if (!allowed)
            {
                // Nothing is stored on refusal, so the same origin is asked again on its next
                // request.
                throw new AgentException(403, "This website was not allowed to use your digital signature.");
            }
            Remember(origin);
            AgentLog.Write("Allowed website " + origin);
        }

        public void ShowManager()
        {
            // Called from the tray menu on the UI thread, which is why these message boxes are
            // shown directly.
            List<string> origins = AllowedOrigins();
            if (origins.Count == 0)
            {
                MessageBox.Show("No website has been allowed yet.", Program.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string text = "Websites allowed to use your digital signature:\n\n" + string.Join("\n", origins.ToArray())
                + "\n\nRemove all of them? Each website will ask again on its next use.";
            if (MessageBox.Show(text, Program.DisplayName, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                // Deletes the whole key, with false meaning no error if it is already gone; single
                // origins cannot be removed.
                Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
                AgentLog.Write("Removed all allowed websites");
            }
        }

        private static bool Ask(string origin, Form owner)
        {
            string text = "Allow this website to use your digital signature?\n\n" + origin
                + "\n\nAllow only your LanvoNo address. You will still be asked for the USB token PIN or the certificate file password when signing.";
            // Default button is No, so pressing Enter refuses.
            return MessageBox.Show(owner, text, Program.DisplayName, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        private static bool IsAllowed(string origin)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                return key != null && "1".Equals(key.GetValue(origin.ToLowerInvariant()));
            }
        }

        private static void Remember(string origin)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue(origin.ToLowerInvariant(), "1", RegistryValueKind.String);
            }
        }

        private static List<string> AllowedOrigins()
        {
            List<string> origins = new List<string>();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                // Value names come back as stored, i.e. lower-cased.
                if (key != null) origins.AddRange(key.GetValueNames());
            }
            return origins;
        }
    }
}
