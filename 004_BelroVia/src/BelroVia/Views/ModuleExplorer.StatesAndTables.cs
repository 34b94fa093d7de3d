/*
 * Defines the helper types ModuleExplorer uses to decide which modules an update touches and to
 * show update progress. Checker classes test either a single ModulePanel or the explorer's current
 * update activity, and each kind has its own interface. Enums and suffix strings describe module
 * state, requested scope, update status and phase. DescriptionTable turns pipe-separated text
 * lines into a grid: the first line fills the title row, and later lines append to per-column text
 * blocks with inline colour and font codes. TerminatingScope raises a shared static flag for as
 * long as an instance is undisposed.
 */
using System;
using System.Collections.Generic;
using BelroVia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System.Linq;
using System.Management;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Threading;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace BelroVia.Views
{
    public partial class ModuleExplorer : Window
    {
        // CPU and IO modules that are not the Primary CPU module
        private class NonXtCpuModuleChecker : IModuleTypeChecker
        {
            /// <summary>
            /// True for every panel except the primary CPU, so IO modules also pass.
            /// </summary>
            public bool IsConditionMet(ModulePanel panel) => !panel.IsXtPrimaryCpu;   
        }

        // IO modules only
        private class IOModuleChecker : IModuleTypeChecker
        {
            public bool IsConditionMet(ModulePanel panel) => panel.IsXtIoModule;
        }

        // set when Explorer is executing an update
        private class NonPrimaryCpuUpdatingChecker : IExplorerStateChecker
        {
            /// <summary>
            /// Delegates to the explorer, so the answer reflects its update state at the moment of
            /// the call.
            /// </summary>
            public bool IsConditionMet(ModuleExplorer explorer) => explorer.ExplorerUpdatingNonPrimaryCpuModules();
        }

        private class IoModuleUpdatingChecker : IExplorerStateChecker
        {
            public bool IsConditionMet(ModuleExplorer explorer) => explorer.ExplorerUpdatingIOModules();
        }

        /// <summary>
        /// Conditions judged on one panel, kept apart from IExplorerStateChecker, whose conditions
        /// are judged on the whole explorer.
        /// </summary>
        private interface IModuleTypeChecker
        {
            public bool IsConditionMet(ModulePanel panel);
        }

        private interface IExplorerStateChecker
        {
            public bool IsConditionMet(ModuleExplorer explorer);
        }
        
        public enum MODULE_STATES
        {
            /// <summary>
            /// No value is assigned, so EMPTY is 0 and is the default for an unset field of this
            /// type.
            /// </summary>
            EMPTY,
            DEFAULT,
            UPDATE_AVAILABLE,
            UPDATE_REQUIRED,
            UPDATE_PENDING,
            UPDATING,
            UPDATE_COMPLETED,
            UPDATE_FAILED
        }
        
        private enum REQUESTED_UPDATES
        {
            NONE,
            SELECTED_MODULES,
            ALL_AVAILABLE
        }

        public enum UPDATE_STATUS
        {
            NONE,
            PLANNED,
            UPDATE_REQUESTED,
            UPDATING,
            PROGRESS_PENDING,
            FAILED,
            COMPLETED
        }

        public static class UPDATE_SUFFIX
        {
            /// <summary>
            /// All suffixes except NONE and SUCCEEDED add " * ", a tab and a bracketed or trailing
            /// note to the end of a module label.
            /// </summary>
            public const string NONE = "";
            public const string AVAILABLE = " * \t( update available )";
            public const string PENDING = " * \t( update pending )";
            public const string REQUIRED = " * \t( UPDATE REQUIRED! )";
            public const string UPDATING = " * \tupdating...";
            public const string FAILED = " * \t( UPDATE FAILED! )";
            public const string SUCCEEDED = " *";
        }

        public enum UpdatePhases
        {
            /// <summary>
            /// Undefined is set to 0 so that a default UpdatePhases value reads as Undefined.
            /// </summary>
            Undefined = 0,
            Processing,
            Programming,
            Complete,
            Error,
            Loading
        }


        public partial class DescriptionTable

        {
            public void AddLine(string line)
            {
                // TrimEnd drops trailing whitespace so it cannot form an extra empty part after
                // the last pipe.
                var splitLine = line.TrimEnd().Split('|');

                // Only the first line passed in becomes the title row. The flag is cleared at the
                // end of this branch, so every later line is a data row.
                if (addTitleRow)
                {
                    for (var column = 0; column < numColumns; column++)
                    {
                        titleColumns[column].Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
                    }
                    
                    if (splitLine.Length == 2)
                    {
                        // Two-part titles such as "Update | Now Available" are merged into "Update
                        // now available" in the first column, and the second column is left empty.
                        if (splitLine[0].Trim().Equals("Update", StringComparison.OrdinalIgnoreCase) && splitLine[1].Trim().EndsWith("available", StringComparison.OrdinalIgnoreCase))
                        {
                            splitLine[0] = "Update " + splitLine[1].Trim().ToLower();
                            splitLine[1] = "";
                        }
                    }
                    
                    for (var i = 0; i < splitLine.Length; i++)
                    {
                        if (i < numColumns)
                        {
                            titleColumns[i].Content = splitLine[i].Trim();
                        }
                        else
                        {
                            // Parts beyond numColumns are appended to the last column, joined with
                            // " | ", so no text is lost.
                            var tb = titleColumns[numColumns - 1];
                            tb.Content = tb.Content + " | " + splitLine[i].Trim();
                        }
                    }
                    
                    // Columns with no matching part still receive a newline, which keeps their
                    // line count equal to the others.
                    for (var i = splitLine.Length; i < numColumns; i++)
                    {
                        var tb = titleColumns[i];
                        tb.Content = tb.Content + Environment.NewLine;
                    }

                    // Title blocks are added to the grid only once, because the title branch runs
                    // for a single line.
                    TableGrid.Children.AddRange(titleColumns);
                    
                    addTitleRow = false;
                }
                else
                {
                    // Each cell column is one text block that grows by one line per call, so rows
                    // line up only if every column gets exactly one line each time.
                    for (var i = 0; i < splitLine.Length; i++)
                    {
                        if (i < numColumns)
                        {
                            var text = splitLine[i].Trim() + Environment.NewLine;
                            
                            if (text.Contains("\\"))
                            {
                                // Segments alternate: the text before the first backslash is
                                // plain, the next is styled, and so on. For example, "a\Rred\b"
                                // gives "a" plain, "red" in red and "b" plain.
                                var firstStyle = false; //backslashes toggle between plain and styled text
                                var splitStyle = text.Split("\\");
                                
                                foreach (var s in splitStyle)
                                {
                                    Run messageRun;
                                    
                                    if(firstStyle)
                                    {
                                        // A styled segment's first character is the style code and
                                        // is removed from the shown text. An empty segment gives
                                        // an empty run, and an unknown code gives unstyled text
                                        // without its first character.
                                        messageRun = new Run(s.Length > 0 ? s.Substring(1, s.Length - 1) : s);

                                        switch (s.FirstOrDefault())
                                        {
                                            case 'R':
                                                messageRun.Foreground = Brushes.Red;
                                                break;
                                            case 'O':
                                                messageRun.Foreground = Brushes.Orange;
                                                break;
                                            case 'Y':
                                                messageRun.Foreground = Brushes.Yellow;
                                                break;
                                            case 'G':
                                                messageRun.Foreground = Brushes.Green;
                                                break;
                                            case 'B':
                                                messageRun.Foreground = Brushes.DodgerBlue;
                                                break;
                                            case 'I':
                                                messageRun.Foreground = Brushes.Indigo;
                                                break;
                                            case 'V':
                                                messageRun.Foreground = Brushes.Violet;
                                                break;
                                            case 'b':
                                                messageRun.FontWeight = FontWeight.Bold;
                                                break;
                                            case 'i':
                                                messageRun.FontStyle = FontStyle.Italic;
                                                break;
                                            case 'u':
                                                messageRun.TextDecorations = TextDecorations.Underline;
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        messageRun = new Run(s);
                                    }
                                    
                                    cellColumns[i].Inlines?.Add(messageRun);
                                    firstStyle = !firstStyle;
                                }
                            }
                            else
                            {
                                Run messageRun = new Run(text) {Foreground = ZalvaniaManager.MainWindow.ForegroundBrush};
                                cellColumns[i].Inlines?.Add(messageRun);
                            }

                            // Sets the block's grid column on every call. The value is always i,
                            // so repeating it has no effect.
                            Grid.SetColumn(cellColumns[i], i);
                        }
                        else
                        {
                            // Overflow parts in data rows are added as plain text to the last
                            // column's block.
                            cellColumns[numColumns - 1].Inlines?.Add(" | " + splitLine[i].Trim());
                        }
                    }
                    
                    // Pads any columns this line did not reach with a newline, so their rows keep
                    // step with the filled columns.
                    for (var i = splitLine.Length; i < numColumns; i++)
                    {
                        cellColumns[i].Inlines?.Add(Environment.NewLine);
                    }
                    
                    // Blocks are added to the grid once, on the first data row. Later rows only
                    // extend the existing blocks.
                    if(!dataColumnsAdded)
                    {
                        if (drawBorders)
                        {
                            // Borders are added before the cells, so they sit below them in the
                            // grid's drawing order.
                            TableGrid.Children.AddRange(columnBorders);
                        }
                        TableGrid.Children.AddRange(cellColumns);
                        dataColumnsAdded = true;
                    }
                }
            }
            
            /// <summary>
            /// Width is a fixed 85 plus minColumnWidth for each cell column. For example, 3 columns
            /// at 100 give 385.
            /// </summary>
            public double RequiredWidth()
            {
                const double hasControlBoxExtraPadding = 85;
                
                var requiredWidth = hasControlBoxExtraPadding;

                foreach (var tb in cellColumns)
                {
                    requiredWidth += minColumnWidth;
                }

                return requiredWidth;
            }
            
            // pipe-separated, with a text character adjustment
            internal static string AlignColumns(string line, double columnWidth)
            {
                var result = "";
                // Treats about 6 units of width as one character. For example, a width of 60 gives
                // a 10-character column, and the int cast truncates.
                var charShift = (int)(columnWidth / 6);
                
                var s = line.Split('|');
                for(var i = 0; i < s.Length; i++)
                {
                    result += s[i];
                    
                    if(i < s.Length - 1)
                    {
                        // Pads each part except the last out to charShift characters, with at
                        // least one space. For example, with width 60, "ab|c" becomes "ab", 8
                        // spaces, then "c", and a part of 12 characters gets just one space.
                        var spaceCount = Math.Max(charShift - s[i].Length, 1);
                        
                        result += new string(' ', spaceCount);
                        
                    }
                }
                
                return result;
            }
            
            /// <summary>
            /// Matches lines such as "|3TB W=120": a pipe, the column count, any run of the letters
            /// T, B and G, then optional "W=" width groups.
            /// </summary>
            private static readonly Regex BeginTableRegex = new Regex(@"^\|(?<NUM_COLUMNS>\d+)(?<TBG>[TBG]*)(\s*W=(?<MIN_COLUMN_WIDTH>\d+))*$");
        }

        private class TerminatingScope : IDisposable
        {
            /// <summary>
            /// Static and not counted, so it is shared by all instances. Disposing any instance
            /// clears it, even while another instance is still undisposed.
            /// </summary>
            private static bool _active;
            public static bool Active => _active;
            public TerminatingScope()
            {
                _active = true;
            }
            /// <summary>
            /// Meant to be ended by a using block. Active stays true from construction until
            /// Dispose runs.
            /// </summary>
            void IDisposable.Dispose()
            {
                _active = false;
                GC.SuppressFinalize(this);
            }
        }
    }
}
