/*
 * Turns a module's description text into window content and drives the serial module-update
 * polling. The description is split into CRLF lines, and each line is routed by a small state
 * machine. Plain text goes into TextBlocks and marked table sections into DescriptionTable grids.
 * Temperature histogram lines become bar, tick and color lists that DisplayHistogramTable draws
 * with ScottPlot and saves as a PNG. A plain-text copy is kept in the static
 * _moduleDescriptionAsText for the copy and write-to-file menu items. The update timer takes one
 * step per tick under _moduleUpdateMutex, moving panels through UPDATE_STATUS values until none is
 * outstanding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BelroVia.ViewModels;
using Avalonia.Controls;
using ScottPlot;

namespace BelroVia.Views;

public partial class ModuleExplorer : Window {
    /// <summary>
    /// Always empties the given panel. The plot area and menu items are only touched when
    /// GetExplorerWindow finds a window for the chassis.
    /// </summary>
    private static void ClearCurrentDescriptions(int chassis, StackPanel targetPanel)
    {
        targetPanel.Children.Clear();
        var explorerWindow = GetExplorerWindow(chassis);
        if (explorerWindow != null) {
            explorerWindow.PlotPanel.Children.Clear();
            explorerWindow.PlotPanel.IsVisible = false;
        }
        // The stored text is static, so it is cleared even when no window exists; the menu items
        // below are disabled because nothing is left to copy or write.
        _moduleDescriptionAsText = "";
        if (explorerWindow != null) {
            explorerWindow.CopyModuleInformationMenuItem.IsEnabled = false;
            explorerWindow.WriteModuleInformationToFileMenuItem.IsEnabled = false;
        }
    }

    /// <summary>
    /// Slot 0 is named "PS1" and every other slot "A" plus its number, e.g. 3 gives "A3".
    /// </summary>
    private static string SlotName(int slotNumber) => (slotNumber == 0) ? "PS1" : $"A{slotNumber}";

    /// <summary>
    /// Looks up the module type by the (Chassis, slot) key. If ModuleName throws, only the slot
    /// name is returned. A null map or a missing key gives NO_MODULE_SELECTED.
    /// </summary>
    private string CurrentModuleTitle(int slotIndex)
    {
        var MIndex = Tuple.Create(Chassis, slotIndex);
        if (Interface.ModuleTypes is not null && Interface.ModuleTypes.ContainsKey(MIndex)) {
            try {
                return SlotName(slotIndex) + ": " + Interface_.ModuleName(Interface.ModuleTypes[MIndex]);
            }
            catch {
                return SlotName(slotIndex);
            }
        }
        return NO_MODULE_SELECTED;
    }

    /// <summary>
    /// Uses the selected panel's index only when that panel has a non-empty label; otherwise "---"
    /// is returned.
    /// </summary>
    private string CurrentModuleTitle()
    {
        if (SelectedModulePanel != null && !string.IsNullOrEmpty(SelectedModulePanel.Label)) {
            return CurrentModuleTitle(SelectedModulePanel.Index);
        }
        return "---";
    }

    /// <summary>
    /// Levels at or below zero return color1 unchanged and levels at or above max return color2
    /// unchanged, so max 0 never divides. Between them the weight is level/max, e.g. max 7 and
    /// level 3 give weight2 ≈ 0.43 and weight1 ≈ 0.57.
    /// </summary>
    private static Color BlendColor(Color color1, Color color2, int max, int level)
    {
        if (level <= 0) {
            return color1;
        }
        if (level >= max) {
            return color2;
        }
        double weight2 = Math.Min((double)level / max, 1);
        double weight1 = 1 - weight2;
        int r = 255 - (int)(color1.R * weight1 + color2.R * weight2);
        int g = 255 - (int)(color1.G * weight1 + color2.G * weight2);
        int b = 255 - (int)(color1.B * weight1 + color2.B * weight2);
        var color = new Color(r, g, b);
        return color;
    }

    /// <summary>
    /// When a window exists for the chassis, its DescriptionStackPanel replaces the panel passed
    /// in; with neither, nothing is shown.
    /// </summary>
    static void ReceiveFormattedModuleDescription(int chassis, string descriptionString, StackPanel? targetPanel = null)
    {
        var explorerWindow = GetExplorerWindow(chassis);
        if (explorerWindow != null) {
            targetPanel = explorerWindow.DescriptionStackPanel;
        }
        if (targetPanel is null) {
            return;
        }
        ClearCurrentDescriptions(chassis, targetPanel);
        // The plain-text copy is only built when the selected panel has a module name, which
        // becomes its "Name:" prefix. A pending write-to-file request is carried out here, as soon
        // as the text exists.
        if (explorerWindow != null && explorerWindow.SelectedModulePanel?.ModuleName != null) {
            _moduleDescriptionAsText = DescriptionTable.WriteForFile(descriptionString, explorerWindow.SelectedModulePanel?.ModuleName + ":");
            explorerWindow.CopyModuleInformationMenuItem.IsEnabled = !string.IsNullOrEmpty(_moduleDescriptionAsText);
            explorerWindow.WriteModuleInformationToFileMenuItem.IsEnabled = !string.IsNullOrEmpty(_moduleDescriptionAsText);
            if (explorerWindow._writeToFileRequested) {
                explorerWindow.WriteSelectedModuleInformationToFile();
            }
        }
        var LightBlue = Colors.LightBlue;
        var DimGray = Colors.DimGray;
        var OrangeRed = Colors.OrangeRed;
        // Only CRLF splits lines, so text using bare LF arrives as one line.
        var lines = descriptionString.Split("\r\n");
        bool collectingTable = false;
        DescriptionTable? table = null;
        TextBlock? textPane = null;
        double maxTableWidth = 0;
        // Matches a line with "Temperature" followed by "(low, high)", e.g. "Temperature (20, 30)"
        // gives LOW 20 and HIGH 30; negative bounds are allowed.
        var temperatureRange = new Regex(@".*Temperature.*\((?<LOW>-?\d+), (?<HIGH>-?\d+)\).*");
        var temperatureRunHours = new Regex(@".*(?<LOW>-?\d+)C\s*to\s*(?<HIGH>-?\d+)C\s*:\s*(?<RUN_HOURS>\d+).*");
        // E.g. "Below -20C : 5" gives LOW -20 and RUN_HOURS 5; the "Above" pattern below reads
        // "Above 85C : 3" the same way.
        var lowTempRunHours = new Regex(@"\s*Below\s*(?<LOW>-?\d+)C : (?<RUN_HOURS>\d+).*");
        var highTempRunHours = new Regex(@"\s*Above\s*(?<HIGH>-?\d+)C : (?<RUN_HOURS>\d+).*");
        bool parsingTempHistogram = false;
        // Linux descriptions separate label and hours with '|', others with ':'.
        char[] separator = Interface.IsLinux ? ['|'] : [':'];
        // Parallel lists for the plot. A tick's position is the tick count at the time it is
        // added, so positions run 0, 1, 2 and so on. Bars are matched to ticks by index in
        // DisplayHistogramTable.
        List<double> histogramRunHours = [];
        List<Tick> allTicks = [];
        List<Color> colors = [];
        bool hadTempLineExceptions = false;
        // Makes sure the lower bound of the first range gets its own tick only once, before that
        // range's upper-bound tick.
        bool vxLowTempLabelAdded = false;
        foreach (string line in lines) {
            // While in histogram mode, VxWorks-format lines are tried first. A line that parses
            // fully is recorded and skips the rest of the loop body.
            if (parsingTempHistogram) {
                if (Interface.IsVxWorks) {
                    if (lowTempRunHours.IsMatch(line)) {
                        var match = lowTempRunHours.Match(line);
                        var groups = match.Groups;
                        if (int.TryParse(groups["LOW"].Value, out var low)
                            && double.TryParse(groups["RUN_HOURS"].Value, out var runHours)) {
                            allTicks.Add(new Tick(allTicks.Count, $"Below\n{low}°C"));
                            histogramRunHours.Add(runHours);
                            colors.Add(LightBlue);
                            vxLowTempLabelAdded = true;
                            continue;
                        }
                        else {
                            hadTempLineExceptions = true;
                        }
                    }
                    else if (highTempRunHours.IsMatch(line)) {
                        var match = highTempRunHours.Match(line);
                        var groups = match.Groups;
                        if (int.TryParse(groups["HIGH"].Value, out var high)
                            && double.TryParse(groups["RUN_HOURS"].Value, out var runHours)) {
                            allTicks.Add(new Tick(allTicks.Count, $"Above\n{high}°C"));
                            histogramRunHours.Add(runHours);
                            colors.Add(OrangeRed);
                            continue;
                        }
                        else {
                            hadTempLineExceptions = true;
                        }
                    }
                    else if (temperatureRunHours.IsMatch(line)) {
                        var match = temperatureRunHours.Match(line);
                        var groups = match.Groups;
                        if (int.TryParse(groups["LOW"].Value, out var low)
                            && int.TryParse(groups["HIGH"].Value, out var high)
                            && double.TryParse(groups["RUN_HOURS"].Value, out var runHours)) {
                            if (!vxLowTempLabelAdded) {
                                allTicks.Add(new Tick(allTicks.Count, $"{low}°C"));
                                vxLowTempLabelAdded = true;
                            }
                            allTicks.Add(new Tick(allTicks.Count, $"{high}°C"));
                            histogramRunHours.Add(runHours);
                            // Fade color from blue to gray to red:
                            if (colors.Count <= 7) {
                                colors.Add(BlendColor(LightBlue, DimGray, 7, colors.Count - 2));
                            }
                            else {
                                colors.Add(BlendColor(DimGray, OrangeRed, 11, colors.Count - 7));
                            }
                            continue;
                        }
                        else {
                            hadTempLineExceptions = true;
                        }
                    }
                }
                // A line without "Temperature " ends the section and draws the plot, but only for
                // the window's own panel. That line is consumed here and is not added to text or
                // table.
                if (explorerWindow != null
                    && !line.Contains("Temperature ")
                    && targetPanel == explorerWindow.DescriptionStackPanel) {
                    // This is the first line after the temperature histogram.
                    parsingTempHistogram = false;
                    explorerWindow.DisplayHistogramTable(histogramRunHours, allTicks, colors);
                }
                else {
                    // Otherwise the line is treated as a table row. The second token must parse as
                    // the hours, and only rows with positive hours are added to the table.
                    var tokens = line.Split(separator);
                    if (tokens.Length > 1 && double.TryParse(tokens[1].Trim(), out var runHours)) {
                        if (runHours > 0) {
                            if (Interface.IsLinux) {
                                // A degree sign is inserted, e.g. "(20, 30)C| 12" becomes "(20,
                                // 30)°C| 12".
                                string newLine = line.Replace(")C|", ")°C|");
                                newLine = newLine.Replace(")C |", ")°C |");
                                table?.AddLine(newLine);
                            }
                            else {
                                string newLine = line.Replace("0C ", "0°C ");
                                // ':' is turned into '|' so non-Linux rows use the same column
                                // separator as Linux rows.
                                newLine = newLine.Replace(':', '|');
                                table?.AddLine(newLine);
                            }
                        }
                        // Bars are recorded even for zero hours, unlike table rows, so the plot
                        // keeps every range in order and can trim empty ends later.
                        if (tokens[0].Contains("temperature below range", StringComparison.OrdinalIgnoreCase)) {
                            allTicks.Add(new Tick(allTicks.Count, "Below\nRange"));
                            histogramRunHours.Add(runHours);
                            colors.Add(LightBlue);
                        }
                        else if (tokens[0].Contains("temperature above range", StringComparison.OrdinalIgnoreCase)) {
                            allTicks.Add(new Tick(allTicks.Count, "Above\nRange"));
                            histogramRunHours.Add(runHours);
                            colors.Add(OrangeRed);
                        }
                        else if (temperatureRange.IsMatch(tokens[0])) {
                            var match = temperatureRange.Match(line);
                            var groups = match.Groups;
                            if (int.TryParse(groups["LOW"].Value, out var low)
                                && int.TryParse(groups["HIGH"].Value, out var high)) {
                                if (!vxLowTempLabelAdded) {
                                    allTicks.Add(new Tick(allTicks.Count, $"{low}°C"));
                                    vxLowTempLabelAdded = true;
                                }
                                allTicks.Add(new Tick(allTicks.Count, $"{high}°C"));
                                histogramRunHours.Add(runHours);
                                // Fade color from blue to gray to red:
                                if (colors.Count <= 7) {
                                    colors.Add(BlendColor(LightBlue, DimGray, 7, colors.Count - 2));
                                }
                                else {
                                    colors.Add(BlendColor(DimGray, OrangeRed, 11, colors.Count - 7));
                                }
                            }
                            else {
                                hadTempLineExceptions = true;
                            }
                        }
                        else {
                            hadTempLineExceptions = true;
                        }
                    }
                    else if (line.Trim() == "||") {
                        // This marks the end of the histogram section.
                        parsingTempHistogram = false;
                    }
                    else if (!string.IsNullOrEmpty(line)) {
                        hadTempLineExceptions = true;
                    }
                    // Reports the offending line to the main window's message area as an attention
                    // message.
                    if (hadTempLineExceptions) {
                        ZalvaniaManager.MainWindow.AddTabWindowMessage(
                            $"Unexpected temperature histogram line: \"{line}\".{Environment.NewLine}",
                            ZalvaniaManager.MainWindow.DisplayMessageType.Append,
                            ZalvaniaManager.MainWindow.TargetWindow.Both,
                            ZalvaniaManager.MainWindow.TextColorType.Attention,
                            true);
                    }
                }
            }
            else if (line.Contains("Run Hours")) {
                var tokens = line.Split(separator);
                if (tokens.Length > 1 && int.TryParse(tokens[1], out int runHours)) {
                    parsingTempHistogram = true;
                    table?.AddLine(line);
                }
            }
            else if (line.Contains("Temperature range : number of hours", StringComparison.OrdinalIgnoreCase)) {
                var tokens = line.Split(separator);
                parsingTempHistogram = true;
                table?.AddLine(line);
            }
            else if (line.Contains("Temperature below range", StringComparison.OrdinalIgnoreCase)) {
                var tokens = line.Split(separator);
                if (tokens.Length > 1 && int.TryParse(tokens[1], out int runHours)) {
                    parsingTempHistogram = true;
                    allTicks.Add(new Tick(allTicks.Count, "Below\nRange"));
                    histogramRunHours.Add(runHours);
                    colors.Add(LightBlue);
                    table?.AddLine(line);
                }
            }
            // After processing temperature lines, process remaining text lines (titles and
            // tables):
            else if (!collectingTable && textPane is not null && line.Contains("Temperature Histogram", StringComparison.OrdinalIgnoreCase)) {
                string trimmed = line.TrimEnd();
                if (!trimmed.EndsWith(":")) {
                    trimmed += ":";
                }
                textPane.Text += trimmed;
            }
            else if (!collectingTable && !DescriptionTable.IsBeginTable(line)) {
                if (textPane is null) {
                    textPane = new TextBlock();
                    targetPanel.Children.Add(textPane);
                    textPane.Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
                }
                textPane.Text += (line + Environment.NewLine);
            }
            else if (DescriptionTable.IsBeginTable(line)) {
                if (collectingTable && table != null) {
                    targetPanel.Children.Add(table.TableGrid);
                }
                table = new DescriptionTable(line);
                textPane = null;
                collectingTable = true;
            }
            else if (DescriptionTable.IsEndTable(line)) {
                if (table != null) {
                    targetPanel.Children.Add(table.TableGrid);
                    maxTableWidth = Math.Max(maxTableWidth, table.RequiredWidth());
                }
                collectingTable = false;
            }
            else {
                table?.AddLine(line.Replace(")C|", ")°C|"));
            }
        }
        // A table with no end marker is still shown.
        if (collectingTable && table != null) {
            targetPanel.Children.Add(table.TableGrid);
        }
        if (explorerWindow != null && table != null && targetPanel == explorerWindow.DescriptionStackPanel) {
            // NaN width means no explicit width is set yet, so the window takes the widest table
            // width.
            if (double.IsNaN(explorerWindow.Width) || explorerWindow.Width < maxTableWidth) {
                explorerWindow.Width = maxTableWidth;
            }
        }
    }

    /// <summary>
    /// A single PNG path in the program data folder, overwritten by each plot.
    /// </summary>
    public static string PlotImageFilePath =>
        SecureShell.Utility.CombinePath(SecureShell.Utility.AppManagerProgramDataFolder, "TempHistPlot.png", "");

    /// <summary>
    /// The plot control is added and the panel shown before the data check, so an empty plot area
    /// still appears when there are no bars.
    /// </summary>
    private void DisplayHistogramTable(List<double> runHours, List<Tick> allTicks, List<Color> colors)
    {
        var scottPlotForeground = ZalvaniaManager.MainWindow.Dark ? Colors.Gainsboro : Colors.Black;
        PlotPanel.Background = ZalvaniaManager.MainWindow.BackgroundBrush;
        PlotPanel.IsVisible = true;
        var TempHistPlot = new ScottPlot.Avalonia.AvaPlot();
        PlotPanel.Children.Add(TempHistPlot);
        // Don't create plot if nothing to display: (this called when an unexpected temperature string is read)
        if (runHours.Count < 1) {
            return;
        }
        // Find the first non-zero one:
        int bottomSnipIndex = 0;
        for (int i = 0; i < runHours.Count; i += 1) {
            if (runHours[i] > 0) {
                bottomSnipIndex = Math.Max(i - 1, 0);
                break;
            }
        }
        // And find the last non-zero one:
        int topSnipIndex = 0;
        for (int i = runHours.Count - 1; i > 0; i -= 1) {
            if (runHours[i] > 0) {
                topSnipIndex = Math.Min(i + 1, runHours.Count - 1);
                break;
            }
        }
        // Value labels sit 5.9% of the tallest bar above each bar. The assumed label width shrinks
        // by 2 per extra bar, down to 6; e.g. bars 1 to 4 give 20 - 6 = 14.
        double totalBarLabelOffset = runHours.Max() * 0.059;
        double barLabelCharacterDisplayWidth = Math.Max(6, 20 - (topSnipIndex - bottomSnipIndex) * 2);
        List<Bar> bars = [];
        List<Tick> ticks = [];
        List<Tuple<string, double, double>> labels = [];
        for (int i = bottomSnipIndex; i <= topSnipIndex; i += 1) {
            var tick = allTicks[i];
            // When leading bars were trimmed, the first kept tick is relabelled "< " plus the next
            // tick's label.
            if (i == bottomSnipIndex) {
                if (bottomSnipIndex > 0) {
                    tick = new Tick(tick.Position, $"< " + allTicks[i + 1].Label);
                }
            }
            ticks.Add(tick);
            // Each bar is centred between two ticks at i + 0.5. Zero bars get a transparent
            // outline so nothing is drawn for them.
            bars.Add(new Bar() {
                Position = i + 0.5,
                Value = runHours[i],
                Size = 0.96,
                FillColor = colors[i],
                LineColor = runHours[i] > 0 ? colors[i] : Colors.Transparent
            });
            if (runHours[i] > 0) {
                var text = runHours[i].ToString();
                // Centres the text by its length: with width 14, "5" sits (14 - 1) / 28 ≈ 0.46
                // right of its tick.
                labels.Add(new Tuple<string, double, double>(text, tick.Position + (barLabelCharacterDisplayWidth - text.Length)/(2 * barLabelCharacterDisplayWidth), runHours[i] + totalBarLabelOffset));
            }
        }
        if (Interface.IsLinux) {
            // Linux plots get a closing tick: "Above Range" at the next position if the top was
            // trimmed, else the last existing tick.
            ticks.Add((topSnipIndex < runHours.Count - 1) ? new Tick(allTicks[topSnipIndex + 1].Position, $"Above\nRange") : allTicks.Last());
        }
        var barPlot = TempHistPlot.Plot.Add.Bars(bars);
        TempHistPlot.Plot.YLabel("Run Hours");
        TempHistPlot.Plot.XLabel("Temperature (°C)");
        TempHistPlot.Plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericManual(ticks.ToArray());
        TempHistPlot.Plot.Axes.Bottom.MajorTickStyle.Length = 5;
        TempHistPlot.Plot.Axes.Color(scottPlotForeground);
        TempHistPlot.Plot.DataBackground.Color = ZalvaniaManager.MainWindow.Dark ? Color.Gray(60) : Color.Gray(220);
        TempHistPlot.Plot.FigureBackground.Color = TempHistPlot.Plot.DataBackground.Color;
        // The plot is at least as wide as the window and 50 pixels per tick plus one, e.g. 8 ticks
        // give 450.
        TempHistPlot.Width = Math.Max(Width, 50 * (ticks.Count + 1));
        TempHistPlot.Height = 350;
        TempHistPlot.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        if (ZalvaniaManager.MainWindow.Dark) {
            TempHistPlot.Plot.SetStyle(new ScottPlot.PlotStyles.Dark());
        }
        labels.ForEach(t => {
            var add = TempHistPlot.Plot.Add.Text(t.Item1, t.Item2, t.Item3);
            if (add is not null) {
                add.LabelFontColor = scottPlotForeground;
            }
        });
        // The PNG is saved at the control's size; afterwards the window grows to fit a wider plot.
        TempHistPlot.Plot.SavePng(PlotImageFilePath, (int)TempHistPlot.Width, (int)TempHistPlot.Height);
        TempHistPlot.UserInputProcessor.Disable();
        if (TempHistPlot.Width > Width) {
            Width = TempHistPlot.Width;
        }
        TempHistPlot.IsVisible = true;
        TempHistPlot.Refresh();
    }

    /// <summary>
    /// Applies the same window-panel override as ReceiveFormattedModuleDescription before handing
    /// over.
    /// </summary>
    public static void ReceiveModuleDescription(int chassis, string descriptionString, StackPanel targetPanel)
    {
        var explorerWindow = GetExplorerWindow(chassis);
        if (explorerWindow != null) {
            targetPanel = explorerWindow.DescriptionStackPanel;
        }
        ReceiveFormattedModuleDescription(chassis, descriptionString, targetPanel);
    }

    /// <summary>
    /// Replaces the stored type tuple, keeping the class taken from the current entry. The panel is
    /// only relabelled when this window shows that chassis and the slot is within _modulePanels.
    /// </summary>
    void OnReceiveModuleTypeName(int chassis, int slot, string typeName)
    {
        var key = Tuple.Create(chassis, slot);
        var currentType = Interface.ModuleTypes[key];
        Interface.ModuleTypes[key] = Tuple.Create(Interface_.ModuleClass(currentType), typeName);
        if (Chassis == chassis && slot < _modulePanels.Count) {
            var panel = _modulePanels[slot];
            if (panel is not null) {
                panel.ModuleName = typeName;
                panel.AlignLabelCenter();
            }
        }
    }

    /// <summary>
    /// Does nothing when no window is open for the chassis.
    /// </summary>
    public static void ReceiveModuleTypeName(int chassis, int slot, string typeName)
    {
        var explorerWindow = GetExplorerWindow(chassis);
        explorerWindow?.OnReceiveModuleTypeName(chassis, slot, typeName);
    }

    /// <summary>
    /// The panel is marked UPDATE_REQUESTED when the command is sent. The serial timer holds back
    /// while any panel has that status. The discard count is reset so the resubmission limit starts
    /// over for this module.
    /// </summary>
    void RequestXtModuleUpdate(ModulePanel panel)
    {
        ActivateWindow();
        panel.UpdateStatus = UPDATE_STATUS.UPDATE_REQUESTED;
        Interface.Control?.UpdateXTModule(Chassis, panel.Index);
        panel.ModuleUpdateRequestTime = DateTime.Now;
        panel.DiscardedProgressUpdateRequests = 0;
    }

    /// <summary>
    /// Linux asks by slot index and other systems by VxIOModuleIndex. The request time and
    /// PROGRESS_PENDING status are what the serial timer checks on later ticks.
    /// </summary>
    void RequestProgressUpdate(ModulePanel panel)
    {
        if (Interface.IsLinux) {
            Interface.Control?.GetUpdateXTModuleStatus(Chassis, panel.Index);
            if (panel.IsXtIoModule) {
                System.Diagnostics.Trace.WriteLine($"Requested progress update for I/O module in {panel.ChassisName}:{panel.SlotLabel}.");
            }
        }
        else {
            Interface.Control?.GetUpdateVxModuleStatus(Chassis, panel.VxIOModuleIndex);
        }
        panel.ProgressUpdateRequestTime = DateTime.Now;
        panel.UpdateStatus = UPDATE_STATUS.PROGRESS_PENDING;
        _currentProgressModuleIndex = panel.Index;
    }

    /// <summary>
    /// The main window's ConcurrentModuleUpdates setting picks between the concurrent and serial
    /// strategies on each tick.
    /// </summary>
    private void ModuleUpdateTimerFire()
    {
        if (ZalvaniaManager.MainWindow.ConcurrentModuleUpdates) {
            ModuleUpdateTimerFireConcurrent();
        }
        else {
            ModuleUpdateTimerFireSerial();
        }
    }

    /// <summary>
    /// Takes at most one step per tick, returning right after sending any request. The order is:
    /// wait for an acknowledged request, on Linux start the next planned module, poll a module that
    /// is updating, handle a stale progress request, then finish.
    /// </summary>
    void ModuleUpdateTimerFireSerial()
    {
        // If the mutex isn't acquired within 100 ms this tick is skipped; once it is held, the
        // finally block below releases it, also when there is no control.
        if (!_moduleUpdateMutex.WaitOne(100)) {
            return;
        }
        try {
            if (Interface.Control == null) {
                return;
            }
            if (_modulePanels.Any(p => p.UpdateStatus == UPDATE_STATUS.UPDATE_REQUESTED)) {
                // Request seems pending, wait for it to be acknowledged or fail.
                return;
            }
            Interface.Control.ResetLastSessionActiveTime();
            int chassis = Chassis + 1; // Converting chassis to blade number.
            bool readyToUpdateThisChassis = ReadyToUpdateIoModulesOnThisChassis();
            bool readyToUpdatePrimaryCpu = readyToUpdateThisChassis && ReadyToUpdatePrimaryCpu();
            bool readyToUpdateRtnCpu = readyToUpdateThisChassis && ReadyToUpdateRtnCpu();
            if (Interface.IsLinux) {
                // A new update is only started when no panel has a request, update or progress
                // request in flight.
                if (!_modulePanels.Any(p => p.UpdateStatus == UPDATE_STATUS.UPDATE_REQUESTED || p.UpdateStatus == UPDATE_STATUS.UPDATING || p.UpdateStatus == UPDATE_STATUS.PROGRESS_PENDING)) {
                    // No pending updates, request one:
                    bool updateRequested = false;
                    _modulePanels.ForEach(panel => {
                        if (panel.UpdateStatus == UPDATE_STATUS.PLANNED) {
                            // && binds tighter than ||, so a planned panel waits if the chassis is
                            // not ready, or it is a primary CPU that is not ready, or it is an RTN
                            // CPU that is not ready.
                            if (!readyToUpdateThisChassis || panel.IsXtPrimaryCpu && !readyToUpdatePrimaryCpu || panel.IsXtRtnCPU && !readyToUpdateRtnCpu) {
                                panel.SetWaitingStatus();
                            }
                            else if (!_modulePanels.Any(p => p.UpdateStatus == UPDATE_STATUS.UPDATE_REQUESTED)) {
                                RequestXtModuleUpdate(panel);
                                updateRequested = true;
                            }
                        }
                    });
                    if (updateRequested) {
                        return;
                    }
                }
            }
            // Only the first UPDATING panel is polled on this tick.
            for (int i = 0; i < _modulePanels.Count; i += 1) {
                var panel = _modulePanels[i];
                if (panel.UpdateStatus == UPDATE_STATUS.UPDATING) {
                    // Request progress update on current module:
                    RequestProgressUpdate(panel);
                    return;
                }
            }
            var pendingProgressPanel = _modulePanels.FirstOrDefault(p => p.UpdateStatus == UPDATE_STATUS.PROGRESS_PENDING);
            if (pendingProgressPanel != null) {
                if (pendingProgressPanel.StaleProgressUpdate) {
                    // A stale request is resent on three ticks (counts 0, 1 and 2). The next stale
                    // tick marks the panel FAILED and falls through to the completion check.
                    if (pendingProgressPanel.DiscardedProgressUpdateRequests < 3) {
                        ZalvaniaManager.MainWindow.AddTabWindowMessage(
                            $"Resubmitting unresponsive update progress request for {ChassisName()}, slot {SlotName(pendingProgressPanel.Index)}...{Environment.NewLine}",
                            ZalvaniaManager.MainWindow.DisplayMessageType.Append,
                            ZalvaniaManager.MainWindow.TargetWindow.Both,
                            ZalvaniaManager.MainWindow.TextColorType.Default,
                            true);
                        RequestProgressUpdate(pendingProgressPanel);
                        pendingProgressPanel.DiscardedProgressUpdateRequests += 1;
                        return;
                    }
                    else {
                        ZalvaniaManager.MainWindow.AddTabWindowMessage(
                            $"Module progress update requests for {ChassisName()}, slot {SlotName(pendingProgressPanel.Index)} are not responding.  Failing request...{Environment.NewLine}",
                            ZalvaniaManager.MainWindow.DisplayMessageType.Append,
                            ZalvaniaManager.MainWindow.TargetWindow.Both,
                            ZalvaniaManager.MainWindow.TextColorType.Error,
                            true);
                        pendingProgressPanel.UpdateStatus = UPDATE_STATUS.FAILED;
                    }
                }
                else {
                    return;
                }
            }
            // Panels in other states, FAILED included, count as finished. Once none remains
            // planned or in flight, the progress display is closed and completion is reported.
            if (!_modulePanels.Any(p => p.UpdateStatus == UPDATE_STATUS.PLANNED || p.UpdateStatus == UPDATE_STATUS.UPDATE_REQUESTED || p.UpdateStatus == UPDATE_STATUS.UPDATING || p.UpdateStatus == UPDATE_STATUS.PROGRESS_PENDING)) {
                // Window update checks complete, close it:
                CloseUpdateProgress();
                ReportChassisUpdatesCompletion();
            }
        }
        finally {
            try {
                _moduleUpdateMutex.ReleaseMutex();
            }
            catch (ApplicationException) {
                // The only time this can intentionallly happen is when failed update state checking is performed.
                // But if that fails in another way we let this exception be seen.
            }
        }
    }
}
