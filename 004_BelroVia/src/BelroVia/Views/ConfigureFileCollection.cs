/*
 * Builds the check-mark cell templates for this window's option columns. Each template ignores its
 * arguments and returns a new image. The image's visibility is bound by property name to the row's
 * data context, so a column shows a tick only for rows where that option is set.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace BelroVia.Views;

public partial class ConfigureFileCollection : Window
{
	#region Local Fields	

#pragma warning disable 0169, 0414 // The private field 'X' is assigned but its value is never used

	private enum Move { UP = -1, DOWN = 1 }

#pragma warning restore 0169, 0414 // The private field 'X' is assigned but its value is never used

	#endregion

	#region Cell Templates

	/// <summary>
	/// Both lambda parameters are discarded, so the image reaches its row only through the data
	/// context it inherits.
	/// </summary>
	private static readonly FuncDataTemplate<object> IncludeDateInPathTemplate =
		new FuncDataTemplate<object>((_, _) => BuildCheckImage("IncludeDateInPath"));

	private static readonly FuncDataTemplate<object> DatalogDeleteFilesTemplate =
		new FuncDataTemplate<object>((_, _) => BuildCheckImage("DatalogDeleteFiles"));

	private static readonly FuncDataTemplate<object> NotifyControlUponCollectionTemplate =
		new FuncDataTemplate<object>((_, _) => BuildCheckImage("NotifyControlUponCollection"));

	private static readonly FuncDataTemplate<object> ControlTimeIsUTCTemplate =
		new FuncDataTemplate<object>((_, _) => BuildCheckImage("ControlTimeIsUTC"));

	private static readonly FuncDataTemplate<object> DatalogFilenamesNotLocalizedTemplate =
		new FuncDataTemplate<object>((_, _) => BuildCheckImage("DatalogFilenamesNotLocalized"));

	// A check mark that is only visible while the bound option is set.
	private static Image BuildCheckImage(string propertyName)
	{
		// Every call opens the asset and decodes a separate bitmap, one per cell that is built.
		var image = new Image
		{
			Source = new Bitmap(AssetLoader.Open(new Uri("avares://AppManager/Assets/Check.png"))),
			Height = 12d
		};
		// The binding path is resolved against the image's data context, so each row object must
		// expose a property with exactly this name.
		image.Bind(Visual.IsVisibleProperty, new Binding(propertyName));
		return image;
	}

	#endregion
}
