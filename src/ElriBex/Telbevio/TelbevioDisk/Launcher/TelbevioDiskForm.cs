using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

using log4net;

using ElriBex.Common.Resource;

namespace ElriBex.Telbevio.TelbevioDisk.Launcher
{
    /// <summary>
    /// タスクトレイのウィンドウ。バルーン通知、ドライブの状態表示、デバッグ情報出力のメニューを持ちます。
    /// </summary>
    public class TelbevioDiskForm : Form
    {
        /// <summary>
        /// 通知に使うフォーム(起動前・テストではnull)
        /// </summary>
        private static TelbevioDiskForm instance = null;

        /// <summary>
        /// The tray icon is the only visible UI. The form itself stays minimized and out of the
        /// taskbar.
        /// </summary>
        private NotifyIcon notifyIcon = new NotifyIcon();

        private List<TelbevioDisk> disks;

        public TelbevioDiskForm(List<TelbevioDisk> disks)
        {
            this.disks = disks;
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            Text = ResourceMessage.GetMessage(typeof(TelbevioDiskForm), 1);

            notifyIcon.Icon = SystemIcons.Application;
            notifyIcon.Text = Text;
            notifyIcon.ContextMenu = new ContextMenu();
            notifyIcon.ContextMenu.MenuItems.Add(ResourceMessage.GetMessage(typeof(TelbevioDiskForm), 2), new EventHandler(debug_Click));
            notifyIcon.Visible = true;

            foreach (TelbevioDisk disk in disks)
            {
                disk.ConnectionError += new EventHandler(disk_ConnectionError);
            }
            // instance is set last, after the disk events are wired. Static notifications
            // therefore only reach a fully built form.
            instance = this;
        }

        /// <summary>
        /// UI言語(Accept-Languageとして送ります)
        /// </summary>
        public static string Lang
        {
            get { return CultureInfo.CurrentUICulture.Name; }
        }

        /// <summary>
        /// トレイアイコンからバルーン通知を出し、ログにも残します。どのスレッドからでも呼べます。
        /// </summary>
        public static void ShowToolTip(string text, string title, ToolTipIcon icon, ILog logger)
        {
            if (icon == ToolTipIcon.Error)
            {
                logger.Error("ToolTip " + title + ": " + text);
            }
            else if (icon == ToolTipIcon.Warning)
            {
                logger.Warn("ToolTip " + title + ": " + text);
            }
            else
            {
                logger.Info("ToolTip " + title + ": " + text);
            }
            // The balloon is requested for 10000 ms (10 seconds). The call is queued to the form's
            // thread and returns without waiting, so Dokan threads are not blocked by the UI.
            InvokeOnForm(delegate(TelbevioDiskForm form) { form.notifyIcon.ShowBalloonTip(10000, title, text, icon); });
        }

        /// <summary>
        /// 読み書きの状態をトレイアイコンとその文字列で示します。
        /// </summary>
        public static void ChangeNotifyStatus(NotifyStatus status)
        {
            InvokeOnForm(delegate(TelbevioDiskForm form)
            {
                // Read shows the Information icon and Write the Warning icon. Any other status
                // shows the Application icon.
                form.notifyIcon.Icon = status == NotifyStatus.Read ? SystemIcons.Information : status == NotifyStatus.Write ? SystemIcons.Warning : SystemIcons.Application;
                // Message ids follow the enum: id 5 plus the status's integer value.
                form.notifyIcon.Text = ResourceMessage.GetMessage(typeof(TelbevioDiskForm), 5 + (int)status);
            });
        }

        private delegate void FormAction(TelbevioDiskForm form);

        private static void InvokeOnForm(FormAction action)
        {
            // The static is read once into a local. A concurrent OnFormClosed clearing it cannot
            // then make the check and the call see different objects. With no form or no handle
            // yet, the action is dropped.
            TelbevioDiskForm form = instance;
            if (form != null && form.IsHandleCreated)
            {
                form.BeginInvoke(action, form);
            }
        }

        private void debug_Click(object sender, EventArgs e)
        {
            foreach (TelbevioDisk disk in disks)
            {
                disk.OutputDebugInformation();
            }
        }

        /// <summary>
        /// Raised from a Dokan thread. ShowToolTip queues the balloon onto the form's thread.
        /// </summary>
        private void disk_ConnectionError(object sender, EventArgs e)
        {
            TelbevioDisk disk = (TelbevioDisk)sender;
            ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDiskForm), 3), disk.DriveLetter), ResourceMessage.GetMessage(typeof(TelbevioDiskForm), 4), ToolTipIcon.Error, disk.Logger);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // instance is cleared before the icon is disposed, so later notifications are dropped
            // instead of reaching the disposed icon.
            instance = null;
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            base.OnFormClosed(e);
        }
    }
}
