/*
 * Asks the user for a password in a window and reports the outcome as a task. Show styles the
 * window, attaches handlers, resets the shared result to Cancel and completes the returned task
 * when the window closes. OK accepts a non-empty password, checking it first against the password
 * rules when a new password is being created. The accepted text stays in Password for the caller
 * to read once the task finishes.
 */
using Avalonia.Controls;
using ZalvaniaManager;
using System;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using static ZalvaniaManager.MessageBox;
using Avalonia.Media;
using Avalonia.Input;

namespace BelroVia.Views;

public partial class RequestPasswordDialog : Window
{
 private const char HIDE_PWD = '*';

 /// <summary>
 /// A null password character makes the box show its text as typed.
 /// </summary>
 private const char SHOW_PWD = '\0';

 /// <summary>
 /// Chosen per Show call; only when true does OnOk run the password rules.
 /// </summary>
 private bool _creatingPassword = false;

 public string Password = "";

 public RequestPasswordDialog()
 {
  InitializeComponent();
 }

 #region    // // // // // // // // // // // // // // // //  General  // // // // // // // // // // // // // // // //

 /// <summary>
 /// A null or empty prompt keeps the label text set in markup.
 /// </summary>
 private void PrepareDialog(string prompt, bool creatingPassword)
 {
  _creatingPassword = creatingPassword;
  if (!string.IsNullOrEmpty(prompt))
  {
   Prompt.Content = prompt;
  }
  Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
  DialogBorder.Background = ZalvaniaManager.MainWindow.BackgroundBrush;
  PasswordBox.Background = ZalvaniaManager.MainWindow.Dark ? Brushes.DimGray : Brushes.Transparent;
  PasswordBox.Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
  PasswordBox.CaretBrush = ZalvaniaManager.MainWindow.ForegroundBrush;
  PasswordBox.PasswordChar = HIDE_PWD;
  AddHandler(TextBox.TextChangedEvent, OnPasswordChanged, Avalonia.Interactivity.RoutingStrategies.Bubble);
  PointerMoved += OnPointerMoved;
 }

 /// <summary>
 /// Static, so all dialogs share it; Show resets it so closing from the title bar reports Cancel.
 /// </summary>
 private static MessageBoxResult _result = MessageBoxResult.Cancel;

 /// <summary>
 /// Show the dialog
 /// </summary>
 public static Task<MessageBoxResult> Show(Window? parent, RequestPasswordDialog dialog, string prompt, bool creatingPassword)
 {
  dialog.PrepareDialog(prompt, creatingPassword);
  _result = MessageBoxResult.Cancel;
  var tcs = new TaskCompletionSource<MessageBoxResult>();
  // The task completes from Closed rather than from a button, so every way of closing yields a
  // result.
  dialog.Closed += (_, _) =>
  {
   tcs.TrySetResult(_result);
  };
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

 public void OnPasswordChanged(object sender, EventArgs e)
 {
  // OK is usable only while the box holds text.
  OkButton.IsEnabled = !string.IsNullOrEmpty(PasswordBox.Text);
 }

 public void CloseCommand(object sender, RoutedEventArgs e)
 {
  _result= MessageBoxResult.Cancel;
  Close();
 }

 public void OnOk(object sender, RoutedEventArgs e)
 {
  string errors = "";

  if (!string.IsNullOrEmpty(PasswordBox.Text))
  {
   // A true return is treated as failure: the errors are shown and the dialog stays open.
   if (_creatingPassword && ZalvaniaManager.PasswordRules.CheckPasswordValueErrors("", PasswordBox.Text, true, ref errors))
   {
    MessageBox.Show(this, errors, "Invalid Password", MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Error);
   }
   else
   {
    Password = PasswordBox.Text;
    _result = MessageBoxResult.Ok;
    Close();
   }
  }
 }

 public void ToggleShowPassword(object sender, RoutedEventArgs e)
 {
  Button? sourceButton;
  // Determine which button was clicked and until the correct TextBox
  if (sender is Button button)
  {
   sourceButton = button;
  }
  else
  {
   return;
  }

  TextBox textBox;

  // Only ShowPasswordButton toggles; any other sender leaves things unchanged.
  if (sourceButton == ShowPasswordButton)
  {
   textBox = PasswordBox;
  }
  else
   return;

  // Toggle password visibility
  if (textBox.PasswordChar == HIDE_PWD)
  {
   textBox.PasswordChar = SHOW_PWD;
   // The button dims while the password is visible.
   sourceButton.Opacity = 0.2;
  }
  else
  {
   textBox.PasswordChar = HIDE_PWD;
   sourceButton.Opacity = 1.0;
  }
 }
 public void OnPointerMoved(object sender, PointerEventArgs e) => ZalvaniaManager.MainWindow.BaseHandlePointerMoved(sender, e);
 #endregion // // // // // // // // // // // // // // //  General  // // // // // // // // // // // // // // // //
}
