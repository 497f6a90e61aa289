/*
 * Displays the NC environment's ISO coordinate table in a data grid and writes edits back to it.
 * The constructor binds an observable collection to the grid. Each time the panel loads, and
 * whenever the project service reports a new project, the collection is rebuilt from the table.
 * Each row object writes its full X/Y/Z vector back under its key whenever an axis changes.
 * Selecting a row passes its key to the canvas displayee, and two row buttons overwrite a row with
 * the machine position at program zero or with the zero vector.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.MachiningProcs;
using Hi.Numerical;
using HiNC_2025_win_desktop.Disp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace HiNC_2025_win_desktop.Numerical.Controller
{
    /// <summary>
    /// ISO座標テーブルパネル
    /// ControllerWindowのRightPanelに表示される、HardNcEnv.IsoCoordinateTableのデータグリッド
    /// </summary>
    public partial class IsoCoordinateTablePanel : UserControl
    {
        /// <summary>
        /// Resolved during field initialization, before the constructor body runs, so
        /// App.ServiceProvider must already be built when the panel is created; rows also log
        /// through this instance.
        /// </summary>
        private readonly ILogger<IsoCoordinateTablePanel> _logger = App.ServiceProvider.GetRequiredService<ILogger<IsoCoordinateTablePanel>>();
        private LocalProjectService MachiningProjectService { get; }

        /// <summary>
        /// マーシニングプロジェクト（サービスから取得）
        /// </summary>
        public MachiningProject? MachiningProject
        {
            get => MachiningProjectService?.MachiningProject;
        }

        /// <summary>
        /// HardNcEnv（プロジェクトから取得）
        /// </summary>
        private HardNcEnv? NcEnv
        {
            get => MachiningProject?.NcEnv;
        }

        private ControllerWindow? ParentControllerWindow
        {
            // Null while the panel is not hosted in a ControllerWindow, which makes the displayee
            // lookup below null as well, so selection is not forwarded.
            get => Window.GetWindow(this) as ControllerWindow;
        }

        private IsoCoordinateEntryDisplayee? IsoCoordinateEntryDisplayee
        {
            // Null if any link in the chain is missing or the canvas displayee is not a
            // MachiningProjectDisplayee.
            get => (ParentControllerWindow?.MainCanvas?.DispEngine?.Displayee as MachiningProjectDisplayee)?.IsoCoordinateEntryDisplayee;
        }

        /// <summary>
        /// 座標テーブルのエントリを表すクラス（編集対応）
        /// </summary>
        public class CoordinateEntry : INotifyPropertyChanged
        {
            /// <summary>
            /// Key into IsoCoordinateTable. SyncToNcEnv writes under this key, so it must be set
            /// before X, Y or Z changes; the object initializer in LoadCoordinateTable assigns it
            /// first.
            /// </summary>
            public string? Index { get; set; }

            private double _x;
            private double _y;
            private double _z;
            private IsoCoordinateTablePanel? _parentPanel;

            public CoordinateEntry(IsoCoordinateTablePanel parentPanel)
            {
                _parentPanel = parentPanel;
            }

            public double X
            {
                get => _x;
                set
                {
                    // Equal values skip both the notification and the write-back, so a new row
                    // whose X stays 0.0 writes nothing for that axis.
                    if (_x != value)
                    {
                        _x = value;
                        OnPropertyChanged();
                        SyncToNcEnv();
                    }
                }
            }

            public double Y
            {
                get => _y;
                set
                {
                    if (_y != value)
                    {
                        _y = value;
                        OnPropertyChanged();
                        SyncToNcEnv();
                    }
                }
            }

            public double Z
            {
                get => _z;
                set
                {
                    if (_z != value)
                    {
                        _z = value;
                        OnPropertyChanged();
                        SyncToNcEnv();
                    }
                }
            }

            /// <summary>
            /// HardNcEnvのIsoCoordinateTableに同期
            /// </summary>
            private void SyncToNcEnv()
            {
                try
                {
                    var ncEnv = _parentPanel?.NcEnv;
                    if (ncEnv?.IsoCoordinateTable != null)
                    {
                        // The vector is built from all three fields, so editing one axis rewrites
                        // the whole entry using the current values of the other two.
                        var vec3d = new Hi.Geom.Vec3d(_x, _y, _z);
                        var index = Index!;
                        ncEnv.IsoCoordinateTable[index] = vec3d;
                    }
                }
                catch (System.Exception ex)
                {
                    // Failures are only logged, so the row keeps its new value even when the table
                    // was not updated.
                    _parentPanel?._logger.LogError(ex, "{Message}", ex.Message);
                }
            }

            /// <summary>
            /// CallerMemberName supplies "X", "Y" or "Z" when called from a setter, so the grid
            /// refreshes only that column.
            /// </summary>
            protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// Holds one row per table key. This same instance is the grid's ItemsSource, so Clear and
        /// Add update the grid directly.
        /// </summary>
        private ObservableCollection<CoordinateEntry> _coordinateEntries;

        /// <summary>
        /// Kept as a key rather than a row because rows are recreated on every reload; it is used
        /// to reselect the same key afterwards.
        /// </summary>
        private string? _selectedCoordinateId;

        public IsoCoordinateTablePanel()
        {
            MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();

            InitializeComponent();
            _coordinateEntries = new ObservableCollection<CoordinateEntry>();
            CoordinateTableDataGrid.ItemsSource = _coordinateEntries;
            // Loaded and Unloaded can fire more than once in a panel's lifetime, so subscribing
            // happens there and not in the constructor.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps exactly one subscription when Loaded fires again.
            MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
            MachiningProjectService.MachiningProjectChanged += OnServiceProjectChanged;

            // 初期表示時に座標テーブルを読み込む
            OnServiceProjectChanged(MachiningProject, MachiningProjectService?.MachiningProjectPath);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Stops reloads while the panel is not shown and drops the service's event reference
            // to it.
            MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
        }

        private void OnServiceProjectChanged(MachiningProject? project, string? path)
        {
            // The arguments are ignored; the table is re-read from the service's current project.
            LoadCoordinateTable();
        }

        /// <summary>
        /// 座標テーブルを読み込んでデータグリッドに表示
        /// </summary>
        private void LoadCoordinateTable()
        {
            try
            {
                // Clearing comes first so a project without a table leaves an empty grid. The
                // cleared selection raises SelectionChanged with no row, which leaves the saved
                // key intact.
                _coordinateEntries.Clear();

                // IsoCoordinateTableが存在するかチェック
                var ncEnv = NcEnv;
                if (ncEnv?.IsoCoordinateTable == null)
                {
                    return;
                }

                // IsoCoordinateTableのエントリをデータグリッド用のコレクションに追加
                foreach (var kvp in ncEnv.IsoCoordinateTable)
                {
                    // The initializer runs the X/Y/Z setters. For a stored (1,2,3) they write
                    // (1,0,0), then (1,2,0), then (1,2,3) back under the same key, ending on the
                    // original value.
                    _coordinateEntries.Add(new CoordinateEntry(this)
                    {
                        Index = kvp.Key,
                        X = kvp.Value.X,
                        Y = kvp.Value.Y,
                        Z = kvp.Value.Z
                    });
                }

                // 保存された選択状態を復元
                if (_selectedCoordinateId != null)
                {
                    // If the saved key is no longer present, nothing is selected but the key stays
                    // saved for a later reload.
                    foreach (var entry in _coordinateEntries)
                    {
                        if (entry.Index == _selectedCoordinateId)
                        {
                            // Setting SelectedItem raises SelectionChanged, which forwards the key
                            // to the displayee again.
                            CoordinateTableDataGrid.SelectedItem = entry;
                            break;
                        }
                    }

                }

            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        /// <summary>
        /// データグリッドの選択が変わったときの処理
        /// </summary>
        private void CoordinateTableDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // A null selection, such as during a reload, is ignored so the saved key is not
                // lost.
                if (CoordinateTableDataGrid.SelectedItem is CoordinateEntry entry)
                {
                    // 選択されたIDを保存
                    _selectedCoordinateId = entry.Index;

                    // IsoCoordinateEntryDisplayeeが存在する場合は、IsoCoordinateIdを更新
                    var isoEntryDisp = IsoCoordinateEntryDisplayee;
                    if (isoEntryDisp != null)
                    {
                        // Forwards the key so the canvas can follow the selected coordinate entry.
                        isoEntryDisp.IsoCoordinateId = _selectedCoordinateId;
                    }
                }

            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        /// <summary>
        /// 「プログラム０点に設定」ボタンのクリック処理
        /// </summary>
        private void SetToProgramZero_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button sits inside a grid row, so its DataContext is that row's entry.
                if (sender is FrameworkElement fe && fe.DataContext is CoordinateEntry entry)
                {
                    // When no equipment is available, or no position is returned, the row is left
                    // unchanged.
                    var programZeroPosition = MachiningProjectService?.MachiningEquipment?.GetMachinePositionAtProgramZero();

                    if (programZeroPosition != null)
                    {
                        // IsoCoordinateTableを更新
                        if (NcEnv?.IsoCoordinateTable != null)
                        {
                            var index = entry.Index ?? string.Empty;
                            // The table is written first, and the setters below then refresh the
                            // row. For a row at (5,0,0) and a program zero of (1,2,0), X rewrites
                            // (1,0,0), Y rewrites (1,2,0), and Z is unchanged, so no further write
                            // happens.
                            NcEnv.IsoCoordinateTable[index] = programZeroPosition;

                            // エントリの値も更新（UIに反映）
                            entry.X = programZeroPosition.X;
                            entry.Y = programZeroPosition.Y;
                            entry.Z = programZeroPosition.Z;

                        }
                    }
                }

            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        /// <summary>
        /// 「機械０点に設定」ボタンのクリック処理
        /// </summary>
        private void SetToMachineZero_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is FrameworkElement fe && fe.DataContext is CoordinateEntry entry)
                {
                    // IsoCoordinateTableを更新
                    if (NcEnv?.IsoCoordinateTable != null)
                    {
                        var index = entry.Index!;
                        // After this write, each setter below fires only for an axis that was
                        // non-zero, and each such setter writes a partly zeroed vector until all
                        // three axes are 0.
                        NcEnv.IsoCoordinateTable[index] = Hi.Geom.Vec3d.Zero;

                        // エントリの値も更新
                        entry.X = 0.0;
                        entry.Y = 0.0;
                        entry.Z = 0.0;

                    }
                }

            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }
    }
}
