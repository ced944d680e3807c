using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Framing;
using License = WindowGeometry.License;

namespace Accounts
{
    /// <summary>
    /// The Account dialog: start a trial, sign in, enter an access key, sign out. Every step is a
    /// call to <see cref="License"/>; the dialog only shows its answers. The window class sits
    /// inside, so the command gate that calls this loads no WPF until the dialog opens.
    /// </summary>
    internal static class AccountWindow
    {
        /// <summary>Opens the dialog over Revit's main window; the message says why it opened.</summary>
        public static void ShowAccountDialog(IntPtr owner, string message)
        {
            Dialog window = new Dialog(message);
            new WindowInteropHelper(window).Owner = owner;
            window.ShowDialog();
        }

        private sealed class Dialog : Window
        {
            private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
            private readonly StackPanel body = new StackPanel();
            private readonly TextBox name = new TextBox();
            private readonly TextBox email = new TextBox();
            private readonly PasswordBox password = new PasswordBox();
            private readonly TextBox key = new TextBox();
            private readonly DigitCodeBox code = new DigitCodeBox();

            public Dialog(string message)
            {
                DialogHelpers.ConfigureDialogWindow(this, "TormeTia account", 380);
                StackPanel root = new StackPanel { Margin = new Thickness(16) };
                root.Children.Add(status);
                root.Children.Add(body);
                Content = root;
                code.AddCompletedHandler(OnVerify);
                ShowMain(message);
            }

            private void ShowMain(string message)
            {
                ClearBody();
                if (License.IsSignedIn)
                {
                    License.LicenseToken token = License.CurrentLicense;
                    int? days = License.TrialDaysLeft;
                    SetStatus(message ?? "Signed in as " + License.Email + (token == null ? ", no license on this computer."
                        : " (" + token.Plan + (days.HasValue ? ", " + days.Value + " trial days left" : ", until " + License.LicenseToken.FormatUnixDate(token.LicenseExpiresAt)) + ")."), false);
                    body.Children.Add(DialogHelpers.CreateLabeledRow("Access key", key));
                    AddButtons(("Activate key", () => Answer(License.ActivateKey(key.Text.Trim()))), ("Sign out", () => Answer(License.SignOut())));
                    return;
                }
                SetStatus(message ?? "Sign in, or start a free 14-day trial.", false);
                body.Children.Add(DialogHelpers.CreateLabeledRow("Email", email));
                body.Children.Add(DialogHelpers.CreateLabeledRow("Password", password));
                body.Children.Add(DialogHelpers.CreateLabeledRow("Access key", key));
                AddButtons(("Sign in", OnSignIn), ("Start trial", ShowTrial));
            }

            private void OnSignIn()
            {
                // With an access key the key is claimed for the account; otherwise a plain sign-in.
                License.LicenseReply reply = key.Text.Trim().Length > 0
                    ? License.ClaimKey(key.Text.Trim(), email.Text.Trim(), password.Password)
                    : License.SignIn(email.Text.Trim(), password.Password);
                if (reply.Ok && reply.NextStep == "verify")
                {
                    ShowCode();
                    return;
                }
                Answer(reply);
            }

            private void ShowTrial()
            {
                ClearBody();
                SetStatus("Create your account: a code is sent to the email address.", false);
                body.Children.Add(DialogHelpers.CreateLabeledRow("Name", name));
                body.Children.Add(DialogHelpers.CreateLabeledRow("Email", email));
                body.Children.Add(DialogHelpers.CreateLabeledRow("Password", password));
                AddButtons(("Create account", () =>
                {
                    License.LicenseReply reply = License.Register(name.Text.Trim(), email.Text.Trim(), password.Password, null, null);
                    if (reply.Ok) ShowCode(); else SetStatus(reply.ErrorMessage, true);
                }), ("Back", () => ShowMain(null)));
            }

            private void ShowCode()
            {
                ClearBody();
                code.Clear();
                SetStatus("Type the six-digit code sent to " + email.Text.Trim() + ".", false);
                body.Children.Add(code);
                AddButtons(("Verify", OnVerify), ("Send again", () => Answer(License.ResendCode(email.Text.Trim(), "verify"), false)));
            }

            private void OnVerify()
            {
                License.LicenseReply reply = License.VerifyEmail(email.Text.Trim(), code.Code());
                code.SetError(!reply.Ok);
                if (reply.Ok) Answer(License.SignIn(email.Text.Trim(), password.Password)); else SetStatus(reply.ErrorMessage, true);
            }

            /// <summary>Shows the server's answer: an error stays on this page, success goes back to the account page.</summary>
            private void Answer(License.LicenseReply reply, bool toMain = true)
            {
                if (!reply.Ok) SetStatus(reply.ErrorMessage, true);
                else if (toMain) ShowMain(null);
            }

            /// <summary>Empties the page; its fields leave their rows, as WPF puts an element in one parent only and the next page shows them again.</summary>
            private void ClearBody()
            {
                foreach (UIElement row in body.Children)
                {
                    if (row is Grid grid && row != code) grid.Children.Clear();
                }
                body.Children.Clear();
            }

            private void SetStatus(string text, bool error)
            {
                status.Text = text ?? "";
                status.Foreground = error ? ButtonStyles.WarningBrush : ButtonStyles.TextBrush;
            }

            private void AddButtons((string Text, Action Click) first, (string Text, Action Click) second)
            {
                Button one = ButtonStyles.CreateDefaultButton(first.Text);
                one.IsDefault = true;
                one.Click += (sender, e) => first.Click();
                Button two = ButtonStyles.CreateCancelButton(second.Text);
                two.Click += (sender, e) => second.Click();
                StackPanel row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
                row.Children.Add(one);
                row.Children.Add(two);
                body.Children.Add(row);
            }
        }
    }
}
