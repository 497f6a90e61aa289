/*
 * Edits a TransformationGeom reached through GetterFunc: a combo box picks the geometry kind, the
 * editor for that kind is shown in GeometryContentControl, and TransformerSelectPanel edits the
 * transformer. GetterFunc is invoked on every access, so each step works on whatever object the
 * owner currently returns. Changes to kind, content or transformer reach the owner by awaiting
 * UpdateByContentFunc. While UpdateUI pushes values into the widgets, the _isUpdating flag makes
 * the selection and update handlers return early, so a refresh neither replaces the geometry nor
 * echoes an update back.
 */
using HiNC_2025_win_desktop.Mech.Topo;
using Hi.Geom;
using Hi.Mech.Topo;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace HiNC_2025_win_desktop.Geom
{
    public partial class TransformationGeomControl : UserControl
    {
        public string ControlId { get; set; } = Guid.NewGuid().ToString();

        private bool _isUpdating;

        private readonly Microsoft.Extensions.Logging.ILogger<TransformationGeomControl> _logger = App.ServiceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<TransformationGeomControl>>();
        /// <summary>
        /// Keys equal the type names, so UpdateUI can look up Geom.GetType().Name directly.
        /// </summary>
        private Dictionary<string, Type> _geometryTypes;

        /// <summary>
        /// Built once and reused; UpdateGeometryControl rebinds and shows whichever one matches the
        /// current geometry.
        /// </summary>
        private Box3dControl _box3dControl;
        private CylindroidControl _cylindroidControl;
        private StlFileControl _stlFileControl;

        public Func<TransformationGeom?>? GetterFunc { get; set; }
        public Func<Task>? UpdateByContentFunc { get; set; }

        private TransformationGeom? TransformationGeom => GetterFunc?.Invoke();

        public TransformationGeomControl()
        {
            InitializeComponent();

            _geometryTypes = new Dictionary<string, Type>
            {
                { "Box3d", typeof(Box3d) },
                { "Cylindroid", typeof(Cylindroid) },
                { "StlFile", typeof(StlFile) }
            };

            // 设置本地化名称
            foreach (var type in _geometryTypes.Keys)
            {
                var resourceKey = "GeometryType_" + type;
                // Each item pairs the dictionary key with the text of its GeometryType_ resource;
                // a type gets an item only when that resource yields a string.
                var resource = FindResource(resourceKey);

                if (resource?.ToString() is string localizedName)
                {
                    GeometryTypeComboBox.Items.Add(new KeyValuePair<string, string>(type, localizedName));
                }
            }

            // 默认选择第一个选项
            if (GeometryTypeComboBox.Items.Count > 0)
            {
                // GetterFunc is still unset during construction, so the SelectionChanged this
                // raises returns without creating any geometry.
                GeometryTypeComboBox.SelectedIndex = 0;
            }

            _box3dControl = new Box3dControl();
            _cylindroidControl = new CylindroidControl();
            _stlFileControl = new StlFileControl();

            // 变换器
            TransformerSelectPanel.GetTransformerFunc = () => TransformationGeom?.Transformer;
            // Transformer edits go through SetTransformer, which writes into the current
            // TransformationGeom and then notifies the owner.
            TransformerSelectPanel.SetTransformerFunc = SetTransformer;
            TransformerSelectPanel.UpdateByTransformerFunc = HandleTransformerUpdated;

            TransformerSelectPanel.AllowedTransformerTypes = new List<Type>
            {
                typeof(NoTransform),
                typeof(StaticTranslation),
                typeof(StaticFreeform),
                typeof(GeneralTransform)
            };

            TransformerSelectPanel.UpdateUI();
        }

        /// <summary>
        /// Does nothing when the getter yields no object; otherwise the forward through
        /// HandleTransformerUpdated stays silent while UpdateUI runs.
        /// </summary>
        private async Task SetTransformer(ITransformer transformer)
        {
            if (TransformationGeom != null)
            {
                TransformationGeom.Transformer = transformer;
                await HandleTransformerUpdated();
            }
        }

        public void UpdateUI()
        {
            if (_isUpdating || TransformationGeom == null) return;

            try
            {
                // With the flag set, the SelectionChanged raised by changing SelectedItem or
                // SelectedIndex below returns early, so showing the current kind never replaces
                // the geometry.
                _isUpdating = true;

                // 设置几何体类型
                var geomType = TransformationGeom.Geom?.GetType().Name;
                if (geomType != null && _geometryTypes.ContainsKey(geomType))
                {
                    var selectedItem = GeometryTypeComboBox.Items.Cast<KeyValuePair<string, string>>()
                        .FirstOrDefault(item => item.Key == geomType);

                    // KeyValuePair is a struct, so FirstOrDefault yields a pair with a null key
                    // when nothing matches; comparing against default detects that case.
                    if (!selectedItem.Equals(default(KeyValuePair<string, string>)))
                    {
                        GeometryTypeComboBox.SelectedItem = selectedItem;
                    }
                }
                else if (TransformationGeom.Geom == null)
                {
                    // 默认选择第一个选项并创建对应的几何体
                    GeometryTypeComboBox.SelectedIndex = 0;
                    // A missing geometry is created here directly, because the selection handler
                    // is blocked by the flag; unlike a user selection, this does not call
                    // UpdateByContentFunc.
                    var selectedType = _geometryTypes[((KeyValuePair<string, string>)GeometryTypeComboBox.SelectedItem).Key];
                    CreateGeometry(selectedType);
                }

                if (TransformerSelectPanel != null)
                {
                    // The lambda rereads TransformationGeom on each call, keeping the panel on the
                    // owner's current object.
                    TransformerSelectPanel.GetTransformerFunc = () => TransformationGeom.Transformer;
                    TransformerSelectPanel.UpdateUI();
                }

                // A geometry whose type name is not listed leaves the combo box unchanged and
                // falls through to here, where UpdateGeometryControl empties the content area.
                UpdateGeometryControl();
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

        private void UpdateGeometryControl()
        {
            try
            {
                if (TransformationGeom?.Geom == null) return;

                var geomType = TransformationGeom.Geom.GetType();

                // Matches the exact runtime type, so a subclass of a listed geometry gets no
                // editor and the content area is cleared.
                if (geomType == typeof(Box3d))
                {
                    // The getter rereads TransformationGeom on each call, so the editor follows
                    // later replacements, and its edits are reported through HandleContentUpdated.
                    _box3dControl.GetterFunc = () => TransformationGeom.Geom as Box3d;
                    _box3dControl.UpdateByContentFunc = HandleContentUpdated;
                    GeometryContentControl.Content = _box3dControl;
                    _box3dControl.UpdateUI();
                }
                else if (geomType == typeof(Cylindroid))
                {
                    _cylindroidControl.GetterFunc = () => TransformationGeom.Geom as Cylindroid;
                    _cylindroidControl.UpdateByContentFunc = HandleContentUpdated;
                    GeometryContentControl.Content = _cylindroidControl;
                    _cylindroidControl.UpdateUI();
                }
                else if (geomType == typeof(StlFile))
                {
                    _stlFileControl.GetterFunc = () => TransformationGeom.Geom as StlFile;
                    _stlFileControl.UpdateByContentFunc = HandleContentUpdated;
                    GeometryContentControl.Content = _stlFileControl;
                    _stlFileControl.UpdateUI();
                }
                else
                {
                    GeometryContentControl.Content = null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        private async void GeometryTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdating || TransformationGeom == null || GeometryTypeComboBox.SelectedItem == null)
                return;

            try
            {
                // A user selection replaces Geom with a new default-constructed instance of the
                // chosen kind, discarding the old geometry's values, then shows its editor and
                // notifies the owner.
                var selectedItem = (KeyValuePair<string, string>)GeometryTypeComboBox.SelectedItem;
                if (_geometryTypes.TryGetValue(selectedItem.Key, out var newType))
                {
                    CreateGeometry(newType);
                    UpdateGeometryControl();
                    if (UpdateByContentFunc != null) await UpdateByContentFunc();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        private void CreateGeometry(Type geometryType)
        {
            // Types other than the three handled ones leave Geom unchanged.
            if (TransformationGeom == null) return;

            if (geometryType == typeof(Box3d))
            {
                TransformationGeom.Geom = new Box3d();
            }
            else if (geometryType == typeof(Cylindroid))
            {
                TransformationGeom.Geom = new Cylindroid();
            }
            else if (geometryType == typeof(StlFile))
            {
                TransformationGeom.Geom = new StlFile();
            }
        }

        private async Task HandleTransformerUpdated()
        {
            // Shared by SetTransformer and the transformer panel's update callback; both end in
            // the owner's UpdateByContentFunc.
            if (_isUpdating || TransformationGeom == null || UpdateByContentFunc == null) return;
            await UpdateByContentFunc.Invoke();
        }

        private async Task HandleContentUpdated()
        {
            // Unlike HandleTransformerUpdated, there is no TransformationGeom check, because this
            // is only wired to editors shown for an existing geometry.
            if (_isUpdating || UpdateByContentFunc == null) return;
            await UpdateByContentFunc.Invoke();
        }
    }
}
