using System;
using System.Windows.Forms;

namespace DotEnvManager
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.cmbAppMode = new System.Windows.Forms.ComboBox();
            this.cmbMode = new System.Windows.Forms.ComboBox();
            this.txtBusyExePath = new System.Windows.Forms.TextBox();
            this.txtMSSQLServer = new System.Windows.Forms.TextBox();
            this.txtMSSQLPassword = new System.Windows.Forms.TextBox();
            this.txtAccessPath = new System.Windows.Forms.TextBox();
            this.txtFinancialYear = new System.Windows.Forms.TextBox();
            this.txtTimeDivision = new System.Windows.Forms.TextBox();
            this.txtAuthToken = new System.Windows.Forms.TextBox();
            this.btnSaveEnv = new System.Windows.Forms.Button();
            this.btnBrowseBusyExePath = new System.Windows.Forms.Button();
            this.btnBrowseAccessPath = new System.Windows.Forms.Button();
            this.pnlMSSQL = new System.Windows.Forms.Panel();
            this.pnlAccess = new System.Windows.Forms.Panel();
            this.lblAppMode = new System.Windows.Forms.Label();
            this.lblMode = new System.Windows.Forms.Label();
            this.lblBusyExePath = new System.Windows.Forms.Label();
            this.lblMSSQLServer = new System.Windows.Forms.Label();
            this.lblMSSQLPassword = new System.Windows.Forms.Label();
            this.lblAccessPath = new System.Windows.Forms.Label();
            this.lblFinancialYear = new System.Windows.Forms.Label();
            this.lblTimeDivision = new System.Windows.Forms.Label();
            this.lblAuthToken = new System.Windows.Forms.Label();

            this.Text = "Config Manager";
            this.ClientSize = new System.Drawing.Size(500, 500);

            // APP MODE
            this.lblAppMode.Text = "Application Mode:";
            this.lblAppMode.Location = new System.Drawing.Point(20, 20);
            this.Controls.Add(this.lblAppMode);

            this.cmbAppMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbAppMode.Location = new System.Drawing.Point(150, 20);
            this.Controls.Add(this.cmbAppMode);

            // MODE
            this.lblMode.Text = "Database Mode:";
            this.lblMode.Location = new System.Drawing.Point(20, 60);
            this.Controls.Add(this.lblMode);

            this.cmbMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbMode.Location = new System.Drawing.Point(150, 60);
            this.cmbMode.SelectedIndexChanged += new System.EventHandler(this.CmbMode_SelectedIndexChanged);
            this.Controls.Add(this.cmbMode);

            // BUSY EXE PATH
            this.lblBusyExePath.Text = "Busy Executable Path:";
            this.lblBusyExePath.Location = new System.Drawing.Point(20, 100);
            this.Controls.Add(this.lblBusyExePath);

            this.txtBusyExePath.Location = new System.Drawing.Point(150, 100);
            this.txtBusyExePath.Width = 250;
            this.Controls.Add(this.txtBusyExePath);

            this.btnBrowseBusyExePath.Text = "Browse";
            this.btnBrowseBusyExePath.Location = new System.Drawing.Point(410, 100);
            this.btnBrowseBusyExePath.Click += new System.EventHandler(this.BtnBrowseBusyExePath_Click);
            this.Controls.Add(this.btnBrowseBusyExePath);

            // MSSQL Panel
            this.pnlMSSQL.Location = new System.Drawing.Point(20, 150);
            this.pnlMSSQL.Size = new System.Drawing.Size(450, 100);
            this.pnlMSSQL.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblMSSQLServer.Text = "MSSQL Server:";
            this.lblMSSQLServer.Location = new System.Drawing.Point(10, 10);
            this.pnlMSSQL.Controls.Add(this.lblMSSQLServer);

            this.txtMSSQLServer.Location = new System.Drawing.Point(150, 10);
            this.txtMSSQLServer.Width = 250;
            this.pnlMSSQL.Controls.Add(this.txtMSSQLServer);

            this.lblMSSQLPassword.Text = "Password:";
            this.lblMSSQLPassword.Location = new System.Drawing.Point(10, 50);
            this.pnlMSSQL.Controls.Add(this.lblMSSQLPassword);

            this.txtMSSQLPassword.Location = new System.Drawing.Point(150, 50);
            this.txtMSSQLPassword.Width = 250;
            this.pnlMSSQL.Controls.Add(this.txtMSSQLPassword);

            this.Controls.Add(this.pnlMSSQL);

            // ACCESS Panel
            this.pnlAccess.Location = new System.Drawing.Point(20, 150);
            this.pnlAccess.Size = new System.Drawing.Size(450, 50);
            this.pnlAccess.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblAccessPath.Text = "Access Path:";
            this.lblAccessPath.Location = new System.Drawing.Point(10, 10);
            this.pnlAccess.Controls.Add(this.lblAccessPath);

            this.txtAccessPath.Location = new System.Drawing.Point(150, 10);
            this.txtAccessPath.Width = 250;
            this.pnlAccess.Controls.Add(this.txtAccessPath);

            this.btnBrowseAccessPath.Text = "Browse";
            this.btnBrowseAccessPath.Location = new System.Drawing.Point(410, 10);
            this.btnBrowseAccessPath.Click += new System.EventHandler(this.BtnBrowseAccessPath_Click);
            this.pnlAccess.Controls.Add(this.btnBrowseAccessPath);

            this.Controls.Add(this.pnlAccess);

            // FINANCIAL YEAR
            this.lblFinancialYear.Text = "Financial Year Last Digits:";
            this.lblFinancialYear.Location = new System.Drawing.Point(20, 260);
            this.Controls.Add(this.lblFinancialYear);

            this.txtFinancialYear.Location = new System.Drawing.Point(200, 260);
            this.txtFinancialYear.Width = 200;
            this.Controls.Add(this.txtFinancialYear);

            // TIME DIVISION
            this.lblTimeDivision.Text = "Time Division (Minutes):";
            this.lblTimeDivision.Location = new System.Drawing.Point(20, 300);
            this.Controls.Add(this.lblTimeDivision);

            this.txtTimeDivision.Location = new System.Drawing.Point(200, 300);
            this.txtTimeDivision.Width = 200;
            this.Controls.Add(this.txtTimeDivision);


            // TOKEN API
            this.lblAuthToken.Text = "Authentication Token:";
            this.lblAuthToken.Location = new System.Drawing.Point(20, 340);
            this.Controls.Add(this.lblAuthToken);

            this.txtAuthToken.Location = new System.Drawing.Point(200, 340);
            this.txtAuthToken.Width = 250;
            this.Controls.Add(this.txtAuthToken);


            // COMPANY CODE
            var lblCompanyCode = new System.Windows.Forms.Label();
            lblCompanyCode.Text = "Company Code:";
            lblCompanyCode.Location = new System.Drawing.Point(20, 380);
            this.Controls.Add(lblCompanyCode);

            this.txtCompanyCode = new System.Windows.Forms.TextBox();
            this.txtCompanyCode.Location = new System.Drawing.Point(200, 380);
            this.txtCompanyCode.Width = 250;
            this.Controls.Add(this.txtCompanyCode);

            // SAVE BUTTON
            this.btnSaveEnv.Text = "Save Config";
            this.btnSaveEnv.Location = new System.Drawing.Point(200, 420);
            this.btnSaveEnv.Click += new System.EventHandler(this.BtnSaveEnv_Click);
            this.Controls.Add(this.btnSaveEnv);
        }
    }
}
