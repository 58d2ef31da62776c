/*
 * Builds a fixed-size credential prompt in code, with texts taken from the resource messages by
 * number. Clicking OK copies both text boxes into the AuthInfomation passed in, so the caller
 * reads that object after the dialog closes. Cancel leaves the object unchanged.
 */
namespace ElriBex.Telbevio.TelbevioDisk.Common.Forms {

    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using ElriBex.Common.Resource;
    using ElriBex.Telbevio.Connection;

    /// <summary>
    /// ユーザID・パスワードの入力画面。OKで入力値をAuthInfomationへ書き込みます。
    /// </summary>
    public class DAVAuth : Form {

        private AuthInfomation auth;
        private TextBox userID = new TextBox();
        private TextBox password = new TextBox();

        /// <param name="auth">入力値を書き込む認証情報</param>
        /// <param name="retry">前回の認証に失敗した</param>
        /// <param name="isProxy">プロキシの認証</param>
        /// <param name="showUserID">authのユーザIDを表示する</param>
        public DAVAuth(AuthInfomation auth, bool retry, bool isProxy, bool showUserID) {
            this.auth = auth;
            // Message 2 titles the proxy prompt, and message 1 titles the server prompt.
            Text = ResourceMessage.GetMessage(typeof(DAVAuth), isProxy ? 2 : 1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(320, 150);

            Label message = new Label();
            // The failure notice is shown only when an earlier attempt failed; otherwise the label
            // is blank.
            message.Text = retry ? ResourceMessage.GetMessage(typeof(DAVAuth), 5) : "";
            message.SetBounds(10, 8, 300, 20);
            Label userLabel = new Label();
            userLabel.Text = ResourceMessage.GetMessage(typeof(DAVAuth), 3);
            userLabel.SetBounds(10, 36, 100, 20);
            userID.SetBounds(110, 34, 200, 20);
            if (showUserID) {
                // Only the user ID is prefilled; the password box always starts empty.
                userID.Text = auth.UsrAcc;
            }
            Label passwordLabel = new Label();
            passwordLabel.Text = ResourceMessage.GetMessage(typeof(DAVAuth), 4);
            passwordLabel.SetBounds(10, 66, 100, 20);
            password.SetBounds(110, 64, 200, 20);
            password.UseSystemPasswordChar = true;

            Button ok = new Button();
            ok.Text = "OK";
            // Setting DialogResult lets the button close a modal dialog without its own close
            // code.
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(150, 110, 75, 25);
            // ok_Click copies the values, and pressing Enter reaches it too because ok is the
            // AcceptButton.
            ok.Click += new EventHandler(ok_Click);
            Button cancel = new Button();
            cancel.Text = ResourceMessage.GetMessage(typeof(DAVAuth), 6);
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(235, 110, 75, 25);
            AcceptButton = ok;
            // Escape triggers cancel, which closes the dialog without copying anything.
            CancelButton = cancel;
            Controls.AddRange(new Control[] { message, userLabel, userID, passwordLabel, password, ok, cancel });
        }

        private void ok_Click(object sender, EventArgs e) {
            // Empty boxes are copied as empty strings.
            auth.UsrAcc = userID.Text;
            auth.Password = password.Text;
        }
    }
}
