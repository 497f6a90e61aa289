/*
 * Edits a single cutter and picks the editor to show from its runtime type: a MillingCutter panel,
 * a FreeformRemover panel, or none. The combo box index maps 0, 1 and 2 to those three cases, both
 * ways. UpdateUI sets the index from the cutter, and the selection handler swaps the cutter when
 * the user picks a type. The object management button loads and pastes cutters from files with the
 * ".Cutter" extension and shows the editor through the shared content presenter. OnCutterChanged
 * gathers user edits from loads, pastes, type switches and both sub-panels. The _isUpdating flag
 * keeps the index change made by UpdateUI from being taken as a user pick.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Hi.Geom;
using Hi.Machining;
using Hi.Milling.Cutters;
using Hi.MachiningProcs;
using Hi.HiNcKits;
using HiNC_2025_win_desktop.Common;

namespace HiNC_2025_win_desktop.Mech.ToolHouse;

public partial class CutterManagementPanel : UserControl, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;
    public event Action OnCutterChanged;
    private readonly ILogger<CutterManagementPanel> _logger = App.ServiceProvider.GetRequiredService<ILogger<CutterManagementPanel>>();

    private Hi.Machining.ICutter _cutter;
    /// <summary>
    /// Set for the length of UpdateUI so the SelectionChanged it triggers is ignored.
    /// </summary>
    private bool _isUpdating = false;
    private MillingCutterPanel _millingCutterPanel;
    private FreeformRemoverPanel _freeformRemoverPanel;
    private string _baseDirectory;
    /// <summary>
    /// Pushed to the object management button, the milling panel and the freeform panel.
    /// </summary>
    public string BaseDirectory
    {
        get => _baseDirectory;
        set
        {
            _baseDirectory = value;
            ObjectManagementButton.BaseDirectory = value;
            // Both sub-panels are created together in InitializeComponents, so checking one covers
            // the other.
            if (_millingCutterPanel != null)
            {
                _millingCutterPanel.BaseDirectory = value;
                _freeformRemoverPanel.BaseDirectory = value;
            }
        }
    }

    public LocalProjectService MachiningProjectService { get; }
    public MachiningProject MachiningProject => MachiningProjectService?.MachiningProject;
    public UserService UserService { get; } = App.ServiceProvider.GetRequiredService<UserService>();

    public Hi.Machining.ICutter Cutter
    {
        get => _cutter;
        set
        {
            // There is no equality check: even re-assigning the same cutter raises PropertyChanged
            // and rebuilds the editor. OnCutterChanged is not raised here, so callers that mean a
            // user edit raise it themselves.
            _cutter = value;
            OnPropertyChanged(nameof(Cutter));
            UpdateUI();
        }
    }

    public MillingCutter MillingCutter
    {
        // Returns null when the cutter is a FreeformRemover or null.
        get => _cutter as MillingCutter;
        // Goes through Cutter, so the type switch and the UI refresh happen as for any other
        // cutter.
        set => Cutter = value;
    }

    public CutterManagementPanel()
    {
        MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();
        InitializeComponent();
        InitializeComponents();
    }

    private void InitializeComponents()
    {
        ObjectManagementButton.TargetObjectGetter = () => _cutter;
        // Values that are not ICutter are ignored, so the current cutter stays in place.
        ObjectManagementButton.TargetObjectSetter = (value) =>
        {
            if (value is Hi.Machining.ICutter cutter)
            {
                Cutter = cutter;
            }
        };
        // _baseDirectory is still null at this point in construction; the BaseDirectory setter
        // pushes the real value later.
        ObjectManagementButton.BaseDirectory = BaseDirectory;
        ObjectManagementButton.FileExtension = ".Cutter";
        ObjectManagementButton.FileDescription = GetResource("Cutter_FileDescription");
        ObjectManagementButton.LoadType = typeof(Hi.Machining.ICutter);
        ObjectManagementButton.LoadResources = [];
        ObjectManagementButton.SetFileDelegate = null;
        ObjectManagementButton.EditorPanel = CutterContentPresenter;
        ObjectManagementButton.ObjectLoaded += OnObjectLoaded;
        ObjectManagementButton.ObjectPasted += OnObjectPasted;

        // Both sub-panels are built once and reused; UpdateUI only swaps which one the presenter
        // shows.
        // MillingCutterPanel を初期化
        _millingCutterPanel = new MillingCutterPanel();
        _millingCutterPanel.BaseDirectory = BaseDirectory;
        _millingCutterPanel.OnCutterChanged += () => OnCutterChanged?.Invoke();

        // FreeformRemoverPanel を初期化
        _freeformRemoverPanel = new FreeformRemoverPanel();
        _freeformRemoverPanel.BaseDirectory = BaseDirectory;
        _freeformRemoverPanel.OnRemoverChanged += () => OnCutterChanged?.Invoke();
    }

    private void OnObjectLoaded(object obj)
    {
        if (obj is Hi.Machining.ICutter cutter)
        {
            Cutter = cutter;
            OnCutterChanged?.Invoke();
        }
    }

    private void OnObjectPasted(object obj)
    {
        if (obj is Hi.Machining.ICutter cutter)
        {
            Cutter = cutter;
            OnCutterChanged?.Invoke();
        }
    }

    private void UpdateUI()
    {
        if (_isUpdating)
            return;

        try
        {
            _isUpdating = true;

            // Example: for a FreeformRemover this sets index 1 and shows the freeform panel. The
            // SelectionChanged raised by that change returns early because _isUpdating is set.
            if (Cutter is MillingCutter)
            {
                CutterTypeComboBox.SelectedIndex = 0; // MillingCutter
                _millingCutterPanel.MillingCutter = Cutter as MillingCutter;
                CutterContentPresenter.Content = _millingCutterPanel;
            }
            else if (Cutter is FreeformRemover)
            {
                CutterTypeComboBox.SelectedIndex = 1; // FreeformRemover
                _freeformRemoverPanel.FreeformRemover = Cutter as FreeformRemover;
                CutterContentPresenter.Content = _freeformRemoverPanel;
            }
            else
            {
                CutterTypeComboBox.SelectedIndex = 2; // Null
                CutterContentPresenter.Content = null;
            }
        }
        catch (Exception ex)
        {
            // Errors while building the view are logged and not rethrown, and the finally block
            // still clears the flag.
            _logger.LogError(ex, "{Message}", ex.Message);
        }
        finally
        {
            _isUpdating = false;
        }
    }

    private void CutterTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdating)
            return;

        try
        {
            switch (CutterTypeComboBox.SelectedIndex)
            {
                case 0: // MillingCutter
                    // Picking the type the cutter already has keeps the existing cutter and its
                    // settings. Only a real type change creates a default instance.
                    if (!(Cutter is MillingCutter))
                    {
                        // Assigning Cutter runs UpdateUI, which shows the editor panel for the new
                        // type.
                        Cutter = new MillingCutter();
                    }
                    break;
                case 1: // FreeformRemover
                    if (!(Cutter is FreeformRemover))
                    {
                        Cutter = new FreeformRemover();
                    }
                    break;
                case 2: // Null
                    Cutter = null;
                    break;
            }
            // Raised for every handled user pick, even when the cutter object did not change.
            OnCutterChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    private string GetResource(string key)
    {
        try
        {
            // FindResource throws when the key is missing, and a resource that is not a string
            // gives null. Either way the key itself is returned as the display text.
            return Application.Current.FindResource(key) as string ?? key;
        }
        catch
        {
            return key;
        }
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
