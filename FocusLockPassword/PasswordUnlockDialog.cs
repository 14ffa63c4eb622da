/*
 * Builds a fixed-size modal form coloured from the given theme and leaves the password judgement
 * to the verify delegate the caller passes in. The OK button only runs Check, and Check alone
 * decides whether the form closes. Cancel closes the form through CancelButton and leaves
 * PasswordCorrect false, so callers read either the dialog result or PasswordCorrect after
 * ShowDialog returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FocusLockPassword
{
    /// <summary>
    /// 家长密码输入框（主题配色）：空密码要求输入，错误时提示并保持打开，正确时设置 PasswordCorrect 并以 OK 关闭。
    /// </summary>
    public class PasswordUnlockDialog : Form
    {
        /// <summary>
        /// Check calls this only with non-empty text, because it returns early when the box is
        /// empty.
        /// </summary>
        private readonly Func<string, bool> _verify;
        private readonly TextBox _password;
        private readonly Label _message;

        public bool PasswordCorrect { get; private set; }

        public PasswordUnlockDialog(Theme theme, Func<string, bool> verify)
        {
            _verify = verify;
            Text = "家长解锁";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(320, 150);
            BackColor = theme.BgColor;
            ForeColor = theme.TextColor;

            var prompt = new Label { Text = "请输入家长密码：", Location = new Point(20, 18), AutoSize = true };
            _password = new TextBox { Name = "password", UseSystemPasswordChar = true, Location = new Point(20, 42), Width = 280 };
            _message = new Label { Name = "message", Location = new Point(20, 74), Size = new Size(280, 20), ForeColor = theme.SecondaryTextColor };
            // This button has no DialogResult of its own, so clicking it never closes the form;
            // only Check assigning DialogResult does.
            var ok = new Button { Name = "ok", Text = "确定", Location = new Point(130, 105), Size = new Size(80, 30),
                FlatStyle = FlatStyle.Flat, BackColor = theme.ProgressColor, ForeColor = theme.BgColor };
            var cancel = new Button { Name = "cancel", Text = "取消", Location = new Point(220, 105), Size = new Size(80, 30),
                FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => Check();
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { prompt, _password, _message, ok, cancel });
        }

        private void Check()
        {
            if (_password.Text.Length == 0)
            {
                _message.Text = "请输入密码";
                return;
            }
            if (!_verify(_password.Text))
            {
                _message.Text = "密码错误，请重试";
                // The wrong text is cleared and focus is put back, so the next attempt starts from
                // an empty box and the user can type at once.
                _password.Clear();
                _password.Focus();
                return;
            }
            PasswordCorrect = true;
            // Setting DialogResult on a modal form closes it, and ShowDialog then returns OK.
            DialogResult = DialogResult.OK;
        }
    }
}
