/*
 * A WPF user control that acts as a menu for loading, saving, copying, pasting, dragging and
 * XML-editing one object, which it reaches only through the TargetObjectGetter and
 * TargetObjectSetter delegates. Objects from files, dropped data, clipboard text and the XML
 * editor are all built by XFactory and then pass through ValidateAndSetObject. That method checks
 * their type, writes them through the setter, raises ObjectLoaded and refreshes the XML view. XML
 * mode swaps the EditorPanel content for a private AvalonEdit editor and stashes the previous
 * content in _originalEditorContent until GUI mode puts it back. UserService.SelectedItem serves
 * as an in-app clipboard that holds object references, alongside the system clipboard, which holds
 * XML text.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.HiNcKits;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using AvalonEdit = ICSharpCode.AvalonEdit;

namespace HiNC_2025_win_desktop.Common;
public partial class ObjectManagementMenuButton : UserControl, INotifyPropertyChanged {
	/// <summary>
	/// Resolved from App.ServiceProvider while the field is initialized, so the provider must
	/// already exist before any instance is created, including instances built from markup.
	/// </summary>
	private readonly ILogger<ObjectManagementMenuButton> _logger = App.ServiceProvider.GetRequiredService<ILogger<ObjectManagementMenuButton>>();
	
	/// <summary>
	/// Holds a delegate rather than the object itself. Replacing the delegate runs
	/// OnTargetObjectGetterChanged, which refreshes the XML text, the selection flag and whether
	/// XML mode is enabled.
	/// </summary>
	public static readonly DependencyProperty TargetObjectGetterProperty = DependencyProperty.Register(
		nameof(TargetObjectGetter), typeof(Func<object>), typeof(ObjectManagementMenuButton),
		new PropertyMetadata(null, OnTargetObjectGetterChanged));
	
	/// <summary>
	/// ValidateAndSetObject writes accepted objects through this delegate; while it is null,
	/// assignments to TargetObject are dropped.
	/// </summary>
	public static readonly DependencyProperty TargetObjectSetterProperty = DependencyProperty.Register(
		nameof(TargetObjectSetter), typeof(Action<object>), typeof(ObjectManagementMenuButton),
		new PropertyMetadata(null));
	
	/// <summary>
	/// Sets the initial folder of the load and save dialogs and is passed to MakeXmlSource and
	/// XFactory.Gen as the base directory.
	/// </summary>
	public static readonly DependencyProperty BaseDirectoryProperty = DependencyProperty.Register(
		nameof(BaseDirectory), typeof(string), typeof(ObjectManagementMenuButton),
		new PropertyMetadata(string.Empty));
	
	/// <summary>
	/// Used in the dialog filter, as the dialog default extension and as the suffix of the
	/// suggested save file name.
	/// </summary>
	public static readonly DependencyProperty FileExtensionProperty = DependencyProperty.Register(
		nameof(FileExtension), typeof(string), typeof(ObjectManagementMenuButton),
		new PropertyMetadata(".xml"));
	
	/// <summary>
	/// When it is non-null, it replaces the generated filter text entirely, so it must already be a
	/// complete dialog filter string.
	/// </summary>
	public static readonly DependencyProperty FileDescriptionProperty = DependencyProperty.Register(
		nameof(FileDescription), typeof(string), typeof(ObjectManagementMenuButton),
		new PropertyMetadata(null));
	
	/// <summary>
	/// When null, the expected type falls back to the runtime type of the current object; when both
	/// are null, any loaded object is accepted.
	/// </summary>
	public static readonly DependencyProperty LoadTypeProperty = DependencyProperty.Register(
		nameof(LoadType), typeof(Type), typeof(ObjectManagementMenuButton),
		new PropertyMetadata(null));
	
	public static readonly DependencyProperty EditorPanelProperty = DependencyProperty.Register(
		nameof(EditorPanel), typeof(ContentPresenter), typeof(ObjectManagementMenuButton),
		new PropertyMetadata(null, OnEditorPanelChanged));
	
	/// <summary>
	/// Passed to MakeXmlSource; its file name without extension seeds the save dialog.
	/// </summary>
	public static readonly DependencyProperty RelFileProperty = DependencyProperty.Register(
		nameof(RelFile), typeof(string), typeof(ObjectManagementMenuButton),
		new PropertyMetadata(string.Empty));
	
	/// <summary>
	/// A non-empty value shows the resource-load menu item and sets that dialog's starting folder.
	/// </summary>
	public static readonly DependencyProperty ResourceDirectoryProperty = DependencyProperty.Register(
		nameof(ResourceDirectory), typeof(string), typeof(ObjectManagementMenuButton),
		new PropertyMetadata(string.Empty, OnResourceDirectoryChanged));
	
	/// <summary>
	/// Passed to XFactory for resource loads, drops of text, clipboard pastes and XML apply; a null
	/// value becomes an empty array. The plain Load menu passes an empty array instead.
	/// </summary>
	public static readonly DependencyProperty LoadResourcesProperty = DependencyProperty.Register(
		nameof(LoadResources), typeof(object[]), typeof(ObjectManagementMenuButton),
		new PropertyMetadata(null));
	
	/// <summary>
	/// Invoked with the absolute path that XFactory.Gen reports after text-based loads. It runs
	/// before the type check, so it fires even when the object is then rejected.
	/// </summary>
	public static readonly DependencyProperty SetFileDelegateProperty = DependencyProperty.Register(
		nameof(SetFileDelegate), typeof(SetFileDelegate), typeof(ObjectManagementMenuButton),
		new PropertyMetadata(null));
	
	public Func<object> TargetObjectGetter {
		get => (Func<object>)GetValue(TargetObjectGetterProperty);
		set => SetValue(TargetObjectGetterProperty, value);
	}
	
	public Action<object> TargetObjectSetter {
		get => (Action<object>)GetValue(TargetObjectSetterProperty);
		set => SetValue(TargetObjectSetterProperty, value);
	}
	
	/// <summary>
	/// Each read calls the getter again, so it is never cached and is null while no getter is set.
	/// </summary>
	public object TargetObject {
		get => TargetObjectGetter?.Invoke();
		set => TargetObjectSetter?.Invoke(value);
	}
	
	public string BaseDirectory {
		get => (string)GetValue(BaseDirectoryProperty);
		set => SetValue(BaseDirectoryProperty, value);
	}
	
	public string FileExtension {
		get => (string)GetValue(FileExtensionProperty);
		set => SetValue(FileExtensionProperty, value);
	}
	
	public string FileDescription {
		get => (string)GetValue(FileDescriptionProperty);
		set => SetValue(FileDescriptionProperty, value);
	}
	
	public Type LoadType {
		get => (Type)GetValue(LoadTypeProperty);
		set => SetValue(LoadTypeProperty, value);
	}
	
	public ContentPresenter EditorPanel {
		get => (ContentPresenter)GetValue(EditorPanelProperty);
		set => SetValue(EditorPanelProperty, value);
	}
	
	public string RelFile {
		get => (string)GetValue(RelFileProperty);
		set => SetValue(RelFileProperty, value);
	}
	
	public string ResourceDirectory {
		get => (string)GetValue(ResourceDirectoryProperty);
		set => SetValue(ResourceDirectoryProperty, value);
	}
	
	public object[] LoadResources {
		get => (object[])GetValue(LoadResourcesProperty);
		set => SetValue(LoadResourcesProperty, value);
	}
	
	public SetFileDelegate SetFileDelegate {
		get => (SetFileDelegate)GetValue(SetFileDelegateProperty);
		set => SetValue(SetFileDelegateProperty, value);
	}
	
	public ICommand CopyCommand { get; private set; }
	public ICommand PasteCommand { get; private set; }
	
	private bool _isObjectSelected;
	/// <summary>
	/// True only when the current object is the same reference as UserService.SelectedItem. The
	/// setter raises PropertyChanged on every assignment, even when the value is unchanged.
	/// </summary>
	public bool IsObjectSelected {
		get => _isObjectSelected;
		set {
			_isObjectSelected = value;
			OnPropertyChanged(nameof(IsObjectSelected));
		}
	}
	
	/// <summary>
	/// Raised by ValidateAndSetObject for every accepted object, pastes included; ObjectPasted is
	/// raised after it for pastes only.
	/// </summary>
	public event Action<object> ObjectLoaded;
	public event Action<object> ObjectPasted;

	public UserService UserService { get; }
	private ContentControl _xmlEditorContent;
	private AvalonEdit.TextEditor _xmlEditor;
	private bool _isXmlMode;
	/// <summary>
	/// Non-null only while XML mode is showing; it then holds the panel content that GUI mode will
	/// restore.
	/// </summary>
	private object _originalEditorContent;
	
	public ObjectManagementMenuButton() {
		InitializeComponent();
		// Bindings that have no explicit source then resolve against this control's own
		// properties, such as the commands and IsObjectSelected.
		DataContext = this;
		
		UserService = App.ServiceProvider.GetRequiredService<UserService>();
		
		CopyCommand = new RelayCommand(ExecuteCopy, CanExecuteCopy);
		PasteCommand = new RelayCommand(ExecutePaste, CanExecutePaste);
		
		InitializeXmlEditor();
		InitializeDragDrop();
		// Dependency properties still hold their defaults here, so this visibility starts
		// collapsed and is later kept current by OnResourceDirectoryChanged.
		UpdateIsObjectSelected();
		LoadResourceMenuItem.Visibility = !string.IsNullOrEmpty(ResourceDirectory) 
			? Visibility.Visible 
			: Visibility.Collapsed;
			
		// Polls every 500 ms because the object returned by TargetObjectGetter can change without
		// the getter delegate itself changing, which would not raise the property-changed
		// callback. It polls only while the control is loaded.
		var updateTimer = new DispatcherTimer {
			Interval = TimeSpan.FromMilliseconds(500)
		};
		updateTimer.Tick += (s, e) => UpdateXmlModeAvailability();
		Loaded += (s, e) => updateTimer.Start();
		Unloaded += (s, e) => updateTimer.Stop();
	}
	
	/// <summary>
	/// The editor and its Cancel and Apply buttons are built once and reused on every switch to XML
	/// mode.
	/// </summary>
	private void InitializeXmlEditor() {
		_xmlEditor = new AvalonEdit.TextEditor {
			ShowLineNumbers = true,
			FontFamily = new FontFamily("Consolas"),
			FontSize = 12,
			SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("XML")
		};
		
		var grid = new Grid();
		// The star row gives the editor all remaining height, and the auto row keeps the buttons
		// at their natural size below it.
		grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		
		_xmlEditor.Margin = new Thickness(2);
		Grid.SetRow(_xmlEditor, 0);
		grid.Children.Add(_xmlEditor);
		
		var buttonPanel = new StackPanel {
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(5)
		};
		
		var cancelButton = new Button {
			Content = "Cancel",
			Width = 75,
			Margin = new Thickness(0, 0, 5, 0)
		};
		cancelButton.Click += CancelXmlButton_Click;
		
		var applyButton = new Button {
			Content = "Apply",
			Width = 75
		};
		applyButton.Click += ApplyXmlButton_Click;
		
		buttonPanel.Children.Add(cancelButton);
		buttonPanel.Children.Add(applyButton);
		
		Grid.SetRow(buttonPanel, 1);
		grid.Children.Add(buttonPanel);
		
		// Wrapped so the whole grid can be assigned as EditorPanel.Content in one step.
		_xmlEditorContent = new ContentControl { Content = grid };
	}
	
	private void InitializeDragDrop() {
		MouseMove += OnMouseMove;
		AllowDrop = true;
		Drop += OnDrop;
		DragOver += OnDragOver;
	}

	/// <summary>
	/// Starts a drag on any mouse move while the left button is down and an object exists. The drag
	/// carries XML text, a temporary XML file and the object itself, the object under its type's
	/// full name for receivers in the same process.
	/// </summary>
	private void OnMouseMove(object sender, MouseEventArgs e) {
		if (e.LeftButton == MouseButtonState.Pressed && TargetObject != null) {
			var dataObject = new DataObject();
			
			if (TargetObject is IMakeXmlSource makeXmlSource) {
				try {
					var xElement = makeXmlSource.MakeXmlSource(BaseDirectory, RelFile);
					dataObject.SetData(DataFormats.Text, xElement.ToString());
					
					// 設定檔案拖曳
					string tempPath = Path.Combine(Path.GetTempPath(), $"{TargetObject.GetType().Name}_{Guid.NewGuid()}.xml");
					XmlUtil.MakeXmlSourceToFile(makeXmlSource, tempPath);
					dataObject.SetFileDropList(new StringCollection { tempPath });
				} catch (Exception ex) {
					_logger.LogWarning(ex, "拖曳失敗: {Message}", ex.Message);
					return;
				}
			}
			
			// Objects that cannot produce XML are still dragged, with this format as their only
			// payload.
			dataObject.SetData(TargetObject.GetType().FullName, TargetObject);

			DragDrop.DoDragDrop(this, dataObject, DragDropEffects.Copy);
		}
	}

	/// <summary>
	/// Accepts only file drops and text; data carrying nothing but the type-named object format is
	/// refused.
	/// </summary>
	private void OnDragOver(object sender, DragEventArgs e) {
		if (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Text)) {
			e.Effects = DragDropEffects.Copy;
		} else {
			e.Effects = DragDropEffects.None;
		}

		e.Handled = true;
	}

	/// <summary>
	/// A file drop takes priority over text, and only the first file is loaded. LoadFromFile
	/// rethrows its errors, and this catch logs them.
	/// </summary>
	private void OnDrop(object sender, DragEventArgs e) {
		try {
			if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
				var files = (string[])e.Data.GetData(DataFormats.FileDrop);
				if (files.Length <= 0) return;
				LoadFromFile(files[0]);
			}
			else if (e.Data.GetDataPresent(DataFormats.Text)) {
				var xmlText = (string)e.Data.GetData(DataFormats.Text);
				LoadFromXmlText(xmlText);
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}
	
	private static void OnTargetObjectGetterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
		var control = (ObjectManagementMenuButton)d;
		control.UpdateXmlEditorIfNeeded();
		control.UpdateIsObjectSelected();

		var newValue = control.TargetObject;
		control.XmlModeMenuItem.IsEnabled = newValue is IMakeXmlSource;
		
		// Switching back to GUI mode here restores the stashed panel content once the new object
		// can no longer produce XML.
		if (newValue is not IMakeXmlSource && control._isXmlMode) {
			control.GuiModeMenuItem_Click(null, null);
		}
	}
	
	private static void OnResourceDirectoryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
		var control = (ObjectManagementMenuButton)d;
		control.LoadResourceMenuItem.Visibility = !string.IsNullOrEmpty(e.NewValue as string) 
			? Visibility.Visible 
			: Visibility.Collapsed;
	}
	
	private static void OnEditorPanelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
		var control = (ObjectManagementMenuButton)d;
		control.UpdateXmlModeAvailability();
	}
	
	private void UpdateIsObjectSelected() {
		var targetObject = TargetObject;
		IsObjectSelected = targetObject != null && UserService.SelectedItem == targetObject;
	}
	
	/// <summary>
	/// Acts only when the enabled state actually flips, so the timer ticks do nothing in the steady
	/// state and never force GUI mode again and again.
	/// </summary>
	private void UpdateXmlModeAvailability() {
		bool canUseXmlMode = TargetObject is IMakeXmlSource;
		
		if (XmlModeMenuItem.IsEnabled != canUseXmlMode) {
			XmlModeMenuItem.IsEnabled = canUseXmlMode;
			
			if (!canUseXmlMode && _isXmlMode) {
				GuiModeMenuItem_Click(null, null);
			}
		}
	}
	
	/// <summary>
	/// For example, FileExtension ".nc" with no description gives "Files (*.nc)|*.nc|All Files
	/// (*.*)|*.*"; a description that already contains "*.*" is returned unchanged.
	/// </summary>
	private string GetFileFilter() {
		string filter = FileDescription ?? $"Files (*{FileExtension})|*{FileExtension}";
		
		if (!filter.Contains("*.*")) {
			filter += "|All Files (*.*)|*.*";
		}
		
		return filter;
	}
	
	private void LoadMenuItem_Click(object sender, RoutedEventArgs e) {
		try {
			var openFileDialog = new OpenFileDialog {
				Filter = GetFileFilter(),
				DefaultExt = FileExtension
			};
			
			if (!string.IsNullOrEmpty(BaseDirectory) && Directory.Exists(BaseDirectory)) {
				// The dialog expects backslash separators, so forward slashes are converted.
				openFileDialog.InitialDirectory = BaseDirectory.Replace('/', '\\');
			}
			
			if (openFileDialog.ShowDialog() == true) {
				LoadFromFile(openFileDialog.FileName);
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}
	
	private void LoadResourceMenuItem_Click(object sender, RoutedEventArgs e) {
		try {
			var openFileDialog = new OpenFileDialog {
				Filter = GetFileFilter(),
				DefaultExt = FileExtension
			};
			
			if (!string.IsNullOrEmpty(ResourceDirectory) && Directory.Exists(ResourceDirectory)) {
				openFileDialog.InitialDirectory = ResourceDirectory.Replace('/', '\\');
			}
			
			if (openFileDialog.ShowDialog() == true) {
				LoadFromFile(openFileDialog.FileName, true);
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}
	
	/// <summary>
	/// isResource only decides whether LoadResources is passed to XFactory. Errors are logged and
	/// rethrown, so each caller needs its own catch.
	/// </summary>
	private void LoadFromFile(string filePath, bool isResource = false) {
		try {
			var progress = ActionProgress<object>.FromLogger(_logger);
			
			var directory = Path.GetDirectoryName(filePath);
			var filename = Path.GetFileName(filePath);
			
			object obj;
			if (isResource) {
				obj = XFactory.GenByFile<object>(
					directory, 
					filename, 
					progress, 
					true, 
					LoadResources ?? []);
			} else {
				obj = XFactory.GenByFile<object>(
					directory, 
					filename, 
					progress, 
					true, 
					[]);
			}
			
			if (obj != null && ValidateAndSetObject(obj)) {
				var message = string.Format((string)Application.Current.FindResource("ObjectManagement_LoadSuccess"), filename);
				
				_logger.LogInformation("{Message}", message);
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "載入檔案失敗: {Message}", ex.Message);
			throw;
		}
	}
	
	private void LoadFromXmlText(string xmlText) {
		try {
			var progress = ActionProgress<object>.FromLogger(_logger);
			
			// The XML is parsed before XFactory runs, so malformed text throws XmlException, which
			// the catch below logs as a warning without rethrowing.
			object obj = XFactory.Gen<object>(XElement.Parse(xmlText), BaseDirectory, out string absFilepath, progress, true, LoadResources ?? []);

			SetFileDelegate?.Invoke(absFilepath);
			if (obj != null && ValidateAndSetObject(obj)) {
				_logger.LogInformation("成功從 XML 文字載入物件");
			}
		} catch (Exception ex) {
			_logger.LogWarning(ex, "從 XML 文字載入失敗: {Message}", ex.Message);
		}
	}
	
	/// <summary>
	/// Example: with LoadType null and a current object of type A, a loaded B that derives from A
	/// is accepted, while an unrelated C is rejected and leaves everything unchanged. On success,
	/// the object is set first, then ObjectLoaded is raised, then the XML view and mode
	/// availability are refreshed from the new object.
	/// </summary>
	private bool ValidateAndSetObject(object obj) {
		var expectedType = LoadType ?? TargetObject?.GetType();
		
		if (expectedType != null && !expectedType.IsAssignableFrom(obj.GetType())) {
			_logger.LogWarning("類型不符: 預期 {ExpectedType} 但載入的是 {ActualType}",
				expectedType.Name, obj.GetType().Name);
			return false;
		}
		
		TargetObject = obj;

		ObjectLoaded?.Invoke(obj);
		UpdateXmlEditorIfNeeded();
		UpdateXmlModeAvailability();
		return true;
	}
	
	/// <summary>
	/// Only objects that can produce XML are saved. With RelFile "parts/a.xml" and FileExtension
	/// ".xml", the suggested name is "a.xml"; an empty RelFile suggests just the extension.
	/// </summary>
	private void SaveAsMenuItem_Click(object sender, RoutedEventArgs e) {
		try {
			if (TargetObject is IMakeXmlSource makeXmlSource) {
				var saveFileDialog = new SaveFileDialog {
					Filter = GetFileFilter(),
					DefaultExt = FileExtension,
					FileName = Path.GetFileNameWithoutExtension(RelFile) + FileExtension
				};
				
				if (!string.IsNullOrEmpty(BaseDirectory) && Directory.Exists(BaseDirectory)) {
					saveFileDialog.InitialDirectory = BaseDirectory.Replace('/', '\\');
				}
				
				if (saveFileDialog.ShowDialog() == true) {
					XmlUtil.MakeXmlSourceToFile(makeXmlSource, saveFileDialog.FileName);
					var message = string
						.Format((string)Application.Current.FindResource("ObjectManagement_SaveSuccess"),
							Path.GetFileName(saveFileDialog.FileName));
					_logger.LogInformation("{Message}", message);
				}
			} else {
				_logger.LogWarning("目前的物件無法儲存為 XML");
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}
	
	private bool CanExecuteCopy()
		=> TargetObject != null;

	/// <summary>
	/// Copy has two independent parts. The reference always goes to UserService.SelectedItem, and
	/// XML text goes to the system clipboard only when the object can produce it. An XML failure is
	/// logged but leaves the reference copy in place.
	/// </summary>
	private void ExecuteCopy() {
		try {
			var objectToCopy = TargetObject;
			if (objectToCopy != null) {
				UserService.SelectedItem = objectToCopy;
				UpdateIsObjectSelected();
				
				if (objectToCopy is IMakeXmlSource makeXmlSource) {
					try {
						string xmlString = makeXmlSource.MakeXmlSource(BaseDirectory, RelFile).ToString();
						
						var dataObject = new DataObject();
						dataObject.SetData(DataFormats.Text, xmlString);
						dataObject.SetData(DataFormats.UnicodeText, xmlString);
						
						// Passing true keeps the data on the clipboard after the application
						// exits.
						Clipboard.SetDataObject(dataObject, true);
						
						_logger.LogInformation("已複製 {TypeName} (含 XML 到剪貼簿)", 
							objectToCopy.GetType().Name);
					} catch (Exception xmlEx) {
						_logger.LogWarning(xmlEx, "已複製 {TypeName} (XML 產生失敗: {Message})", 
							objectToCopy.GetType().Name, xmlEx.Message);
					}
				} else {
					_logger.LogInformation("已複製 {TypeName}", 
						objectToCopy.GetType().Name);
				}
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}
	
	/// <summary>
	/// Paste stays enabled whenever either source has content, even if that content later fails
	/// validation.
	/// </summary>
	private bool CanExecutePaste()
		=> UserService.SelectedItem != null || Clipboard.ContainsText();
	
	private void ExecutePaste() {
		try {
			// The in-app reference wins. If it fails the type check, control falls through to the
			// clipboard text instead of stopping.
			if (UserService.SelectedItem != null) {
				var currentObj = UserService.SelectedItem;

				if (ValidateAndSetObject(currentObj)) {
					ObjectPasted?.Invoke(currentObj);
					
					_logger.LogInformation("已貼上 {TypeName}", 
						currentObj.GetType().Name);
					return;
				}
			}
			
			if (Clipboard.ContainsText()) {
				var text = Clipboard.GetText();
				if (!string.IsNullOrWhiteSpace(text)) {
					try {
						var progress = ActionProgress<object>.FromLogger(_logger);
						object obj = XFactory.Gen<object>(XElement.Parse(text), BaseDirectory, out string absFilepath, progress, true, LoadResources ?? []);
						SetFileDelegate?.Invoke(absFilepath);
						if (obj != null && ValidateAndSetObject(obj)) {
							ObjectPasted?.Invoke(obj);
							
							_logger.LogInformation("已從剪貼簿 XML 貼上 {TypeName}", 
								obj.GetType().Name);
						}
					} catch (XmlException) {
						_logger.LogWarning("剪貼簿中沒有有效的 XML 或物件");
					} 
				}
			} else {
				_logger.LogWarning("沒有可貼上的物件");
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}
	
	private void CopyMenuItem_Click(object sender, RoutedEventArgs e) {
		ExecuteCopy();
	}
	
	private void PasteMenuItem_Click(object sender, RoutedEventArgs e) {
		ExecutePaste();
	}
	
	/// <summary>
	/// Also called internally with null arguments. The panel is restored only if content was
	/// stashed, so calling it while already in GUI mode is harmless.
	/// </summary>
	private void GuiModeMenuItem_Click(object sender, RoutedEventArgs e) {
		try {
			GuiModeMenuItem.IsChecked = true;
			XmlModeMenuItem.IsChecked = false;
			_isXmlMode = false;
			
			if (EditorPanel != null && _originalEditorContent != null) {
				EditorPanel.Content = _originalEditorContent;
				_originalEditorContent = null;
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}
	
	private void XmlModeMenuItem_Click(object sender, RoutedEventArgs e) {
		try {
			if (TargetObject is not IMakeXmlSource) {
				_logger.LogWarning("目前的物件不支援 XML 編輯");
				return;
			}
			
			// The mode flags are left untouched on both early returns, so the menu stays in GUI
			// mode.
			if (EditorPanel == null) {
				_logger.LogWarning("XML 模式需要 ContentPresenter 類型的編輯面板");
				return;
			}
			
			GuiModeMenuItem.IsChecked = false;
			XmlModeMenuItem.IsChecked = true;
			_isXmlMode = true;
			
			// Stashes only on the first switch, so entering XML mode again while it is active does
			// not overwrite the stash with the XML editor itself.
			if (_originalEditorContent == null) {
				_originalEditorContent = EditorPanel.Content;
			}
			
			// _isXmlMode must already be true here, because UpdateXmlEditorIfNeeded does nothing
			// otherwise.
			UpdateXmlEditorIfNeeded();
			
			EditorPanel.Content = _xmlEditorContent;
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}
	
	private void ApplyXmlButton_Click(object sender, RoutedEventArgs e) {
		try {
			var xmlText = _xmlEditor.Text;
			XElement xElement;
			
			try {
				// Parsed separately so that invalid XML only logs a warning and leaves the editor
				// open with the user's text intact.
				xElement = XElement.Parse(xmlText);
			} catch (XmlException ex) {
				_logger.LogWarning(ex, "無效的 XML: {Message}", ex.Message);
				return;
			}
			
			try {
				var progress = ActionProgress<object>.FromLogger(_logger);
				object obj = XFactory.Gen<object>(xElement, BaseDirectory, out string absFilepath, progress, true, LoadResources ?? []);
				SetFileDelegate?.Invoke(absFilepath);
				if (obj != null) {
					if (ValidateAndSetObject(obj)) {
						// ValidateAndSetObject has raised ObjectLoaded.
						_logger.LogInformation("XML 已成功套用");

						// Returns to GUI mode only after a successful apply; on a rejected type,
						// the editor stays open.
						GuiModeMenuItem_Click(this, new RoutedEventArgs());
					}
				} else {
					_logger.LogWarning("無法從 XML 建立物件");
				}
			} catch (Exception ex) {
				_logger.LogError(ex, "套用 XML 失敗: {Message}", ex.Message);
			}
			
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}
	
	private void CancelXmlButton_Click(object sender, RoutedEventArgs e) {
		GuiModeMenuItem_Click(this, new RoutedEventArgs());
	}
	
	/// <summary>
	/// Refreshes the editor text only while XML mode is active. A failure to produce XML is shown
	/// inside the editor as an XML comment instead of being thrown.
	/// </summary>
	private void UpdateXmlEditorIfNeeded() {
		var targetObject = TargetObject;
		
		if (_isXmlMode) {
			if (targetObject is IMakeXmlSource makeXmlSource) {
				try {
					var xElement = makeXmlSource.MakeXmlSource(BaseDirectory, RelFile, true);
					_xmlEditor.Text = xElement.ToString();
				} catch (Exception ex) {
					_xmlEditor.Text = $"<!-- 取得 XML 時發生錯誤: {ex.Message} -->";
				}
			}
		}
	}
	
	public event PropertyChangedEventHandler PropertyChanged;
	
	/// <summary>
	/// CallerMemberName fills in the calling property's name when no name is passed.
	/// </summary>
	protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}
}
