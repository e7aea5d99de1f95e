/*
 * Tests DotEnvManager's form on the shared Ui thread, in a fresh temporary folder made the current
 * directory, since .env is read and written there. Open writes the given .env text, or none when
 * it is null, then creates and shows the form. Assertions read private controls through
 * Helpers.Field and the message box texts gathered by MessageBoxCloser. Dispose disposes the form
 * and the closer on the Ui thread and restores the directory.
 */
using System;
using System.IO;
using System.Windows.Forms;
using DotEnvManager;
using Xunit;

namespace Tests
{
    public class DotEnvManagerTests : IDisposable
    {
        /// <summary>
        /// Current directory is process-wide, so it is restored after each test.
        /// </summary>
        private readonly string startDir = Environment.CurrentDirectory;
        private readonly string folder = Helpers.NewFolder();
        private MessageBoxCloser boxes;
        private MainForm form;

        public DotEnvManagerTests()
        {
            // The program reads and writes .env in the folder that it is started from.
            Environment.CurrentDirectory = folder;
            Ui.Run(() => boxes = new MessageBoxCloser());
        }

        public void Dispose()
        {
            Ui.Run(() =>
            {
                form?.Dispose();
                boxes.Dispose();
            });
            Environment.CurrentDirectory = startDir;
        }

        private MainForm Open(string env)
        {
            // A null env leaves no .env, which drives the file-not-found path.
            if (env != null)
                File.WriteAllText(".env", env);
            form = new MainForm();
            form.Show();
            return form;
        }

        private T Field<T>(string name) => Helpers.Field<T>(form, name);

        /// <summary>
        /// In the file, paths hold doubled backslashes (C:\\Busy\\Busy.exe). AUTH_TOKEN's value
        /// itself contains "=" and must come back whole as "abc=def". There is also a comment line
        /// that loading must skip.
        /// </summary>
        private const string AccessEnv = "VERSION=1.2.0\n# comment\nAPP_MODE=demo\nMODE=ACCESS\nBUSY_EXE_PATH=C:\\\\Busy\\\\Busy.exe\n" +
            "BUSY_COMPANY_DATA_PATH=D:\\\\Data\\\\Comp0001\nMSSQL_SERVER_NAME=SQL01\nAUTH_TOKEN=abc=def\nBUSY_COMPANY_CODE=Comp0001\n";

        [Fact]
        public void LoadShowsTheValuesAndTheModePanel() => Ui.Run(() =>
        {
            Open(AccessEnv);

            Assert.Equal("demo", Field<ComboBox>("cmbAppMode").SelectedItem);
            Assert.Equal(@"C:\Busy\Busy.exe", Field<TextBox>("txtBusyExePath").Text);
            Assert.Equal(@"D:\Data\Comp0001", Field<TextBox>("txtAccessPath").Text);
            Assert.Equal("abc=def", Field<TextBox>("txtAuthToken").Text);
            Assert.Equal("Comp0001", Field<TextBox>("txtCompanyCode").Text);
            // MODE=ACCESS shows the Access panel and hides the MSSQL one.
            Assert.True(Field<Panel>("pnlAccess").Visible);
            Assert.False(Field<Panel>("pnlMSSQL").Visible);
            Assert.Empty(boxes.Texts);
        });

        [Fact]
        public void SwitchingTheModeShowsTheOtherPanel() => Ui.Run(() =>
        {
            Open(AccessEnv);

            // Changing the selection swaps the panels at once, so no waiting is needed before the
            // asserts.
            Field<ComboBox>("cmbMode").SelectedItem = "MSSQL";

            Assert.True(Field<Panel>("pnlMSSQL").Visible);
            Assert.False(Field<Panel>("pnlAccess").Visible);
        });

        [Fact]
        public void SaveWritesTheChosenModesKeysAndKeepsTheOthers() => Ui.Run(() =>
        {
            Open(AccessEnv);
            Field<TextBox>("txtAccessPath").Text = @"E:\New";
            // The form is in ACCESS mode, so this MSSQL edit is not saved, and the file keeps
            // MSSQL_SERVER_NAME=SQL01.
            Field<TextBox>("txtMSSQLServer").Text = "IGNORED";

            Field<Button>("btnSaveEnv").PerformClick();

            string[] saved = File.ReadAllLines(".env");
            Assert.Contains("VERSION=1.2.0", saved);
            Assert.Contains("MODE=ACCESS", saved);
            Assert.Contains(@"BUSY_EXE_PATH=C:\\Busy\\Busy.exe", saved);
            // The single backslash typed into the box is written back doubled.
            Assert.Contains(@"BUSY_COMPANY_DATA_PATH=E:\\New", saved);
            Assert.Contains("MSSQL_SERVER_NAME=SQL01", saved);
            Assert.Equal(new[] { ".env file saved successfully!" }, boxes.Texts);
        });

        [Fact]
        public void WithoutEnvFileAnErrorIsShownAndSaveCreatesIt() => Ui.Run(() =>
        {
            Open(null);

            // The message names the relative path, exactly ".env".
            Assert.Equal(new[] { ".env file not found at .env" }, boxes.Texts);
            Assert.Equal("", Field<TextBox>("txtBusyExePath").Text);

            Field<TextBox>("txtAuthToken").Text = "tok";
            Field<Button>("btnSaveEnv").PerformClick();

            // Saving without an existing file creates .env with the entered values.
            Assert.Contains("AUTH_TOKEN=tok", File.ReadAllLines(".env"));
        });
    }
}
