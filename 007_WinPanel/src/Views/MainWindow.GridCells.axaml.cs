/*
 * Builds grid cell controls: each cell is a TextBlock whose text binds to its data context, and
 * the methods differ only in the hover tooltip they pass in.
 */
using Avalonia.Controls;
using Avalonia.Data;

namespace WinPanel.Views
{
    public partial class MainWindow : Window
    {
        private static Control BuildLowRangeCell()
        {
            return BuildBoundTextBlock("Low range value");
        }

        private static Control BuildHighRangeCell()
        {
            return BuildBoundTextBlock("High range value");
        }

        private static Control BuildReadAccessLevelCell()
        {
            return BuildBoundTextBlock("Read security access level");
        }

        private static Control BuildWriteAccessLevelCell()
        {
            return BuildBoundTextBlock("Write security access level");
        }

        private static Control BuildBoundTextBlock(string tip)
        {
            var textBlock = new TextBlock();
            // An empty Binding has no path, so the text shows the cell's whole DataContext value
            // rather than one of its properties.
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            ToolTip.SetTip(textBlock, tip);
            return textBlock;
        }
    }
}
