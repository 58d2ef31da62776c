using System;
using System.Drawing;
using System.Windows.Forms;

using ElriBex.Common.Resource;
using ElriBex.Telbevio.TelbevioDisk.Connection;

namespace ElriBex.Telbevio.TelbevioDisk.Launcher
{
    /// <summary>
    /// ダウンロード・アップロードの進捗画面。アップロード中は中止ボタンで転送を止めます。
    /// </summary>
    public class Progress : Form
    {
        private ProgressBar bar = new ProgressBar();
        private Button cancel = new Button();
        private long total = 0;
        private Upload upload = null;

        public Progress(bool download)
        {
            Text = ResourceMessage.GetMessage(typeof(Progress), download ? 1 : 2);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(320, 80);
            bar.SetBounds(10, 10, 300, 20);
            // The bar runs from 0 to 1000, giving progress in tenths of a percent.
            bar.Maximum = 1000;
            cancel.Text = ResourceMessage.GetMessage(typeof(Progress), 3);
            cancel.SetBounds(235, 45, 75, 25);
            // Cancel stays disabled until SetUploadThread supplies an upload to abort.
            cancel.Enabled = false;
            cancel.Click += new EventHandler(cancel_Click);
            Controls.Add(bar);
            Controls.Add(cancel);
        }

        public void SetProgressBar(long total)
        {
            this.total = total;
        }

        public void Update(long done)
        {
            // Example: a total of 4000 with 1000 done gives 250. Values past the total are clamped
            // to 1000, and a zero total shows 0 instead of dividing by zero.
            bar.Value = total > 0 ? (int)Math.Min(1000, done * 1000 / total) : 0;
        }

        public void SetUploadThread(Upload upload)
        {
            this.upload = upload;
            cancel.Enabled = true;
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            upload.Abort();
        }
    }
}
