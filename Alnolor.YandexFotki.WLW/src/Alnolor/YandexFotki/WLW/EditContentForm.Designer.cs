namespace Alnolor.YandexFotki.WLW
{
    partial class EditContentForm
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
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

        #region Component Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.photoBox = new System.Windows.Forms.PictureBox();
            this.SizeGroupBox = new System.Windows.Forms.GroupBox();
            this.sizesLayout = new System.Windows.Forms.FlowLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)(this.photoBox)).BeginInit();
            this.SizeGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // photoBox
            // 
            this.photoBox.Dock = System.Windows.Forms.DockStyle.Top;
            this.photoBox.Location = new System.Drawing.Point(10, 10);
            this.photoBox.Name = "photoBox";
            this.photoBox.Padding = new System.Windows.Forms.Padding(0, 0, 0, 10);
            this.photoBox.Size = new System.Drawing.Size(180, 75);
            this.photoBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.photoBox.TabIndex = 1;
            this.photoBox.TabStop = false;
            // 
            // SizeGroupBox
            // 
            this.SizeGroupBox.AutoSize = true;
            this.SizeGroupBox.Controls.Add(this.sizesLayout);
            this.SizeGroupBox.Dock = System.Windows.Forms.DockStyle.Top;
            this.SizeGroupBox.Location = new System.Drawing.Point(10, 85);
            this.SizeGroupBox.Name = "SizeGroupBox";
            this.SizeGroupBox.Size = new System.Drawing.Size(180, 19);
            this.SizeGroupBox.TabIndex = 2;
            this.SizeGroupBox.TabStop = false;
            this.SizeGroupBox.Text = "Размер";
            // 
            // sizesLayout
            // 
            this.sizesLayout.AutoSize = true;
            this.sizesLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.sizesLayout.Location = new System.Drawing.Point(3, 16);
            this.sizesLayout.Name = "sizesLayout";
            this.sizesLayout.Size = new System.Drawing.Size(174, 0);
            this.sizesLayout.TabIndex = 0;
            // 
            // EditContentForm
            // 
            this.Controls.Add(this.SizeGroupBox);
            this.Controls.Add(this.photoBox);
            this.Name = "EditContentForm";
            this.Padding = new System.Windows.Forms.Padding(10);
            ((System.ComponentModel.ISupportInitialize)(this.photoBox)).EndInit();
            this.SizeGroupBox.ResumeLayout(false);
            this.SizeGroupBox.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
        private System.Windows.Forms.PictureBox photoBox;
        private System.Windows.Forms.GroupBox SizeGroupBox;
        private System.Windows.Forms.FlowLayoutPanel sizesLayout;
    }
}
