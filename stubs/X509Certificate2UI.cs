// Stand-in for the Windows certificate picker, compiled into the agent only off Windows,
// where Mono leaves X509Certificate2UI.SelectFromCollection unimplemented. A plain dialog
// lists the certificates; OK returns the one chosen, Cancel or closing an empty collection.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            X509Certificate2Collection selected = new X509Certificate2Collection();
            using (Form form = new Form())
            {
                form.Text = title;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ShowInTaskbar = false;
                form.TopMost = true;
                form.ClientSize = new Size(520, 260);

                Label label = new Label();
                label.Text = message;
                label.SetBounds(12, 12, 496, 24);

                ListView list = new ListView();
                list.View = View.Details;
                list.FullRowSelect = true;
                // The selectionFlag argument is ignored, so this stub always allows one
                // certificate, whereas the Windows picker lets the user choose several when
                // X509SelectionFlag.MultiSelection is passed.
                list.MultiSelect = false;
                list.HideSelection = false;
                list.Columns.Add("Issued to", 180);
                list.Columns.Add("Issued by", 180);
                list.Columns.Add("Valid to", 120);
                list.SetBounds(12, 40, 496, 170);
                foreach (X509Certificate2 certificate in certificates)
                {
                    ListViewItem item = new ListViewItem(new string[]
                    {
                        certificate.GetNameInfo(X509NameType.SimpleName, false),
                        certificate.GetNameInfo(X509NameType.SimpleName, true),
                        certificate.NotAfter.ToString("yyyy-MM-dd")
                    });
                    item.Tag = certificate;
                    list.Items.Add(item);
                }
                if (list.Items.Count > 0) list.Items[0].Selected = true;

                Button ok = new Button();
                ok.Text = "OK";
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(346, 222, 78, 28);

                Button cancel = new Button();
                cancel.Text = "Cancel";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(430, 222, 78, 28);

                form.Controls.AddRange(new Control[] { label, list, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                if (form.ShowDialog(Control.FromHandle(hwndParent)) == DialogResult.OK && list.SelectedItems.Count > 0)
                    selected.Add((X509Certificate2)list.SelectedItems[0].Tag);
            }
            return selected;
        }
    }
}
