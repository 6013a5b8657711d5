/*
 * Attaches an .mdf file to a local SQL Server named instance, or takes a database offline and
 * drops it, from a small Windows Forms dialog. Picking a file fills the path box, and the file's
 * name without folder or ".mdf" becomes the editable database name. Execute builds one connection
 * and hands it to the helper methods. Each helper closes and reopens it, runs one statement and
 * appends OK or FAILED with the server message to the log box. A failed attach is retried after
 * offline and drop, then optionally after the log file is moved aside.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Data.SqlClient;

namespace Nordato.Installer
{
    public class DlgAttachDb : Form
    {

        /// <summary>
        /// Instance name placed after "(local)\" in the connection string, so "SQLEXPRESS" gives
        /// Data Source=(local)\SQLEXPRESS.
        /// </summary>
        string _server;

        public DlgAttachDb(string server)
        {

            _server = server;
            InitializeComponent();

        }

        /// <summary>
        /// Stays null here, which is why Dispose checks it before disposing.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
    #region Windows Designer generated code

    private System.Windows.Forms.Button btnClose;
    private System.Windows.Forms.RichTextBox rtb;
        private System.Windows.Forms.GroupBox groupControl1;
        private System.Windows.Forms.Button btnAttachExecute;
        private System.Windows.Forms.GroupBox groupControl3;
        private System.Windows.Forms.Label labelControl4;
    public System.Windows.Forms.TextBox txtDatabaseName;
    private System.Windows.Forms.Label labelControl5;
    public System.Windows.Forms.TextBox buttonEdit3;
    private System.Windows.Forms.TextBox bePath;
    private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.RadioButton radDetach;
        private System.Windows.Forms.RadioButton radAttach;

    /// <summary>
    /// At load the path box is empty, so NameChanged leaves the name box empty.
    /// </summary>
    private void DlgAttachDb_Load(object sender, EventArgs e)
    {
      NameChanged();
    }
    private void OpenFileDialog_Click(object sender, EventArgs e)
    {
      OpenDialog();
    }

    private void OpenDialog()
    {
      using (OpenFileDialog dlg = new OpenFileDialog())
      {
        dlg.ValidateNames = false;
        dlg.InitialDirectory = @"C:\Program Files\Microsoft SQL Server\MSSQL.1\MSSQL\Data";
        dlg.Filter = "Microsoft SQL Database (*.mdf)|*.mdf"; 
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
          bePath.Text = dlg.FileName;
          NameChanged();
        }
      }
    }
    private void chkPathAsName_CheckedChanged(object sender, System.EventArgs e)
    {
      NameChanged();
    }

    /// <summary>
    /// Example: "C:\Data\Sales.mdf" yields "Sales". With no separator, LastIndexOf gives -1 and
    /// Substring(0) keeps the whole text. Replace is case-sensitive and removes every ".mdf", so
    /// "X.MDF" stays unchanged.
    /// </summary>
    private void NameChanged()
    {

      string Path = bePath.Text;
      int nStart = Path.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
      txtDatabaseName.Text = Path.Substring(nStart + 1);
      txtDatabaseName.Text = txtDatabaseName.Text.Replace(".mdf", "");

    }
    private void btnAttach_Click(object sender, System.EventArgs e)
    {
      bool bDetachSuccess = false;
      bool bDropSuccess = false;
      bool Success = false;
      bool bAttachSuccess = false;
      try
      {
        rtb.Clear();
        // If the form was shown with ShowDialog, setting DialogResult also closes it.
        if (String.IsNullOrEmpty(txtDatabaseName.Text) == true)
        {
          MessageBox.Show("A database name is required.", @"Open Database", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
          txtDatabaseName.Focus();
          this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
          return;
        }


        // Uses the current Windows account. The connection is not opened here, because every
        // helper opens it itself.
        using (SqlConnection cnTemp1 = new System.Data.SqlClient.SqlConnection(string.Format(@"Data Source=(local)\{0};Integrated Security=True;Connect Timeout=30;User Instance=False",_server)))
        {

            string DatabasePath = bePath.Text;
            string DatabaseName = txtDatabaseName.Text;

            // Attach is the designer default, since radAttach starts checked.
            if (radAttach.Checked)
            {

                rtb.Text += "Database Attach: Attempt 1\n\n";
                Create(cnTemp1, ref Success, DatabasePath, DatabaseName);
                Online(cnTemp1, ref bAttachSuccess, DatabaseName);


                // Create and Online only ever set their flags to true. A success in an earlier
                // attempt therefore stays recorded in every later check.
                if ((Success == false) || (bAttachSuccess == false))
                {
                    rtb.Text += "Database Attach: Attempt 2\n\n";
                    Offline(cnTemp1, ref bDetachSuccess, DatabaseName);
                    // Drop runs only after a successful offline, so bDropSuccess can be true only
                    // when bDetachSuccess is.
                    if (bDetachSuccess) Drop(cnTemp1, ref bDropSuccess, DatabaseName);

                    if (bDetachSuccess || bDropSuccess)
                    {
                        Create(cnTemp1, ref Success, DatabasePath, DatabaseName);
                        Online(cnTemp1, ref bAttachSuccess, DatabaseName);
                        if ((Success == false) || (bAttachSuccess == false))
                        {
                            // Derives the log name, e.g. "C:\Data\Sales.mdf" becomes
                            // "C:\Data\Sales_log.ldf". The file must exist and the user must
                            // answer Yes before attempt 3 runs.
                            string LogFileName = DatabasePath.Replace(".mdf", "_log.ldf");
                            if (System.IO.File.Exists(LogFileName) && System.Windows.Forms.MessageBox.Show("Database attach failed. \n\nWould you like to try a backup and replacement of the database log file?", "Log File: Backup & Replace", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                            {
                                rtb.Text += "Database Attach: Attempt 3 - log file backup and replacement\n\n";
                                try
                                {
                                    // File.Copy without overwrite throws if the .bak file already
                                    // exists. The catch below then skips the delete and the retry.
                                    System.IO.File.Copy(LogFileName, LogFileName + ".bak"); //copy file to new name
                                    System.IO.File.Delete(LogFileName);                     //unassociate file with SQL
                                    Create(cnTemp1, ref Success, DatabasePath, DatabaseName);
                                    Online(cnTemp1, ref bAttachSuccess, DatabaseName);
                                }
                                catch (Exception ex) { rtb.Text += "Error creating backup of log file: \n" + ex.Message; }

                            }
                        }
                    }
                }
                


            }
            else
            {

                rtb.Text += "Database Detach\n\n";
                Offline(cnTemp1, ref bDetachSuccess, DatabaseName);
                if (bDetachSuccess) Drop(cnTemp1, ref bDropSuccess, DatabaseName);

            }


        }





      }
      catch (Exception ex)
      {
        // Catches what the helpers let through, since they catch only SqlException.
        MessageBox.Show(ex.Message, @"Reset Connection", MessageBoxButtons.OK, MessageBoxIcon.Error);

      }
    }

    /// <summary>
    /// Doubles closing brackets so the name can sit inside [...], e.g. "a]b" becomes "a]]b". The
    /// log lines show the raw name.
    /// </summary>
    private static string QuoteName(string name)
    {
      return name.Replace("]", "]]");
    }

    /// <summary>
    /// Doubles single quotes for a T-SQL string literal, e.g. "O'Neil" becomes "O''Neil".
    /// </summary>
    private static string QuoteLiteral(string value)
    {
      return value.Replace("'", "''");
    }

    /// <summary>
    /// Close before Open gives every statement a freshly opened connection. Close on an already
    /// closed connection does nothing. The return value mirrors the ref flag, and callers use only
    /// the flag.
    /// </summary>
    private bool Online(System.Data.SqlClient.SqlConnection cnTemp1, ref bool Success, string DatabaseName)
    {
      //Bring the database online
      try
      {
        cnTemp1.Close();
        cnTemp1.Open();
        SqlCommand cmdTemp1 = new SqlCommand(
          @"ALTER DATABASE [" + QuoteName(DatabaseName) + "] SET ONLINE", cnTemp1);
        cmdTemp1.ExecuteNonQuery();
        rtb.Text += @"ALTER DATABASE [" + DatabaseName + "] - OK\n\n";
          Success = true;
      }
      catch (SqlException ex)
        {
          rtb.Text += @"ALTER DATABASE [" + DatabaseName + "] - FAILED \n" + ex.Message + "\n\n";
        }
        return Success;
    }
    /// <summary>
    /// Attaches with only the data file listed in ON (FILENAME = ...). A failure is logged and
    /// leaves Success unchanged.
    /// </summary>
    private bool Create(System.Data.SqlClient.SqlConnection cnTemp1, ref bool Success, string DatabasePath, string DatabaseName)
    {
      //Attach file
      try
      {
        cnTemp1.Close();
        cnTemp1.Open();
        SqlCommand cmdTemp1 = new SqlCommand(
          @"CREATE DATABASE [" + QuoteName(DatabaseName) + "] ON (FILENAME = '" + QuoteLiteral(DatabasePath) + "') FOR ATTACH", cnTemp1);
        cmdTemp1.ExecuteNonQuery();
        rtb.Text += @"CREATE DATABASE [" + DatabaseName + "] - OK\n\n";
        Success = true;
      }
      catch (SqlException ex)
      {
        rtb.Text += @"CREATE DATABASE [" + DatabaseName + "] - FAILED \n" + ex.Message + "\n\n";
      }
      return Success;
    }
    /// <summary>
    /// Unlike Create and Online, this sets its flag to false on failure. It drops only the server's
    /// entry for the database.
    /// </summary>
    private bool Drop(System.Data.SqlClient.SqlConnection cnTemp1, ref bool bDropSuccess, string DatabaseName)
    {
      //Drop. This does NOT delete the file
      try
      {
        cnTemp1.Close();
        cnTemp1.Open();
        SqlCommand cmdTemp1 = new SqlCommand(
          @"DROP DATABASE [" + QuoteName(DatabaseName) + "]", cnTemp1);
        cmdTemp1.ExecuteNonQuery();
        rtb.Text += @"DROP DATABASE [" + DatabaseName + "] - OK\n\n";
          bDropSuccess = true;
      }
      catch (SqlException ex)
      {
        rtb.Text += @"DROP DATABASE [" + DatabaseName + "] - FAILED \n" + ex.Message + "\n\n";
          bDropSuccess = false;
     }
        return bDropSuccess;
      }
    /// <summary>
    /// Sets the database OFFLINE, which must succeed before the callers will try Drop.
    /// </summary>
    private bool Offline(System.Data.SqlClient.SqlConnection cnTemp1, ref bool bDetachSuccess, string DatabaseName)
    {
      //Detach 
      try
      {
        cnTemp1.Close();
        cnTemp1.Open();
        SqlCommand cmdTemp1 = new SqlCommand(
          @"ALTER DATABASE [" + QuoteName(DatabaseName) + "] SET OFFLINE", cnTemp1);
        cmdTemp1.ExecuteNonQuery();
        rtb.Text += @"ALTER DATABASE [" + DatabaseName + "] - OK\n\n";
          bDetachSuccess = true;
      }
      catch (SqlException ex)
      {
        rtb.Text += @"ALTER DATABASE [" + DatabaseName + "] - FAILED \n" + ex.Message + "\n\n";
          bDetachSuccess = false;
     }
        return bDetachSuccess;
      }


    private void btnClose_Click(object sender, System.EventArgs e)
    {
      this.Close();
    }

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // Releases designer components only on an explicit dispose, then lets the base Form release
      // its controls.
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

        /// <summary>
        /// Wires the browse button to OpenFileDialog_Click, Execute to btnAttach_Click, Close to
        /// btnClose_Click and Load to DlgAttachDb_Load. bePath is read-only, so the path can only
        /// come from the file dialog.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DlgAttachDb));
            this.btnClose = new System.Windows.Forms.Button();
            this.groupControl3 = new System.Windows.Forms.GroupBox();
            this.bePath = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.labelControl4 = new System.Windows.Forms.Label();
            this.txtDatabaseName = new System.Windows.Forms.TextBox();
            this.labelControl5 = new System.Windows.Forms.Label();
            this.groupControl1 = new System.Windows.Forms.GroupBox();
            this.btnAttachExecute = new System.Windows.Forms.Button();
            this.rtb = new System.Windows.Forms.RichTextBox();
            this.buttonEdit3 = new System.Windows.Forms.TextBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.radAttach = new System.Windows.Forms.RadioButton();
            this.radDetach = new System.Windows.Forms.RadioButton();
            this.groupControl3.SuspendLayout();
            this.groupControl1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(424, 3);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 1;
            this.btnClose.Text = "Close";
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // groupControl3
            // 
            this.groupControl3.Controls.Add(this.bePath);
            this.groupControl3.Controls.Add(this.button1);
            this.groupControl3.Controls.Add(this.labelControl4);
            this.groupControl3.Controls.Add(this.txtDatabaseName);
            this.groupControl3.Controls.Add(this.labelControl5);
            this.groupControl3.Location = new System.Drawing.Point(12, 12);
            this.groupControl3.Name = "groupControl3";
            this.groupControl3.Size = new System.Drawing.Size(478, 78);
            this.groupControl3.TabIndex = 10;
            this.groupControl3.TabStop = false;
            this.groupControl3.Text = "Database";
            // 
            // bePath
            // 
            this.bePath.Location = new System.Drawing.Point(71, 19);
            this.bePath.Name = "bePath";
            this.bePath.ReadOnly = true;
            this.bePath.Size = new System.Drawing.Size(374, 20);
            this.bePath.TabIndex = 5;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(451, 16);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(21, 23);
            this.button1.TabIndex = 6;
            this.button1.Text = "...";
            this.button1.Click += new System.EventHandler(this.OpenFileDialog_Click);
            // 
            // labelControl4
            // 
            this.labelControl4.Enabled = false;
            this.labelControl4.Location = new System.Drawing.Point(20, 47);
            this.labelControl4.Name = "labelControl4";
            this.labelControl4.Size = new System.Drawing.Size(46, 18);
            this.labelControl4.TabIndex = 4;
            this.labelControl4.Text = "Name:";
            // 
            // txtDatabaseName
            // 
            this.txtDatabaseName.Location = new System.Drawing.Point(71, 45);
            this.txtDatabaseName.Name = "txtDatabaseName";
            this.txtDatabaseName.Size = new System.Drawing.Size(374, 20);
            this.txtDatabaseName.TabIndex = 3;
            // 
            // labelControl5
            // 
            this.labelControl5.Location = new System.Drawing.Point(20, 21);
            this.labelControl5.Name = "labelControl5";
            this.labelControl5.Size = new System.Drawing.Size(46, 20);
            this.labelControl5.TabIndex = 1;
            this.labelControl5.Text = "Path:";
            // 
            // groupControl1
            // 
            this.groupControl1.Controls.Add(this.radDetach);
            this.groupControl1.Controls.Add(this.radAttach);
            this.groupControl1.Controls.Add(this.btnAttachExecute);
            this.groupControl1.Location = new System.Drawing.Point(12, 96);
            this.groupControl1.Name = "groupControl1";
            this.groupControl1.Size = new System.Drawing.Size(478, 71);
            this.groupControl1.TabIndex = 9;
            this.groupControl1.TabStop = false;
            this.groupControl1.Text = "Action";
            // 
            // btnAttachExecute
            // 
            this.btnAttachExecute.Location = new System.Drawing.Point(392, 39);
            this.btnAttachExecute.Name = "btnAttachExecute";
            this.btnAttachExecute.Size = new System.Drawing.Size(80, 23);
            this.btnAttachExecute.TabIndex = 6;
            this.btnAttachExecute.Text = "Execute";
            this.btnAttachExecute.Click += new System.EventHandler(this.btnAttach_Click);
            // 
            // rtb
            // 
            this.rtb.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rtb.Location = new System.Drawing.Point(12, 173);
            this.rtb.Name = "rtb";
            this.rtb.Size = new System.Drawing.Size(478, 311);
            this.rtb.TabIndex = 2;
            this.rtb.Text = "";
            // 
            // buttonEdit3
            // 
            this.buttonEdit3.Location = new System.Drawing.Point(0, 0);
            this.buttonEdit3.Name = "buttonEdit3";
            this.buttonEdit3.Size = new System.Drawing.Size(100, 20);
            this.buttonEdit3.TabIndex = 0;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnClose);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 489);
            this.panel1.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(502, 36);
            this.panel1.TabIndex = 11;
            // 
            // radAttach
            // 
            this.radAttach.AutoSize = true;
            this.radAttach.Checked = true;
            this.radAttach.Location = new System.Drawing.Point(71, 19);
            this.radAttach.Name = "radAttach";
            this.radAttach.Size = new System.Drawing.Size(56, 17);
            this.radAttach.TabIndex = 7;
            this.radAttach.TabStop = true;
            this.radAttach.Text = "Attach";
            this.radAttach.UseVisualStyleBackColor = true;
            // 
            // radDetach
            // 
            this.radDetach.AutoSize = true;
            this.radDetach.Location = new System.Drawing.Point(71, 42);
            this.radDetach.Name = "radDetach";
            this.radDetach.Size = new System.Drawing.Size(60, 17);
            this.radDetach.TabIndex = 7;
            this.radDetach.Text = "Detach";
            this.radDetach.UseVisualStyleBackColor = true;
            // 
            // DlgAttachDb
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(502, 525);
            this.Controls.Add(this.rtb);
            this.Controls.Add(this.groupControl1);
            this.Controls.Add(this.groupControl3);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DlgAttachDb";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Attach / Detach Database";
            this.Load += new System.EventHandler(this.DlgAttachDb_Load);
            this.groupControl3.ResumeLayout(false);
            this.groupControl3.PerformLayout();
            this.groupControl1.ResumeLayout(false);
            this.groupControl1.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    #endregion
    }

}
