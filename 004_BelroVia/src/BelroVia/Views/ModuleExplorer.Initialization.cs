using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection.Metadata.Ecma335;
using System.Threading;
using Avalonia;

using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BelroVia.ViewModels;


using Control = Avalonia.Controls.Control;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using Tmds.DBus.Protocol;
using Avalonia.Input;
using ReactiveUI;
using Avalonia.Platform.Storage;

using Bitmap = Avalonia.Media.Imaging.Bitmap;
using Button = Avalonia.Controls.Button;
using Image = Avalonia.Controls.Image;
using Avalonia.Controls.Shapes;

using Avalonia.Platform;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http;
using System.Threading.Channels;

using System.ServiceProcess;
namespace BelroVia.Views
{
    public partial class ModuleExplorer : Window
    {
        static ModuleExplorer()
        {
            Instances = new List<ModuleExplorer>();
            DefaultXTModuleBackground = Brushes.Black;
            DefaultXTModuleForeground = Brushes.Gainsboro;
            DefaultXTModuleBorderBrush = Brushes.Gainsboro;
            DefaultVxModuleBackground = Brushes.Silver;
            DefaultVxModuleForeground = Brushes.Black;
            DefaultVxModuleBorderBrush = Brushes.Gray;
            EmptyBrush = Brushes.Transparent;
            EmptyForeground = Brushes.Transparent;
            SelectedModuleBrush = Brushes.Honeydew;
            GroupSelectedModuleBrush = Brushes.Azure;
            HighlightedForegroundBrush = Brushes.Black;
            HighlightedBorderBrush = Brushes.White;
            UpdateAvailableBrush = Brushes.LightGoldenrodYellow;
            UpdateRequiredBrush = Brushes.Yellow;
            UpdatePlannedBrush = Brushes.Gold;
            UpdateCompletedBrush = Brushes.LightGreen;
            ErrorBrush = Brushes.Tomato;
            UnexpectedBrush = Brushes.OrangeRed;
            _progressBarForegroundBrush = null;
            NO_MODULE = new Tuple<int, int>(-1, -1);
            NO_BORDER = new Thickness(0);
            NORMAL_BORDER = new Thickness(1);
            HIGHLIGHT_BORDER = new Thickness(2);
            TB_SPACING = new Thickness(3);
            _moduleDescriptionAsText = "";
            _moduleUpdateMutex = new Mutex();
            _instancesMutex = new Mutex();
            ModuleSPFiles = new FilePickerFileType("Module servicepack files")
            {
                Patterns = new[] { "*.exe" }
            };
            VxCpuSPFiles = new FilePickerFileType("CPU servicepack files")
            {
                Patterns = new[] { "*.exe" }
            };
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            OnClose();
        }

        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.9.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true, bool attachDevTools = true)
        {
            {
				    if (loadXaml) {
					    BuildLayout();
				}
            }
            var __found = this.FindNameScope();
            MainPanel = __found?.Find<global::Avalonia.Controls.DockPanel>("MainPanel");
            MainMenu = __found?.Find<global::Avalonia.Controls.Menu>("MainMenu");
            InstallServicePackMenuItem = __found?.Find<global::Avalonia.Controls.MenuItem>("InstallServicePackMenuItem");
            ModuleDescriptionMenuItem = __found?.Find<global::Avalonia.Controls.MenuItem>("ModuleDescriptionMenuItem");
            ModuleDetailsMenuItem = __found?.Find<global::Avalonia.Controls.MenuItem>("ModuleDetailsMenuItem");
            UpdateSelectedModulesMenuItem = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateSelectedModulesMenuItem");
            UpdateAllModulesMenuItem = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateAllModulesMenuItem");
            DialogBorder = __found?.Find<global::Avalonia.Controls.Border>("DialogBorder");
            MyScrollViewer = __found?.Find<global::Avalonia.Controls.ScrollViewer>("MyScrollViewer");
            MyStackPanel = __found?.Find<global::Avalonia.Controls.StackPanel>("MyStackPanel");
            Tabs = __found?.Find<global::Avalonia.Controls.TabControl>("Tabs");
            Chassis1Tab = __found?.Find<global::Avalonia.Controls.TabItem>("Chassis1Tab");
            Chassis2Tab = __found?.Find<global::Avalonia.Controls.TabItem>("Chassis2Tab");
            Chassis3Tab = __found?.Find<global::Avalonia.Controls.TabItem>("Chassis3Tab");
            Chassis4Tab = __found?.Find<global::Avalonia.Controls.TabItem>("Chassis4Tab");
            Chassis5Tab = __found?.Find<global::Avalonia.Controls.TabItem>("Chassis5Tab");
            ModuleGrid = __found?.Find<global::Avalonia.Controls.Grid>("ModuleGrid");
            TopSlotLabel1 = __found?.Find<global::Avalonia.Controls.TextBlock>("TopSlotLabel1");
            TopSlotLabel2 = __found?.Find<global::Avalonia.Controls.TextBlock>("TopSlotLabel2");
            TopSlotLabel3 = __found?.Find<global::Avalonia.Controls.TextBlock>("TopSlotLabel3");
            TopSlotLabel4 = __found?.Find<global::Avalonia.Controls.TextBlock>("TopSlotLabel4");
            TopSlotLabel5 = __found?.Find<global::Avalonia.Controls.TextBlock>("TopSlotLabel5");
            TopSlotLabel6 = __found?.Find<global::Avalonia.Controls.TextBlock>("TopSlotLabel6");
            TopSlotLabel7 = __found?.Find<global::Avalonia.Controls.TextBlock>("TopSlotLabel7");
            TopSlotLabel8 = __found?.Find<global::Avalonia.Controls.TextBlock>("TopSlotLabel8");
            TopSlotLabel9 = __found?.Find<global::Avalonia.Controls.TextBlock>("TopSlotLabel9");
            TopSlotLabel10 = __found?.Find<global::Avalonia.Controls.TextBlock>("TopSlotLabel10");
            TopSlotLabel11 = __found?.Find<global::Avalonia.Controls.TextBlock>("TopSlotLabel11");
            TopSlotLabel12 = __found?.Find<global::Avalonia.Controls.TextBlock>("TopSlotLabel12");
            TopSlotLabel13 = __found?.Find<global::Avalonia.Controls.TextBlock>("TopSlotLabel13");
            TopSlotLabel14 = __found?.Find<global::Avalonia.Controls.TextBlock>("TopSlotLabel14");
            TopSlotLabel15 = __found?.Find<global::Avalonia.Controls.TextBlock>("TopSlotLabel15");
            TopSlotLabel16 = __found?.Find<global::Avalonia.Controls.TextBlock>("TopSlotLabel16");
            Module1Panel = __found?.Find<global::Avalonia.Controls.Label>("Module1Panel");
            Module1Label = __found?.Find<global::Avalonia.Controls.Label>("Module1Label");
            Slot1_Description = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot1_Description");
            Slot1_Details = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot1_Details");
            Slot1_InformationToFile = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot1_InformationToFile");
            UpdateModule1 = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateModule1");
            Module2Panel = __found?.Find<global::Avalonia.Controls.Label>("Module2Panel");
            Module2Label = __found?.Find<global::Avalonia.Controls.Label>("Module2Label");
            Slot2_Description = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot2_Description");
            Slot2_Details = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot2_Details");
            Slot2_InformationToFile = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot2_InformationToFile");
            UpdateModule2 = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateModule2");
            Module3Panel = __found?.Find<global::Avalonia.Controls.Label>("Module3Panel");
            Module3Label = __found?.Find<global::Avalonia.Controls.Label>("Module3Label");
            Slot3_Description = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot3_Description");
            Slot3_Details = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot3_Details");
            Slot3_InformationToFile = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot3_InformationToFile");
            UpdateModule3 = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateModule3");
            Module4Panel = __found?.Find<global::Avalonia.Controls.Label>("Module4Panel");
            Module4Label = __found?.Find<global::Avalonia.Controls.Label>("Module4Label");
            Slot4_Description = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot4_Description");
            Slot4_Details = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot4_Details");
            Slot4_InformationToFile = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot4_InformationToFile");
            UpdateModule4 = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateModule4");
            Module5Panel = __found?.Find<global::Avalonia.Controls.Label>("Module5Panel");
            Module5Label = __found?.Find<global::Avalonia.Controls.Label>("Module5Label");
            Slot5_Description = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot5_Description");
            Slot5_Details = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot5_Details");
            Slot5_InformationToFile = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot5_InformationToFile");
            UpdateModule5 = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateModule5");
            Module6Panel = __found?.Find<global::Avalonia.Controls.Label>("Module6Panel");
            Module6Label = __found?.Find<global::Avalonia.Controls.Label>("Module6Label");
            Slot6_Description = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot6_Description");
            Slot6_Details = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot6_Details");
            Slot6_InformationToFile = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot6_InformationToFile");
            UpdateModule6 = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateModule6");
            Module7Panel = __found?.Find<global::Avalonia.Controls.Label>("Module7Panel");
            Module7Label = __found?.Find<global::Avalonia.Controls.Label>("Module7Label");
            Slot7_Description = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot7_Description");
            Slot7_Details = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot7_Details");
            Slot7_InformationToFile = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot7_InformationToFile");
            UpdateModule7 = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateModule7");
            Module8Panel = __found?.Find<global::Avalonia.Controls.Label>("Module8Panel");
            Module8Label = __found?.Find<global::Avalonia.Controls.Label>("Module8Label");
            Slot8_Description = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot8_Description");
            Slot8_Details = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot8_Details");
            Slot8_InformationToFile = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot8_InformationToFile");
            UpdateModule8 = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateModule8");
            Module9Panel = __found?.Find<global::Avalonia.Controls.Label>("Module9Panel");
            Module9Label = __found?.Find<global::Avalonia.Controls.Label>("Module9Label");
            Slot9_Description = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot9_Description");
            Slot9_Details = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot9_Details");
            Slot9_InformationToFile = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot9_InformationToFile");
            UpdateModule9 = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateModule9");
            Module10Panel = __found?.Find<global::Avalonia.Controls.Label>("Module10Panel");
            Module10Label = __found?.Find<global::Avalonia.Controls.Label>("Module10Label");
            Slot10_Description = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot10_Description");
            Slot10_Details = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot10_Details");
            Slot10_InformationToFile = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot10_InformationToFile");
            UpdateModule10 = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateModule10");
            Module11Panel = __found?.Find<global::Avalonia.Controls.Label>("Module11Panel");
            Module11Label = __found?.Find<global::Avalonia.Controls.Label>("Module11Label");
            Slot11_Description = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot11_Description");
            Slot11_Details = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot11_Details");
            Slot11_InformationToFile = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot11_InformationToFile");
            UpdateModule11 = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateModule11");
            Module12Panel = __found?.Find<global::Avalonia.Controls.Label>("Module12Panel");
            Module12Label = __found?.Find<global::Avalonia.Controls.Label>("Module12Label");
            Slot12_Description = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot12_Description");
            Slot12_Details = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot12_Details");
            Slot12_InformationToFile = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot12_InformationToFile");
            UpdateModule12 = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateModule12");
            Module13Panel = __found?.Find<global::Avalonia.Controls.Label>("Module13Panel");
            Module13Label = __found?.Find<global::Avalonia.Controls.Label>("Module13Label");
            Slot13_Description = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot13_Description");
            Slot13_Details = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot13_Details");
            Slot13_InformationToFile = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot13_InformationToFile");
            UpdateModule13 = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateModule13");
            Module14Panel = __found?.Find<global::Avalonia.Controls.Label>("Module14Panel");
            Module14Label = __found?.Find<global::Avalonia.Controls.Label>("Module14Label");
            Slot14_Description = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot14_Description");
            Slot14_Details = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot14_Details");
            Slot14_InformationToFile = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot14_InformationToFile");
            UpdateModule14 = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateModule14");
            Module15Panel = __found?.Find<global::Avalonia.Controls.Label>("Module15Panel");
            Module15Label = __found?.Find<global::Avalonia.Controls.Label>("Module15Label");
            Slot15_Description = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot15_Description");
            Slot15_Details = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot15_Details");
            Slot15_InformationToFile = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot15_InformationToFile");
            UpdateModule15 = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateModule15");
            Module16Panel = __found?.Find<global::Avalonia.Controls.Label>("Module16Panel");
            Module16Label = __found?.Find<global::Avalonia.Controls.Label>("Module16Label");
            Slot16_Description = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot16_Description");
            Slot16_Details = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot16_Details");
            Slot16_InformationToFile = __found?.Find<global::Avalonia.Controls.MenuItem>("Slot16_InformationToFile");
            UpdateModule16 = __found?.Find<global::Avalonia.Controls.MenuItem>("UpdateModule16");
            SlotLabel1 = __found?.Find<global::Avalonia.Controls.TextBlock>("SlotLabel1");
            SlotLabel2 = __found?.Find<global::Avalonia.Controls.TextBlock>("SlotLabel2");
            SlotLabel3 = __found?.Find<global::Avalonia.Controls.TextBlock>("SlotLabel3");
            SlotLabel4 = __found?.Find<global::Avalonia.Controls.TextBlock>("SlotLabel4");
            SlotLabel5 = __found?.Find<global::Avalonia.Controls.TextBlock>("SlotLabel5");
            SlotLabel6 = __found?.Find<global::Avalonia.Controls.TextBlock>("SlotLabel6");
            SlotLabel7 = __found?.Find<global::Avalonia.Controls.TextBlock>("SlotLabel7");
            SlotLabel8 = __found?.Find<global::Avalonia.Controls.TextBlock>("SlotLabel8");
            SlotLabel9 = __found?.Find<global::Avalonia.Controls.TextBlock>("SlotLabel9");
            SlotLabel10 = __found?.Find<global::Avalonia.Controls.TextBlock>("SlotLabel10");
            SlotLabel11 = __found?.Find<global::Avalonia.Controls.TextBlock>("SlotLabel11");
            SlotLabel12 = __found?.Find<global::Avalonia.Controls.TextBlock>("SlotLabel12");
            SlotLabel13 = __found?.Find<global::Avalonia.Controls.TextBlock>("SlotLabel13");
            SlotLabel14 = __found?.Find<global::Avalonia.Controls.TextBlock>("SlotLabel14");
            SlotLabel15 = __found?.Find<global::Avalonia.Controls.TextBlock>("SlotLabel15");
            SlotLabel16 = __found?.Find<global::Avalonia.Controls.TextBlock>("SlotLabel16");
            ModuleTitle = __found?.Find<global::Avalonia.Controls.TextBox>("ModuleTitle");
            ProgressStackPanel = __found?.Find<global::Avalonia.Controls.StackPanel>("ProgressStackPanel");
            DescriptionStackPanel = __found?.Find<global::Avalonia.Controls.StackPanel>("DescriptionStackPanel");
            CopyModuleInformationMenuItem = __found?.Find<global::Avalonia.Controls.MenuItem>("CopyModuleInformationMenuItem");
            WriteModuleInformationToFileMenuItem = __found?.Find<global::Avalonia.Controls.MenuItem>("WriteModuleInformationToFileMenuItem");
            PlotPanel = __found?.Find<global::Avalonia.Controls.StackPanel>("PlotPanel");
        }
    }
}
