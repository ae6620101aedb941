/*
 * A fixed-size modal sign-in dialog: a read-only box shows the given address, a label shows the
 * login, and a text box takes the access token. The caller shows the dialog, then calls
 * GetAccessToken, which hands back the token only if the dialog closed with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OBNOVEX
{
    // The sign-in dialog: shows the address where the user signs in and gets an access token, and takes that token.
    public class AuthForm : Form
    {
        private TextBox m_TokenBox;

        public AuthForm(string AuthURL, string Login)
        {
            Text = "OANDA sign-in";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(480, 170);

            AddLabel("Sign in at this address to get an access token:", 10);
            TextBox urlBox = new TextBox();
            urlBox.Name = "AuthURL";
            urlBox.Text = AuthURL;
            urlBox.ReadOnly = true;
            urlBox.SetBounds(10, 30, 460, 20);
            Controls.Add(urlBox);

            AddLabel("Login: " + Login, 58);
            AddLabel("Access token:", 84);
            m_TokenBox = new TextBox();
            m_TokenBox.Name = "AccessToken";
            m_TokenBox.SetBounds(100, 82, 370, 20);
            Controls.Add(m_TokenBox);
            // Focus starts in the token box, so typing goes straight into it.
            ActiveControl = m_TokenBox;

            // Enter presses OK and Escape presses Cancel; each button's DialogResult closes the
            // modal dialog with that result.
            AcceptButton = AddButton("OK", DialogResult.OK, 290);
            CancelButton = AddButton("Cancel", DialogResult.Cancel, 385);
        }

        /// <summary>
        /// The parameter Text hides the form's Text property, so the button gets the caption, not
        /// the window title.
        /// </summary>
        private Button AddButton(string Text, DialogResult Result, int Left)
        {
            Button button = new Button();
            button.Name = Text;
            button.Text = Text;
            button.DialogResult = Result;
            button.SetBounds(Left, 130, 85, 28);
            Controls.Add(button);
            return button;
        }

        private void AddLabel(string Text, int Top)
        {
            Label label = new Label();
            label.Text = Text;
            label.AutoSize = true;
            label.Location = new Point(10, Top);
            Controls.Add(label);
        }

        /// <summary>
        /// Surrounding spaces are trimmed, and a blank token counts as none. On false, Token is
        /// left unchanged.
        /// </summary>
        public bool GetAccessToken(ref string Token)
        {
            string token = m_TokenBox.Text.Trim();
            if (DialogResult.OK != DialogResult || token.Length == 0)
            {
                return false;
            }
            Token = token;
            return true;
        }
    }
}
