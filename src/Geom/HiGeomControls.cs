/*
 * Three WPF user controls that edit geometry objects fetched through a getter delegate and report
 * each edit by awaiting an async callback. Each control calls the getter again on every access
 * rather than caching the object, writes changes straight into that object, then awaits
 * UpdateByContentFunc. A per-control _isUpdating flag stops change handlers from firing while the
 * UI is being refilled from the model. Box3dControl coordinates four child vector editors (min,
 * max, dimension, center) under three edit modes, keeping scratch dimension and center values so
 * the fields being edited in a mode aren't recomputed from the box. CylindroidControl mirrors a
 * list of z/r pairs into a data grid, and ExtendedCylinderControl edits one length through a text
 * box.
 */
using Hi.Geom;
using Hi.WpfPlus;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace HiNC_2025_win_desktop.Geom;

public partial class Box3dControl : UserControl
{
    /// <summary>
    /// Values are cast to and from EditModeComboBox.SelectedIndex, so member order must match the
    /// order of the combo box items.
    /// </summary>
    public enum EditMode
    {
        MinMax,
        MinDimension,
        CenterDimension
    }


    /// <summary>
    /// True while UpdateUI is pushing values into the child editors; UpdateEditableState and the
    /// combo handler return early while it is set.
    /// </summary>
    private bool _isUpdating;
    /// <summary>
    /// Set right after InitializeComponent; before that, the IsInfoMode and CurrentEditMode setters
    /// only store the value because the named child controls may not exist yet.
    /// </summary>
    private bool _isInitialized;
    private Func<Box3d?>? _getterFunc;
    private Func<Task>? _updateByContentFunc;

    private bool _isInfoMode = false;
    private EditMode _editMode = EditMode.MinMax;

    /// <summary>
    /// Scratch values shown by DimControl and CenterControl in the modes where they are inputs, so
    /// a typed dimension or center survives refreshes instead of being recomputed from Min/Max;
    /// both stay null until a box is first available.
    /// </summary>
    private Vec3d? _tempDimension;
    private Vec3d? _tempCenter;


    /// <summary>
    /// Assigning a getter refreshes at once, though UpdateUI does nothing until the control is
    /// initialized and the getter yields a box.
    /// </summary>
    public Func<Box3d?>? GetterFunc
    {
        get => _getterFunc;
        set
        {
            _getterFunc = value;
            UpdateUI();
        }
    }

    public Func<Task>? UpdateByContentFunc
    {
        get => _updateByContentFunc;
        set
        {
            _updateByContentFunc = value;
        }
    }


    public string ControlId { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Each read calls the delegate again, so writes such as Box3d.Max.X = … reach the model only
    /// if the delegate keeps returning the same object.
    /// </summary>
    private Box3d? Box3d => _getterFunc?.Invoke();

    /// <summary>
    /// Resolved when the control is constructed, so App.ServiceProvider must already be built;
    /// GetRequiredService throws if no logger is registered.
    /// </summary>
    private readonly ILogger<Box3dControl> _logger = App.ServiceProvider.GetRequiredService<ILogger<Box3dControl>>();

    public bool IsInfoMode
    {
        get => _isInfoMode;
        set
        {
            _isInfoMode = value;
            if (_isInitialized)
            {
                UpdateModeControlsVisibility();
                UpdateEditableState();
                UpdateUI();
            }
        }
    }

    /// <summary>
    /// Setting the same mode still refreshes the temps, combo box, editable state and UI; only the
    /// log line depends on an actual change.
    /// </summary>
    public EditMode CurrentEditMode
    {
        get => _editMode;
        set
        {
            var oldMode = _editMode;
            _editMode = value;
            if (_isInitialized)
            {
                if (Box3d != null)
                {
                    UpdateTempVariables();
                }
                UpdateEditModeComboBox();
                UpdateEditableState();
                UpdateUI();

                if (oldMode != value)
                {
                    _logger.LogInformation($"Edit mode changed from {oldMode} to {value}");
                }
            }
        }
    }

    public Box3dControl()
    {
        InitializeComponent();
        // Set before ConfigureControls so that the refresh calls made while configuring are not
        // skipped.
        _isInitialized = true;
        ConfigureControls();

        if (EditModeComboBox != null)
        {
            // Attached only after ConfigureControls has set the initial SelectedIndex, so that
            // assignment does not loop back into the CurrentEditMode setter.
            EditModeComboBox.SelectionChanged += EditModeComboBox_SelectionChanged;
        }
    }

    private void UpdateTempVariables()
    {
        // Math.Abs keeps the dimension positive even if Min exceeds Max on an axis; for Min
        // (0,0,0) and Max (10,4,2) the dimension is (10,4,2).
        if (Box3d is not { } box) return;

        // 计算当前包围盒的值，作为临时变量的初始值
        var currentDimension = new Vec3d(
            Math.Abs(box.Max.X - box.Min.X),
            Math.Abs(box.Max.Y - box.Min.Y),
            Math.Abs(box.Max.Z - box.Min.Z)
        );
        // The midpoint of each axis; the example above gives a center of (5,2,1).
        var currentCenter = new Vec3d(
            (box.Max.X + box.Min.X) * 0.5,
            (box.Max.Y + box.Min.Y) * 0.5,
            (box.Max.Z + box.Min.Z) * 0.5
        );

        switch (CurrentEditMode)
        {
            // In MinMax both temps always follow the box, since Min and Max are the inputs.
            case EditMode.MinMax:
                // MinMax模式：更新两个临时变量为当前包围盒的值
                _tempDimension = currentDimension;
                _tempCenter = currentCenter;
                break;

            // Dimension is an input here and is kept once set, while the center is derived and
            // always recomputed.
            case EditMode.MinDimension:
                // MinDimension模式：如果尺寸临时变量未初始化，则初始化为当前尺寸
                if (_tempDimension == null)
                {
                    _tempDimension = currentDimension;
                }
                // 同时确保中心临时变量也有值
                _tempCenter = currentCenter;
                break;

            // Both temps are inputs here and are kept once set; they are only seeded from the box
            // when still null.
            case EditMode.CenterDimension:
                // CenterDimension模式：如果两个临时变量都未初始化，则都初始化为当前值
                if (_tempDimension == null)
                {
                    _tempDimension = currentDimension;
                }
                if (_tempCenter == null)
                {
                    _tempCenter = currentCenter;
                }
                break;
        }
    }

    private void ConfigureControls()
    {
        if (EditModeComboBox != null)
        {
            EditModeComboBox.SelectedIndex = (int)CurrentEditMode;
        }

        if (MinControl != null)
        {
            // The lambdas go back through Box3d on each call, so the children always read the
            // current box rather than one captured now.
            MinControl.GetterFunc = () => Box3d?.Min;
            MinControl.UpdateByContentFunc = async () => await HandleMinUpdated();
        }

        if (MaxControl != null)
        {
            MaxControl.GetterFunc = () => Box3d?.Max;
            MaxControl.UpdateByContentFunc = async () => await HandleMaxUpdated();
        }

        if (DimControl != null)
        {
            // In the two dimension-driven modes this returns the _tempDimension object itself, not
            // a copy, so HandleDimensionUpdated reads back whatever that object holds; in MinMax a
            // fresh vector is derived from the box.
            DimControl.GetterFunc = () =>
            {
                if (Box3d == null) return null;

                // 尺寸控件使用临时变量
                if ((CurrentEditMode == EditMode.MinDimension || CurrentEditMode == EditMode.CenterDimension)
                    && _tempDimension != null)
                {
                    return _tempDimension;
                }

                return new Vec3d(
                    Math.Abs(Box3d.Max.X - Box3d.Min.X),
                    Math.Abs(Box3d.Max.Y - Box3d.Min.Y),
                    Math.Abs(Box3d.Max.Z - Box3d.Min.Z)
                );
            };
            DimControl.UpdateByContentFunc = async () => await HandleDimensionUpdated();
        }

        if (CenterControl != null)
        {
            // Only CenterDimension uses the stored center; the other modes copy Box3d.Center into
            // a new vector.
            CenterControl.GetterFunc = () =>
            {
                if (Box3d == null) return null;

                // 中心控件使用临时变量
                if (CurrentEditMode == EditMode.CenterDimension && _tempCenter != null)
                {
                    return _tempCenter;
                }

                return new Vec3d(
                    Box3d.Center.X,
                    Box3d.Center.Y,
                    Box3d.Center.Z
                );
            };
            CenterControl.UpdateByContentFunc = async () => await HandleCenterUpdated();
        }

        // Seeds the temps if a getter was already supplied before configuration.
        if (Box3d != null)
        {
            UpdateTempVariables();
        }
        UpdateModeControlsVisibility();
        UpdateEditableState();
    }

    private void UpdateModeControlsVisibility()
    {
        if (EditModeComboBox != null)
        {
            EditModeComboBox.Visibility = _isInfoMode ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void UpdateEditModeComboBox()
    {
        if (EditModeComboBox != null)
        {
            // Unhooked while setting the index so the programmatic change does not re-enter the
            // CurrentEditMode setter.
            EditModeComboBox.SelectionChanged -= EditModeComboBox_SelectionChanged;
            EditModeComboBox.SelectedIndex = (int)CurrentEditMode;
            EditModeComboBox.SelectionChanged += EditModeComboBox_SelectionChanged;
        }
    }

    /// <summary>
    /// In each mode the two input editors are writable unless in info mode, and the two derived
    /// editors are always read-only.
    /// </summary>
    private void UpdateEditableState()
    {
        if (_isUpdating) return;

        // 信息模式下隐藏编辑相关控件
        EditModePanel.Visibility = IsInfoMode ? Visibility.Collapsed : Visibility.Visible;

        switch (_editMode)
        {
            case EditMode.MinMax:
                MinControl.IsReadOnly = IsInfoMode;
                MaxControl.IsReadOnly = IsInfoMode;
                DimControl.IsReadOnly = true;
                CenterControl.IsReadOnly = true;
                break;

            case EditMode.MinDimension:
                MinControl.IsReadOnly = IsInfoMode;
                MaxControl.IsReadOnly = true;
                DimControl.IsReadOnly = IsInfoMode;
                CenterControl.IsReadOnly = true;
                break;

            case EditMode.CenterDimension:
                MinControl.IsReadOnly = true;
                MaxControl.IsReadOnly = true;
                DimControl.IsReadOnly = IsInfoMode;
                CenterControl.IsReadOnly = IsInfoMode;
                break;
        }
    }

    public void UpdateUI()
    {
        // The _isUpdating check blocks re-entry if a child refresh ends up calling back into this
        // control.
        if (_isUpdating || Box3d == null || !_isInitialized) return;

        try
        {
            _isUpdating = true;

            UpdateTempVariables();

            // The current mode's input editors are refreshed first, then a second pass refreshes
            // the editors whose values derive from them.
            switch (CurrentEditMode)
            {
                case EditMode.MinMax:
                    MinControl?.UpdateUI();
                    MaxControl?.UpdateUI();
                    break;
                case EditMode.MinDimension:
                    MinControl?.UpdateUI();
                    DimControl?.UpdateUI();
                    break;
                case EditMode.CenterDimension:
                    CenterControl?.UpdateUI();
                    DimControl?.UpdateUI();
                    break;
            }

            switch (CurrentEditMode)
            {
                case EditMode.MinMax:
                    DimControl?.UpdateUI();
                    CenterControl?.UpdateUI();
                    break;
                case EditMode.MinDimension:
                    MaxControl?.UpdateUI();
                    CenterControl?.UpdateUI();
                    break;
                case EditMode.CenterDimension:
                    MinControl?.UpdateUI();
                    MaxControl?.UpdateUI();
                    break;
            }
        }
        finally
        {
            // Cleared in finally so that an exception from a child refresh does not leave the
            // control permanently ignoring updates.
            _isUpdating = false;
        }
    }

    private void EditModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdating || !_isInitialized) return;
        CurrentEditMode = (EditMode)EditModeComboBox.SelectedIndex;
    }

    private async Task HandleMinUpdated()
    {
        if (_updateByContentFunc == null || Box3d == null || !_isInitialized) return;

        // In MinDimension the size is held fixed while Min moves: with dimension (10,4,2), moving
        // Min to (1,1,1) sets Max to (11,5,3).
        if (CurrentEditMode == EditMode.MinDimension && _tempDimension != null)
        {
            Box3d.Max.X = Box3d.Min.X + _tempDimension.X;
            Box3d.Max.Y = Box3d.Min.Y + _tempDimension.Y;
            Box3d.Max.Z = Box3d.Min.Z + _tempDimension.Z;
        }
        UpdateTempVariables();
        UpdateUI();

        // The owner is notified only after the box and every child editor reflect the change.
        await _updateByContentFunc();
    }

    private async Task HandleMaxUpdated()
    {
        // Max is writable only in MinMax mode, where no other field depends on it, so this just
        // refreshes and notifies.
        if (_updateByContentFunc == null || Box3d == null || !_isInitialized) return;

        UpdateTempVariables();
        UpdateUI();

        await _updateByContentFunc();
    }

    private async Task HandleDimensionUpdated()
    {
        // If the dimension getter yields null, nothing is applied, refreshed or notified.
        if (_updateByContentFunc == null || Box3d == null || !_isInitialized) return;

        var newDimension = DimControl.GetterFunc?.Invoke();
        if (newDimension != null)
        {
            // A copy is stored, so _tempDimension no longer shares an object with the value read
            // back.
            _tempDimension = new Vec3d(newDimension.X, newDimension.Y, newDimension.Z);

            // 只在必要时更新Box3d的Min/Max
            if (CurrentEditMode == EditMode.MinDimension)
            {
                // MinDimension模式：更新Max = Min + Dimension
                Box3d.Max.X = Box3d.Min.X + _tempDimension.X;
                Box3d.Max.Y = Box3d.Min.Y + _tempDimension.Y;
                Box3d.Max.Z = Box3d.Min.Z + _tempDimension.Z;
            }
            else if (CurrentEditMode == EditMode.CenterDimension && _tempCenter != null)
            {
                // CenterDimension模式：更新Min/Max = Center ± Dimension/2
                var halfX = _tempDimension.X * 0.5;
                var halfY = _tempDimension.Y * 0.5;
                var halfZ = _tempDimension.Z * 0.5;

                Box3d.Min.X = _tempCenter.X - halfX;
                Box3d.Min.Y = _tempCenter.Y - halfY;
                Box3d.Min.Z = _tempCenter.Z - halfZ;

                Box3d.Max.X = _tempCenter.X + halfX;
                Box3d.Max.Y = _tempCenter.Y + halfY;
                Box3d.Max.Z = _tempCenter.Z + halfZ;
            }
            // MinMax模式：不更新Min/Max，保持当前的Min/Max不变

            UpdateTempVariables();
            UpdateUI();

            await _updateByContentFunc();
        }
    }

    private async Task HandleCenterUpdated()
    {
        // The new center is applied only in CenterDimension; in the other modes this still
        // refreshes and notifies.
        if (_updateByContentFunc == null || Box3d == null || !_isInitialized) return;

        var newCenter = CenterControl.GetterFunc?.Invoke();
        if (newCenter != null && CurrentEditMode == EditMode.CenterDimension)
        {
            _tempCenter = new Vec3d(newCenter.X, newCenter.Y, newCenter.Z);

            // Without a stored dimension the new center is kept but the box is left unchanged.
            if (_tempDimension != null)
            {
                var halfX = _tempDimension.X * 0.5;
                var halfY = _tempDimension.Y * 0.5;
                var halfZ = _tempDimension.Z * 0.5;

                Box3d.Min.X = _tempCenter.X - halfX;
                Box3d.Min.Y = _tempCenter.Y - halfY;
                Box3d.Min.Z = _tempCenter.Z - halfZ;

                Box3d.Max.X = _tempCenter.X + halfX;
                Box3d.Max.Y = _tempCenter.Y + halfY;
                Box3d.Max.Z = _tempCenter.Z + halfZ;
            }
        }

        UpdateTempVariables();
        UpdateUI();

        await _updateByContentFunc();
    }
}

public partial class CylindroidControl : UserControl
{
    private bool _isUpdating;
    private Func<Cylindroid?>? _getterFunc;
    private Func<Task>? _updateByContentFunc;

    public Func<Cylindroid?>? GetterFunc
    {
        get => _getterFunc;
        set
        {
            _getterFunc = value;
            UpdateUI();
        }
    }

    public Func<Task>? UpdateByContentFunc
    {
        get => _updateByContentFunc;
        set
        {
            _updateByContentFunc = value;
        }
    }

    private Cylindroid? Cylindroid => _getterFunc?.Invoke();

    public string ControlId { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Holds the same PairZr instances as Cylindroid.PairZrs, so grid edits to a pair change the
    /// model directly, while adding or removing a pair must touch both lists.
    /// </summary>
    private ObservableCollection<PairZr> _pairsObservable = new();

    public CylindroidControl()
    {
        InitializeComponent();
        PairsDataGrid.ItemsSource = _pairsObservable;

        // WPF raises SourceUpdated only for bindings that set NotifyOnSourceUpdated, after the
        // grid has written a cell value into its PairZr.
        System.Windows.Data.Binding.AddSourceUpdatedHandler(PairsDataGrid, PairsDataGrid_SourceUpdated);
    }

    private async void PairsDataGrid_SourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
    {
        // Skipped during UpdateUI so that refilling the collection does not notify the owner.
        if (_isUpdating || Cylindroid == null || _updateByContentFunc == null) return;
        await _updateByContentFunc();
    }

    public void UpdateUI()
    {
        if (_isUpdating || Cylindroid == null) return;

        try
        {
            _isUpdating = true;

            // Rebuilt from the model on each refresh; a null PairZrs list leaves the grid empty.
            _pairsObservable.Clear();
            if (Cylindroid.PairZrs != null)
            {
                foreach (var pair in Cylindroid.PairZrs)
                {
                    _pairsObservable.Add(pair);
                }
            }
        }
        finally
        {
            _isUpdating = false;
        }
    }

    private async void AddPoint_Click(object sender, RoutedEventArgs e)
    {
        if (Cylindroid == null || _updateByContentFunc == null) return;

        // The default (0,1) is used only for an empty list; otherwise the new pair sits 10 beyond
        // the last z with the same radius, so a last pair (20,3) yields (30,3).
        var newPair = new PairZr(0, 1);

        if (Cylindroid.PairZrs.Count > 0)
        {
            var last = Cylindroid.PairZrs[^1];
            newPair = new PairZr(last.Z + 10, last.R);
        }

        Cylindroid.PairZrs.Add(newPair);
        _pairsObservable.Add(newPair);

        await _updateByContentFunc();
    }

    private async void RemovePoint_Click(object sender, RoutedEventArgs e)
    {
        if (Cylindroid == null || _updateByContentFunc == null) return;

        // Each row's remove button has that row's PairZr as its DataContext.
        if (sender is Button button && button.DataContext is PairZr pair)
        {
            // Removal of the final pair is refused with a warning, so this path always leaves at
            // least one pair.
            if (Cylindroid.PairZrs.Count <= 1)
            {
                MessageBox.Show((string)FindResource("Cylindroid_LastPointWarning"), (string)FindResource("Cylindroid_LastPointWarning_Title"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Cylindroid.PairZrs.Remove(pair);
            _pairsObservable.Remove(pair);

            await _updateByContentFunc();
        }
    }

    private async void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        if (Cylindroid == null || _updateByContentFunc == null) return;

        var result = MessageBox.Show((string)FindResource("Cylindroid_ClearConfirm"), (string)FindResource("Cylindroid_ClearConfirm_Title"),
            MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            // After confirmation the list is reset to a single (0,1) pair, the same default
            // AddPoint uses on an empty list.
            Cylindroid.PairZrs.Clear();
            var defaultPair = new PairZr(0, 1);
            Cylindroid.PairZrs.Add(defaultPair);
            _pairsObservable.Clear();
            _pairsObservable.Add(defaultPair);

            await _updateByContentFunc();
        }
    }
}

public partial class ExtendedCylinderControl : UserControl
{
    private bool _isUpdating;
    private Func<ExtendedCylinder?>? _getterFunc;
    private Func<Task>? _updateByContentFunc;
    private readonly ILogger<ExtendedCylinderControl> _logger = App.ServiceProvider.GetRequiredService<ILogger<ExtendedCylinderControl>>();

    public Func<ExtendedCylinder?>? GetterFunc
    {
        get => _getterFunc;
        set
        {
            _getterFunc = value;
            UpdateUI();
        }
    }

    public Func<Task>? UpdateByContentFunc
    {
        get => _updateByContentFunc;
        set
        {
            _updateByContentFunc = value;
        }
    }

    private ExtendedCylinder? ExtendedCylinder => _getterFunc?.Invoke();

    public string ControlId { get; set; } = Guid.NewGuid().ToString();

    public ExtendedCylinderControl()
    {
        InitializeComponent();
    }

    public void UpdateUI()
    {
        // Errors while reading or formatting the length are logged, not rethrown.
        if (_isUpdating || ExtendedCylinder == null) return;

        try
        {
            // Setting the text raises TextChanged, and this flag makes that handler ignore the
            // programmatic write.
            _isUpdating = true;
            FullLengthTextBox.Text = ExtendedCylinder.FullLength.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
        finally
        {
            _isUpdating = false;
        }
    }

    private async void FullLengthTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || ExtendedCylinder == null || _updateByContentFunc == null) return;

        try
        {
            // Each keystroke that parses as a double under the current culture is applied and
            // reported at once; text that fails to parse, such as an empty box or a lone minus
            // sign, is ignored and the model keeps its last length.
            if (double.TryParse(FullLengthTextBox.Text, out double newLength))
            {
                ExtendedCylinder.FullLength = newLength;
                await _updateByContentFunc();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }
}
