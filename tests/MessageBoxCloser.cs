using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Tests
{
    // Closes every message box that opens while it lives, from a Windows Forms timer that the
    // message box's own modal loop runs, and keeps the captions that it saw.
    sealed class MessageBoxCloser : IDisposable
    {
        public readonly List<string> Captions = new List<string>();
        private readonly Timer timer = new Timer { Interval = 50 };

        public MessageBoxCloser()
        {
            timer.Tick += (sender, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
                {
                    Captions.Add(box.Text);
                    box.Close();
                }
            };
            timer.Start();
        }

        public void Dispose() => timer.Dispose();
    }
}
