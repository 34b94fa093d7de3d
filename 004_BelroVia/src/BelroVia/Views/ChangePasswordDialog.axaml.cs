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
/// Asks for the current and a new password of the logged-in account ([57] ChangePassword); the
/// new one must pass PasswordRules.
/// </summary>
public partial class ChangePasswordDialog : Window
{
 private const char HIDE_PWD = '*';
 private const char SHOW_PWD = '\0';

 public string NewPassword = "";

 private string _account = "";
 private string _password = "";
 private bool _isLinux = true;
 private MessageBoxResult _result = MessageBoxResult.Cancel;

 public ChangePasswordDialog()
 {
  InitializeComponent();
 }

 private void PrepareDialog(string title, string account, string password, bool isLinux)
 {
  if (!string.IsNullOrEmpty(title))
  {
   Title = title;
  }
  _account = account;
  _password = password;
  _isLinux = isLinux;
  Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
  DialogBorder.Background = ZalvaniaManager.MainWindow.BackgroundBrush;
  foreach (var box in new[] { CurrentPasswordBox, NewPasswordBox, ConfirmPasswordBox })
  {
   box.Background = ZalvaniaManager.MainWindow.Dark ? Brushes.DimGray : Brushes.Transparent;
   box.Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
   box.CaretBrush = ZalvaniaManager.MainWindow.ForegroundBrush;
  }
  AddHandler(TextBox.TextChangedEvent, OnTextChanged, RoutingStrategies.Bubble);
  PointerMoved += OnPointerMoved;
 }

 public static Task<MessageBoxResult> Show(Window? parent, ChangePasswordDialog dialog, string title, string account, string password, bool isLinux)
 {
  dialog.PrepareDialog(title, account, password, isLinux);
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
  OkButton.IsEnabled = !string.IsNullOrEmpty(CurrentPasswordBox.Text) && !string.IsNullOrEmpty(NewPasswordBox.Text) && !string.IsNullOrEmpty(ConfirmPasswordBox.Text);
 }

 public void CloseCommand(object sender, RoutedEventArgs e)
 {
  _result = MessageBoxResult.Cancel;
  Close();
 }

 /// <summary>
 /// The current password must be the one of the session, the two new ones must match, and the
 /// new one must differ from the current one and pass the password rules.
 /// </summary>
 public void OnOk(object sender, RoutedEventArgs e)
 {
  string errors = "";
  string newPassword = NewPasswordBox.Text ?? "";
  if (CurrentPasswordBox.Text != _password)
  {
   errors = "The current password is not correct";
  }
  else if (newPassword != ConfirmPasswordBox.Text)
  {
   errors = "The new passwords do not match";
  }
  else if (newPassword == _password)
  {
   errors = "The new password must differ from the current password";
  }
  else
  {
   ZalvaniaManager.PasswordRules.CheckPasswordValueErrors(_account, newPassword, _isLinux, ref errors);
  }
  if (!string.IsNullOrEmpty(errors))
  {
   MessageBox.Show(this, errors, "Invalid Password", MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Error);
   return;
  }
  NewPassword = newPassword;
  _result = MessageBoxResult.Ok;
  Close();
 }

 public void ToggleShowPassword(object sender, RoutedEventArgs e)
 {
  if (sender is not Button button) return;
  bool hidden = NewPasswordBox.PasswordChar == HIDE_PWD;
  foreach (var box in new[] { CurrentPasswordBox, NewPasswordBox, ConfirmPasswordBox })
  {
   box.PasswordChar = hidden ? SHOW_PWD : HIDE_PWD;
  }
  button.Opacity = hidden ? 0.2 : 1.0;
 }

 public void OnPointerMoved(object? sender, PointerEventArgs e) => ZalvaniaManager.MainWindow.BaseHandlePointerMoved(sender, e);
}
