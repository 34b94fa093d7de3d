/*
 * Maps a view model to its view by replacing every "ViewModel" in its full type name with "View"
 * and creating that type. For example, WinPanel.ViewModels.MainViewModel becomes
 * WinPanel.Views.MainView. A name that does not resolve produces a "Not Found" TextBlock.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using WinPanel.ViewModels;

namespace WinPanel
{
    public class ViewLocator : IDataTemplate
    {
        public Control Build(object data)
        {
            string name = data.GetType().FullName.Replace("ViewModel", "View");

            Type type = Type.GetType(name);
            if (type != null)
            {
                return (Control) Activator.CreateInstance(type);
            }
            
            return new TextBlock {Text = "Not Found: " + name};
        }

        public bool Match(object data)
        {
            return data is ViewModelBase;
        }
    }
}
