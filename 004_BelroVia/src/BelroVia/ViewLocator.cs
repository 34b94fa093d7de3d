/*
 * Maps a view-model to a control by swapping "ViewModel" for "View" in its full type name,
 * creating that type by reflection, or else showing "Not Found".
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using BelroVia.ViewModels;

namespace BelroVia;

public class ViewLocator : IDataTemplate
{
    public Control Build(object? data)
    {
        // Every occurrence is replaced, so "BelroVia.ViewModels.MainViewModel" becomes
        // "BelroVia.Views.MainView".
        var name = data!.GetType().FullName!.Replace("ViewModel", "View");
        var type = Type.GetType(name);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }
        
        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
