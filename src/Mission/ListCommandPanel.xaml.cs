/*
 * Edits the ordered command list of the current project's ListCommand through a ListBox bound to a
 * local ObservableCollection of EnablingWrapper entries. Every insert, remove and move is applied
 * to the local collection first and then repeated at the same index on
 * ListCommand.CommandEntryList, so the two lists must stay in the same order for those indexes to
 * stay valid. New entries come from the add menu or from dropped files, and GetInsertIndex places
 * them. Entries are reordered with the move buttons or by drag and drop, and ShouldPreventMove
 * keeps a sole PreSettingCommand first and a sole PostExecutionCommand last. Selecting one entry
 * shows an editor built for its command type. The converters at the end produce display titles,
 * type-name matches and first-item flags from bound values.
 */
using Hi.Common.PathUtils;
using Hi.HiNcKits;
using Hi.MachiningProcs;
using Hi.ShellCommands;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace HiNC_2025_win_desktop.Mission
{
    /// <summary>
    /// Interaction logic for ListCommandPanel.xaml
    /// </summary>
    public partial class ListCommandPanel : UserControl
    {
        /// <summary>
        /// Resolved from the application's service provider during field initialization, which runs
        /// before the constructor body.
        /// </summary>
        private readonly ILogger<ListCommandPanel> _logger = App.ServiceProvider.GetRequiredService<ILogger<ListCommandPanel>>();
        /// <summary>
        /// Items shown by the ListBox. Their order must match ListCommand.CommandEntryList because
        /// every edit reuses indexes from this collection on that list.
        /// </summary>
        private ObservableCollection<EnablingWrapper> _commandEntries;
        
        // Drag and drop variables
        private Point _dragStartPoint;
        /// <summary>
        /// The press point and this flag let each left-button press start at most one drag. The
        /// flag is cleared only by the next press.
        /// </summary>
        private bool _isDragging = false;

        public LocalProjectService MachiningProjectService { get; }
        /// <summary>
        /// Evaluated on every access, so the panel always works against whichever project the
        /// service holds at that moment.
        /// </summary>
        public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;
        public UserService UserService { get; }

        /// <summary>
        /// Null when there is no project or its PlayerCommand is not a ListCommand. In that case
        /// edits change only the local collection.
        /// </summary>
        private ListCommand? ListCommand => MachiningProject?.PlayerCommand as ListCommand;
        /// <summary>
        /// Used to store dropped NC file paths relative to the project and passed to the NC file
        /// editor.
        /// </summary>
        public string? BaseDirectory => MachiningProject?.BaseDirectory;

        public ListCommandPanel()
        {
            // Services are resolved before InitializeComponent, and the named controls only exist
            // after it, so the later setup calls must follow it.
            MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();
            UserService = App.ServiceProvider.GetRequiredService<UserService>();
            InitializeComponent();
            // Takes a snapshot of the command list once, at construction.
            InitializeCommandEntries();
            // With nothing selected yet, this leaves remove, move up and move down disabled.
            UpdateUI();
        }

        private void InitializeCommandEntries()
        {
            // A new collection is created and assigned as ItemsSource, so the ListBox shows only
            // entries added through this panel's methods.
            _commandEntries = new ObservableCollection<EnablingWrapper>();
            
            // Add existing commands from ListCommand to the collection
            if (ListCommand?.CommandEntryList != null)
            {
                foreach (var entry in ListCommand.CommandEntryList)
                {
                    // Null entries from the project list are skipped.
                    if (entry != null)
                    {
                        _commandEntries.Add(entry);
                    }
                }
            }
            
            CommandEntryListControl.ItemsSource = _commandEntries;
        }

        /// <summary>
        /// Sets button states from the current selection. Remove needs at least one selected entry.
        /// Move up and move down need exactly one, and are enabled only when a neighbour exists on
        /// that side. Pinned commands are not checked here; the click handlers check them.
        /// </summary>
        private void UpdateUI()
        {
            bool hasSelection = CommandEntryListControl.SelectedItems.Count > 0;
            RemoveCommandButton.IsEnabled = hasSelection;
            
            if (hasSelection && CommandEntryListControl.SelectedItems.Count == 1)
            {
                // If the single selected item is not an EnablingWrapper, the move buttons keep
                // their previous state.
                var selectedEntry = CommandEntryListControl.SelectedItem as EnablingWrapper;
                if (selectedEntry != null)
                {
                    int selectedIndex = _commandEntries.IndexOf(selectedEntry);
                    // For example, with 4 entries and index 3 selected, move up is enabled and
                    // move down is disabled, because 3 equals Count - 1.
                    MoveUpButton.IsEnabled = selectedIndex > 0;
                    MoveDownButton.IsEnabled = selectedIndex < _commandEntries.Count - 1;
                }
            }
            else
            {
                MoveUpButton.IsEnabled = false;
                MoveDownButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// A new context menu is built on each click, and each item's handler creates a fresh
        /// command instance only when that item is chosen.
        /// </summary>
        private void AddCommandButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Create context menu with command type options
                var contextMenu = new ContextMenu();
                
                var preSettingItem = new MenuItem { Header = "Pre-Setting Command" };
                preSettingItem.Click += (s, args) => AddCommand(new PreSettingCommand());
                contextMenu.Items.Add(preSettingItem);
                
                var ncOptOptionItem = new MenuItem { Header = "NC Opt Option Command" };
                ncOptOptionItem.Click += (s, args) => AddCommand(new NcOptOptionCommand());
                contextMenu.Items.Add(ncOptOptionItem);
                
                var ncFileItem = new MenuItem { Header = "NC File Command" };
                ncFileItem.Click += (s, args) => AddCommand(new NcFileCommand());
                contextMenu.Items.Add(ncFileItem);
                
                var ncCodeItem = new MenuItem { Header = "NC Code Command" };
                ncCodeItem.Click += (s, args) => AddCommand(new NcCodeCommand());
                contextMenu.Items.Add(ncCodeItem);
                
                var scriptItem = new MenuItem { Header = "Script Command" };
                scriptItem.Click += (s, args) => AddCommand(new ScriptCommand());
                contextMenu.Items.Add(scriptItem);
                
                var postExecutionItem = new MenuItem { Header = "Post Execution Command" };
                postExecutionItem.Click += (s, args) => AddCommand(new PostExecutionCommand());
                contextMenu.Items.Add(postExecutionItem);
                
                // PlacementTarget is null if the sender is not a Button.
                contextMenu.PlacementTarget = sender as Button;
                contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                contextMenu.IsOpen = true;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "{Message}", exception.Message);
            }
        }

        /// <summary>
        /// Inserts the command at the index chosen by GetInsertIndex in both lists, then selects
        /// it. Setting SelectedItem raises SelectionChanged, which refreshes the buttons and opens
        /// the new entry's editor.
        /// </summary>
        private void AddCommand(IShellCommand command)
        {
            try
            {
                var newEntry = new EnablingWrapper(command);
                int insertIndex = GetInsertIndex(command);
                
                // The same index is used on ListCommand.CommandEntryList next, which assumes both
                // lists currently have the same length and order.
                _commandEntries.Insert(insertIndex, newEntry);
                
                // Also add to ListCommand's CommandEntryList to maintain synchronization
                if (ListCommand != null)
                {
                    ListCommand.CommandEntryList.Insert(insertIndex, newEntry);
                }
                
                // Items.Refresh re-runs the item bindings so converter-based titles pick up the
                // new entry.
                CommandEntryListControl.SelectedItem = newEntry;
                
                // Force refresh of the ListBox to ensure it updates
                CommandEntryListControl.Items.Refresh();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "{Message}", exception.Message);
            }
        }

        /// <summary>
        /// Chooses where a new command goes. By default it appends at the end. If the last entry is
        /// the only PostExecutionCommand, the new command goes just before it, so [Pre, A, Post]
        /// plus a Script gives [Pre, A, Script, Post]. A PreSettingCommand goes to index 0 unless
        /// the first entry is already a PreSettingCommand. In that case it follows the default
        /// rule, so it lands before the trailing Post. An empty list yields 0.
        /// </summary>
        private int GetInsertIndex(IShellCommand command)
        {
            // A new PostExecutionCommand also follows this rule and lands before an existing sole
            // trailing PostExecutionCommand.
            int insertIndex = _commandEntries.Count;
            
            // Handle PostExecutionCommand - it must be at the last position
            if (_commandEntries.Count > 0 && 
                _commandEntries[_commandEntries.Count - 1].Command is PostExecutionCommand &&
                IsOnlyPostExecutionCommand())
            {
                // Insert before the PostExecutionCommand when adding a new command
                insertIndex = _commandEntries.Count - 1;
            }
            
            // Force PreSettingCommand to be at first position
            if (command is PreSettingCommand)
            {
                // Insert at position 0 unless a PreSettingCommand is already first
                if (_commandEntries.Count == 0 || 
                    !(_commandEntries[0].Command is PreSettingCommand))
                {
                    insertIndex = 0;
                }
            }
            
            // The result is never below 0 and never above Count, both of which are valid for
            // Insert.
            return Math.Max(0, insertIndex);
        }

        /// <summary>
        /// True only when exactly one PreSettingCommand exists. With two or more, none of them is
        /// pinned.
        /// </summary>
        private bool IsOnlyPreSettingCommand()
        {
            return _commandEntries.Count(e => e.Command is PreSettingCommand) == 1;
        }

        /// <summary>
        /// True only when exactly one PostExecutionCommand exists, which ShouldPreventMove and
        /// GetInsertIndex require before treating it as pinned.
        /// </summary>
        private bool IsOnlyPostExecutionCommand()
        {
            return _commandEntries.Count(e => e.Command is PostExecutionCommand) == 1;
        }

        /// <summary>
        /// Removes every selected entry from both lists. Pinned commands are not protected here, so
        /// a PreSettingCommand or PostExecutionCommand can still be deleted.
        /// </summary>
        private void RemoveCommandButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copied to a list first, because removing entries from the bound collection
                // changes SelectedItems during the loop.
                var selectedEntries = CommandEntryListControl.SelectedItems.Cast<EnablingWrapper>().ToList();
                
                if (selectedEntries.Count > 0)
                {
                    // Confirm deletion if multiple items selected
                    if (selectedEntries.Count > 1)
                    {
                        // Only a multi-item removal asks for confirmation. A single selected entry
                        // is removed at once.
                        var result = MessageBox.Show(
                            $"Are you sure you want to remove {selectedEntries.Count} selected commands?",
                            "Confirm Remove",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);
                        
                        // Any answer other than Yes, including closing the box, cancels the whole
                        // removal.
                        if (result != MessageBoxResult.Yes)
                            return;
                    }
                    
                    foreach (var entry in selectedEntries)
                    {
                        // Each entry is removed from the list shown by the panel and, when a
                        // ListCommand exists, from the project list.
                        _commandEntries.Remove(entry);
                        
                        // Also remove from ListCommand's CommandEntryList to maintain synchronization
                        if (ListCommand != null)
                        {
                            ListCommand.CommandEntryList.Remove(entry);
                        }
                    }
                    
                    // After removal the selection is usually empty, so this disables the remove
                    // and move buttons.
                    UpdateUI();
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "{Message}", exception.Message);
            }
        }

        /// <summary>
        /// Swaps the single selected entry with the one above it. For [Pre, A, B] with A selected
        /// and Pre the only PreSettingCommand, Pre is pinned, so A does not move.
        /// </summary>
        private void MoveUpButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CommandEntryListControl.SelectedItems.Count == 1)
                {
                    var selectedEntry = CommandEntryListControl.SelectedItem as EnablingWrapper;
                    if (selectedEntry != null)
                    {
                        // IndexOf returns -1 when the entry is not in the collection, which fails
                        // the check below and leaves the lists unchanged.
                        int selectedIndex = _commandEntries.IndexOf(selectedEntry);
                        // A pinned first or last command neither moves nor is passed, as in drag and drop.
                        if (selectedIndex > 0 && !ShouldPreventMove(selectedEntry) && !ShouldPreventMove(_commandEntries[selectedIndex - 1]))
                        {
                            // The project list is changed with RemoveAt and Insert, which give the
                            // same order as Move for this adjacent swap.
                            _commandEntries.Move(selectedIndex, selectedIndex - 1);
                            
                            // Also move in ListCommand's CommandEntryList to maintain synchronization
                            if (ListCommand != null)
                            {
                                ListCommand.CommandEntryList.RemoveAt(selectedIndex);
                                ListCommand.CommandEntryList.Insert(selectedIndex - 1, selectedEntry);
                            }
                            
                            UpdateUI();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "{Message}", exception.Message);
            }
        }

        /// <summary>
        /// Mirrors MoveUpButton_Click one position downward. The entry below must not be a pinned
        /// trailing PostExecutionCommand, and the selected entry must not be pinned.
        /// </summary>
        private void MoveDownButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CommandEntryListControl.SelectedItems.Count == 1)
                {
                    var selectedEntry = CommandEntryListControl.SelectedItem as EnablingWrapper;
                    if (selectedEntry != null)
                    {
                        int selectedIndex = _commandEntries.IndexOf(selectedEntry);
                        // IndexOf returns -1 for a missing entry. That passes the first test but
                        // fails the ShouldPreventMove checks only in some cases, so the IndexOf
                        // result decides the indexes used below.
                        if (selectedIndex < _commandEntries.Count - 1 && !ShouldPreventMove(selectedEntry) && !ShouldPreventMove(_commandEntries[selectedIndex + 1]))
                        {
                            _commandEntries.Move(selectedIndex, selectedIndex + 1);
                            
                            // Also move in ListCommand's CommandEntryList to maintain synchronization
                            if (ListCommand != null)
                            {
                                // RemoveAt and Insert one index later reproduce the collection's
                                // Move on the project list.
                                ListCommand.CommandEntryList.RemoveAt(selectedIndex);
                                ListCommand.CommandEntryList.Insert(selectedIndex + 1, selectedEntry);
                            }
                            
                            UpdateUI();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "{Message}", exception.Message);
            }
        }
        
        /// <summary>
        /// Runs on every selection change, including those caused by AddCommand, MoveItem and
        /// MoveItems setting the selection.
        /// </summary>
        private void CommandEntryListControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                UpdateUI();
                // Rebuilt on every change, so a fresh editor is created even when the same type
                // stays selected.
                UpdateCommandPanel();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "{Message}", exception.Message);
            }
        }
        
        /// <summary>
        /// Clears the editor area first, so nothing stale remains when the selection is empty or
        /// has a null command. It then picks an editor by the command's runtime type.
        /// </summary>
        private void UpdateCommandPanel()
        {
            // Clear the content panel
            SelectedCommandContent.Content = null;
            
            // Get selected command
            var selectedEntry = CommandEntryListControl.SelectedItem as EnablingWrapper;
            if (selectedEntry?.Command == null)
                return;
            
            // Create appropriate panel based on command type
            UserControl? commandPanel = null;

            // The first matching case is used.
            switch (selectedEntry.Command)
            {
                // The NC file, NC code and script editors raise TitleChanged, which is wired to
                // refresh the list titles. The other editors get only a DataContext.
                case NcFileCommand ncFileCommand:
                    var ncFilePanel = new NcFileCommandPanel
                    {
                        DataContext = ncFileCommand,
                        BaseDirectory = BaseDirectory
                    };
                    // The handler is attached to a new panel instance. The old panel is dropped
                    // when Content is replaced.
                    ncFilePanel.TitleChanged += (s, e) => RefreshSelectedItemTitle();
                    commandPanel = ncFilePanel;
                    break;
                case NcCodeCommand ncCodeCommand:
                    var ncCodePanel = new NcCodeCommandPanel
                    {
                        DataContext = ncCodeCommand
                    };
                    ncCodePanel.TitleChanged += (s, e) => RefreshSelectedItemTitle();
                    commandPanel = ncCodePanel;
                    break;
                case ScriptCommand scriptCommand:
                    var scriptPanel = new ScriptCommandPanel
                    {
                        DataContext = scriptCommand
                    };
                    scriptPanel.TitleChanged += (s, e) => RefreshSelectedItemTitle();
                    commandPanel = scriptPanel;
                    break;
                case PreSettingCommand preSettingCommand:
                    commandPanel = new PreSettingCommandPanel();
                    commandPanel.DataContext = preSettingCommand;
                    break;
                case NcOptOptionCommand ncOptOptionCommand:
                    commandPanel = new NcOptOptionPanel();
                    commandPanel.DataContext = ncOptOptionCommand;
                    break;
                case PostExecutionCommand postExecutionCommand:
                    commandPanel = new PostExecutionCommandPanel();
                    commandPanel.DataContext = postExecutionCommand;
                    break;
                // Any IShellCommand type not listed above gets a placeholder that shows the
                // command's type name.
                default:
                    // For commands without specific panels, show a simple message
                    commandPanel = new UserControl();
                    commandPanel.Content = new TextBlock 
                    { 
                        Text = $"No editor available for {selectedEntry.Command.GetType().Name}",
                        Margin = new Thickness(10)
                    };
                    break;
            }
            
            // Set the command panel as content
            SelectedCommandContent.Content = commandPanel;
        }
        
        /// <summary>
        /// Refreshes all items, not only the selected one, so every bound converter runs again.
        /// </summary>
        public void RefreshSelectedItemTitle()
        {
            try
            {
                // Force the ListBox to rebind its items so the title converter runs again
                CommandEntryListControl.Items.Refresh();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "{Message}", exception.Message);
            }
        }

        // Drag and Drop methods
        private void CommandEntryListControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A position relative to the root element. Only the difference from this point is used
            // to detect a drag.
            _dragStartPoint = e.GetPosition(null);
            _isDragging = false;
        }

        /// <summary>
        /// Starts a drag once the pointer moves past the system drag distance on either axis while
        /// the left button is held. DragDrop.DoDragDrop blocks until the drop completes or is
        /// cancelled.
        /// </summary>
        private void CommandEntryListControl_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && !_isDragging)
            {
                Point currentPosition = e.GetPosition(null);
                Vector diff = currentPosition - _dragStartPoint;

                // For example, with a minimum distance of 4 on each axis, a move of (3, 5) starts
                // a drag because 5 > 4 vertically.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Set before DoDragDrop, so further move events during this press do not start
                    // a second drag.
                    _isDragging = true;
                    
                    // Walks up from the element under the pointer to the ListBoxItem that contains
                    // it. A move over empty list area finds none and starts no drag.
                    ListBoxItem? listBoxItem = FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource);
                    if (listBoxItem != null)
                    {
                        var dragData = listBoxItem.DataContext as EnablingWrapper;
                        if (dragData != null)
                        {
                            // If multiple items are selected, include all selected items in drag data
                            if (CommandEntryListControl.SelectedItems.Contains(dragData))
                            {
                                // When the pressed item is part of the selection, the whole
                                // selection is dragged as a List, even a single item.
                                // CommandEntryListControl_Drop handles that through the list
                                // branch.
                                var dragDataList = CommandEntryListControl.SelectedItems.Cast<EnablingWrapper>().ToList();
                                DragDrop.DoDragDrop(listBoxItem, dragDataList, DragDropEffects.Move);
                            }
                            else
                            {
                                // An item outside the selection is dragged alone as an
                                // EnablingWrapper.
                                DragDrop.DoDragDrop(listBoxItem, dragData, DragDropEffects.Move);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles two kinds of drops. Dropped files become new NC file commands. Dragged entries
        /// are moved onto the item under the pointer. A drop on empty list area, or onto a pinned
        /// command, moves nothing.
        /// </summary>
        private void CommandEntryListControl_Drop(object sender, DragEventArgs e)
        {
            try
            {
                // Check for file drop first
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    // File paths are handled in the order given. Each one goes through AddCommand,
                    // so each lands before a sole trailing PostExecutionCommand when one exists.
                    var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    if (files != null && files.Length > 0)
                    {
                        foreach (var filePath in files)
                        {
                            var fileCommand = new NcFileCommand();
                            // A path under the project's BaseDirectory is stored relative to it.
                            // Any other path is stored as given.
                            if (!string.IsNullOrEmpty(BaseDirectory) && PathUtil.IsDescendant(filePath, BaseDirectory))
                            {
                                // For example, with BaseDirectory C:\proj and file
                                // C:\proj\nc\a.nc, the stored value is nc\a.nc.
                                fileCommand.NcFile = Path.GetRelativePath(BaseDirectory, filePath);
                            }
                            else
                            {
                                fileCommand.NcFile = filePath;
                            }
                            
                            AddCommand(fileCommand);
                        }
                        // An empty file array falls through to the command-drop checks below.
                        return;
                    }
                }
                
                var listBoxItem = FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource);
                // The target is the data item of the ListBoxItem under the drop point.
                if (listBoxItem?.DataContext is not EnablingWrapper targetEnablingWrapper)
                    return;

                // Prevent dropping onto a protected command
                if (ShouldPreventMove(targetEnablingWrapper))
                    return;

                if (e.Data.GetDataPresent(typeof(EnablingWrapper)))
                {
                    var sourceEnablingWrapper = e.Data.GetData(typeof(EnablingWrapper)) as EnablingWrapper;
                    // Dropping an entry on itself does nothing.
                    if (sourceEnablingWrapper != null && sourceEnablingWrapper != targetEnablingWrapper)
                    {
                        // Prevent moving the source item if it's a protected command
                        if (ShouldPreventMove(sourceEnablingWrapper))
                            return;

                        // MoveItem places the source at the target's index, so it lands after the
                        // target when moving down and before it when moving up.
                        MoveItem(sourceEnablingWrapper, targetEnablingWrapper);
                    }
                }
                else if (e.Data.GetDataPresent(typeof(List<EnablingWrapper>)))
                {
                    var sourceDataList = e.Data.GetData(typeof(List<EnablingWrapper>)) as List<EnablingWrapper>;

                    // If the target is one of the dragged items, nothing moves.
                    if (sourceDataList != null && !sourceDataList.Contains(targetEnablingWrapper))
                    {
                        // Filter out protected commands from the source list
                        var allowedItems = sourceDataList.Where(item => !ShouldPreventMove(item)).ToList();
                        // Pinned entries are left out of the move. The remaining entries still
                        // move.
                        if (allowedItems.Count > 0)
                        {
                            MoveItems(allowedItems, targetEnablingWrapper);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
            }
        }

        /// <summary>
        /// Applies ObservableCollection.Move(source, target) and then repeats it on the project
        /// list with RemoveAt and Insert. For [A, B, C, D], dragging A onto C gives [B, C, A, D] in
        /// both lists.
        /// </summary>
        private void MoveItem(EnablingWrapper item, EnablingWrapper target)
        {
            int sourceIndex = _commandEntries.IndexOf(item);
            int targetIndex = _commandEntries.IndexOf(target);

            // Either entry being missing from the collection leaves both lists unchanged.
            if (sourceIndex != -1 && targetIndex != -1)
            {
                _commandEntries.Move(sourceIndex, targetIndex);
                
                if (ListCommand != null)
                {
                    ListCommand.CommandEntryList.RemoveAt(sourceIndex);
                    ListCommand.CommandEntryList.Insert(targetIndex, item);
                }
                
                // Selecting the moved entry refreshes the buttons and the editor through
                // SelectionChanged.
                CommandEntryListControl.SelectedItem = item;
            }
        }
        
        /// <summary>
        /// Moves several entries so they sit together, in their original relative order, just
        /// before the target. Each removal above the target lowers the target index by one. For [A,
        /// B, C, D, E] with B and D dropped on E, the target index goes from 4 to 2, and inserting
        /// at 2 and 3 gives [A, C, B, D, E].
        /// </summary>
        private void MoveItems(List<EnablingWrapper> items, EnablingWrapper target)
        {
            int targetIndex = _commandEntries.IndexOf(target);
            // A target missing from the collection leaves both lists unchanged.
            if (targetIndex == -1) return;
            
            // Sort items by their current position to maintain order
            var sortedItems = items.OrderBy(item => _commandEntries.IndexOf(item)).ToList();
            
            // Remove items from their current positions
            foreach (var item in sortedItems)
            {
                // The index is re-read after each removal, because earlier removals shift later
                // entries.
                int sourceIndex = _commandEntries.IndexOf(item);
                if (sourceIndex != -1)
                {
                    // The same index is removed from the project list, which assumes both lists
                    // had identical order before the move.
                    _commandEntries.RemoveAt(sourceIndex);
                    if (ListCommand != null)
                    {
                        ListCommand.CommandEntryList.RemoveAt(sourceIndex);
                    }
                    
                    // Adjust target index if we removed an item before it
                    if (sourceIndex < targetIndex)
                    {
                        targetIndex--;
                    }
                }
            }
            
            // Insert items at the target position, maintaining their relative order
            for (int i = 0; i < sortedItems.Count; i++)
            {
                // The project list gets the same inserts at the same indexes. The loop reads from
                // sortedItems, including any entries that were not found in the collection during
                // removal.
                _commandEntries.Insert(targetIndex + i, sortedItems[i]);
                
                if (ListCommand != null)
                {
                    ListCommand.CommandEntryList.Insert(targetIndex + i, sortedItems[i]);
                }
            }
            
            // Select all moved items
            CommandEntryListControl.SelectedItems.Clear();
            // The moved entries are reselected as a group. Each Add raises SelectionChanged.
            foreach (var item in sortedItems)
            {
                CommandEntryListControl.SelectedItems.Add(item);
            }
        }

        /// <summary>
        /// File drags show the Copy effect. Data that is neither a single entry nor a list of
        /// entries gets None. For command data the event is not handled here, so the effect offered
        /// by the drag source stays.
        /// </summary>
        private void CommandEntryListControl_DragOver(object sender, DragEventArgs e)
        {
            // Check if dragging files
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
                return;
            }
            
            // Check for command drag and drop
            if (!e.Data.GetDataPresent(typeof(EnablingWrapper)) && !e.Data.GetDataPresent(typeof(List<EnablingWrapper>)))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns the nearest element of type T, starting with the given element itself and
        /// following visual parents. It returns null when no ancestor matches or the start is null.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T)
                    return (T)current;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }
        
        /// <summary>
        /// Pins a command only when it is at the edge that its type belongs to and is the only one
        /// of its type. For example, in [Pre, A, Post] both Pre and Post are pinned. In [Pre, Pre,
        /// A] neither Pre is pinned.
        /// </summary>
        private bool ShouldPreventMove(EnablingWrapper entry)
        {
            // Prevent moving PreSettingCommand away from first position if it's the only PreSettingCommand
            if (entry.Command is PreSettingCommand && _commandEntries.IndexOf(entry) == 0 && IsOnlyPreSettingCommand())
                return true;
                
            // Prevent moving PostExecutionCommand away from last position if it's the only PostExecutionCommand
            if (entry.Command is PostExecutionCommand && _commandEntries.IndexOf(entry) == _commandEntries.Count - 1 && IsOnlyPostExecutionCommand())
                return true;
                
            // Every other entry, including a PreSettingCommand that is not first, can be moved.
            return false;
        }
    }
    
    // Converter to display command names properly
    public class CommandToNameConverter : IValueConverter
    {
        /// <summary>
        /// An ITitleCommand is checked first, so its own title wins over the type name. Any other
        /// IShellCommand shows its runtime type name. Anything else, null included, shows "Unknown
        /// Command".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ITitleCommand titleCommand)
            {
                return titleCommand.GetCommandTitle();
            }

            if (value is IShellCommand command)
            {
                return command.GetType().Name;
            }

            return "Unknown Command";
        }

        /// <summary>
        /// Converts one way only. Converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    // Converter to check command type for visibility
    public class CommandTypeToBoolConverter : IValueConverter
    {
        /// <summary>
        /// Returns a boxed bool. It is true only when the value's runtime type name, without
        /// namespace, equals the parameter's string. A derived type with a different name does not
        /// match.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || parameter == null)
                return false;
                
            return value.GetType().Name == parameter.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    // Converter to check if item is first in list
    public class IsFirstItemConverter : IValueConverter
    {
        /// <summary>
        /// Expects the item container itself, not the data item. It returns true only when that
        /// container sits at index 0 of its ListBox.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ListBoxItem listBoxItem)
            {
                // A container whose owner is not a ListBox, or that has no owner, yields false.
                var itemsControl = ItemsControl.ItemsControlFromItemContainer(listBoxItem) as ListBox;
                if (itemsControl != null)
                {
                    // IndexFromContainer returns -1 for an element it did not generate, which
                    // compares as not first.
                    int index = itemsControl.ItemContainerGenerator.IndexFromContainer(listBoxItem);
                    return index == 0;
                }
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This converter also converts one way only; converting back throws.
            throw new NotImplementedException();
        }
    }
}
