// Stand-in for AvalonEdit's TextEditor: a working editor over a plain WPF text box, with the
// members the program calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : ContentControl
    {
        private readonly TextBox textBox = new TextBox
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.NoWrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        public TextEditor()
        {
            Content = textBox;
            textBox.TextChanged += (s, e) => TextChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler TextChanged;

        public string Text { get => textBox.Text; set => textBox.Text = value ?? ""; }

        public bool IsReadOnly { get => textBox.IsReadOnly; set => textBox.IsReadOnly = value; }

        /// <summary>Kept for the callers; the text box shows no line numbers.</summary>
        public bool ShowLineNumbers { get; set; }

        /// <summary>Kept for the callers; the text box draws no highlighting.</summary>
        [System.ComponentModel.TypeConverter(typeof(HighlightingDefinitionTypeConverter))]
        public IHighlightingDefinition SyntaxHighlighting { get; set; }

        public ScrollBarVisibility HorizontalScrollBarVisibility
        {
            get => textBox.HorizontalScrollBarVisibility;
            set => textBox.HorizontalScrollBarVisibility = value;
        }

        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            get => textBox.VerticalScrollBarVisibility;
            set => textBox.VerticalScrollBarVisibility = value;
        }
    }
}
