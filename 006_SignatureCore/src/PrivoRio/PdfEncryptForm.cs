using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrivoRio
{
    /// <summary>
    /// Asks PdfAdvancedOption for the password of the signed file: OK hands it back through _password,
    /// Cancel (or closing, or an empty password) unchecks the encryption box through SetCkEncrypt.
    /// </summary>
    public class PdfEncryptForm : Form
    {
        /// <summary>
        /// The dialog writes the password straight into the owner's _password field and calls its
        /// SetCkEncrypt.
        /// </summary>
        private readonly PdfAdvancedOption owner;
        private readonly TextBox txtPassword = new TextBox();
        private bool accepted;

        public PdfEncryptForm(PdfAdvancedOption owner)
        {
            this.owner = owner;
            Text = "Encrypt file";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // Kept above other windows so the password prompt is not hidden behind the owner
            // dialog.
            TopMost = true;
            ClientSize = new Size(300, 90);
            Label lblPassword = new Label { Text = "Password:", Location = new Point(10, 15), AutoSize = true };
            txtPassword.Location = new Point(80, 12);
            txtPassword.Width = 205;
            txtPassword.UseSystemPasswordChar = true;
            Button btnOk = new Button { Text = "OK", Location = new Point(130, 52), Size = new Size(75, 26) };
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(210, 52), Size = new Size(75, 26) };
            btnOk.Click += (s, e) =>
            {
                // An empty password counts as not accepted. _password is still overwritten with
                // the empty text, and the encryption box gets unchecked on close.
                accepted = txtPassword.Text.Length > 0;
                owner._password = txtPassword.Text;
                Close();
            };
            btnCancel.Click += (s, e) => Close();
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lblPassword, txtPassword, btnOk, btnCancel });
            // FormClosed fires for OK, Cancel, Escape (through CancelButton) and the title-bar
            // close alike. Only a non-empty OK skips unchecking the encryption box.
            FormClosed += (s, e) =>
            {
                if (!accepted)
                {
                    this.owner.SetCkEncrypt(false);
                }
            };
        }
    }
}
