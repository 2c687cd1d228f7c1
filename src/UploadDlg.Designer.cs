namespace ComDownloader
{
    partial class UploadDlg
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose ( bool disposing )
        {
            if ( disposing && ( components != null ) )
                {
                components.Dispose ( );
                }
            base.Dispose ( disposing );
        }

        private void InitializeComponent ( )
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager ( typeof ( UploadDlg ) );
            this.listOutput = new System.Windows.Forms.ListBox ( );
            this.labelMessage = new System.Windows.Forms.Label ( );
            this.btnCancel = new System.Windows.Forms.Button ( );
            this.progressBar1 = new System.Windows.Forms.ProgressBar ( );
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker ( );
            this.SuspendLayout ( );
            // 
            // listOutput
            // 
            this.listOutput.FormattingEnabled = true;
            this.listOutput.Location = new System.Drawing.Point ( 15 , 65 );
            this.listOutput.Name = "listOutput";
            this.listOutput.Size = new System.Drawing.Size ( 391 , 485 );
            this.listOutput.TabIndex = 7;
            // 
            // labelMessage
            // 
            this.labelMessage.AutoSize = true;
            this.labelMessage.Location = new System.Drawing.Point ( 12 , 12 );
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.Size = new System.Drawing.Size ( 72 , 13 );
            this.labelMessage.TabIndex = 6;
            this.labelMessage.Text = "labelMessage";
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point ( 331 , 36 );
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size ( 75 , 23 );
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler ( this.btnCancel_Click );
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point ( 12 , 36 );
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size ( 294 , 23 );
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar1.TabIndex = 4;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            // 
            // UploadDlg
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF ( 6F , 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size ( 427 , 563 );
            this.Controls.Add ( this.listOutput );
            this.Controls.Add ( this.labelMessage );
            this.Controls.Add ( this.btnCancel );
            this.Controls.Add ( this.progressBar1 );
            this.Icon = ( ( System.Drawing.Icon ) ( resources.GetObject ( "$this.Icon" ) ) );
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UploadDlg";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Read Progress";
            this.TopMost = true;
            this.ResumeLayout ( false );
            this.PerformLayout ( );
        }

        private System.Windows.Forms.ListBox listOutput;
        private System.Windows.Forms.Label labelMessage;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
    }
}
