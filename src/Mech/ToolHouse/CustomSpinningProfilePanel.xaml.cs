/*
 * Lets the user view and replace the geometry of a custom spinning profile through an embedded
 * geometry panel. The panel reads the profile's Geom through GetterFunc and writes it back through
 * SetterFunc, and each user edit raises OnProfileChanged. Assigning CustomSpinningProfile
 * refreshes the panel at once. The _isUpdating flag makes any callback fired during that refresh
 * do nothing, so loading a profile is never reported as an edit.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Hi.NcMech;
using Hi.HiNcKits;
using Hi.Geom;
using HiNC_2025_win_desktop.Geom;

namespace HiNC_2025_win_desktop.Mech.ToolHouse;

public partial class CustomSpinningProfilePanel : UserControl
{
    /// <summary>
    /// Holds the profile being edited; it may be null, and then both callbacks do nothing.
    /// </summary>
    private Hi.Milling.Cutters.CustomSpinningProfile _customSpinningProfile;

    public Hi.Milling.Cutters.CustomSpinningProfile CustomSpinningProfile
    {
        get => _customSpinningProfile;
        set
        {
            _customSpinningProfile = value;
            UpdateUI();
        }
    }

    private bool _isUpdating = false;

    public event Action OnProfileChanged;

    public CustomSpinningProfilePanel()
    {
        InitializeComponent();
        InitializeGeometryPanel();
    }

    private void InitializeGeometryPanel()
    {
        // If Geom does not implement IStlSource, the cast yields null and the panel gets no
        // geometry.
        ProfileGeometryPanel.GetterFunc = () => _customSpinningProfile?.Geom as IStlSource;
        ProfileGeometryPanel.SetterFunc = async (geom) =>
        {
            if (!_isUpdating && _customSpinningProfile != null)
            {
                // Only IGetStl geometry is stored; any other value is dropped without raising
                // OnProfileChanged.
                if (geom is IGetStl getStl)
                {
                    _customSpinningProfile.Geom = getStl;
                    OnProfileChanged?.Invoke();
                }
            }
            await Task.CompletedTask;
        };
        ProfileGeometryPanel.UpdateByContentFunc = async () =>
        {
            if (!_isUpdating && _customSpinningProfile != null)
            {
                OnProfileChanged?.Invoke();
            }
            await Task.CompletedTask;
        };
    }

    public void UpdateUI()
    {
        if (_isUpdating)
            return;

        try
        {
            _isUpdating = true;
            // Waits here for the panel's refresh to finish, so the flag stays set for all of it.
            ProfileGeometryPanel.UpdateUI().Wait();
        }
        finally
        {
            _isUpdating = false;
        }
    }
}
