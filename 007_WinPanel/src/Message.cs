/*
 * Defines message severity categories and an Indent helper that shifts each continuation line
 * three spaces right.
 */
using Avalonia.Input;
using static WinPanel.Message;

namespace WinPanel
{
	public static class Message
  {
    public enum Category { None, Info, InfoQ, Check, Warning, Error, WW }

    public static string Indent(string message) => message.Replace("\n","\n   ");
  }
}
