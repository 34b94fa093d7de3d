using System.Security.Principal;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Sid.Security.Principal;

namespace WinPanel.Views
{
    public partial class TunableWindow : Window
    {
        public TunableWindow()
        {
            InitializeComponent();
#if DEBUG
            this.AttachDevTools();
#endif
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private static Control BuildCurrentValue2Template()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            var errorText = new TextBlock
            {
                Foreground = Brushes.Red,
                FontWeight = FontWeight.ExtraBold
            };
            errorText.Bind(TextBlock.TextProperty, new Binding("CurrentValue2Error"));
            panel.Children.Add(errorText);

            var valueText = new TextBlock();
            valueText.Bind(TextBlock.TextProperty, new Binding("CurrentValue2"));
            panel.Children.Add(valueText);

            return panel;
        }

        private static Control BuildInitialComparandTemplate()
        {
            return BuildComparandText("Initial value of comparand");
        }

        private static Control BuildLowComparandTemplate()
        {
            return BuildComparandText("Low range value of comparand");
        }

        private static Control BuildHighComparandTemplate()
        {
            return BuildComparandText("High range value of comparand");
        }

        private static Control BuildComparandText(string tip)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding());
            ToolTip.SetTip(text, tip);
            return text;
        }
    }
}
