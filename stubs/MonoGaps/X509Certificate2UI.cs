// Stand-in for System.Security.Cryptography.X509Certificates.X509Certificate2UI (System.Security), whose Mono build
// throws NotImplementedException. Compiled into SignatureCore as an internal class (the source type wins over
// System.Security's); only the members PrivoRio.Signatures.CertificateHandle calls, as plain WinForms windows.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    internal static class X509Certificate2UI
    {
        // A list of the certificates; OK hands back the selected ones, Cancel or closing an empty collection
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection selection = new X509Certificate2Collection();
            ListView list = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, Dock = DockStyle.Fill,
                MultiSelect = selectionFlag == X509SelectionFlag.MultiSelection };
            list.Columns.Add("Issued to", 200);
            list.Columns.Add("Issued by", 200);
            list.Columns.Add("Valid to", 100);
            list.Columns.Add("Serial number", 200);
            foreach (X509Certificate2 cert in certificates)
            {
                list.Items.Add(new ListViewItem(new[] { cert.GetNameInfo(X509NameType.SimpleName, false), cert.GetNameInfo(X509NameType.SimpleName, true),
                    cert.NotAfter.ToShortDateString(), cert.SerialNumber }) { Tag = cert });
            }
            if (list.Items.Count > 0) list.Items[0].Selected = true;
            using (Form form = Window(title, message, list, true))
            {
                list.DoubleClick += (s, e) => form.AcceptButton.PerformClick();
                if (form.ShowDialog() == DialogResult.OK)
                {
                    foreach (ListViewItem item in list.SelectedItems) selection.Add((X509Certificate2)item.Tag);
                }
            }
            return selection;
        }

        // The certificate's details, one field a line
        public static void DisplayCertificate(X509Certificate2 certificate)
        {
            string details = "Version: V" + certificate.Version + "\r\nSerial number: " + certificate.SerialNumber
                + "\r\nSignature algorithm: " + certificate.SignatureAlgorithm.FriendlyName + "\r\nIssuer: " + certificate.Issuer
                + "\r\nValid from: " + certificate.NotBefore + "\r\nValid to: " + certificate.NotAfter + "\r\nSubject: " + certificate.Subject
                + "\r\nPublic key: " + certificate.PublicKey.Oid.FriendlyName + " " + certificate.PublicKey.EncodedKeyValue.Format(false)
                + "\r\nThumbprint: " + certificate.Thumbprint;
            foreach (X509Extension extension in certificate.Extensions)
            {
                details += "\r\n" + (extension.Oid.FriendlyName ?? extension.Oid.Value) + ": " + extension.Format(false);
            }
            TextBox text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = details };
            using (Form form = Window("Certificate", certificate.GetNameInfo(X509NameType.SimpleName, false), text, false))
            {
                form.Shown += (s, e) => text.Select(0, 0);
                form.ShowDialog();
            }
        }

        private static Form Window(string title, string message, Control content, bool withCancel)
        {
            Form form = new Form { Text = title, Width = 720, Height = 420, StartPosition = FormStartPosition.CenterScreen, TopMost = true };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            form.AcceptButton = ok;
            if (withCancel)
            {
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                form.CancelButton = cancel;
                buttons.Controls.Add(cancel);
            }
            buttons.Controls.Add(ok);
            form.Controls.Add(content);
            form.Controls.Add(new Label { Text = message, Dock = DockStyle.Top, Height = 24 });
            form.Controls.Add(buttons);
            return form;
        }
    }
}
