/*
 * Routes log output into one WPF TextBox, which shows only the latest message. Every logger the
 * provider creates shares the same dispatcher and text box. Each entry at Information or above is
 * formatted, and its exception's message is preferred when one is present. The update is then
 * queued onto the text box's UI thread, in bold red for Error and above and plain black otherwise.
 */
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace HiNC_2025_win_desktop.Logging;

/// <summary>
/// 简洁日志提供程序
/// 将日志输出到指定的TextBox控件
/// </summary>
public sealed class BriefMessageLoggerProvider : ILoggerProvider
{
    private readonly Dispatcher _dispatcher;
    private readonly TextBox _textBox;

    public BriefMessageLoggerProvider(Dispatcher dispatcher, TextBox textBox)
    {
        _dispatcher = dispatcher;
        _textBox = textBox;
    }

    /// <summary>
    /// The category name is ignored, so messages from every category overwrite one another in the
    /// same box.
    /// </summary>
    public ILogger CreateLogger(string categoryName)
        => new BriefMessageLogger(_dispatcher, _textBox);

    public void Dispose() { }

    private sealed class BriefMessageLogger : ILogger
    {
        private readonly Dispatcher _dispatcher;
        private readonly TextBox _textBox;

        public BriefMessageLogger(Dispatcher dispatcher, TextBox textBox)
        {
            _dispatcher = dispatcher;
            _textBox = textBox;
        }

        /// <summary>
        /// Scopes are not supported; returning null leaves a using block over BeginScope with
        /// nothing to dispose.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) => null;

        /// <summary>
        /// Trace and Debug are dropped; Information, Warning, Error and Critical pass.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
            => logLevel >= LogLevel.Information;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            var text = formatter(state, exception);
            // Null or empty formatted text is dropped even when an exception is attached.
            if (string.IsNullOrEmpty(text))
                return;

            var isError = logLevel >= LogLevel.Error;
            // With an exception, only its Message is shown. For example, LogError(ex, "{Message}",
            // ex.Message) displays ex.Message and no stack trace.
            var displayText = exception?.Message ?? text;

            // InvokeAsync queues the update without waiting, so Log may be called from any thread.
            // The values it needs are computed before queueing.
            _dispatcher.InvokeAsync(() =>
            {
                _textBox.Text = displayText;
                _textBox.Foreground = isError ? Brushes.Red : Brushes.Black;
                _textBox.FontWeight = isError
                    ? FontWeights.Bold
                    : FontWeights.Normal;
            });
        }
    }
}
