/*
 * A fixed-size wait dialog that shows itself over its owner as soon as it is built, and reports
 * progress on a bar.
 */
namespace Nordato.Installer.Dialogs {
    public class DlgWait : System.Windows.Forms.Form {

        #region " Form Events "

        public DlgWait(System.Windows.Forms.Form owner) {
            this.InitializeComponent();
            this.Show(owner);
            this.Refresh();
            this.lblWait.Refresh();
        }

        #endregion

        #region " Methods "

        public void Progress(int percentage) {
            // The bar keeps its default 0–100 range, so a percentage outside it throws
            // ArgumentOutOfRangeException.
            this.pbWait.Value = percentage;
        }

        #endregion

        #region " Designer "

        private System.Windows.Forms.Label lblWait;
        private System.Windows.Forms.ProgressBar pbWait;

        private void InitializeComponent() {
            this.lblWait = new System.Windows.Forms.Label();
            this.pbWait = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // lblWait
            // 
            this.lblWait.AutoSize = true;
            this.lblWait.Location = new System.Drawing.Point(12, 9);
            this.lblWait.Name = "lblWait";
            this.lblWait.Size = new System.Drawing.Size(201, 13);
            this.lblWait.TabIndex = 0;
            this.lblWait.Text = "Checking the installation, please wait...";
            // 
            // pbWait
            // 
            this.pbWait.Location = new System.Drawing.Point(12, 30);
            this.pbWait.Name = "pbWait";
            this.pbWait.Size = new System.Drawing.Size(260, 23);
            this.pbWait.TabIndex = 1;
            // 
            // DlgWait
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 65);
            this.ControlBox = false;
            this.Controls.Add(this.lblWait);
            this.Controls.Add(this.pbWait);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "DlgWait";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Please Wait";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
