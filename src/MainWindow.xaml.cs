/*
 * Hosts the main application window: a player panel with its toolbars, a preferences area for
 * language, physics options and graphic cache size, and menu handlers that create, load and save
 * machining projects through LocalProjectService and open feature windows resolved from
 * App.ServiceProvider. Preference edits are written straight into UserService.UserConfig and saved
 * after each change. The graphic-cache text boxes and slider keep each other in step through their
 * change handlers, and keyboard-focus checks stop a box from being rewritten while the user types
 * in it. Project handlers refresh the path text box and the extended toolbar's button states once
 * the project changes, and nearly every handler catches and logs its own exceptions instead of
 * letting them reach WPF.
 */
using Hi;
using Hi.Common.Messages;
using Hi.HiNcKits;
using Hi.HiPhyTools;
using Hi.MachiningProcs;
using HiNC_2025_win_desktop.Common;
using HiNC_2025_win_desktop.Disp;
using HiNC_2025_win_desktop.Play;
using HiNC_2025_win_desktop.Preference;
using HiNC_2025_win_desktop.Resources.Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static HiNC_2025_win_desktop.Geom.GeometryManagementWindow;
using static HiNC_2025_win_desktop.Mech.Fixtures.FixtureWindow;
using static HiNC_2025_win_desktop.Mech.Topo.TransformerDemoWindow;
using static HiNC_2025_win_desktop.Mech.Workpieces.WorkpieceWindow;

namespace HiNC_2025_win_desktop {
    public partial class MainWindow : Window, IDisposable, System.ComponentModel.INotifyPropertyChanged {
        /// <summary>
        /// Resolved from the static App.ServiceProvider during field initialization, before the
        /// constructor body runs, so the provider must already be built when a MainWindow is
        /// created.
        /// </summary>
        readonly ILogger<MainWindow> _logger = App.ServiceProvider.GetRequiredService<ILogger<MainWindow>>();

        bool _disposed = false;
        /// <summary>
        /// Backing field for IsDebugMode; only the property setter changes it, so bindings get
        /// notified.
        /// </summary>
        bool _isDebugMode = false;

        // Track current application windows for management
        Mission.MissionWindow? _currentMissionWindow = null;
        /// <summary>
        /// The mission, fixture and workpiece fields hold the window currently open for that
        /// feature, or null. Each is passed by ref to ShowOrActivateWindow and set back to null by
        /// the window's Closed handler. Dispose closes whichever are still set.
        /// </summary>
        Mech.Fixtures.FixtureWindow? _currentFixtureWindow = null;
        Mech.Workpieces.WorkpieceWindow? _currentWorkpieceWindow = null;


        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// When called from a property setter, CallerMemberName fills in that property's name.
        /// Elsewhere the code passes nameof(...) to refresh bindings for properties that have no
        /// setter of their own, such as IsPhysicsLicensed and HiAPIVersion.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null!) {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The path is recomputed on every access and is relative to the working directory. It is
        /// the name the daily rolling file sink gives today's file (log-yyyyMMdd.txt). After
        /// midnight it points at the new day's file, which may not exist yet.
        /// </summary>
        string LogFilePath => Path.Combine("logs", $"log-{DateTime.Now:yyyyMMdd}.txt");

        /// <summary>
        /// These controls are created once in the constructor and placed in the window by
        /// SetupPlayerPanel. The extended toolbar takes PlayerPanel's DispEngine, so PlayerPanel
        /// has to be created first.
        /// </summary>
        private PlayerPanel PlayerPanel { get; init; }
        private PlayerToolBar PlayerToolBar { get; init; }
        private RenderingCanvasToolBar RenderingCanvasToolBar { get; init; }
        private HiNC_2025_win_desktop.Play.PlayerExtendedRenderingCanvasToolBar PlayerExtendedRenderingCanvasToolBar { get; init; }

        /// <summary>
        /// Raises PropertyChanged only when the value actually changes, so setting the same value
        /// again notifies nothing.
        /// </summary>
        public bool IsDebugMode {
            get => _isDebugMode;
            set {
                if (_isDebugMode != value) {
                    _isDebugMode = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Has no backing field: it reads and writes UserService.UserConfig directly, so its value
        /// lasts across sessions once the config is saved.
        /// </summary>
        public bool IsShowPhysicsOptions {
            get => UserService.UserConfig.ShowPhysicsOptions;
            set {
                if (UserService.UserConfig.ShowPhysicsOptions != value) {
                    UserService.UserConfig.ShowPhysicsOptions = value;
                    UserService.LooseSaveUserConfig(); // Save immediately when changed
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Computed on each read, with no change event of its own. The constructor raises a
        /// notification for it once so bindings pick up the initial value.
        /// </summary>
        public bool IsPhysicsLicensed => UserService.IsPhysicsLicensed;

        public string HiAPIVersion {
            get {
                try {
                    var assemblyVersion = typeof(LocalProjectService).Assembly.GetName().Version;
                    var format = Application.Current.TryFindResource("Menu_Help_HiAPIVersion") as string ?? "HiAPI Version: {0}";
                    return string.Format(format, assemblyVersion?.ToString() ?? "Unknown");
                } catch {
                    return Application.Current.TryFindResource("Menu_Help_HiAPIVersion_Unknown") as string ?? "HiAPI Version: Unknown";
                }
            }
        }

        /// <summary>
        /// These two properties pass straight through to LocalProjectService, so the window keeps
        /// no copy of the project or its path and always sees what the service currently holds.
        /// </summary>
        private MachiningProject MachiningProject { get => LocalProjectService.MachiningProject; set => LocalProjectService.MachiningProject = value; }
        private string MachiningProjectPath { get => LocalProjectService.MachiningProjectPath; set => LocalProjectService.MachiningProjectPath = value; }
        public LocalProjectService LocalProjectService { get; }
        private UserService UserService { get; }
        private LanguageManager LanguageManager { get; }

        /// <summary>
        /// Order matters. The services are stored first because InitializePreferenceSettings and
        /// UpdateProjectPath read them. InitializeComponent must run before any named control is
        /// touched. The player controls are built last because SetupPlayerPanel needs all four.
        /// </summary>
        public MainWindow(LocalProjectService machiningProjectService, UserService appService, LanguageManager languageManager) {
            LocalProjectService = machiningProjectService;
            UserService = appService;
            LanguageManager = languageManager;

            // Ensure logs directory exists
            System.IO.Directory.CreateDirectory("logs");

            InitializeComponent();
            // Points XAML bindings at this window's own properties, such as IsDebugMode,
            // IsShowPhysicsOptions and HiAPIVersion.
            DataContext = this;
            InitializePreferenceSettings();
            UpdateProjectPath();

            // Initialize version display
            OnPropertyChanged(nameof(HiAPIVersion));

            PlayerPanel = new PlayerPanel();
            PlayerToolBar = new PlayerToolBar();
            RenderingCanvasToolBar = new RenderingCanvasToolBar();
            PlayerExtendedRenderingCanvasToolBar = new HiNC_2025_win_desktop.Play.PlayerExtendedRenderingCanvasToolBar(PlayerPanel.DispEngine);

            SetupPlayerPanel();
            IsDebugMode = false;
        }

        /// <summary>
        /// Loads the given path without showing the open dialog. The private overload it awaits
        /// logs its own failures, so this task does not fault when a load fails.
        /// </summary>
        public async Task LoadProjectAsync(string filePath) {
            await OnLoadProject(filePath);
        }


        /// <summary>
        /// The Checked handlers are attached before a radio button is checked from
        /// LanguageManager.CurrentLanguage. As a result, that initial check also runs
        /// OnLanguageChanged and calls ChangeLanguage with the language already in use. Any
        /// unrecognized language selects English.
        /// </summary>
        private void InitializePreferenceSettings() {
            // Wire up language selection
            EnglishRadioButton.Checked += OnLanguageChanged;
            SimplifiedChineseRadioButton.Checked += OnLanguageChanged;
            TraditionalChineseRadioButton.Checked += OnLanguageChanged;

            // Set the current language based on LanguageManager
            switch (LanguageManager.CurrentLanguage) {
                case LanguageManager.English:
                    EnglishRadioButton.IsChecked = true;
                    break;
                case LanguageManager.SimplifiedChinese:
                    SimplifiedChineseRadioButton.IsChecked = true;
                    break;
                case LanguageManager.TraditionalChinese:
                    TraditionalChineseRadioButton.IsChecked = true;
                    break;
                default:
                    EnglishRadioButton.IsChecked = true;
                    break;
            }

            // Initialize physics options checkbox
            OnPropertyChanged(nameof(IsShowPhysicsOptions));
            OnPropertyChanged(nameof(IsPhysicsLicensed));

            // Ensure physics options are hidden if not licensed
            if (!IsPhysicsLicensed && IsShowPhysicsOptions) {
                IsShowPhysicsOptions = false;
            }

            // Initialize Graphic Cache settings
            GraphicCacheLowerLimitTextBox.Text = UserService.UserConfig.GraphicCacheLowerLimitMb.ToString("F0");
            GraphicCacheUpperLimitTextBox.Text = UserService.UserConfig.GraphicCacheUpperLimitMb.ToString("F0");
            GraphicCacheValueTextBox.Text = UserService.UserConfig.GraphicCacheMb.ToString("F0");

            // Setup slider
            GraphicCacheSlider.Minimum = UserService.UserConfig.GraphicCacheLowerLimitMb;
            GraphicCacheSlider.Maximum = UserService.UserConfig.GraphicCacheUpperLimitMb;
            GraphicCacheSlider.Value = UserService.UserConfig.GraphicCacheMb;
            // Dragging snaps to ticks 10 MB apart. The arrow keys step 10 and the page keys step
            // 100.
            GraphicCacheSlider.SmallChange = 10;
            GraphicCacheSlider.LargeChange = 100;
            GraphicCacheSlider.IsSnapToTickEnabled = true;
            GraphicCacheSlider.TickFrequency = 10;

            // Wire up event handlers for bidirectional binding
            GraphicCacheLowerLimitTextBox.TextChanged += OnGraphicCacheLimitChanged;
            GraphicCacheUpperLimitTextBox.TextChanged += OnGraphicCacheLimitChanged;
            GraphicCacheValueTextBox.TextChanged += OnGraphicCacheValueChanged;
            GraphicCacheSlider.ValueChanged += OnGraphicCacheSliderChanged;
            // Values clamped while the user types are written back once the box loses focus.
            GraphicCacheLowerLimitTextBox.LostKeyboardFocus += (s, e) => GraphicCacheLowerLimitTextBox.Text = UserService.UserConfig.GraphicCacheLowerLimitMb.ToString();
            GraphicCacheUpperLimitTextBox.LostKeyboardFocus += (s, e) => GraphicCacheUpperLimitTextBox.Text = UserService.UserConfig.GraphicCacheUpperLimitMb.ToString();
            GraphicCacheValueTextBox.LostKeyboardFocus += (s, e) => GraphicCacheValueTextBox.Text = UserService.UserConfig.GraphicCacheMb.ToString("F0");
        }

        /// <summary>
        /// Runs only for a button that has just become checked. A sender that is not one of the
        /// three language buttons returns without changing the language.
        /// </summary>
        void OnLanguageChanged(object sender, RoutedEventArgs e) {
            if (sender is RadioButton radioButton && radioButton.IsChecked == true) {
                string cultureCode;

                if (radioButton == EnglishRadioButton) {
                    cultureCode = LanguageManager.English;
                } else if (radioButton == SimplifiedChineseRadioButton) {
                    cultureCode = LanguageManager.SimplifiedChinese;
                } else if (radioButton == TraditionalChineseRadioButton) {
                    cultureCode = LanguageManager.TraditionalChinese;
                } else {
                    return;
                }

                LanguageManager.ChangeLanguage(cultureCode);
            }
        }

        /// <summary>
        /// Text that does not parse as a double, such as an empty box or a lone "-", is ignored and
        /// leaves the config unchanged. Both branches write the limit into the config and the
        /// slider range, then save.
        /// </summary>
        void OnGraphicCacheLimitChanged(object sender, TextChangedEventArgs e) {
            if (sender is TextBox textBox && double.TryParse(textBox.Text, out var limitValue)) {
                if (textBox == GraphicCacheLowerLimitTextBox) {
                    if (limitValue < 0) {
                        // Rewriting Text inside its own TextChanged handler raises the event
                        // again, this time with "0", which then stores 0 as the lower limit.
                        limitValue = 0;
                        textBox.Text = "0";
                    }
                    // A lower limit above the upper limit is stored as the upper limit.
                    limitValue = Math.Min(limitValue, UserService.UserConfig.GraphicCacheUpperLimitMb);
                    UserService.UserConfig.GraphicCacheLowerLimitMb = limitValue;
                    GraphicCacheSlider.Minimum = limitValue;

                    // Ensure current value is within new limits
                    if (GraphicCacheSlider.Value < limitValue) {
                        GraphicCacheSlider.Value = limitValue;
                    }

                    UserService.LooseSaveUserConfig();
                } else if (textBox == GraphicCacheUpperLimitTextBox) {
                    // The upper limit cannot go below the stored lower limit. For example, with a
                    // lower limit of 200, typing 50 stores 200; the box shows "200" once it loses
                    // focus, so typing "1000" digit by digit is not cut short at its first digit.
                    if (limitValue < UserService.UserConfig.GraphicCacheLowerLimitMb) {
                        limitValue = UserService.UserConfig.GraphicCacheLowerLimitMb;
                        if (!textBox.IsKeyboardFocused) textBox.Text = limitValue.ToString();
                    }
                    UserService.UserConfig.GraphicCacheUpperLimitMb = limitValue;
                    GraphicCacheSlider.Maximum = limitValue;

                    // Ensure current value is within new limits
                    if (GraphicCacheSlider.Value > limitValue) {
                        GraphicCacheSlider.Value = limitValue;
                    }

                    UserService.LooseSaveUserConfig();
                }
            }
        }

        /// <summary>
        /// The first check breaks the loop with the slider handler. When the slider writes its own
        /// value into the box, for example "300" while the slider is at 300, the text already
        /// matches and nothing more happens.
        /// </summary>
        void OnGraphicCacheValueChanged(object sender, TextChangedEventArgs e) {
            if (GraphicCacheValueTextBox.Text != GraphicCacheSlider.Value.ToString("F0")) {
                if (double.TryParse(GraphicCacheValueTextBox.Text, out var value)) {
                    // Round to integer
                    value = Math.Round(value);

                    // Enforce limits
                    if (value < UserService.UserConfig.GraphicCacheLowerLimitMb) {
                        value = UserService.UserConfig.GraphicCacheLowerLimitMb;
                        // While the user types, the partial value stays in the box.
                        if (!GraphicCacheValueTextBox.IsKeyboardFocused) GraphicCacheValueTextBox.Text = value.ToString("F0");
                    } else if (value > UserService.UserConfig.GraphicCacheUpperLimitMb) {
                        value = UserService.UserConfig.GraphicCacheUpperLimitMb;
                        GraphicCacheValueTextBox.Text = value.ToString("F0");
                    }

                    UserService.UserConfig.GraphicCacheMb = (int)value;
                    // This raises OnGraphicCacheSliderChanged. Because the box has focus while the
                    // user types, that handler stores the value without touching the box text.
                    GraphicCacheSlider.Value = value;
                    UserService.LooseSaveUserConfig();
                }
            }
        }

        /// <summary>
        /// Rounds the slider's double to a whole number of MB before storing it as an int. When the
        /// box is not focused, writing its text raises OnGraphicCacheValueChanged, which finds the
        /// text equal to the slider value and does nothing.
        /// </summary>
        void OnGraphicCacheSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            var roundedValue = Math.Round(e.NewValue);
            UserService.UserConfig.GraphicCacheMb = (int)roundedValue;
            // A value typed into the box moves the slider without rewriting what is being typed.
            if (!GraphicCacheValueTextBox.IsKeyboardFocused)
                GraphicCacheValueTextBox.Text = UserService.UserConfig.GraphicCacheMb.ToString("F0");
            UserService.LooseSaveUserConfig();
        }

        /// <summary>
        /// Each call resolves the window from the service provider and shows it without blocking.
        /// As an owned window, it stays above this one and closes when this window closes.
        /// </summary>
        void OnStepPresentPreference(object sender, RoutedEventArgs e) {
            try {
                var stepPresentPreferenceWindow = App.ServiceProvider.GetRequiredService<StepPresentPreferenceWindow>();
                stepPresentPreferenceWindow.Owner = this;
                stepPresentPreferenceWindow.Show();
            } catch (Exception ex) {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }


        /// <summary>
        /// LogFilePath is read each time, so the existence check and the open use today's name. The
        /// relative path is resolved against the current working directory.
        /// </summary>
        void OnShowLog(object sender, RoutedEventArgs e) {
            try {
                if (!File.Exists(LogFilePath)) {
                    MessageBox.Show(
                        Application.Current.TryFindResource("Dialog_LogFile_NotExists") as string ?? "No log file exists for today.",
                        "Information",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Open log file with default text editor
                Process.Start(new ProcessStartInfo {
                    FileName = LogFilePath,
                    UseShellExecute = true
                });
            } catch (Exception ex) {
                // Reached when, for example, no program is associated with .txt files or the file
                // is locked in a way the shell reports.
                MessageBox.Show(string.Format(Application.Current.TryFindResource("Dialog_LogFile_Open_Error") as string ?? "Failed to open log file: {0}", ex.Message), "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ==================== Project Management Methods ====================

        void UpdateProjectPath() {
            // Shows the localized "no project" text when the path is null or empty, and otherwise
            // the full path.
            if (string.IsNullOrEmpty(MachiningProjectPath)) {
                var noProjectText = Application.Current.TryFindResource("Menu_Project_NoProject") as string ?? "No Project Loaded";
                ProjectPathTextBox.Text = noProjectText;
            } else {
                ProjectPathTextBox.Text = MachiningProjectPath;
            }
        }

        /// <summary>
        /// Cancelling the dialog does nothing. On success, the path display and the extended
        /// toolbar's button states are refreshed so they reflect the new project.
        /// </summary>
        void OnNewProject(object sender, RoutedEventArgs e) {
            try {
                var dialogTitle = Application.Current.TryFindResource("Dialog_NewProject_Title") as string ?? "Create New Project";
                var fileFilter = Application.Current.TryFindResource("FileDialog_ProjectFiles") as string ?? "HiNC Project Files (*.hincproj)|*.hincproj|All Files (*.*)|*.*";

                var dialog = new SaveFileDialog {
                    DefaultExt = ".hincproj",
                    Filter = fileFilter,
                    Title = dialogTitle,
                };

                if (dialog.ShowDialog() == true) {
                    LocalProjectService.NewProject(dialog.FileName);
                    UpdateProjectPath();
                    UpdatePlayerProject();
                    var successMessage = Application.Current.TryFindResource("Dialog_NewProject_Success") as string ?? "New project created successfully.";
                    _logger.LogInformation(successMessage);
                }
            } catch (Exception ex) {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        /// <summary>
        /// Declared async void because it is a WPF event handler. Every exception is caught here,
        /// because one escaping an async void method would go to the dispatcher.
        /// </summary>
        async void OnLoadProject(object sender, RoutedEventArgs e) {
            try {
                var fileFilter = Application.Current.TryFindResource("FileDialog_ProjectFiles") as string ?? "HiNC Project Files (*.hincproj)|*.hincproj|All Files (*.*)|*.*";

                var dialog = new OpenFileDialog {
                    DefaultExt = ".hincproj",
                    Filter = fileFilter
                };

                if (dialog.ShowDialog() == true) {
                    await OnLoadProject(dialog.FileName);
                }
            } catch (Exception ex) {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        async Task OnLoadProject(string filePath) {
            try {
                // Loading runs off the UI thread so the window stays responsive. A load failure is
                // logged by CatchExceptions and not rethrown, so the path display and the toolbar
                // below are still refreshed, but no success is logged.
                bool loaded = true;
                await ExceptionUtil.CatchExceptions(
                    Task.Run(() => LocalProjectService.LoadProject(filePath)), ex => { loaded = false; _logger.LogError(ex, "{Component} load project failed.", "MainWindow"); }
                );

                UpdateProjectPath();
                UpdatePlayerProject();

                // Set default view to isometric
                var playerPanel = ContentPanel.Children.OfType<PlayerPanel>().FirstOrDefault();
                await ExceptionUtil.CatchExceptions(
                    Task.Run(() => playerPanel?.DispEngine.SetViewToIsometricView()), ex => _logger.LogError(ex, "{Component} set isometric view failed.", "MainWindow")
                );

                var successMessage = Application.Current.TryFindResource("Dialog_LoadProject_Success") as string ?? "Project loaded successfully from {0}";
                // The success message uses {0} for the file path and is logged only when the load
                // callback did not run.
                if (loaded) _logger.LogInformation(string.Format(successMessage, filePath));
            } catch (Exception ex) {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        /// <summary>
        /// Only the extended toolbar's button states are refreshed here; the other toolbars are
        /// left untouched.
        /// </summary>
        void UpdatePlayerProject() {
            PlayerExtendedRenderingCanvasToolBar.UpdateButtonStates();
        }

        /// <summary>
        /// With no project open, only a warning is logged. With a project but no path, the call
        /// falls through to Save As, which shows the dialog and repeats the project check.
        /// </summary>
        void OnSaveProject(object sender, RoutedEventArgs e) {
            try {
                if (MachiningProject == null) {
                    var message = Application.Current.TryFindResource("Dialog_NoProject_Warning") as string ?? "No project is currently open.";
                    _logger.LogWarning(message);
                    return;
                }

                if (string.IsNullOrEmpty(MachiningProjectPath)) {
                    OnSaveProjectAs(sender, e);
                    return;
                }

                LocalProjectService.SaveProject();
                var successMessage = Application.Current.TryFindResource("Dialog_SaveProject_Success") as string ?? "Project saved successfully.";
                _logger.LogInformation(successMessage);
            } catch (Exception ex) {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        /// <summary>
        /// Unlike New and Load, this refreshes only the path display and not the toolbar button
        /// states. The success message puts the chosen file name in place of {0}.
        /// </summary>
        void OnSaveProjectAs(object sender, RoutedEventArgs e) {
            try {
                if (MachiningProject == null) {
                    var message = Application.Current.TryFindResource("Dialog_NoProject_Warning") as string ?? "No project is currently open.";
                    _logger.LogWarning(message);
                    return;
                }

                var fileFilter = Application.Current.TryFindResource("FileDialog_ProjectFiles") as string ?? "HiNC Project Files (*.hincproj)|*.hincproj|All Files (*.*)|*.*";

                var dialog = new SaveFileDialog {
                    DefaultExt = ".hincproj",
                    Filter = fileFilter
                };

                if (dialog.ShowDialog() == true) {
                    LocalProjectService.SaveAsProject(dialog.FileName);
                    UpdateProjectPath();
                    var successMessage = Application.Current.TryFindResource("Dialog_SaveProjectAs_Success") as string ?? "Project saved successfully to {0}";
                    _logger.LogInformation(string.Format(successMessage, dialog.FileName));
                }
            } catch (Exception ex) {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        // ==================== Feature Window Methods ====================

        void OnMachineTool(object sender, RoutedEventArgs e) {
            // Like the tool house and controller handlers, this opens its window only when a
            // project is loaded and otherwise logs the localized "No Project Loaded" text.
            try {
                if (MachiningProject != null) {
                    var machiningChainWindow = App.ServiceProvider.GetRequiredService<Mech.MachiningChains.MachiningChainWindow>();
                    machiningChainWindow.Owner = this;
                    machiningChainWindow.Show();
                } else {
                    var noProjectMessage = Application.Current.TryFindResource("Menu_Project_NoProject") as string ?? "No Project Loaded";
                    _logger.LogInformation(noProjectMessage);
                }
            } catch (Exception ex) {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        void OnToolHouse(object sender, RoutedEventArgs e) {
            try {
                if (MachiningProject != null) {
                    var toolHouseWindow = App.ServiceProvider.GetRequiredService<Mech.ToolHouse.ToolHouseWindow>();
                    toolHouseWindow.Owner = this;
                    toolHouseWindow.Show();
                } else {
                    var noProjectMessage = Application.Current.TryFindResource("Menu_Project_NoProject") as string ?? "No Project Loaded";
                    _logger.LogInformation(noProjectMessage);
                }

            } catch (Exception ex) {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        void OnFixture(object sender, RoutedEventArgs e) {
            try {
                if (MachiningProject != null) {
                    // ShowOrActivateWindow takes the tracking field by ref and reports through
                    // IsNew whether it created a window.
                    var wind = WindowExtensions.ShowOrActivateWindow(App.ServiceProvider, ref _currentFixtureWindow, this);
                    var fixtureWindow = wind.WpfWindow;
                    if (wind.IsNew) {
                        // The Closed handler is attached only to a newly created window, so each
                        // window gets exactly one handler. That handler clears the field so the
                        // next click creates a fresh window.
                        fixtureWindow.Closed += (s, args) => _currentFixtureWindow = null;
                    }
                } else {
                    var noProjectMessage = Application.Current.TryFindResource("Menu_Project_NoProject") as string ?? "No Project Loaded";
                    _logger.LogInformation(noProjectMessage);
                }
            } catch (Exception ex) {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        void OnWorkpiece(object sender, RoutedEventArgs e) {
            try {
                if (MachiningProject != null) {
                    // Follows the same tracked-window pattern as OnFixture, using
                    // _currentWorkpieceWindow.
                    var wind = WindowExtensions.ShowOrActivateWindow(App.ServiceProvider, ref _currentWorkpieceWindow, this);
                    var workpieceWindow = wind.WpfWindow;
                    if (wind.IsNew) {
                        workpieceWindow.Closed += (s, args) => _currentWorkpieceWindow = null;
                    }
                } else {
                    var noProjectMessage = Application.Current.TryFindResource("Menu_Project_NoProject") as string ?? "No Project Loaded";
                    _logger.LogInformation(noProjectMessage);
                }
            } catch (Exception ex) {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        void OnController(object sender, RoutedEventArgs e) {
            try {
                if (MachiningProject != null) {
                    var controllerWindow = App.ServiceProvider.GetRequiredService<Numerical.Controller.ControllerWindow>();
                    controllerWindow.Owner = this;
                    controllerWindow.Show();
                } else {
                    var noProjectMessage = Application.Current.TryFindResource("Menu_Project_NoProject") as string ?? "No Project Loaded";
                    _logger.LogInformation(noProjectMessage);
                }
            } catch (Exception ex) {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        /// <summary>
        /// Unlike most feature windows, this one and the geometry window open even when no project
        /// is loaded.
        /// </summary>
        void OnTransformers(object sender, RoutedEventArgs e) {
            try {
                var transformerWindow = App.ServiceProvider.GetRequiredService<Mech.Topo.TransformerDemoWindow>();
                transformerWindow.Owner = this;
                transformerWindow.Show();
            } catch (Exception ex) {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        void OnGeometryManagement(object sender, RoutedEventArgs e) {
            try {
                var geometryWindow = App.ServiceProvider.GetRequiredService<Geom.GeometryManagementWindow>();
                geometryWindow.Owner = this;
                geometryWindow.Show();
            } catch (Exception ex) {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        void OnMission(object sender, RoutedEventArgs e) {
            try {
                if (MachiningProject != null) {
                    // Get or create MissionWindow via DI
                    var wind = WindowExtensions.ShowOrActivateWindow(App.ServiceProvider, ref _currentMissionWindow, this);
                    var missionWindow = wind.WpfWindow;
                    // Subscribe to Closed event to clear reference when user closes window
                    if (wind.IsNew) {
                        missionWindow.Closed += (s, args) => _currentMissionWindow = null;
                    }
                } else {
                    var noProjectMessage = Application.Current.TryFindResource("Menu_Project_NoProject") as string ?? "No Project Loaded";
                    _logger.LogInformation(noProjectMessage);
                }
            } catch (Exception ex) {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        /// <summary>
        /// Clearing both the content area and the toolbar tray first leaves exactly one player
        /// panel and the three toolbars, in the order player, rendering canvas, extended.
        /// RenderingCanvasToolBar receives the DispEngine here, while the extended toolbar got it
        /// through its constructor.
        /// </summary>
        void SetupPlayerPanel() {
            try {
                // Setup main content area
                ContentPanel.Children.Clear();
                ContentPanel.Children.Add(PlayerPanel);

                // Clear existing toolbars and add our controls
                MainToolBarTray.ToolBars.Clear();
                MainToolBarTray.ToolBars.Add(PlayerToolBar);

                // Set the disp engine reference
                RenderingCanvasToolBar.DispEngine = PlayerPanel.DispEngine;
                MainToolBarTray.ToolBars.Add(RenderingCanvasToolBar);

                // Add the PlayerExtendedRenderingCanvasToolBar
                MainToolBarTray.ToolBars.Add(PlayerExtendedRenderingCanvasToolBar);

            } catch (Exception ex) {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        void ClearToolBars() {
            // Empties the toolbar tray without touching the content panel.
            MainToolBarTray.ToolBars.Clear();
        }

        /// <summary>
        /// Without a license, the box is forced back to unchecked and the config is left unchanged.
        /// Otherwise the setter saves the new choice, and a localized message records whether
        /// physics options were turned on or off.
        /// </summary>
        void OnShowPhysicsOptionsChanged(object sender, RoutedEventArgs e) {
            if (sender is CheckBox checkBox) {
                if (!IsPhysicsLicensed) {
                    // Revert checkbox if physics is not licensed
                    checkBox.IsChecked = false;
                    return;
                }

                IsShowPhysicsOptions = checkBox.IsChecked == true;
                var logKey = IsShowPhysicsOptions ? "Menu_Preference_ShowPhysicsOptions_Enabled" : "Menu_Preference_ShowPhysicsOptions_Disabled";
                var defaultMessage = IsShowPhysicsOptions ? "Physics options enabled" : "Physics options disabled";
                var logMessage = Application.Current.TryFindResource(logKey) as string ?? defaultMessage;
                _logger.LogInformation(logMessage);
            }
        }

        /// <summary>
        /// Follows the standard dispose pattern. GC.SuppressFinalize stops the finalizer from
        /// running again for an object that has already been cleaned up.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The tracked windows are closed only when called from Dispose. On the finalizer path they
        /// are left alone, because a WPF window must be closed on its own UI thread, and the
        /// finalizer runs on the finalizer thread. _disposed makes repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!_disposed) {
                if (disposing) {
                    // Clean up tracked windows
                    _currentMissionWindow?.Close();
                    _currentFixtureWindow?.Close();
                    _currentWorkpieceWindow?.Close();
                }
                _disposed = true;
            }
        }

        ~MainWindow() {
            // Passes false so that no WPF window is touched from the finalizer thread.
            Dispose(false);
        }
    }
}
