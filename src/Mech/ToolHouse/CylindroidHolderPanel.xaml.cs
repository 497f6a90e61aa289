/*
 * Edits a CylindroidHolder: its name and note in text boxes, plus its cylindroid shape and 2D
 * polar resolution through two child controls bound by getter and setter delegates. Assigning a
 * different holder fills every field through UpdateUI. Edits in any field write to the holder and
 * raise OnHolderChanged. Shape and resolution edits also clear the holder's cache, and shape edits
 * refresh the abstract-note box. The _isUpdating flag keeps the text-changed and control callbacks
 * that fire while fields are being filled from writing back or raising events.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Hi.Geom;
using Hi.NcMech.Holders;
using HiNC_2025_win_desktop.Geom;

namespace HiNC_2025_win_desktop.Mech.ToolHouse;

public partial class CylindroidHolderPanel : UserControl, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;
    public event Action OnHolderChanged;

    private CylindroidHolder _cylindroidHolder;
    private bool _isUpdating = false;

    public CylindroidHolder CylindroidHolder
    {
        get => _cylindroidHolder;
        set
        {
            // A reference check: assigning the same holder again does not refresh the fields.
            if (_cylindroidHolder != value)
            {
                _cylindroidHolder = value;
                OnPropertyChanged(nameof(CylindroidHolder));
                UpdateUI();
            }
        }
    }

    public CylindroidHolderPanel()
    {
        InitializeComponent();
        InitializeComponents();
    }

    private void InitializeComponents()
    {
        // CylindroidControlの初期化
        if (CylindroidControl != null)
        {
            CylindroidControl.GetterFunc = () => CylindroidHolder?.Cylindroid;
            CylindroidControl.UpdateByContentFunc = async () =>
            {
                if (CylindroidHolder != null && !_isUpdating)
                {
                    // Order matters here. The holder is rebuilt from the edited cylindroid before
                    // its cache is cleared. The abstract note is re-read only afterwards, so the
                    // box shows the holder's state after the update.
                    CylindroidHolder.UpdateByCylindroid();
                    CylindroidHolder.ClearCache();
                    UpdateAbstractNote();
                    OnHolderChanged?.Invoke();
                }
                await Task.CompletedTask;
            };
        }

        // PolarResolution2dControlの初期化
        if (PolarResolution2dControl != null)
        {
            PolarResolution2dControl.GetterFunc = () => CylindroidHolder?.PolarResolution2d;
            PolarResolution2dControl.SetterFunc = (value) =>
            {
                if (CylindroidHolder != null && !_isUpdating)
                {
                    CylindroidHolder.PolarResolution2d = value;
                    CylindroidHolder.ClearCache();
                    OnHolderChanged?.Invoke();
                }
            };
            // Unlike SetterFunc, this assigns no value; it only clears the cache and notifies.
            PolarResolution2dControl.OnModelChanged += () =>
            {
                if (!_isUpdating && CylindroidHolder != null)
                {
                    CylindroidHolder.ClearCache();
                    OnHolderChanged?.Invoke();
                }
            };
        }
    }

    private void UpdateUI()
    {
        if (_isUpdating)
            return;

        try
        {
            _isUpdating = true;

            if (CylindroidHolder != null)
            {
                NameTextBox.Text = CylindroidHolder.Name ?? "";
                AbstractNoteTextBox.Text = CylindroidHolder.AbstractNote ?? "";
                NoteTextBox.Text = CylindroidHolder.Note ?? "";

                // The child controls are refreshed only when a holder is present; with a null
                // holder only the text boxes are emptied.
                if (CylindroidControl != null)
                {
                    CylindroidControl.UpdateUI();
                }
                if (PolarResolution2dControl != null)
                {
                    PolarResolution2dControl.UpdateUI();
                }
            }
            else
            {
                NameTextBox.Text = "";
                AbstractNoteTextBox.Text = "";
                NoteTextBox.Text = "";
            }
        }
        finally
        {
            _isUpdating = false;
        }
    }

    private void UpdateAbstractNote()
    {
        // Does nothing during a full UpdateUI, which already fills this box.
        if (_isUpdating || CylindroidHolder == null)
            return;

        try
        {
            _isUpdating = true;
            AbstractNoteTextBox.Text = CylindroidHolder.AbstractNote ?? "";
        }
        finally
        {
            _isUpdating = false;
        }
    }

    private void NameTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Guarded so that filling NameTextBox from the holder in UpdateUI does not write the same
        // text back and raise OnHolderChanged.
        if (_isUpdating || CylindroidHolder == null)
            return;

        CylindroidHolder.Name = NameTextBox.Text;
        OnHolderChanged?.Invoke();
    }

    private void NoteTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || CylindroidHolder == null)
            return;

        CylindroidHolder.Note = NoteTextBox.Text;
        OnHolderChanged?.Invoke();
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
