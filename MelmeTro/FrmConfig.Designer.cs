using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MelmeTro
{
    partial class FrmConfig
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
            // components is only created when the designer adds non-control components, so it may
            // be null here; the base call still disposes the form's controls.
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmConfig));
            this.gbSSLCert = new System.Windows.Forms.GroupBox();
            this.btnDeleteCertificate = new System.Windows.Forms.Button();
            this.lblFileName1 = new System.Windows.Forms.Label();
            this.btnBrowseFile1 = new System.Windows.Forms.Button();
            this.lblFileName = new System.Windows.Forms.Label();
            this.btnBrowseFile = new System.Windows.Forms.Button();
            this.label6 = new System.Windows.Forms.Label();
            this.btnSaveCert = new System.Windows.Forms.Button();
            this.txtCertPassword = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.cmbSSLFormat = new System.Windows.Forms.ComboBox();
            this.gbSSLCert.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbSSLCert
            // 
            this.gbSSLCert.Controls.Add(this.btnDeleteCertificate);
            this.gbSSLCert.Controls.Add(this.lblFileName1);
            this.gbSSLCert.Controls.Add(this.btnBrowseFile1);
            this.gbSSLCert.Controls.Add(this.lblFileName);
            this.gbSSLCert.Controls.Add(this.btnBrowseFile);
            this.gbSSLCert.Controls.Add(this.label6);
            this.gbSSLCert.Controls.Add(this.btnSaveCert);
            this.gbSSLCert.Controls.Add(this.txtCertPassword);
            this.gbSSLCert.Controls.Add(this.label7);
            this.gbSSLCert.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gbSSLCert.Location = new System.Drawing.Point(10, 47);
            this.gbSSLCert.Name = "gbSSLCert";
            this.gbSSLCert.Size = new System.Drawing.Size(598, 143);
            this.gbSSLCert.TabIndex = 13;
            this.gbSSLCert.TabStop = false;
            this.gbSSLCert.Text = "SSL Certificate";
            // 
            // btnDeleteCertificate
            // 
            this.btnDeleteCertificate.BackColor = System.Drawing.Color.CadetBlue;
            this.btnDeleteCertificate.FlatAppearance.BorderColor = System.Drawing.Color.Black;
            this.btnDeleteCertificate.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnDeleteCertificate.ForeColor = System.Drawing.Color.White;
            this.btnDeleteCertificate.Location = new System.Drawing.Point(264, 105);
            this.btnDeleteCertificate.Name = "btnDeleteCertificate";
            this.btnDeleteCertificate.Size = new System.Drawing.Size(160, 32);
            this.btnDeleteCertificate.TabIndex = 87;
            this.btnDeleteCertificate.Text = "Delete Certificate";
            this.btnDeleteCertificate.UseVisualStyleBackColor = false;
            this.btnDeleteCertificate.Click += new System.EventHandler(this.btnDeleteCertificate_Click);
            // 
            // lblFileName1
            // 
            this.lblFileName1.AutoSize = true;
            this.lblFileName1.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblFileName1.ForeColor = System.Drawing.Color.Maroon;
            this.lblFileName1.Location = new System.Drawing.Point(13, 108);
            this.lblFileName1.Name = "lblFileName1";
            this.lblFileName1.Size = new System.Drawing.Size(0, 12);
            this.lblFileName1.TabIndex = 86;
            // 
            // btnBrowseFile1
            // 
            this.btnBrowseFile1.BackColor = System.Drawing.Color.Transparent;
            this.btnBrowseFile1.FlatAppearance.BorderColor = System.Drawing.Color.White;
            this.btnBrowseFile1.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnBrowseFile1.ForeColor = System.Drawing.SystemColors.Desktop;
            this.btnBrowseFile1.Image = ((System.Drawing.Image)(resources.GetObject("btnBrowseFile1.Image")));
            this.btnBrowseFile1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnBrowseFile1.Location = new System.Drawing.Point(9, 67);
            this.btnBrowseFile1.Name = "btnBrowseFile1";
            this.btnBrowseFile1.Size = new System.Drawing.Size(178, 31);
            this.btnBrowseFile1.TabIndex = 85;
            this.btnBrowseFile1.Text = "BROWSE FILE";
            this.btnBrowseFile1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnBrowseFile1.UseVisualStyleBackColor = false;
            this.btnBrowseFile1.Click += new System.EventHandler(this.btnBrowseFile1_Click);
            // 
            // lblFileName
            // 
            this.lblFileName.AutoSize = true;
            this.lblFileName.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblFileName.ForeColor = System.Drawing.Color.Maroon;
            this.lblFileName.Location = new System.Drawing.Point(12, 52);
            this.lblFileName.Name = "lblFileName";
            this.lblFileName.Size = new System.Drawing.Size(0, 12);
            this.lblFileName.TabIndex = 84;
            // 
            // btnBrowseFile
            // 
            this.btnBrowseFile.BackColor = System.Drawing.Color.Transparent;
            this.btnBrowseFile.FlatAppearance.BorderColor = System.Drawing.Color.White;
            this.btnBrowseFile.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnBrowseFile.ForeColor = System.Drawing.SystemColors.Desktop;
            this.btnBrowseFile.Image = ((System.Drawing.Image)(resources.GetObject("btnBrowseFile.Image")));
            this.btnBrowseFile.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnBrowseFile.Location = new System.Drawing.Point(10, 23);
            this.btnBrowseFile.Name = "btnBrowseFile";
            this.btnBrowseFile.Size = new System.Drawing.Size(178, 31);
            this.btnBrowseFile.TabIndex = 82;
            this.btnBrowseFile.Text = "BROWSE FILE";
            this.btnBrowseFile.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnBrowseFile.UseVisualStyleBackColor = false;
            this.btnBrowseFile.Click += new System.EventHandler(this.btnBrowseFile_Click);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label6.ForeColor = System.Drawing.Color.Red;
            this.label6.Location = new System.Drawing.Point(7, 116);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(0, 13);
            this.label6.TabIndex = 10;
            this.label6.Visible = false;
            // 
            // btnSaveCert
            // 
            this.btnSaveCert.BackColor = System.Drawing.Color.CadetBlue;
            this.btnSaveCert.FlatAppearance.BorderColor = System.Drawing.Color.Black;
            this.btnSaveCert.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnSaveCert.ForeColor = System.Drawing.Color.White;
            this.btnSaveCert.Location = new System.Drawing.Point(430, 105);
            this.btnSaveCert.Name = "btnSaveCert";
            this.btnSaveCert.Size = new System.Drawing.Size(160, 32);
            this.btnSaveCert.TabIndex = 9;
            this.btnSaveCert.Text = "Save Certificate";
            this.btnSaveCert.UseVisualStyleBackColor = false;
            this.btnSaveCert.Click += new System.EventHandler(this.btnSaveCert_Click);
            // 
            // txtCertPassword
            // 
            this.txtCertPassword.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtCertPassword.Location = new System.Drawing.Point(392, 27);
            this.txtCertPassword.Name = "txtCertPassword";
            this.txtCertPassword.Size = new System.Drawing.Size(198, 22);
            this.txtCertPassword.TabIndex = 3;
            this.txtCertPassword.UseSystemPasswordChar = true;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label7.Location = new System.Drawing.Point(313, 31);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(78, 14);
            this.label7.TabIndex = 2;
            this.label7.Text = "Password :";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label8.Location = new System.Drawing.Point(13, 15);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(170, 14);
            this.label8.TabIndex = 88;
            this.label8.Text = "Select Certificate Format :";
            // 
            // cmbSSLFormat
            // 
            this.cmbSSLFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSSLFormat.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cmbSSLFormat.FormattingEnabled = true;
            this.cmbSSLFormat.Location = new System.Drawing.Point(189, 11);
            this.cmbSSLFormat.Name = "cmbSSLFormat";
            this.cmbSSLFormat.Size = new System.Drawing.Size(419, 22);
            this.cmbSSLFormat.TabIndex = 87;
            this.cmbSSLFormat.SelectedIndexChanged += new System.EventHandler(this.cmbSSLFormat_SelectedIndexChanged);
            // 
            // FrmConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(620, 200);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.gbSSLCert);
            this.Controls.Add(this.cmbSSLFormat);
            this.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmConfig";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Configure Contoso MIScan Client Service";
            this.Load += new System.EventHandler(this.FrmConfigRD_Load);
            this.gbSSLCert.ResumeLayout(false);
            this.gbSSLCert.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        /// <summary>
        /// This label holds the key file path, used only in the certificate-with-key-file format.
        /// </summary>
        internal System.Windows.Forms.Label lblFileName1;
        internal System.Windows.Forms.Button btnBrowseFile1;
        /// <summary>
        /// The label's text holds the chosen file path and is read by the save handler. Empty text
        /// means no file is picked, and saving then stops with a prompt.
        /// </summary>
        internal System.Windows.Forms.Label lblFileName;
        internal System.Windows.Forms.Button btnBrowseFile;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Button btnSaveCert;
        private System.Windows.Forms.TextBox txtCertPassword;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.ComboBox cmbSSLFormat;
        private System.Windows.Forms.GroupBox gbSSLCert;
        private System.Windows.Forms.Button btnDeleteCertificate;
    }
}
