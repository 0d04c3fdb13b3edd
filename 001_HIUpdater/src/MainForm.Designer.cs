namespace HIUpdater
{
    partial class MainForm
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.lbConnectInfo = new System.Windows.Forms.Label();
            this.lbBottom1 = new System.Windows.Forms.Label();
            this.lbSupportedDevs = new System.Windows.Forms.Label();
            this.panelContent = new System.Windows.Forms.Panel();
            this.panelLogo = new System.Windows.Forms.Panel();
            this.lbSeparator = new System.Windows.Forms.Label();
            this.lbBottom2 = new System.Windows.Forms.Label();
            this.panelContent.SuspendLayout();
            this.SuspendLayout();
            // 
            // lbConnectInfo
            // 
            this.lbConnectInfo.Font = new System.Drawing.Font("Calibri", 26F);
            this.lbConnectInfo.Location = new System.Drawing.Point(3, 16);
            this.lbConnectInfo.Name = "lbConnectInfo";
            this.lbConnectInfo.Size = new System.Drawing.Size(546, 133);
            this.lbConnectInfo.TabIndex = 3;
            this.lbConnectInfo.Text = "Please connect the device to the USB";
            this.lbConnectInfo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lbBottom1
            // 
            this.lbBottom1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lbBottom1.Font = new System.Drawing.Font("Calibri", 10F);
            this.lbBottom1.Location = new System.Drawing.Point(12, 203);
            this.lbBottom1.Name = "lbBottom1";
            this.lbBottom1.Size = new System.Drawing.Size(114, 54);
            this.lbBottom1.TabIndex = 4;
            this.lbBottom1.Text = "Supported devices:";
            // 
            // lbSupportedDevs
            // 
            this.lbSupportedDevs.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lbSupportedDevs.Font = new System.Drawing.Font("Calibri", 10F);
            this.lbSupportedDevs.Location = new System.Drawing.Point(12, 222);
            this.lbSupportedDevs.Name = "lbSupportedDevs";
            this.lbSupportedDevs.Size = new System.Drawing.Size(334, 35);
            this.lbSupportedDevs.TabIndex = 5;
            this.lbSupportedDevs.Text = "HILink\r\nHISmart";
            // 
            // panelContent
            // 
            this.panelContent.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelContent.Controls.Add(this.lbConnectInfo);
            this.panelContent.Location = new System.Drawing.Point(12, 12);
            this.panelContent.Name = "panelContent";
            this.panelContent.Size = new System.Drawing.Size(552, 164);
            this.panelContent.TabIndex = 6;
            // 
            // panelLogo
            // 
            this.panelLogo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.panelLogo.BackgroundImage = global::HIUpdater.Properties.Resources.Valvorix_Colour_CMYK;
            this.panelLogo.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.panelLogo.Location = new System.Drawing.Point(352, 188);
            this.panelLogo.Name = "panelLogo";
            this.panelLogo.Size = new System.Drawing.Size(212, 71);
            this.panelLogo.TabIndex = 7;
            // 
            // lbSeparator
            // 
            this.lbSeparator.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbSeparator.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lbSeparator.Location = new System.Drawing.Point(12, 185);
            this.lbSeparator.Name = "lbSeparator";
            this.lbSeparator.Size = new System.Drawing.Size(552, 2);
            this.lbSeparator.TabIndex = 8;
            // 
            // lbBottom2
            // 
            this.lbBottom2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lbBottom2.Font = new System.Drawing.Font("Calibri", 10F);
            this.lbBottom2.Location = new System.Drawing.Point(132, 203);
            this.lbBottom2.Name = "lbBottom2";
            this.lbBottom2.Size = new System.Drawing.Size(214, 54);
            this.lbBottom2.TabIndex = 9;
            this.lbBottom2.Text = "bottom2";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(576, 261);
            this.Controls.Add(this.lbBottom2);
            this.Controls.Add(this.lbSeparator);
            this.Controls.Add(this.panelLogo);
            this.Controls.Add(this.lbSupportedDevs);
            this.Controls.Add(this.lbBottom1);
            this.Controls.Add(this.panelContent);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "HIUpdater";
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyDown);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyUp);
            this.panelContent.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Label lbConnectInfo;
        private System.Windows.Forms.Label lbBottom1;
        private System.Windows.Forms.Label lbSupportedDevs;
        private System.Windows.Forms.Panel panelContent;
        private System.Windows.Forms.Panel panelLogo;
        private System.Windows.Forms.Label lbSeparator;
        private System.Windows.Forms.Label lbBottom2;
    }
}
