/*
 * Edits a milling cutter's inner-beam profile with a four-choice combo box and a content area that
 * switches between three editor panels built in code. Setting MillingCutter calls UpdateUI, which
 * matches the profile's runtime type, selects the matching combo index and panel, and fills that
 * panel. _isUpdating stays raised during that refresh, so the combo, text-box and geometry
 * callbacks it triggers change nothing. A user choice in the combo replaces the profile with a
 * fresh default instance, refreshes the panel and raises OnInnerBeamChanged. Editing the constant
 * ratio or the custom geometry changes the current profile in place and raises the same event.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Hi.Geom;
using Hi.Milling.Cutters;
using HiNC_2025_win_desktop.Geom;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace HiNC_2025_win_desktop.Mech.ToolHouse
{
    /// <summary>
    /// FluteInnerBeamPanel - 用於編輯銑刀芯型輪廓 (Flute InnerBeam Profile)
    /// 支援四種 IShaperProfile 類型：
    /// 1. FluteDependentRatioProfile - 依賴齒數比例
    /// 2. ConstRatioProfile - 固定比例
    /// 3. CustomSpinningProfile - 自訂旋轉輪廓
    /// 4. null - 無 InnerBeam
    /// </summary>
    public partial class FluteInnerBeamPanel : UserControl
    {
        /// <summary>
        /// Cutter under edit. The combo handler replaces its InnerBeamProfile, while the text-box
        /// and geometry callbacks change the existing profile object.
        /// </summary>
        private MillingCutter? _millingCutter;
        /// <summary>
        /// Re-entrancy guard. It is true only while UpdateUI writes to controls, so the
        /// SelectionChanged, TextChanged and geometry callbacks raised by those writes neither
        /// alter the model nor raise OnInnerBeamChanged.
        /// </summary>
        private bool _isUpdating = false;

        // Panels for different profile types
        private Grid? _fluteDependentPanel;
        /// <summary>
        /// Built once in the constructor and reused. UpdateUI only swaps which panel the content
        /// presenter shows.
        /// </summary>
        private Grid? _constRatioPanel;
        /// <summary>
        /// Geometry editor for CustomSpinningProfile. Its delegates read and write the Geom of
        /// whatever profile the cutter holds at call time.
        /// </summary>
        private GeometryManagementPanel? _customSpinningPanel;

        /// <summary>
        /// Event fired when Inner Beam profile changes
        /// </summary>
        public event Action? OnInnerBeamChanged;

        /// <summary>
        /// 銑刀物件，用於編輯芯型輪廓
        /// </summary>
        public MillingCutter? MillingCutter
        {
            get => _millingCutter;
            // There is no equality check, so assigning the same cutter again still runs a full
            // refresh.
            set
            {
                _millingCutter = value;
                UpdateUI();
            }
        }

        /// <summary>
        /// Resolved from the application's service provider in a field initializer, which runs
        /// before the constructor body, so the provider must already be built when the control is
        /// created.
        /// </summary>
        private readonly ILogger<FluteInnerBeamPanel> _logger = App.ServiceProvider.GetRequiredService<ILogger<FluteInnerBeamPanel>>();

        public FluteInnerBeamPanel()
        {
            InitializeComponent();
            // Must run before MillingCutter is first set, because UpdateUI dereferences these
            // panels with the null-forgiving operator.
            InitializePanels();
        }

        /// <summary>
        /// 初始化各個 Profile 面板
        /// </summary>
        private void InitializePanels()
        {
            // Panel 1: FluteDependentRatioProfile
            _fluteDependentPanel = CreateFluteDependentPanel();

            // Panel 2: ConstRatioProfile
            _constRatioPanel = CreateConstRatioPanel();

            // Panel 3: CustomSpinningProfile (using GeometryManagementPanel)
            var panel = new GeometryManagementPanel();
            // Returns null unless the current profile is a CustomSpinningProfile whose Geom is
            // also an IStlSource.
            panel.GetterFunc = () =>
            {
                var csp = _millingCutter?.InnerBeamProfile as CustomSpinningProfile;
                return csp?.Geom as IStlSource;
            };
            // Geometry that is not an IGetStl, or a profile that is not a CustomSpinningProfile,
            // is ignored without an event.
            panel.SetterFunc = async (geom) =>
            {
                if (!_isUpdating)
                {
                    var csp = _millingCutter?.InnerBeamProfile as CustomSpinningProfile;
                    if (csp != null && geom is IGetStl stlSource)
                    {
                        csp.Geom = stlSource;
                        OnInnerBeamChanged?.Invoke();
                    }
                }
                // The lambda does no asynchronous work; awaiting a completed task only satisfies
                // the async delegate signature.
                await Task.CompletedTask;
            };
            // Content edits change the existing geometry object in place, so only the change event
            // needs raising.
            panel.UpdateByContentFunc = async () =>
            {
                if (!_isUpdating && _millingCutter != null)
                {
                    OnInnerBeamChanged?.Invoke();
                }
                await Task.CompletedTask;
            };
            _customSpinningPanel = panel;
        }

        /// <summary>
        /// 建立 FluteDependentRatioProfile 編輯面板
        /// </summary>
        private Grid CreateFluteDependentPanel()
        {
            var panel = new Grid();
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Two fixed 150-unit columns hold the label and the value box; the star column takes
            // the rest for the flute-count note.
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var ratioLabel = new TextBlock 
            { 
                Text = GetResource("MillingCutter_RadiusRatio"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(ratioLabel, 0);
            panel.Children.Add(ratioLabel);

            // Shown read-only. The element Name is the key FindChildByName uses in
            // UpdateFluteDependentPanel, so renaming it silently stops the box from being filled.
            var ratioTextBox = new TextBox
            {
                Name = "FluteDependentRatioTextBox",
                IsReadOnly = true,
                Background = System.Windows.Media.Brushes.LightGray,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(ratioTextBox, 1);
            panel.Children.Add(ratioTextBox);

            // Also located by Name in UpdateFluteDependentPanel.
            var infoLabel = new TextBlock
            {
                Name = "FluteDependentInfoLabel",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            Grid.SetColumn(infoLabel, 2);
            panel.Children.Add(infoLabel);

            return panel;
        }

        /// <summary>
        /// 建立 ConstRatioProfile 編輯面板
        /// </summary>
        private Grid CreateConstRatioPanel()
        {
            var panel = new Grid();
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var ratioLabel = new TextBlock 
            { 
                Text = GetResource("MillingCutter_RadiusRatio"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(ratioLabel, 0);
            panel.Children.Add(ratioLabel);

            var ratioTextBox = new TextBox
            {
                Name = "ConstRatioTextBox",
                VerticalAlignment = VerticalAlignment.Center
            };
            // The handler writes typed values into the model, except while UpdateUI is filling the
            // box.
            ratioTextBox.TextChanged += ConstRatioTextBox_TextChanged;
            Grid.SetColumn(ratioTextBox, 1);
            panel.Children.Add(ratioTextBox);

            return panel;
        }

        /// <summary>
        /// 更新 UI 顯示
        /// </summary>
        private void UpdateUI()
        {
            // Nested calls return at once, e.g. when the SelectedIndex assignments below raise
            // SelectionChanged.
            if (_isUpdating) return;

            try
            {
                // Raised inside the try so the finally block always lowers it, even if a refresh
                // step throws.
                _isUpdating = true;

                // Check if InnerBeamProfile exists
                if (_millingCutter?.InnerBeamProfile != null)
                {
                    var profile = _millingCutter.InnerBeamProfile;

                    // Show appropriate panel based on type
                    switch (profile)
                    {
                        case FluteDependentRatioProfile fdp:
                            // Set while the guard is up, so the resulting SelectionChanged returns
                            // early instead of replacing the profile just read.
                            ProfileTypeComboBox.SelectedIndex = 0;
                            ProfileContentPresenter.Content = _fluteDependentPanel;
                            UpdateFluteDependentPanel(fdp);
                            break;

                        case ConstRatioProfile crp:
                            ProfileTypeComboBox.SelectedIndex = 1;
                            ProfileContentPresenter.Content = _constRatioPanel;
                            UpdateConstRatioPanel(crp);
                            break;

                        // A profile type matching none of these cases leaves the combo and content
                        // area as they were.
                        case CustomSpinningProfile:
                            ProfileTypeComboBox.SelectedIndex = 2;
                            ProfileContentPresenter.Content = _customSpinningPanel;
                            // Blocks on the panel's refresh while the guard is still raised, so
                            // its getter runs but any setter or content callback it fires is
                            // ignored.
                            _customSpinningPanel!.UpdateUI().Wait();
                            break;
                    }
                }
                else
                {
                    // InnerBeamProfile is null → No InnerBeam
                    ProfileTypeComboBox.SelectedIndex = 3;
                    // Clears the content area so no editor is shown for a cutter without an inner
                    // beam.
                    ProfileContentPresenter.Content = null;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, which can leave the combo and content area
                // partly updated.
                _logger.LogError(ex, "{Message}", ex.Message);
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>
        /// 更新 FluteDependentRatioProfile 面板
        /// </summary>
        private void UpdateFluteDependentPanel(FluteDependentRatioProfile profile)
        {
            var ratioTextBox = FindChildByName(_fluteDependentPanel!, "FluteDependentRatioTextBox") as TextBox;
            var infoLabel = FindChildByName(_fluteDependentPanel!, "FluteDependentInfoLabel") as TextBlock;

            if (ratioTextBox != null)
            {
                // G4 keeps four significant digits, so a ratio of 0.333333 is shown as "0.3333".
                // Formatting uses the current culture.
                ratioTextBox.Text = profile.RadiusRatio.ToString("G4");
            }

            if (infoLabel != null && _millingCutter != null)
            {
                // Counts zero flutes when the tray or its list is null.
                int fluteCount = _millingCutter.FluteContourTray?.GetFluteContourList()?.Count ?? 0;
                // The count is passed as format argument 0 into the localized text.
                infoLabel.Text = string.Format(GetResource("MillingCutter_DependentOnFluteNum"), fluteCount);
            }
        }

        /// <summary>
        /// 更新 ConstRatioProfile 面板
        /// </summary>
        private void UpdateConstRatioPanel(ConstRatioProfile profile)
        {
            var ratioTextBox = FindChildByName(_constRatioPanel!, "ConstRatioTextBox") as TextBox;
            if (ratioTextBox != null)
            {
                ratioTextBox.Text = profile.RadiusRatio.ToString("G4");
            }
        }

        /// <summary>
        /// Profile Type 組合框選擇變更
        /// </summary>
        private void ProfileTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made by UpdateUI itself, and does nothing when no cutter
            // is attached.
            if (_isUpdating || _millingCutter == null) return;

            try
            {
                switch (ProfileTypeComboBox.SelectedIndex)
                {
                    case 0: // FluteDependentRatioProfile
                        // Every user choice builds a new default profile, so switching away and
                        // back discards earlier settings.
                        _millingCutter.InnerBeamProfile = new FluteDependentRatioProfile();
                        break;

                    case 1: // ConstRatioProfile
                        // New constant-ratio profiles start at 0.5.
                        _millingCutter.InnerBeamProfile = new ConstRatioProfile(0.5);
                        break;

                    case 2: // CustomSpinningProfile
                        // New custom profiles start with a Cylindroid geometry.
                        _millingCutter.InnerBeamProfile = new CustomSpinningProfile(new Cylindroid());
                        break;

                    case 3: // No InnerBeam
                        _millingCutter.InnerBeamProfile = null;
                        break;
                }

                // Shows and fills the panel for the new profile before listeners are told.
                // UpdateUI re-assigns the index the user already chose.
                UpdateUI();
                OnInnerBeamChanged?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        /// <summary>
        /// ConstRatioProfile TextBox 值變更 - 更新模型
        /// </summary>
        private void ConstRatioTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Returns early during a refresh and when no profile exists, so typing has no effect
            // in the "no inner beam" state.
            if (_isUpdating || _millingCutter?.InnerBeamProfile == null) return;

            try
            {
                if (_millingCutter.InnerBeamProfile is ConstRatioProfile profile)
                {
                    // Parsing uses the current culture. Text that fails to parse, such as an empty
                    // box, leaves the model unchanged and raises no event. A parsed value is
                    // stored as is.
                    if (double.TryParse((sender as TextBox)?.Text, out double val))
                    {
                        profile.RadiusRatio = val;
                        OnInnerBeamChanged?.Invoke();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        /// <summary>
        /// 遍歷視覺樹尋找指定名稱的子元件
        /// </summary>
        private FrameworkElement? FindChildByName(DependencyObject parent, string name)
        {
            // Depth-first, pre-order search: a child is tested, then its whole subtree, before the
            // next sibling. The first match wins.
            if (parent == null) return null;

            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is FrameworkElement fe && fe.Name == name)
                {
                    return fe;
                }

                var result = FindChildByName(child, name);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// 取得字串資源
        /// </summary>
        private string GetResource(string key)
        {
            try
            {
                // FindResource throws for a missing key, and the cast throws for a non-string
                // resource. Both fall back to showing the key itself.
                return (string)Application.Current.FindResource(key);
            }
            catch
            {
                return key;
            }
        }
    }
}
