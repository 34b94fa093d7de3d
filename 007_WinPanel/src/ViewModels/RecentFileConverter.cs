using Avalonia.Data.Converters;

namespace WinPanel.ViewModels
{
    /// <summary>
    /// On the Windows OS we must escape the underscore, otherwise it serves as the "accelerator" character. 
    /// </summary>
    public static class RecentFileConverter
    {
        /// <summary>
        /// If the file path contains one or more underscores, we must replace each with two
        /// </summary>
        public static FuncValueConverter<string, string?> MenuHeader { get; } = new FuncValueConverter<string, string?>(s =>
        {
            // A null path yields null, so the binding shows no header rather than throwing on
            // Replace.
            if (s == null) return null;
            else return s.Replace("_", "__");
        });
    }
}
