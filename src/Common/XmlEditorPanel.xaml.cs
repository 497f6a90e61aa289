/*
 * Shows a bound object's XML in a text box for editing. Setting TargetObject regenerates the text
 * through IMakeXmlSource with BaseDirectory and RelFile, and keeps it for Cancel. Apply parses the
 * text, rebuilds an object with XFactory.Gen relative to BaseDirectory, assigns it back as
 * TargetObject and raises ObjectChanged. Parse and build failures are logged, not shown.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace HiNC_2025_win_desktop.Common;

/// <summary>
/// Panel for displaying and editing XML representation of objects.
/// </summary>
public partial class XmlEditorPanel : UserControl, INotifyPropertyChanged {
    /// <summary>
    /// Resolved at construction, so App.ServiceProvider must be built before any panel is created.
    /// </summary>
    private readonly ILogger<XmlEditorPanel> _logger = App.ServiceProvider.GetRequiredService<ILogger<XmlEditorPanel>>();
    /// <summary>
    /// Text that Cancel restores: the last generated XML or, after Apply, the applied text.
    /// </summary>
    private string? _originalXml;

    public static readonly DependencyProperty TargetObjectProperty =
        DependencyProperty.Register(nameof(TargetObject), typeof(object), typeof(XmlEditorPanel),
            new PropertyMetadata(null, OnTargetObjectChanged));

    /// <summary>
    /// Changes here do not refresh the display; only a TargetObject change does, so set this before
    /// the target.
    /// </summary>
    public static readonly DependencyProperty BaseDirectoryProperty =
        DependencyProperty.Register(nameof(BaseDirectory), typeof(string), typeof(XmlEditorPanel),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty RelFileProperty =
        DependencyProperty.Register(nameof(RelFile), typeof(string), typeof(XmlEditorPanel),
            new PropertyMetadata(string.Empty));

    public object? TargetObject {
        get => GetValue(TargetObjectProperty);
        set => SetValue(TargetObjectProperty, value);
    }

    public string BaseDirectory {
        get => (string)GetValue(BaseDirectoryProperty);
        set => SetValue(BaseDirectoryProperty, value);
    }

    public string RelFile {
        get => (string)GetValue(RelFileProperty);
        set => SetValue(RelFileProperty, value);
    }

    public event Action<object>? ObjectChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public XmlEditorPanel() {
        InitializeComponent();
    }

    private static void OnTargetObjectChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is XmlEditorPanel panel) {
            panel.UpdateXmlDisplay();
        }
    }

    private void UpdateXmlDisplay() {
        // On failure or an unsupported target, the message replaces the text but _originalXml
        // keeps its prior value for Cancel.
        if (TargetObject is IMakeXmlSource makeXml) {
            try {
                var xml = makeXml.MakeXmlSource(BaseDirectory, RelFile, false);
                _originalXml = xml?.ToString() ?? string.Empty;
                XmlTextBox.Text = _originalXml;
            }
            catch (Exception ex) {
                XmlTextBox.Text = $"Error getting XML: {ex.Message}";
            }
        }
        else {
            XmlTextBox.Text = "Object does not implement IMakeXmlSource";
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) {
        XmlTextBox.Text = _originalXml;
    }

    private void ApplyButton_Click(object sender, RoutedEventArgs e) {
        try {
            var xmlText = XmlTextBox.Text;
            XElement xml;
            try {
                // Malformed text is rejected before any object is built; the edit stays in the box
                // and is only logged.
                xml = XElement.Parse(xmlText);
            }
            catch (Exception ex) {
                _logger.LogInformation($"Invalid XML: {ex.Message}");
                return;
            }

            var tempFile = System.IO.Path.GetTempFileName();
            File.WriteAllText(tempFile, xmlText);
            
            try {
                var progress = ActionProgress<object>.FromLogger(_logger);
                var result = XFactory.Gen<object>(xml, BaseDirectory, progress);
                
                // A null result leaves the target and text unchanged.
                if (result != null) {
                    // This setter triggers UpdateXmlDisplay, which shows the regenerated XML and
                    // overwrites _originalXml; the next line then resets it so Cancel returns the
                    // user's applied text.
                    TargetObject = result;
                    _originalXml = xmlText;
                    ObjectChanged?.Invoke(result);
                    _logger.LogInformation("XML applied successfully");
                }
            }
            finally {
                if (File.Exists(tempFile)) {
                    File.Delete(tempFile);
                }
            }
        }
        catch (Exception ex) {
            // Catches file and object-building errors so a failed Apply does not escape the click
            // handler.
            _logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    protected virtual void OnPropertyChanged(string propertyName) {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
