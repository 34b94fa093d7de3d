/*
 * Shows a modal dialog with a message and returns the user's choice as a Response. ShowAsync
 * builds the window from the message and awaits it modally over MainWindow.Instance. Accept,
 * Reject or Escape close it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;


namespace WinPanel.Views
{
	public class PkiWindow : CenterOwnerWindow
	{
		public async static Task<PkiWindow.Response> ShowAsync( string message )
		{
			PkiWindow dialog = new( message );
			return await dialog.ShowDialog<PkiWindow.Response>( MainWindow.Instance );
		}

		public PkiWindow() : base()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Chains to the parameterless constructor first, so InitializeComponent has bound the
		/// named controls before they are used here.
		/// </summary>
		private PkiWindow( string message ) : this()
		{
			this.messageTextBox.Text = message;
			SetDefaultControl( this.rejectButton );
		}

		protected override void OnKeyDown( KeyEventArgs e )
		{
			// Any key pressed with a modifier is left unhandled.
			if( e.KeyModifiers != KeyModifiers.None )
				return;

			switch( e.Key )
			{
			case Key.Escape:
				Close();
				e.Handled = true;
				break;

			case Key.Left:
			case Key.Right:
				// Left and Right both swap focus between the two buttons; if neither has focus,
				// focus goes to accept.
				if( this.acceptButton.IsFocused )
					this.rejectButton.Focus( NavigationMethod.Tab, KeyModifiers.None );
				else
					this.acceptButton.Focus( NavigationMethod.Tab, KeyModifiers.None );
				e.Handled = true;
				break;
			}
		}

		/// <summary>
		/// A null IsChecked counts as unchecked, giving plain Accept.
		/// </summary>
		public void AcceptButtonClick( object sender, RoutedEventArgs e ) => Close( ( this.cacheCheckBox.IsChecked.GetValueOrDefault() )? PkiWindow.Response.AcceptAndCache : PkiWindow.Response.Accept );

		public void RejectButtonClick( object sender, RoutedEventArgs e ) => Close( PkiWindow.Response.Reject );

		internal TextBox messageTextBox;
		internal CheckBox trustCheckBox;
		internal CheckBox cacheCheckBox;
		internal Button acceptButton;
		internal Button rejectButton;
		public enum Response
		{
			/// <summary>
			/// Cancel is zero, the enum's default value.
			/// </summary>
			Cancel = 0,
			Reject,
			Accept,
			AcceptAndCache
		}

		[ExcludeFromCodeCoverage]
		public void InitializeComponent( bool loadXaml = true, bool attachDevTools = true )
		{
			if( loadXaml )
				AvaloniaXamlLoader.Load( this );
			messageTextBox = this.FindNameScope()?.Find<TextBox>( "messageTextBox" );
			trustCheckBox = this.FindNameScope()?.Find<CheckBox>( "trustCheckBox" );
			cacheCheckBox = this.FindNameScope()?.Find<CheckBox>( "cacheCheckBox" );
			acceptButton = this.FindNameScope()?.Find<Button>( "acceptButton" );
			rejectButton = this.FindNameScope()?.Find<Button>( "rejectButton" );
		}
	}
}
