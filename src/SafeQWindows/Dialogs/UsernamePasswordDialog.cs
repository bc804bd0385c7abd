/*
 * Shows a login dialog for a print job, localised to French or English, that can remember the
 * credentials per Windows user. When shown, it fills the fields from a per-user registry key, with
 * the password unprotected through DPAPI. On Print it either stores the username and a
 * DPAPI-protected password in that key or removes both, then closes with OK. The job constructor
 * starts a one-shot timer that cancels the dialog and shows a timeout message, and closing the
 * form disposes the timer.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using MaterialSkin;
using System.Data;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MaterialSkin.Controls;
using SafeQUIClient.NamedPipes.Client;
using System.Resources;
using System.Globalization;
using System.Security.Cryptography;

namespace SafeQWindows.Dialogs
{
    public class UsernamePasswordDialog : MaterialForm
    {
        /// <summary>
        /// A timer which controls the timeout for this dialog.
        /// </summary>
        protected System.Threading.Timer timer;
        /// <summary>
        /// Timeout text, looked up without an explicit culture, so it follows the current UI
        /// culture of the thread that reads it.
        /// </summary>
        private String msgtime;
        public UsernamePasswordDialog()
        {
            InitializeComponent();
            // Registers the form with the shared skin manager and sets the theme and colour scheme
            // on that shared instance.
            var materialSkinManager = MaterialSkinManager.Instance;
            materialSkinManager.AddFormToManage(this);
            materialSkinManager.Theme = MaterialSkinManager.Themes.LIGHT;
            materialSkinManager.ColorScheme = new ColorScheme(
         Primary.BlueGrey800, Primary.BlueGrey900,
         Primary.BlueGrey500, Accent.LightBlue200,
         TextShade.WHITE);
            // The form is left disabled after this constructor.
            Enabled = false;
            CultureInfo ci = CultureInfo.InstalledUICulture;
            ResourceManager rm = new ResourceManager("SafeQWindows.Traductions.Res",
              typeof(MainForm).Assembly);
      
            // French when the installed UI language is French, otherwise English, whatever the
            // thread culture; for example, a German installation gets English labels.
            CultureInfo culture = ci.TwoLetterISOLanguageName.ToLower()=="fr" ? CultureInfo.CreateSpecificCulture("fr") : CultureInfo.CreateSpecificCulture("en");

            loginL.Text = rm.GetString("username", culture);
            passwordL.Text = rm.GetString("password", culture);
            rememberme.Text = rm.GetString("remember", culture);
            print.Text = rm.GetString("print", culture);
            msgtime = rm.GetString("timeout");

        }
        /// <summary>
        /// The timer fires once after timeout; the infinite period keeps it from repeating.
        /// </summary>
        protected void InitializeTimeout(TimeSpan timeout)
        {
            timer = new System.Threading.Timer(timer_Tick, null, timeout, Timeout.InfiniteTimeSpan);

        }

        /// <summary>
        /// Called when the timer initiates.
        /// </summary>
        private void timer_Tick(object sender)
        {
            CultureInfo ci = CultureInfo.InstalledUICulture;
            ResourceManager rm = new ResourceManager("SafeQWindows.Traductions.Res",
              typeof(MainForm).Assembly);

            CultureInfo culture = ci.TwoLetterISOLanguageName.ToLower() == "fr" ? CultureInfo.CreateSpecificCulture("fr") : CultureInfo.CreateSpecificCulture("en");
        
            // The timer calls back on a thread of the pool: the dialog is closed on its own thread.
            if (InvokeRequired) BeginInvoke(new Action(() => DialogResult = DialogResult.Cancel));
            else DialogResult = DialogResult.Cancel;
    
            msgtime = rm.GetString("timeout");
            // Runs on the timer's pool thread after the cancel has been posted, so the box can
            // appear while the dialog is closing.
            MessageBox.Show(msgtime, "Timeout", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Constructor for a job: it logs the job and user to the console with a French-format
        /// timestamp, puts the job name in the title and starts the timeout, but applies no skin or
        /// localised labels.
        /// </summary>
        public UsernamePasswordDialog(string job, string login, string userMessage, TimeSpan timeout)
        {
            InitializeComponent();
            this.login.Text = login;
  
            Console.WriteLine("JOB: " + job + " by " + login + " with message(optional): "+userMessage + " on "+ DateTime.Now.ToString(CultureInfo.CreateSpecificCulture("fr-FR"))+ " (FR date)");
            this.Text = "Job: " + job;
    

            // The countdown starts here, before the dialog is shown.
            this.InitializeTimeout(timeout);
        }

        private void materialCheckBox1_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void print_Click(object sender, EventArgs e)
        {
            // With either field empty the click does nothing and the dialog stays open.
            if(string.IsNullOrEmpty(login.Text) || string.IsNullOrEmpty(password.Text))
               {
                
            }
            else
            {
                if (rememberme.Checked)
                {
                    
                    // CreateSubKey opens the key if it exists or creates it, writable in both
                    // cases.
                    Microsoft.Win32.RegistryKey regkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\PrintersF");
                    regkey.SetValue("username", login.Text);
                    // Protected with DPAPI for the current user, so another Windows account cannot
                    // unprotect it; stored as binary, which ReadStoredPassword expects.
                    regkey.SetValue("password", ProtectedData.Protect(Encoding.UTF8.GetBytes(password.Text), null, DataProtectionScope.CurrentUser), Microsoft.Win32.RegistryValueKind.Binary);
                    regkey.Close();
                }
                else
                {
               
                    Microsoft.Win32.RegistryKey regkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\PrintersF");
                    // Each value is checked first because DeleteValue throws when the value does
                    // not exist.
                    if (regkey.GetValue("username") != null) regkey.DeleteValue("username");
                    if (regkey.GetValue("password") != null) regkey.DeleteValue("password");
                    regkey.Close();
                }
                    // Setting DialogResult closes a modal dialog and returns OK to ShowDialog.
                    DialogResult = DialogResult.OK;
            }
        }

        private void UsernamePasswordDialog_Shown(object sender, EventArgs e)
        {
            // Brings the dialog to the front and keeps it above other windows.
            Program.MySetForegroundWindow(Handle);
            TopMost = true;
          
            Microsoft.Win32.RegistryKey regkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\PrintersF");
            string storedPassword = ReadStoredPassword(regkey);
            // Fields are filled only when both a username and a readable password are stored;
            // otherwise they keep their current text.
            if (!string.IsNullOrEmpty((string)regkey.GetValue("username")) && !string.IsNullOrEmpty(storedPassword))
            {
                rememberme.Checked = true;
                login.Text = (string)regkey.GetValue("username");
                password.Text = storedPassword;
            }
            regkey.Close();
        }

        /// <summary>
        /// Returns the stored password as text. Binary values are unprotected with DPAPI for the
        /// current user, string values are returned as they are, and a missing value gives null.
        /// </summary>
        private static string ReadStoredPassword(Microsoft.Win32.RegistryKey regkey)
        {
            object stored = regkey.GetValue("password");
            byte[] protectedBytes = stored as byte[];
            if (protectedBytes == null) return stored as string;
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException)
            {
                // Data the current user cannot unprotect, such as a value written under another
                // account, counts as no password.
                return null;
            }
        }

        private void UsernamePasswordDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stops a pending timeout so it cannot fire after the dialog closes; the timer is null
            // when the parameterless constructor was used.
            if (timer != null) timer.Dispose();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UsernamePasswordDialog));
            this.rememberme = new MaterialSkin.Controls.MaterialCheckBox();
            this.login = new MaterialSkin.Controls.MaterialSingleLineTextField();
            this.password = new MaterialSkin.Controls.MaterialSingleLineTextField();
            this.print = new MaterialSkin.Controls.MaterialRaisedButton();
            this.loginL = new MaterialSkin.Controls.MaterialLabel();
            this.passwordL = new MaterialSkin.Controls.MaterialLabel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // rememberme
            // 
            this.rememberme.AutoSize = true;
            this.rememberme.BackColor = System.Drawing.Color.Transparent;
            this.rememberme.Depth = 0;
            this.rememberme.Font = new System.Drawing.Font("Roboto", 10F);
            this.rememberme.Location = new System.Drawing.Point(93, 220);
            this.rememberme.Margin = new System.Windows.Forms.Padding(0);
            this.rememberme.MouseLocation = new System.Drawing.Point(-1, -1);
            this.rememberme.MouseState = global::MaterialSkin.MouseState.HOVER;
            this.rememberme.Name = "rememberme";
            this.rememberme.Ripple = true;
            this.rememberme.Size = new System.Drawing.Size(120, 30);
            this.rememberme.TabIndex = 1;
            this.rememberme.Text = "Remember me";
            this.rememberme.UseVisualStyleBackColor = false;
            this.rememberme.CheckedChanged += new System.EventHandler(this.materialCheckBox1_CheckedChanged);
            // 
            // login
            // 
            this.login.Depth = 0;
            this.login.Hint = "";
            this.login.Location = new System.Drawing.Point(97, 143);
            this.login.MouseState = global::MaterialSkin.MouseState.HOVER;
            this.login.Name = "login";
            this.login.PasswordChar = '\0';
            this.login.SelectedText = "";
            this.login.SelectionLength = 0;
            this.login.SelectionStart = 0;
            this.login.Size = new System.Drawing.Size(180, 23);
            this.login.TabIndex = 2;
            this.login.UseSystemPasswordChar = false;
            // 
            // password
            // 
            this.password.Depth = 0;
            this.password.Hint = "";
            this.password.Location = new System.Drawing.Point(97, 191);
            this.password.MouseState = global::MaterialSkin.MouseState.HOVER;
            this.password.Name = "password";
            this.password.PasswordChar = '*';
            this.password.SelectedText = "";
            this.password.SelectionLength = 0;
            this.password.SelectionStart = 0;
            this.password.Size = new System.Drawing.Size(180, 23);
            this.password.TabIndex = 3;
            this.password.UseSystemPasswordChar = true;
            // 
            // print
            // 
            this.print.Depth = 0;
            this.print.Location = new System.Drawing.Point(97, 252);
            this.print.MouseState = global::MaterialSkin.MouseState.HOVER;
            this.print.Name = "print";
            this.print.Primary = true;
            this.print.Size = new System.Drawing.Size(180, 23);
            this.print.TabIndex = 5;
            this.print.Text = "Print document";
            this.print.UseVisualStyleBackColor = true;
            this.print.Click += new System.EventHandler(this.print_Click);
            // 
            // loginL
            // 
            this.loginL.AutoSize = true;
            this.loginL.Depth = 0;
            this.loginL.Font = new System.Drawing.Font("Roboto", 11F);
            this.loginL.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            this.loginL.Location = new System.Drawing.Point(93, 121);
            this.loginL.MouseState = global::MaterialSkin.MouseState.HOVER;
            this.loginL.Name = "loginL";
            this.loginL.Size = new System.Drawing.Size(77, 19);
            this.loginL.TabIndex = 6;
            this.loginL.Text = "Username";
            // 
            // passwordL
            // 
            this.passwordL.AutoSize = true;
            this.passwordL.Depth = 0;
            this.passwordL.Font = new System.Drawing.Font("Roboto", 11F);
            this.passwordL.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            this.passwordL.Location = new System.Drawing.Point(93, 169);
            this.passwordL.MouseState = global::MaterialSkin.MouseState.HOVER;
            this.passwordL.Name = "passwordL";
            this.passwordL.Size = new System.Drawing.Size(75, 19);
            this.passwordL.TabIndex = 7;
            this.passwordL.Text = "Password";
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox1.Image = global::SafeQWindows.Properties.Resources._1_Mef1rxDVg1c2Q0wkoEwVUg;
            this.pictureBox1.Location = new System.Drawing.Point(97, 50);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(180, 87);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // UsernamePasswordDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(373, 290);
            this.Controls.Add(this.passwordL);
            this.Controls.Add(this.loginL);
            this.Controls.Add(this.print);
            this.Controls.Add(this.password);
            this.Controls.Add(this.login);
            this.Controls.Add(this.rememberme);
            this.Controls.Add(this.pictureBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "UsernamePasswordDialog";
            this.Text = "Office printer";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.UsernamePasswordDialog_FormClosing);
            this.Shown += new System.EventHandler(this.UsernamePasswordDialog_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private PictureBox pictureBox1;
        private MaterialCheckBox rememberme;
        private MaterialRaisedButton print;
        /// <summary>
        /// Public so the caller can read the entered username and password after the dialog returns
        /// OK.
        /// </summary>
        public MaterialSingleLineTextField login;
        public MaterialSingleLineTextField password;
        private MaterialLabel loginL;
        private MaterialLabel passwordL;
        private System.ComponentModel.IContainer components = null;
    }
}
