/*
 * Binds a FreeformHolder to a form made of name and note text boxes, a geometry editor, two
 * transformer editors and a polar-resolution control. The constructor wires each child control
 * with getter and setter delegates. Assigning a different holder raises PropertyChanged and
 * refreshes every control under the _isUpdating guard, so change callbacks fired by that refresh
 * write nothing back. User edits write into the holder and raise OnHolderChanged. Geometry edits
 * also call UpdateByGeom and ClearCache and re-read the abstract note; resolution edits call
 * ClearCache.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Hi.Geom;
using Hi.Mech.Topo;
using Hi.NcMech.Holders;
using HiNC_2025_win_desktop.Geom;
using HiNC_2025_win_desktop.Mech.Topo;

namespace HiNC_2025_win_desktop.Mech.ToolHouse
{
    /// <summary>
    /// FreeformHolderPanel 的邏輯互動
    /// </summary>
    public partial class FreeformHolderPanel : UserControl, INotifyPropertyChanged
    {
        private FreeformHolder? _freeformHolder;
        /// <summary>
        /// True only during UpdateUI or UpdateAbstractNote. Every write-back delegate and text
        /// handler checks it, so control updates made by code do not echo into the holder.
        /// </summary>
        private bool _isUpdating = false;

        /// <summary>
        /// 編輯中的 FreeformHolder 物件
        /// </summary>
        public FreeformHolder? FreeformHolder
        {
            get => _freeformHolder;
            set
            {
                // Compares references only, so assigning the same instance again neither notifies
                // nor refreshes.
                if (!ReferenceEquals(_freeformHolder, value))
                {
                    _freeformHolder = value;
                    OnPropertyChanged(nameof(FreeformHolder));
                    UpdateUI();
                }
            }
        }

        /// <summary>
        /// 屬性變更事件
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Holder 變更事件
        /// </summary>
        public event Action? OnHolderChanged;

        public FreeformHolderPanel()
        {
            InitializeComponent();
            // Runs after InitializeComponent so the named XAML child controls exist. Each is still
            // null-checked before wiring.
            InitializeComponents();
        }

        /// <summary>
        /// 初始化各個子面板
        /// </summary>
        private void InitializeComponents()
        {
            if (GeometryManagementPanel != null)
            {
                GeometryManagementPanel.GetterFunc = () =>
                {
                    return FreeformHolder?.Geom;
                };

                // Order matters: the geometry is assigned, the holder updates from it, cached data
                // is cleared, and the displayed abstract note is refreshed, all before listeners
                // are notified.
                GeometryManagementPanel.SetterFunc = async (geom) =>
                {
                    if (FreeformHolder != null && !_isUpdating)
                    {
                        FreeformHolder.Geom = geom;
                        FreeformHolder.UpdateByGeom();
                        FreeformHolder.ClearCache();
                        // Safe to call here because _isUpdating is false in this branch; the
                        // method raises the guard itself.
                        UpdateAbstractNote();
                        OnHolderChanged?.Invoke();
                    }
                    await Task.CompletedTask;
                };

                // The geometry was edited in place, so the same steps run minus the assignment.
                GeometryManagementPanel.UpdateByContentFunc = async () =>
                {
                    if (FreeformHolder != null && !_isUpdating)
                    {
                        FreeformHolder.UpdateByGeom();
                        FreeformHolder.ClearCache();
                        UpdateAbstractNote();
                        OnHolderChanged?.Invoke();
                    }
                    await Task.CompletedTask;
                };
            }

            if (GeomToSpindleTransformerControl != null)
            {
                GeomToSpindleTransformerControl.GetTransformerFunc = () =>
                {
                    return FreeformHolder?.GeomToSpindleTransformer;
                };

                // Unlike geometry and resolution edits, transformer changes do not clear the
                // holder's cache.
                GeomToSpindleTransformerControl.SetTransformerFunc = async (transformer) =>
                {
                    if (FreeformHolder != null && !_isUpdating)
                    {
                        FreeformHolder.GeomToSpindleTransformer = transformer;
                        OnHolderChanged?.Invoke();
                    }
                    await Task.CompletedTask;
                };

                GeomToSpindleTransformerControl.UpdateByTransformerFunc = async () =>
                {
                    if (FreeformHolder != null && !_isUpdating)
                    {
                        OnHolderChanged?.Invoke();
                    }
                    await Task.CompletedTask;
                };
            }

            if (GeomToCutterTransformerControl != null)
            {
                GeomToCutterTransformerControl.GetTransformerFunc = () =>
                {
                    return FreeformHolder?.GeomToCutterTransformer;
                };

                GeomToCutterTransformerControl.SetTransformerFunc = async (transformer) =>
                {
                    if (FreeformHolder != null && !_isUpdating)
                    {
                        FreeformHolder.GeomToCutterTransformer = transformer;
                        OnHolderChanged?.Invoke();
                    }
                    await Task.CompletedTask;
                };

                GeomToCutterTransformerControl.UpdateByTransformerFunc = async () =>
                {
                    if (FreeformHolder != null && !_isUpdating)
                    {
                        OnHolderChanged?.Invoke();
                    }
                    await Task.CompletedTask;
                };
            }

            if (PolarResolution2dControl != null)
            {
                PolarResolution2dControl.GetterFunc = () =>
                {
                    return FreeformHolder?.PolarResolution2d;
                };

                // A synchronous setter, unlike the async delegates of the other controls.
                PolarResolution2dControl.SetterFunc = (value) =>
                {
                    if (FreeformHolder != null && !_isUpdating)
                    {
                        FreeformHolder.PolarResolution2d = value;
                        FreeformHolder.ClearCache();
                        OnHolderChanged?.Invoke();
                    }
                };

                // Raised when the resolution model changes in place rather than being replaced, so
                // only the cache is cleared.
                PolarResolution2dControl.OnModelChanged += () =>
                {
                    if (!_isUpdating && FreeformHolder != null)
                    {
                        FreeformHolder.ClearCache();
                        OnHolderChanged?.Invoke();
                    }
                };
            }
        }

        /// <summary>
        /// 更新介面顯示
        /// </summary>
        private void UpdateUI()
        {
            if (_isUpdating) return;

            try
            {
                _isUpdating = true;

                if (FreeformHolder != null)
                {
                    // Basic Properties
                    NameTextBox.Text = FreeformHolder.Name ?? "";
                    // Writing Text raises TextChanged; the guard makes the Name and Note handlers
                    // return without touching the holder.
                    AbstractNoteTextBox.Text = FreeformHolder.AbstractNote ?? "";
                    NoteTextBox.Text = FreeformHolder.Note ?? "";

                    // Geometry Management
                    if (GeometryManagementPanel != null)
                    {
                        // The child refreshes run while the guard is up, so setter calls they
                        // trigger are ignored.
                        GeometryManagementPanel.UpdateUI();
                    }

                    // Transformer Controls
                    if (GeomToSpindleTransformerControl != null)
                    {
                        GeomToSpindleTransformerControl.UpdateUI();
                    }

                    if (GeomToCutterTransformerControl != null)
                    {
                        GeomToCutterTransformerControl.UpdateUI();
                    }

                    // Polar Resolution
                    if (PolarResolution2dControl != null)
                    {
                        PolarResolution2dControl.UpdateUI();
                    }
                }
                else
                {
                    // With no holder, only the three text boxes are cleared. The child controls
                    // keep their last display.
                    NameTextBox.Text = "";
                    AbstractNoteTextBox.Text = "";
                    NoteTextBox.Text = "";
                }
            }
            finally
            {
                // No catch here: exceptions propagate to the caller, but the guard is still
                // cleared.
                _isUpdating = false;
            }
        }

        /// <summary>
        /// 更新摘要註解
        /// </summary>
        private void UpdateAbstractNote()
        {
            // Skipped during a full refresh, which already writes this box, and when no holder is
            // attached.
            if (_isUpdating || FreeformHolder == null) return;

            try
            {
                _isUpdating = true;
                // The write happens under the guard, so change handlers it triggers see a refresh
                // in progress.
                AbstractNoteTextBox.Text = FreeformHolder.AbstractNote ?? "";
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Name 欄位變更
        /// </summary>
        private void NameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating || FreeformHolder == null) return;

            // Runs on every keystroke, so listeners are notified once per character typed.
            FreeformHolder.Name = NameTextBox.Text;
            OnHolderChanged?.Invoke();
        }

        /// <summary>
        /// Note 欄位變更
        /// </summary>
        private void NoteTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating || FreeformHolder == null) return;

            FreeformHolder.Note = NoteTextBox.Text;
            OnHolderChanged?.Invoke();
        }

        /// <summary>
        /// 觸發屬性變更事件
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Raised only from the FreeformHolder setter, and only when the instance actually
            // changes.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
