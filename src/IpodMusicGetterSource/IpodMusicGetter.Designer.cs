namespace IpodMusicGetter
{
    partial class IpodMusicGetter
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.GetDestination = new System.Windows.Forms.FolderBrowserDialog();
            this.PickDestination = new System.Windows.Forms.Button();
            this.GetMusic = new System.Windows.Forms.Button();
            this.iPodFiles = new System.Windows.Forms.Button();
            this.GetiPod = new System.Windows.Forms.FolderBrowserDialog();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.ts = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.ts)).BeginInit();
            this.SuspendLayout();
            // 
            // PickDestination
            // 
            this.PickDestination.Location = new System.Drawing.Point(34, 24);
            this.PickDestination.Name = "PickDestination";
            this.PickDestination.Size = new System.Drawing.Size(86, 37);
            this.PickDestination.TabIndex = 0;
            this.PickDestination.Text = "Output File Destination";
            this.PickDestination.UseVisualStyleBackColor = true;
            this.PickDestination.Click += new System.EventHandler(this.PickDestination_Click);
            // 
            // GetMusic
            // 
            this.GetMusic.Location = new System.Drawing.Point(83, 78);
            this.GetMusic.Name = "GetMusic";
            this.GetMusic.Size = new System.Drawing.Size(75, 23);
            this.GetMusic.TabIndex = 2;
            this.GetMusic.Text = "Get Music";
            this.GetMusic.UseVisualStyleBackColor = true;
            this.GetMusic.Click += new System.EventHandler(this.GetMusic_Click);
            // 
            // iPodFiles
            // 
            this.iPodFiles.Location = new System.Drawing.Point(126, 24);
            this.iPodFiles.Name = "iPodFiles";
            this.iPodFiles.Size = new System.Drawing.Size(86, 37);
            this.iPodFiles.TabIndex = 3;
            this.iPodFiles.Text = "Ipod_control Location";
            this.iPodFiles.UseVisualStyleBackColor = true;
            this.iPodFiles.Click += new System.EventHandler(this.iPodFiles_Click);
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(44, 123);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(158, 17);
            this.progressBar.Step = 1;
            this.progressBar.TabIndex = 4;
            // 
            // ts
            // 
            this.ts.Enabled = true;
            this.ts.Interval = 10000D;
            this.ts.SynchronizingObject = this;
            this.ts.Elapsed += new System.Timers.ElapsedEventHandler(this.ts_Elapsed);
            // 
            // IpodMusicGetter
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(256, 166);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.iPodFiles);
            this.Controls.Add(this.GetMusic);
            this.Controls.Add(this.PickDestination);
            this.Name = "IpodMusicGetter";
            this.Text = "IpodMusicGetter";
            ((System.ComponentModel.ISupportInitialize)(this.ts)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Timers.Timer ts;
    }
}
