using System;
using System.Windows.Forms;
using Microsoft.Win32;
using SmartProcessor;

namespace SmartServices
{
    public partial class frmConfigurarServidorSQL : Form
    {
        public frmConfigurarServidorSQL()
        {
            InitializeComponent();
        }

        private void frmConfigurarServidorSQL_Load(object sender, EventArgs e)
        {
            RegistryKey keyTicket = null;
            try
            {
                keyTicket = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SeltaLia\SQL\");
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            edtServidor.Text = @"(local)\SELTALIA";
            edtUtilizador.Text = "sa";
            edtBaseDados.Text = "SmartTicket";
            if (keyTicket != null)
            {
                edtServidor.Text = keyTicket.GetValue("Server", edtServidor.Text).ToString();
                edtUtilizador.Text = keyTicket.GetValue("User", edtUtilizador.Text).ToString();
                string strPasswordCriptografada = keyTicket.GetValue("Password", "").ToString();
                if (strPasswordCriptografada != "")
                {
                    edtPassword.Text = AEncript.Decrypt(strPasswordCriptografada, "<passphrase>", "<salt>", "SHA1", 2, "<init-vector>", 256);
                }
                edtBaseDados.Text = keyTicket.GetValue("Database", edtBaseDados.Text).ToString();
                chkWindowsAutentication.Checked = Convert.ToInt32(keyTicket.GetValue("WindowsAutentication", 0)) == 1;
                keyTicket.Close();
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            RegistryKey keyTicket;
            try
            {
                keyTicket = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SeltaLia\SQL\");
                if (keyTicket != null)
                {
                    keyTicket.SetValue("Server", edtServidor.Text);
                    keyTicket.SetValue("User", edtUtilizador.Text);
                    keyTicket.SetValue("Password", AEncript.Encrypt(edtPassword.Text, "<passphrase>", "<salt>", "SHA1", 2, "<init-vector>", 256));
                    keyTicket.SetValue("Database", edtBaseDados.Text);
                    keyTicket.SetValue("WindowsAutentication", chkWindowsAutentication.Checked ? 1 : 0);
                    keyTicket.Close();
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
