/*
 * Keeps a shared configuration behind a reader-writer lock and hands out deep copies. It also
 * builds a modal login window and runs the login flow: on auto-start it checks the stored
 * credentials silently, otherwise it shows the dialog. After a successful check it saves or clears
 * an encrypted remember-me entry in the registry and starts a reconnect in the background. The
 * NinjaTrader position, order, execution, account-item and account-status handlers each turn their
 * event into a JSON payload and pass it to QueueHttpRequest. Order updates also queue one strategy
 * record for each strategy on the order's account.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using System.ComponentModel.DataAnnotations;
using System.Windows.Controls;
using NinjaTrader.Gui.Tools;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    internal partial class FenveTecClient
    {
        /// <summary>
        /// Severity passed to LogMessage; the login and event code here uses Info and Error.
        /// </summary>
        public enum LogLevel { Debug, Info, Warning, Error }

        public partial class ConfigurationManager
        {
            /// <summary>
            /// Guards _currentConfig so that many GetConfig readers can run at once while
            /// UpdateConfig gets exclusive access.
            /// </summary>
            private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

            /// <summary>
            /// Returns a deep copy, so a caller can change the result without touching the shared
            /// config. When no config has been set, the null-conditional gives null and the cast
            /// passes that null through.
            /// </summary>
            public JObject GetConfig()
            {
                _lock.EnterReadLock();
                try
                {
                    return (JObject)_currentConfig?.DeepClone();
                }
                finally
                {
                    // The finally block releases the read lock even if cloning throws, so a later
                    // writer is never left blocked.
                    _lock.ExitReadLock();
                }
            }
            /// <summary>
            /// The input must contain a "config" object. If that key is missing, the second indexer
            /// runs on null and throws; the finally block still releases the lock and the exception
            /// reaches the caller.
            /// </summary>
            public void UpdateConfig(JObject newConfig)
            {
                _lock.EnterWriteLock();
                try
                {
                    var debugToken = newConfig["config"]["debug"];
                    // A missing "debug" key counts as false. When the key is present, it must
                    // convert to a bool.
                    var debug = debugToken == null ? false : debugToken.Value<bool>();

                    // Stores a clone, so later edits to the caller's newConfig do not leak into
                    // the shared state.
                    _currentConfig = (JObject)newConfig.DeepClone();

                    if (debug == true)
                    {
                        // Runs while the write lock is still held, and only when the incoming
                        // config's debug flag is true.
                        GetInstance().LogMessage("Acct Management config updated", LogLevel.Info);
                    }
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        /// <summary>
        /// Modal credential window. Email, Password, RememberMe and AutoStart are filled only when
        /// the user submits with the Log In button or the Return key. If the window is closed any
        /// other way, they keep their defaults.
        /// </summary>
        public class EmailPasswordDialog : Window
        {
            private TextBox emailBox;
            private PasswordBox passwordBox;
            private CheckBox rememberMeCheckBox;
            private CheckBox autoStartCheckBox;
            public string Email { get; private set; }
            public string Password { get; private set; }
            public bool RememberMe { get; private set; }
            public bool AutoStart { get; private set; }

            /// <summary>
            /// Prefills the fields from the arguments. autoStart is honoured only when rememberMe
            /// is true. For example, rememberMe=false with autoStart=true shows the auto-connect
            /// box disabled and unchecked.
            /// </summary>
            public EmailPasswordDialog(string email = null, string password = null, bool rememberMe = false, bool autoStart = false)
            {
                Title = "FenveTec Authentication";
                Background = new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFA)); // #FAFAFA
                Width = 450;
                Height = 290;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                ResizeMode = ResizeMode.NoResize;
                Topmost = true;
                // Handles Return pressed anywhere in the window, so the form can be submitted
                // without clicking the button.
                KeyDown += EmailPasswordDialog_KeyDown;

                // Nine auto-sized rows. The controls below take rows 0 through 7 in top-to-bottom
                // order.
                var grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }); // Separator
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }); // Email Label
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }); // Email Box
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }); // Password Label
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }); // Password Box
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }); // Remember Me CheckBox
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }); // Auto-Connect CheckBox
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }); // Button
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

                Separator separator = new Separator
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(0, 0, 0, 15)
                };
                grid.Children.Add(separator);
                Grid.SetRow(separator, 0);

                var emailLabel = new TextBlock
                {
                    Text = "Email:",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(30, 0, 0, 0),
                    Foreground = Brushes.Black
                };
                grid.Children.Add(emailLabel);
                Grid.SetRow(emailLabel, 1);

                emailBox = new TextBox
                {
                    Margin = new Thickness(0, 5, 0, 15),
                    Width = 375,
                    FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Background = new SolidColorBrush(Color.FromRgb(0xFC, 0xFC, 0xFC)), // #FCFCFC
                    Foreground = Brushes.Black,
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    Style = null
                };
                // A null or empty email leaves the box blank rather than setting an empty string.
                if (!string.IsNullOrEmpty(email))
                {
                    emailBox.Text = email;
                }
                grid.Children.Add(emailBox);
                Grid.SetRow(emailBox, 2);

                var passwordLabel = new TextBlock
                {
                    Text = "Password:",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(30, 0, 0, 0),
                    Foreground = Brushes.Black
                };
                grid.Children.Add(passwordLabel);
                Grid.SetRow(passwordLabel, 3);

                passwordBox = new PasswordBox
                {
                    Margin = new Thickness(0, 5, 0, 10),
                    Width = 375,
                    FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Background = new SolidColorBrush(Color.FromRgb(0xFC, 0xFC, 0xFC)), // #FCFCFC
                    Foreground = Brushes.Black,
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    Style = null
                };
                // The password is prefilled the same way, so a remembered password shows up masked
                // in the box.
                if (!string.IsNullOrEmpty(password))
                {
                    passwordBox.Password = password;
                }
                grid.Children.Add(passwordBox);
                Grid.SetRow(passwordBox, 4);

                rememberMeCheckBox = new CheckBox
                {
                    Content = " Remember Me",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(30, 5, 0, 5),
                    FontSize = 12,
                    Background = new SolidColorBrush(Color.FromRgb(0xFC, 0xFC, 0xFC)), // #FCFCFC
                    Foreground = Brushes.Black,
                    Style = null,
                    IsChecked = rememberMe,
                    ToolTip = "Remember my credentials for next time"
                };
                // Both events go to one handler, so the auto-connect box follows every toggle of
                // remember-me.
                rememberMeCheckBox.Checked += RememberMeCheckBox_CheckedChanged;
                rememberMeCheckBox.Unchecked += RememberMeCheckBox_CheckedChanged;
                grid.Children.Add(rememberMeCheckBox);
                Grid.SetRow(rememberMeCheckBox, 5);

                autoStartCheckBox = new CheckBox
                {
                    Content = " Auto-Connect FenveTec",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(30, 5, 0, 5),
                    FontSize = 12,
                    Background = new SolidColorBrush(Color.FromRgb(0xFC, 0xFC, 0xFC)), // #FCFCFC
                    Foreground = Brushes.Black,
                    Style = null,
                    IsEnabled = rememberMe,
                    IsChecked = rememberMe ? autoStart : false,
                    ToolTip = "Connect to FenveTec when NT8 starts"
                };
                grid.Children.Add(autoStartCheckBox);
                Grid.SetRow(autoStartCheckBox, 6);

                var okButton = new Button
                {
                    Content = "Log In",
                    Width = 110,
                    Height = 32,
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 12, 0, 0),
                    Background = new SolidColorBrush(Color.FromRgb(0x08, 0x18, 0x40)),
                    Foreground = Brushes.White,
                    Style = null,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xF2, 0xB2, 0xFD)),
                    ToolTip = "Log in to FenveTec",
                };
                okButton.Click += OkButton_Click;
                grid.Children.Add(okButton);
                Grid.SetRow(okButton, 7);

                Content = grid;
            }

            /// <summary>
            /// Keeps the rule that auto-connect can be on only when remember-me is on. Unchecking
            /// remember-me disables auto-connect and also clears it, so a hidden checked state
            /// cannot be submitted.
            /// </summary>
            private void RememberMeCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
            {
                if (rememberMeCheckBox.IsChecked == true)
                {
                    autoStartCheckBox.IsEnabled = true;
                }
                else
                {
                    autoStartCheckBox.IsEnabled = false;
                    autoStartCheckBox.IsChecked = false;
                }
            }

            /// <summary>
            /// Copies the control values into the public properties before closing. IsChecked is
            /// nullable, so == true maps both null and false to false. Setting DialogResult to true
            /// makes ShowDialog return true to the caller.
            /// </summary>
            private void OkButton_Click(object sender, RoutedEventArgs e)
            {
                Email = emailBox.Text;
                Password = passwordBox.Password;
                RememberMe = rememberMeCheckBox.IsChecked == true;
                AutoStart = autoStartCheckBox.IsChecked == true;
                DialogResult = true;
                Close();
            }
            private void EmailPassword_KeyDown(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Return)
                {
                    OkButton_Click(sender, e);
                }
            }
            /// <summary>
            /// Forwards Return to the same submit path as the button, so both ways of logging in
            /// give the same properties and DialogResult.
            /// </summary>
            private void EmailPasswordDialog_KeyDown(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Return)
                {
                    OkButton_Click(sender, e);
                }
            }
        }
        /// <summary>
        /// The isPrompting flag refuses a new prompt while one is in progress. Each path through
        /// the body clears the flag again before it returns.
        /// </summary>
        async Task ShowAuthenticationDialogAsync(string email, string password, bool rememberMe, bool autoStart, bool showDialog = false)
        {
            if (isPrompting == false)
            {
                isPrompting = true;

                // auto-start, not explicitly showing dialog
                if (showDialog == false && autoStart)
                {
                    var success = await ValidateCredentials(email, password);
                    // The reconnect runs on the thread pool and is not awaited, so this method
                    // returns right away. The flag is cleared first because this early return
                    // skips the reset at the end.
                    if (success) { Task.Run(() => AttemptReconnectAsync()); isPrompting = false; return; }
                }

                EmailPasswordDialog loginDialog = new EmailPasswordDialog(email, password, rememberMe, autoStart);
                loginDialog.Topmost = true;
                // Blocks until the window closes. The result is true only after a submit; closing
                // the window any other way leads to the warning below.
                bool? result = loginDialog.ShowDialog();

                if (result == true)
                {
                    string newEmail = loginDialog.Email;
                    string newPassword = loginDialog.Password;
                    bool newRememberMe = loginDialog.RememberMe;
                    bool newAutoStart = loginDialog.AutoStart;

                    // The values entered in the dialog are checked, not the ones passed in, so any
                    // edits the user made take effect.
                    var success = await ValidateCredentials(newEmail, newPassword);
                    if (success)
                    {
                        if (newRememberMe)
                        {
                            string plainText = $"{uuid}:::{newEmail}:::{newPassword}:::{newAutoStart}";
                            string encryptedPlainText = Encrypt(plainText, aesKey, aesIv);

                            SaveRegistryKey("REMEMBERME", encryptedPlainText);
                        }
                        else
                        {
                            // An empty value replaces any earlier saved entry, so unticking
                            // remember-me removes the stored credentials on the next successful
                            // login.
                            SaveRegistryKey("REMEMBERME", "");
                        }

                        // Reconnect starts only after the saved state has been written.
                        Task.Run(() => AttemptReconnectAsync());
                    }
                    else
                    {
                        // Shows the "error" field from user when there is one, and otherwise a
                        // generic message.
                        MessageBox.Show(user?["error"]?.ToString() ?? "Invalid email or password. Please try again", "Authentication Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                        // Re-prompt
                        user = new JObject();
                        // The flag is cleared before PromptForCredentials runs, because this
                        // method will not prompt while the flag is set.
                        isPrompting = false;
                        PromptForCredentials(true);
                    }
                }
                else
                {
                    // Reached when the dialog is closed without submitting. No validation is done
                    // and no registry value is changed.
                    MessageBox.Show("Authentication required to use FenveTec. Client is not running.", "Unable to start FenveTec", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // Shared reset for every path that showed the dialog, including the re-prompt
                // branch, which already cleared the flag.
                isPrompting = false;
            }
        }
        /// <summary>
        /// Each event handler here follows the same pattern: build a payload with the matching
        /// Get*Data method and hand it to QueueHttpRequest. The try/catch keeps a failure from
        /// leaving the event handler, and the error is logged instead.
        /// </summary>
        private async void OnPositionUpdate(object sender, PositionEventArgs e)
        {
            try
            {
                var eventData = GetPositionData(e.Position);
                QueueHttpRequest(eventData);
            }
            catch (Exception ex)
            {
                LogMessage($"Exception in OnPositionUpdate: {ex.Message}", LogLevel.Error);
                // The second entry repeats the message together with the stack trace, so both can
                // be found in the log.
                LogMessage($"Stack Trace: ({ex.Message}) {ex.StackTrace}", LogLevel.Error);
            }
        }
        private async void OnOrderUpdate(object sender, OrderEventArgs e)
        {
            try
            {
                var eventData = GetOrderData(e.Order);
                QueueHttpRequest(eventData);
                // An order change also queues a snapshot of every strategy on the order's account.
                // Those snapshots are queued after the order payload.
                OnStrategyUpdate(e.Order.Account);
            }
            catch (Exception ex)
            {
                LogMessage($"Exception in OnOrderUpdate: {ex.Message}", LogLevel.Error);
                LogMessage($"Stack Trace: ({ex.Message}) {ex.StackTrace}", LogLevel.Error);
            }
        }
        private async void OnExecutionUpdate(object sender, ExecutionEventArgs e)
        {
            try
            {
                var eventData = GetExecutionData(e.Execution);
                QueueHttpRequest(eventData);
            }
            catch (Exception ex)
            {
                LogMessage($"Exception in OnExecutionUpdate: {ex.Message}", LogLevel.Error);
                LogMessage($"Stack Trace: ({ex.Message}) {ex.StackTrace}", LogLevel.Error);
            }
        }
        /// <summary>
        /// Queues one "strategy" message for each strategy on the account. Because the try wraps
        /// the whole loop, an exception stops the remaining strategies and is logged once.
        /// </summary>
        private async void OnStrategyUpdate(Account account)
        {
            try
            {
                foreach (StrategyBase s in account.Strategies)
                {
                    var data = new JObject
                    {
                        { "type", "strategy" },
                        { "timestamp", DateTime.Now.ToString("o") },
                        { "epoch", GetUnixEpochTime(DateTime.Now) },
                        { "strategy", GetStrategyJson(s) }
                    };
                    QueueHttpRequest(data);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Exception in OnStrategyUpdate: {ex.Message}", LogLevel.Error);
                LogMessage($"Stack Trace: ({ex.Message}) {ex.StackTrace}", LogLevel.Error);
            }
        }
        private async void OnAccountItemUpdate(object sender, AccountItemEventArgs e)
        {
            try
            {
                // The event args are passed along with the account, so the payload builder can
                // read the item fields from the event.
                var eventData = GetAccountItemData(e.Account, e);
                QueueHttpRequest(eventData);
            }
            catch (Exception ex)
            {
                LogMessage($"Exception in OnAccountItemUpdate: {ex.Message}", LogLevel.Error);
                LogMessage($"Stack Trace: ({ex.Message}) {ex.StackTrace}", LogLevel.Error);
            }
        }
        private async void OnAccountStatusUpdate(object sender, AccountStatusEventArgs e)
        {
            try
            {
                // Like the account-item handler, this passes both the account and the status event
                // to the builder before queueing.
                var eventData = GetAccountStatusData(e.Account, e);
                QueueHttpRequest(eventData);
            }
            catch (Exception ex)
            {
                LogMessage($"Exception in OnAccountStatusUpdate: {ex.Message}", LogLevel.Error);
                LogMessage($"Stack Trace: ({ex.Message}) {ex.StackTrace}", LogLevel.Error);
            }
        }
    }
}
