using System;
using System.Collections.Generic;
using ZalvaniaManager;

namespace BelroVia.Views
{
    /// <summary>
    /// The module layout the module explorer shows, handed over by the control interface once
    /// its module requests have finished (ControlInterface.LaunchModuleExplorer).
    /// Keys are (chassis, slot); types are (module class, module name).
    /// </summary>
    public static class Interface
    {
        public static ControlInterface? Control { get; private set; }
        public static Dictionary<Tuple<int, int>, Tuple<int, string>>? ModuleTypes { get; private set; }
        public static Dictionary<Tuple<int, int>, int>? ModuleUpdates { get; private set; }
        static Dictionary<int, int> _slotCounts = new();

        /// <summary>
        /// The explorer's control while one is open, else the connected control, whose control
        /// information is read with the same rules whether or not the explorer was ever opened.
        /// </summary>
        static ControlInterface? Current => ModuleExplorer.Active ? Control : MainWindow.Instance?.FirstLocalControlInterface;
        public static bool IsLinux => Current?.IsLinuxControl ?? false;
        public static bool IsVxWorks => Current is { IsLinuxControl: false };

        public static void Prepare(ControlInterface control, Dictionary<Tuple<int, int>, Tuple<int, string>> types,
                                   Dictionary<Tuple<int, int>, int> updates, Dictionary<int, int> slotCounts)
        {
            Control = control;
            ModuleTypes = types;
            ModuleUpdates = updates;
            _slotCounts = slotCounts;
        }

        public static uint SlotCountForChassis(int chassis) =>
            _slotCounts.TryGetValue(chassis, out int count) && count > 0 ? (uint)count : 0;
    }

    /// <summary>
    /// Accessors of the tuples in Interface.
    /// </summary>
    public static class Interface_
    {
        public static string ModuleName(Tuple<int, string> moduleType) => moduleType.Item2;
        public static int ModuleClass(Tuple<int, string> moduleType) => moduleType.Item1;
        public static int ChassisIndex(Tuple<int, int> position) => position.Item1;
        public static int SlotIndex(Tuple<int, int> position) => position.Item2;
    }
}
