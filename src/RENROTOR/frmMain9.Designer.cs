namespace RENROTOR {
    partial class frmMain9 {
        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.ProgressBar progressBar;
        private RENROTOR.Controls.HPButton btnClose;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.lblMessage = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.btnClose = new RENROTOR.Controls.HPButton();
            this.SuspendLayout();

            this.lblMessage.Location = new System.Drawing.Point(20, 20);
            this.lblMessage.Size = new System.Drawing.Size(380, 24);
            this.lblMessage.Font = new System.Drawing.Font("Arial", 9.75F);

            this.progressBar.Location = new System.Drawing.Point(20, 56);
            this.progressBar.Size = new System.Drawing.Size(380, 20);
            this.progressBar.Minimum = 0;
            this.progressBar.Maximum = 100;

            this.btnClose.Location = new System.Drawing.Point(300, 96);
            this.btnClose.Size = new System.Drawing.Size(100, 32);
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);

            this.ClientSize = new System.Drawing.Size(420, 148);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.BackColor = System.Drawing.Color.White;
            this.Shown += new System.EventHandler(this.frmMain9_Shown);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
