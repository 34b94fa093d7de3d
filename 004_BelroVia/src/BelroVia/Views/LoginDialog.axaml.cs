using Avalonia.Controls;
using ZalvaniaManager;
using System;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using static ZalvaniaManager.MessageBox;
using Avalonia.Media;
using Avalonia.Input;

namespace BelroVia.Views;

/// <summary>
/// Asks for the account and password of a control login ([54] Login, SSH and file transfer).
/// </summary>
public partial class LoginDialog : Window
{
 private const char HIDE_PWD = '*';
 private const char SHOW_PWD = '\0';

 public const string APPROPRIATE_USE_MESSAGE = "This system is for the use of authorized users only. Activity on it may be monitored and recorded.";

 public string AccountName = "";
 public string Password = "";

 private MessageBoxResult _result = MessageBoxResult.Cancel;

 public LoginDialog()
 {
  InitializeComponent();
 }

 /// <summary>
 /// Prefilled account and password; the description (when not empty) is shown above them.
 /// </summary>
 public LoginDialog(string account, string password, string description) : this()
 {
  AccountBox.Text = account;
  PasswordBox.Text = password;
  Description.Text = description;
  Description.IsVisible = !string.IsNullOrEmpty(description);
 }

 private void PrepareDialog(string title, bool showAppropriateUse)
 {
  if (!string.IsNullOrEmpty(title))
  {
   Title = title;
  }
  AppropriateUse.Text = APPROPRIATE_USE_MESSAGE;
  AppropriateUse.IsVisible = showAppropriateUse;
  Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
  DialogBorder.Background = ZalvaniaManager.MainWindow.BackgroundBrush;
  foreach (var box in new[] { AccountBox, PasswordBox })
  {
   box.Background = ZalvaniaManager.MainWindow.Dark ? Brushes.DimGray : Brushes.Transparent;
   box.Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
   box.CaretBrush = ZalvaniaManager.MainWindow.ForegroundBrush;
  }
  AddHandler(TextBox.TextChangedEvent, OnTextChanged, RoutingStrategies.Bubble);
  PointerMoved += OnPointerMoved;
  OnTextChanged(this, EventArgs.Empty);
  Opened += (_, _) => (string.IsNullOrEmpty(AccountBox.Text) ? AccountBox : PasswordBox).Focus();
 }

 /// <summary>
 /// Shows the dialog; the task completes with Ok (AccountName and Password set) or Cancel when
 /// it closes.
 /// </summary>
 public static Task<MessageBoxResult> Show(Window? parent, LoginDialog dialog, string title, bool showAppropriateUse)
 {
  dialog.PrepareDialog(title, showAppropriateUse);
  var tcs = new TaskCompletionSource<MessageBoxResult>();
  dialog.Closed += (_, _) => tcs.TrySetResult(dialog._result);
  if (parent != null)
  {
   dialog.ShowDialog(parent);
  }
  else
  {
   dialog.Show();
  }
  return tcs.Task;
 }

 public void OnTextChanged(object? sender, EventArgs e)
 {
  OkButton.IsEnabled = !string.IsNullOrWhiteSpace(AccountBox.Text) && !string.IsNullOrEmpty(PasswordBox.Text);
 }

 public void CloseCommand(object sender, RoutedEventArgs e)
 {
  _result = MessageBoxResult.Cancel;
  Close();
 }

 public void OnOk(object sender, RoutedEventArgs e)
 {
  AccountName = AccountBox.Text?.Trim() ?? "";
  Password = PasswordBox.Text ?? "";
  _result = MessageBoxResult.Ok;
  Close();
 }

 public void ToggleShowPassword(object sender, RoutedEventArgs e)
 {
  if (sender is not Button button) return;
  bool hidden = PasswordBox.PasswordChar == HIDE_PWD;
  PasswordBox.PasswordChar = hidden ? SHOW_PWD : HIDE_PWD;
  button.Opacity = hidden ? 0.2 : 1.0;
 }

 public void OnPointerMoved(object? sender, PointerEventArgs e) => ZalvaniaManager.MainWindow.BaseHandlePointerMoved(sender, e);
}
