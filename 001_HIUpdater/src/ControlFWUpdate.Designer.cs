namespace HIUpdater
{
    partial class ControlFwUpdate
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.pbUpdate = new System.Windows.Forms.ProgressBar();
            this.lbUpdateStatus = new System.Windows.Forms.Label();
            this.btnUpdate = new System.Windows.Forms.Button();
            this.lbFwVer = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // pbUpdate
            // 
            this.pbUpdate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.pbUpdate.Location = new System.Drawing.Point(8, 88);
            this.pbUpdate.Name = "pbUpdate";
            this.pbUpdate.Size = new System.Drawing.Size(535, 23);
            this.pbUpdate.TabIndex = 1;
            // 
            // lbUpdateStatus
            // 
            this.lbUpdateStatus.AutoSize = true;
            this.lbUpdateStatus.Font = new System.Drawing.Font("Calibri", 16F);
            this.lbUpdateStatus.Location = new System.Drawing.Point(3, 5);
            this.lbUpdateStatus.Name = "lbUpdateStatus";
            this.lbUpdateStatus.Size = new System.Drawing.Size(483, 54);
            this.lbUpdateStatus.TabIndex = 3;
            this.lbUpdateStatus.Text = "A new firmware version is available for your device.\r\nPlease press 'Start' to proceed with the update.";
            // 
            // btnUpdate
            // 
            this.btnUpdate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.btnUpdate.Location = new System.Drawing.Point(386, 126);
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new System.Drawing.Size(157, 23);
            this.btnUpdate.TabIndex = 4;
            this.btnUpdate.Text = "Start";
            this.btnUpdate.UseVisualStyleBackColor = true;
            this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
            // 
            // lbFwVer
            // 
            this.lbFwVer.AutoSize = true;
            this.lbFwVer.Font = new System.Drawing.Font("Calibri", 10F);
            this.lbFwVer.Location = new System.Drawing.Point(5, 130);
            this.lbFwVer.Name = "lbFwVer";
            this.lbFwVer.Size = new System.Drawing.Size(109, 17);
            this.lbFwVer.TabIndex = 9;
            this.lbFwVer.Text = "Firmware version:";
            // 
            // ControlFwUpdate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lbFwVer);
            this.Controls.Add(this.btnUpdate);
            this.Controls.Add(this.lbUpdateStatus);
            this.Controls.Add(this.pbUpdate);
            this.Name = "ControlFwUpdate";
            this.Size = new System.Drawing.Size(546, 191);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.ProgressBar pbUpdate;
        private System.Windows.Forms.Label lbUpdateStatus;
        private System.Windows.Forms.Button btnUpdate;
        private System.Windows.Forms.Label lbFwVer;
    }
}
