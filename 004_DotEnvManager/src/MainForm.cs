/*
 * Loads KEY=VALUE lines from a .env file in the working directory into envData, fills the form's
 * controls from it, and on save copies the controls back into envData and rewrites the whole file.
 * The constructor order matters: InitializeComponent creates the controls, InitializeDropdowns
 * fills the combo boxes, and only then can LoadEnvFile select the loaded modes. envData is the
 * state shared between load and save, so keys the form never shows are still written back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace DotEnvManager
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Relative path, so it resolves against the process's current working directory.
        /// </summary>
        private string envFilePath = ".env";
        private Dictionary<string, string> envData = new Dictionary<string, string>();
        private ComboBox cmbAppMode;
        private ComboBox cmbMode;
        private TextBox txtBusyExePath, txtMSSQLServer, txtMSSQLPassword, txtAccessPath, txtFinancialYear, txtTimeDivision, txtCompanyCode;
        private Button btnSaveEnv, btnBrowseBusyExePath, btnBrowseAccessPath;
        private Panel pnlMSSQL, pnlAccess;
        private Label lblAppMode, lblMode, lblBusyExePath, lblMSSQLServer, lblMSSQLPassword, lblAccessPath, lblFinancialYear, lblTimeDivision, lblCompanyCode;
        private TextBox txtAuthToken;
        private Label lblAuthToken;

        public MainForm()
        {
            InitializeComponent();
            // Must run before LoadEnvFile, because UpdateFormFields selects combo items by value
            // and those items have to exist first.
            InitializeDropdowns();
            LoadEnvFile(envFilePath);
        }

        private void InitializeDropdowns()
        {
            cmbAppMode.Items.AddRange(new string[] { "production", "demo" });
            cmbMode.Items.AddRange(new string[] { "MSSQL", "ACCESS" });
        }

        private void LoadEnvFile(string filePath)
        {
            // With no file, envData stays empty and the form stays blank; a later save creates the
            // file from the control values alone.
            if (!File.Exists(filePath))
            {
                MessageBox.Show($".env file not found at {filePath}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            envData.Clear();
            foreach (string line in File.ReadAllLines(filePath))
            {
                // Blank and # lines are skipped and never stored, so the next save drops them from
                // the file.
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#"))
                    continue;

                // The line is split at the first '=' only, so values may contain '=':
                // "AUTH_TOKEN=ab=cd" gives key AUTH_TOKEN and value "ab=cd". Lines without '=' are
                // ignored, and a repeated key keeps its last value.
                var parts = line.Split(new[] { '=' }, 2);
                if (parts.Length == 2)
                {
                    string key = parts[0].Trim();
                    string value = parts[1].Trim();
                    envData[key] = value;
                }
            }

            UpdateFormFields();
        }

        private void UpdateFormFields()
        {
            cmbAppMode.SelectedItem = envData.ContainsKey("APP_MODE") ? envData["APP_MODE"] : null;
            // The file stores paths with doubled backslashes, so a stored C:\\Busy is shown as
            // C:\Busy; BtnSaveEnv_Click doubles them again.
            txtBusyExePath.Text = envData.ContainsKey("BUSY_EXE_PATH") ? envData["BUSY_EXE_PATH"].Replace("\\\\", "\\") : "";

            cmbMode.SelectedItem = envData.ContainsKey("MODE") ? envData["MODE"] : null;
            // Only the selected mode's fields are loaded. When MODE is missing or matches neither
            // item, both panels keep their designer visibility.
            if (cmbMode.SelectedItem?.ToString() == "MSSQL")
            {
                pnlMSSQL.Visible = true;
                pnlAccess.Visible = false;
                txtMSSQLServer.Text = envData.ContainsKey("MSSQL_SERVER_NAME") ? envData["MSSQL_SERVER_NAME"] : "";
                txtMSSQLPassword.Text = envData.ContainsKey("MSSQL_SERVER_PASSWORD") ? envData["MSSQL_SERVER_PASSWORD"] : "";
            }
            else if (cmbMode.SelectedItem?.ToString() == "ACCESS")
            {
                pnlMSSQL.Visible = false;
                pnlAccess.Visible = true;
                txtAccessPath.Text = envData.ContainsKey("BUSY_COMPANY_DATA_PATH") ? envData["BUSY_COMPANY_DATA_PATH"].Replace("\\\\", "\\") : "";
            }

            txtFinancialYear.Text = envData.ContainsKey("FINANCIAL_YEAR_LAST_DIGITS") ? envData["FINANCIAL_YEAR_LAST_DIGITS"] : "";
            txtTimeDivision.Text = envData.ContainsKey("TIME_DIVISION_MINUTES") ? envData["TIME_DIVISION_MINUTES"] : "";
            txtAuthToken.Text = envData.ContainsKey("AUTH_TOKEN") ? envData["AUTH_TOKEN"] : "";
            txtCompanyCode.Text = envData.ContainsKey("BUSY_COMPANY_CODE") ? envData["BUSY_COMPANY_CODE"] : "";
        }

        private void BtnSaveEnv_Click(object sender, EventArgs e)
        {
            envData["APP_MODE"] = cmbAppMode.SelectedItem?.ToString() ?? "";
            envData["BUSY_EXE_PATH"] = txtBusyExePath.Text.Replace("\\", "\\\\");
            envData["MODE"] = cmbMode.SelectedItem?.ToString() ?? "";

            // Only the visible mode's keys are overwritten; the other mode's keys keep their
            // loaded values and are saved unchanged.
            if (cmbMode.SelectedItem?.ToString() == "MSSQL")
            {
                envData["MSSQL_SERVER_NAME"] = txtMSSQLServer.Text;
                envData["MSSQL_SERVER_PASSWORD"] = txtMSSQLPassword.Text;
            }
            else if (cmbMode.SelectedItem?.ToString() == "ACCESS")
            {
                envData["BUSY_COMPANY_DATA_PATH"] = txtAccessPath.Text.Replace("\\", "\\\\");
            }

            envData["FINANCIAL_YEAR_LAST_DIGITS"] = txtFinancialYear.Text;
            envData["TIME_DIVISION_MINUTES"] = txtTimeDivision.Text;
            envData["AUTH_TOKEN"] = txtAuthToken.Text;
            envData["BUSY_COMPANY_CODE"] = txtCompanyCode.Text;

            SaveEnvFile(envFilePath);
        }

        private void SaveEnvFile(string filePath)
        {
            // The StreamWriter replaces the file's contents, writing one unquoted key=value line
            // per dictionary entry.
            using (StreamWriter writer = new StreamWriter(filePath))
            {
                foreach (var kvp in envData)
                {
                    writer.WriteLine($"{kvp.Key}={kvp.Value}");
                }
            }

            MessageBox.Show(".env file saved successfully!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void BtnBrowseBusyExePath_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    // Cancelling the dialog leaves the text box unchanged; the text box gets the
                    // chosen folder's path.
                    txtBusyExePath.Text = fbd.SelectedPath;
                }
            }
        }

        private void BtnBrowseAccessPath_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    txtAccessPath.Text = fbd.SelectedPath;
                }
            }
        }

        private void CmbMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Both panels sit at the same location, so this shows at most one of them, and it
            // hides both when nothing is selected.
            pnlMSSQL.Visible = cmbMode.SelectedItem?.ToString() == "MSSQL";
            pnlAccess.Visible = cmbMode.SelectedItem?.ToString() == "ACCESS";
        }
    }
}
