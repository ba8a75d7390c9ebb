/*
 * Builds the add-on's single status window and hooks it into the NinjaTrader Control Center "New"
 * menu. When the Control Center is created, FenveTecWindow adds a menu item, opens the window
 * through XTWindow.GetInstance and starts the client singleton. The window is a passive view: the
 * client pushes connection state, log lines, signal counts and a message of the day into it
 * through its public methods, which move the work onto the UI dispatcher when called from another
 * thread. The Connect button calls back into the client, and the connection state the client
 * reports decides whether the button flips, waits for a reconnect or runs a short countdown.
 */
namespace NinjaTrader.NinjaScript.AddOns
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;
	using System.Windows.Shapes;
	using System.Xml.Linq;
	using System.Net.Http;
	using System.Windows.Threading;
	using NinjaTrader.Gui;
	using NinjaTrader.Gui.Tools;
	
	public class XTWindow : Window, IWorkspacePersistence
	{
		/// <summary>
		/// The one live window, or null after it closes; GetInstance creates it lazily and the
		/// Closed handler clears it, so a later call builds a fresh window.
		/// </summary>
		private static XTWindow instance;
		private Ellipse connectionIndicator;
		private Label connectionLabel;
		private Label signalsReceivedLabel;
		/// <summary>
		/// Shown in the header label; it is only changed on the UI thread, so increments from other
		/// threads never race.
		/// </summary>
		private int signalCount;
		private TextBox logTextBox;
		private Button connectDisconnectButton;
		/// <summary>
		/// Holds the last state passed to SetConnectionState, not the button text; the toggle and
		/// the close handler both decide from it.
		/// </summary>
		private bool isConnected;
		private Label motdLabel;
		
		/// <summary>
		/// The outer null test skips the dispatcher hop once the window exists. Invoke runs
		/// synchronously on the UI thread, so the window is built there, and the second test stops
		/// two queued calls from each creating one.
		/// </summary>
		public static XTWindow GetInstance()
		{
			if (instance == null)
			{
				Application.Current.Dispatcher.Invoke(() =>
				{
					if (instance == null)
					{
						instance = new XTWindow();
						instance.Closed += (s, e) =>
						{
							instance.OnWindowClosed();
						};
					}
				});
			}
			return instance;
		}
		
		/// <summary>
		/// Stops the client only if it was last reported as connected, then clears the singleton so
		/// the next GetInstance returns a new window.
		/// </summary>
		private void OnWindowClosed()
		{
			if (isConnected)
			{
				FenveTecClient client = FenveTecClient.GetInstance();
			    client.Stop();
            }
			AppendLog("FenveTec client has shutdown.");
			instance = null;
		}
		
		private XTWindow()
		{
			this.ResizeMode = ResizeMode.CanResize;
			this.Title = "FenveTec " + FenveTecClient.version;
			this.Width = 900;
			this.Height = 550; 
			this.Background = new SolidColorBrush(Color.FromRgb(242, 242, 242));
			this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;

			Grid mainGrid = new Grid();
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Separator
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Log header
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Log area
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Buttons
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Copyright

			Separator separator = new Separator();
			mainGrid.Children.Add(separator);
			Grid.SetRow(separator, 0);
			
			Grid headerGrid = new Grid();
			headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			
			Label logLabel = new Label
			{
				Content = "Activity Log",
				HorizontalAlignment = HorizontalAlignment.Left,
				Foreground = Brushes.Black,
				FontWeight = FontWeights.Bold,
				FontSize = 20,
				Margin = new Thickness(10, 5, 0, 5)
			};
			headerGrid.Children.Add(logLabel);
			Grid.SetColumn(logLabel, 0);
			
			// The count restarts at zero for every new window, since a closed window is discarded.
			signalCount = 0;
			signalsReceivedLabel = new Label
			{
				Content = $"Signals Received: {signalCount}",
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = System.Windows.VerticalAlignment.Center,
				FontSize = 16,
				Foreground = Brushes.Black,
			};
			headerGrid.Children.Add(signalsReceivedLabel);
			Grid.SetColumn(signalsReceivedLabel, 1);
			
			StackPanel connectionPanel = new StackPanel
			{
				Orientation = System.Windows.Controls.Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = System.Windows.VerticalAlignment.Center,
				Margin = new Thickness(12, 0, 12, 0)
			};
			connectionIndicator = new Ellipse
			{
				Width = 12,
				Height = 12,
				Fill = Brushes.Red,
				Margin = new Thickness(5, 3, 5, 0)
			};
			connectionLabel = new Label
			{
				Content = "Disconnected",
				VerticalAlignment = System.Windows.VerticalAlignment.Center,
				FontSize = 16,
				Foreground = Brushes.Black
			};
			// The label comes before the dot, so the indicator appears to the right of the text.
			connectionPanel.Children.Add(connectionLabel);
			connectionPanel.Children.Add(connectionIndicator);
			headerGrid.Children.Add(connectionPanel);
			Grid.SetColumn(connectionPanel, 2);
			
			mainGrid.Children.Add(headerGrid);
			Grid.SetRow(headerGrid, 1);

			logTextBox = new TextBox
			{
				TextWrapping = TextWrapping.Wrap,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				IsReadOnly = true,
				Margin = new Thickness(12, 10, 12, 15),
				Background = new SolidColorBrush(Color.FromRgb(250, 250, 250)),
				Foreground = Brushes.Black,
				FontSize = 12,
				BorderBrush = Brushes.LightGray,
				BorderThickness = new Thickness(1)
			};
			
			mainGrid.Children.Add(logTextBox);
			Grid.SetRow(logTextBox, 2);

			Grid buttonGrid = new Grid();
			buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

			connectDisconnectButton = new Button
			{
                Content = "Connect",
				Height = 36,
				Width = 128,
				FontSize = 14,
				Margin = new Thickness(12, 0, 12, 0),
				HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(8, 24, 64)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(242, 178, 253)),
                Style = null,
				ToolTip = "Click to connect"
			};
			// The button does not change its own look here; it only asks the client to start or
			// stop and waits for SetConnectionState to report the outcome.
			connectDisconnectButton.Click += (s, e) => { ToggleConnectionState();  };
			buttonGrid.Children.Add(connectDisconnectButton);
			Grid.SetColumn(connectDisconnectButton, 0);

			// Starts empty; SetMotd fills it later.
			motdLabel = new Label
			{
				Content = "",
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = VerticalAlignment.Center,
				FontSize = 15,
				Foreground = new SolidColorBrush(Color.FromRgb(225, 0, 0)),
				Margin = new Thickness(12, 0, 12, 0)
			};
			buttonGrid.Children.Add(motdLabel);
			Grid.SetColumn(motdLabel, 2);

			mainGrid.Children.Add(buttonGrid);
			Grid.SetRow(buttonGrid, 3);

			Label copyrightLabel = new Label
			{
				Content = $"© {DateTime.Now.Year} FenveTec, LLC. All rights reserved.",
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
				FontSize = 10,
				Foreground = Brushes.Gray
			};
			mainGrid.Children.Add(copyrightLabel);
			Grid.SetRow(copyrightLabel, 4);

			this.Content = mainGrid;
			
			// Written straight to the box with their own timestamps, because AppendLog adds none
			// to its message.
			logTextBox.AppendText($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [Info] Welcome to FenveTec!\n");
			logTextBox.AppendText($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [Info] Press the Connect button to begin...\n");
		}
		
		/// <summary>
		/// Builds a draggable title strip for the given window: a single left click drags it, a
		/// double click switches between normal and maximized, and the two buttons minimize or
		/// close it.
		/// </summary>
		private UIElement CreateCustomTitleBar(Window window)
		{
			Grid titleBar = new Grid
			{
				Height = 30,
				Background = new SolidColorBrush(Color.FromRgb(8, 24, 64)),
				VerticalAlignment = VerticalAlignment.Top
			};

			titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

			TextBlock titleText = new TextBlock
			{
				Text = "FenveTec " + FenveTecClient.version,
				Foreground = Brushes.White,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(10, 0, 0, 0),
				FontWeight = FontWeights.Bold,
				FontSize = 14
			};
			titleBar.Children.Add(titleText);
			Grid.SetColumn(titleText, 0);

			StackPanel buttonPanel = new StackPanel
			{
				Orientation = System.Windows.Controls.Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Right
			};

			Button minimizeButton = new Button
			{
				Content = "_",
				Width = 30,
				Height = 20,
				Background = Brushes.Gray,
				Foreground = Brushes.White,
				BorderBrush = Brushes.DarkGray,
				Margin = new Thickness(5, 0, 0, 0)
			};
			minimizeButton.Click += (s, e) => { window.WindowState = WindowState.Minimized; };

			Button closeButton = new Button
			{
				Content = "X",
				Width = 30,
				Height = 20,
				Background = Brushes.Red,
				Foreground = Brushes.White,
				BorderBrush = Brushes.DarkGray,
				Margin = new Thickness(5, 0, 0, 0)
			};
			closeButton.Click += (s, e) => { window.Close(); };

			buttonPanel.Children.Add(minimizeButton);
			buttonPanel.Children.Add(closeButton);

			titleBar.Children.Add(buttonPanel);
			Grid.SetColumn(buttonPanel, 1);

			titleBar.MouseLeftButtonDown += (s, e) =>
			{
				if (e.ClickCount == 2)
				{
					window.WindowState = window.WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
				}
				else
				{
					window.DragMove();
				}
			};

			return titleBar;
		}
		
		/// <summary>
		/// Decides from isConnected, not from the button text, so a click during a pending state
		/// change acts on the last reported state. The click path passes true to Start; the startup
		/// path in OnWindowCreated passes false.
		/// </summary>
		private void ToggleConnectionState()
		{
			Application.Current.Dispatcher.Invoke(() =>
			{
				FenveTecClient client = FenveTecClient.GetInstance();
                if (isConnected == false)
                {                                           
                    client.Start(true);
                }
                else
                {
                    client.Stop();
                }
            });
		}
		
		/// <summary>
		/// isConnected is stored before the thread check, so the re-invoke on the UI thread passes
		/// the same value back in. On the UI thread, a drop from connected (button still says
		/// "Disconnect") either disables the button while the client reports it is reconnecting, or
		/// starts the exit countdown; any other call sets the button text and tooltip to match the
		/// state.
		/// </summary>
		public void SetConnectionState(bool state)
		{
            isConnected = state;
			if (!Application.Current.Dispatcher.CheckAccess())
			{
				Application.Current.Dispatcher.Invoke(() => SetConnectionState(isConnected));
				return;
			}

			// Returns quietly if the controls are not built yet.
			if (connectionLabel == null || connectionIndicator == null)
				return;
			
			FenveTecClient client = FenveTecClient.GetInstance();
                        
			connectionLabel.Content = state ? "Connected" : "Disconnected";
			connectionIndicator.Fill = state ? Brushes.LimeGreen : Brushes.OrangeRed;
			if (!state && connectDisconnectButton.Content.ToString() == "Disconnect")
			{
                if (client.isReconnecting == true)
                {
                    connectDisconnectButton.IsEnabled = false;
                    connectDisconnectButton.Foreground = Brushes.Black;
                    return; // This tells us we are just switching to a reconnect strategy and we can ignore other functionality
                }                                
				StartReconnectCountdown();
			}
			else
			{
				connectDisconnectButton.Content = state ? "Disconnect" : "Connect";
				connectDisconnectButton.ToolTip = state ? "Click to disconnect" : "Click to connect";
				// Only a connect re-enables the button; a disconnect that does not take the
				// countdown branch leaves IsEnabled as it was, so a button disabled by a reconnect
				// stays disabled.
				if (state)
				{
					connectDisconnectButton.IsEnabled = true;
					connectDisconnectButton.Foreground = Brushes.White;
				}
			}            
		}
		
		/// <summary>
		/// Disables the button for six one-second ticks. With countdown 5, the first tick only
		/// lowers it to 4; the next four show "Exiting (3)" down to "Exiting (0)"; the sixth tick
		/// finds 0, restores the Connect button and stops the timer. The DispatcherTimer ticks on
		/// the UI thread, so the lambda may touch the button directly.
		/// </summary>
		private void StartReconnectCountdown()
		{
			connectDisconnectButton.IsEnabled = false;
			connectDisconnectButton.Foreground = Brushes.Black;
			int countdown = 5;
			var timer = new System.Windows.Threading.DispatcherTimer();
			timer.Interval = TimeSpan.FromSeconds(1);
			timer.Tick += (s, e) =>
			{
				if (countdown > 0)
				{
					if (countdown <= 4)
					{
						connectDisconnectButton.Content = $"Exiting ({countdown-1})";
					}
					countdown--;
				}
				else
				{
					connectDisconnectButton.IsEnabled = true;
					connectDisconnectButton.Foreground = Brushes.White;
					connectDisconnectButton.Content = "Connect";
					connectDisconnectButton.ToolTip = "Click to connect";
					timer.Stop();
				}
			};
			timer.Start();
		}
		
		/// <summary>
		/// Calls from other threads are queued with BeginInvoke at Background priority, so the
		/// caller does not wait and the line appears once the dispatcher is idle. The text is
		/// appended as given plus a newline, and the box scrolls so the newest line stays visible.
		/// </summary>
		public void AppendLog(string message)
		{
			if (!Application.Current.Dispatcher.CheckAccess())
			{
				Application.Current.Dispatcher.BeginInvoke(new Action(() => AppendLog(message)), System.Windows.Threading.DispatcherPriority.Background);
				return;
			}

			if (logTextBox == null)
				return;
			
			logTextBox.AppendText(message + "\n");
			logTextBox.ScrollToEnd();
		}
		
		/// <summary>
		/// Off the UI thread the increment itself is deferred to the dispatcher, so each call adds
		/// exactly one once it runs there.
		/// </summary>
		public void IncrementSignalCount()
		{
			if (!Application.Current.Dispatcher.CheckAccess())
			{
				Application.Current.Dispatcher.BeginInvoke(new Action(() => IncrementSignalCount()), System.Windows.Threading.DispatcherPriority.Background);
				return;
			}

			if (signalsReceivedLabel == null)
				return;
			
			signalCount++;
			signalsReceivedLabel.Content = $"Signals Received: {signalCount}";
		}
		
		/// <summary>
		/// Replaces the label text; an empty string clears it.
		/// </summary>
		public void SetMotd(string message)
		{
			if (!Application.Current.Dispatcher.CheckAccess())
			{
				Application.Current.Dispatcher.BeginInvoke(new Action(() => SetMotd(message)), System.Windows.Threading.DispatcherPriority.Background);
				return;
			}

			motdLabel.Content = message;
		}						
		
		
		/// <summary>
		/// Both workspace hooks are empty, so nothing about this window is written to or read from
		/// a workspace.
		/// </summary>
		public void Save(XDocument document, XElement element) {}
		public void Restore(XDocument document, XElement element) {}
		
		public WorkspaceOptions WorkspaceOptions { get; set; }
	}

	public class FenveTecWindow : AddOnBase
	{
		/// <summary>
		/// Kept so OnWindowDestroyed can remove the same item it added.
		/// </summary>
		private NTMenuItem addOnMenuItem;
		
		/// <summary>
		/// Runs for every window the platform creates but acts only on the Control Center. The
		/// header scan keeps a second Control Center from adding a duplicate item. When the item is
		/// added, the status window is also shown at once and the client started, so both happen
		/// only on that first pass.
		/// </summary>
		protected override void OnWindowCreated(Window window)
		{
			if (window is ControlCenter cc)
			{
				var windowMenu = cc.FindFirst("ControlCenterMenuItemNew") as NTMenuItem;
				if (windowMenu != null)
				{
					bool alreadyAdded = false;
					foreach (var item in windowMenu.Items)
					{
						if (item is NTMenuItem ntMenuItem && ntMenuItem.Header.ToString() == "FenveTec")
						{
							alreadyAdded = true;
							break;
						}
					}
					
					if (!alreadyAdded)
					{
						windowMenu.Items.Add(new Separator());
						
						addOnMenuItem = new NTMenuItem
						{
							Header = "FenveTec",
							FontSize = 12.5,
							Style = Application.Current.TryFindResource("MainMenuItem") as Style
						};
						
						windowMenu.Items.Add(addOnMenuItem);
						// Not awaited: the menu item is usable at once and gains its icon when the
						// download finishes.
						SetMenuIconAsync(addOnMenuItem);
						// A click shows the window if hidden, otherwise just brings it forward;
						// after a close, GetInstance hands back a new window.
						addOnMenuItem.Click += (s, e) => {
							Application.Current.Dispatcher.Invoke(() =>
							{
								XTWindow xtWindow = XTWindow.GetInstance();
								if (!xtWindow.IsVisible)
								{
									xtWindow.Show();
									xtWindow.Activate();
									xtWindow.Focus();
								}
								else
								{
									xtWindow.Activate();
									xtWindow.Focus();
								}
							});
						};
						
						Application.Current.Dispatcher.Invoke(() =>
						{
							XTWindow xtWindow = XTWindow.GetInstance();
							xtWindow.Show();
							xtWindow.Activate();
                            FenveTecClient client = FenveTecClient.GetInstance();
                            client.Start(false);
						});
					}
				}
			}
		}
		
		/// <summary>
		/// async void, so every failure must be handled inside; any exception from the download or
		/// decoding leaves the item with no icon. An empty or null response leaves the icon as it
		/// was.
		/// </summary>
		private async void SetMenuIconAsync(NTMenuItem menuItem)
		{
			try
			{
				using (var httpClient = new HttpClient())
				{
					var imageBytes = await httpClient.GetByteArrayAsync("https://images.addon-vendor.example/nt8_menu_icon.png");
					if (imageBytes != null && imageBytes.Length > 0)
					{
						var bitmapImage = new BitmapImage();
						using (var stream = new MemoryStream(imageBytes))
						{
							stream.Position = 0;
							// OnLoad reads the whole image during EndInit, so the stream can be
							// disposed when the using block ends; Freeze makes the bitmap
							// read-only and usable from any thread.
							bitmapImage.BeginInit();
							bitmapImage.StreamSource = stream;
							bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
							bitmapImage.EndInit();
							bitmapImage.Freeze();
						}
						
						menuItem.Icon = new System.Windows.Controls.Image
						{
							Source = bitmapImage,
							Width = 20,
							Height = 20
						};
					}
				}
			}
			catch (Exception)
			{
				menuItem.Icon = null;
			}
		}
		
		/// <summary>
		/// Acts only on the UI thread and only if this add-on built a menu item; it then removes
		/// that item from the Control Center's menu.
		/// </summary>
		protected override void OnWindowDestroyed(Window window)
		{
			if (Application.Current?.Dispatcher?.CheckAccess() == true && addOnMenuItem != null)
			{
				if (window is ControlCenter cc)
				{
					var windowMenu = cc.FindFirst("ControlCenterMenuItemNew") as NTMenuItem;
					if (windowMenu != null)
					{
						windowMenu.Items.Remove(addOnMenuItem);
					}
					
					addOnMenuItem.Click -= null;
				}
			}
		}
	}
}
