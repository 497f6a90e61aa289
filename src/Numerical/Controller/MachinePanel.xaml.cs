/*
 * A WPF panel shows and edits the machine settings of the current project's env: rapid feedrate,
 * tooling time, linear stroke limits, and rotary limits and maximum speeds for the A, B and C
 * axes. On load it subscribes to the project service's change event and fills every box from the
 * env. Each box's TextChanged handler parses its text and hands the write back to the env to the
 * runner. Rotary values are stored in radians and rad/s but shown in degrees and rpm, and the get
 * and set helpers convert between them. The axis checkboxes only mirror whether the env has each
 * axis, and they enable or disable that axis's rotary boxes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Hi.Common;
using Hi.MachiningProcs;
using Hi.Numerical;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace HiNC_2025_win_desktop.Numerical.Controller;

public partial class MachinePanel : UserControl {
	/// <summary>
	/// Every edit handler passes its write to this runner as an action taking a cancellation token,
	/// instead of assigning to the env directly.
	/// </summary>
	private LooseRunner _looseRunner = null!;
	/// <summary>Set while the boxes are filled from the project, so their handlers write nothing back.</summary>
	private bool _isUpdating;
	/// <summary>
	/// Resolved from the application's service provider when the field is initialized, which
	/// happens before the constructor body runs.
	/// </summary>
	private readonly ILogger<MachinePanel> _logger = App.ServiceProvider
		.GetRequiredService<ILogger<MachinePanel>>();

	public MachinePanel() {
		// The service is resolved before InitializeComponent, so NcEnv can already be read when
		// the XAML is built.
		MachiningProjectService = App.ServiceProvider
			.GetRequiredService<LocalProjectService>();
		InitializeComponent();
		_looseRunner = new LooseRunner(_logger);
		// Subscribing to the service waits for Loaded and is undone on Unloaded, so the service
		// holds a reference to the panel only while it is in the visual tree.
		this.Loaded += OnLoaded;
		this.Unloaded += OnUnloaded;
	}

	/// <summary>
	/// Null when no project is loaded; every getter, setter and handler checks for this before
	/// touching the env.
	/// </summary>
	private HardNcEnv? NcEnv => MachiningProject?.NcEnv;
	public LocalProjectService MachiningProjectService { get; }
	public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;

	private void OnLoaded(object? sender, RoutedEventArgs e) {
		// WPF can raise Loaded more than once, so the handler is removed before it is added; this
		// keeps a single subscription.
		MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
		MachiningProjectService.MachiningProjectChanged += OnServiceProjectChanged;

		// The change event reports only later changes, so the boxes are filled from the current
		// project right away.
		OnServiceProjectChanged(MachiningProject, MachiningProjectService?.MachiningProjectPath);
	}

	private void OnUnloaded(object? sender, RoutedEventArgs e) {
		MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
	}

	/// <summary>
	/// Both arguments are ignored; the refresh reads the project again through NcEnv.
	/// </summary>
	private void OnServiceProjectChanged(MachiningProject? project, string? path) {
		UpdateUiFromProject();
	}

	/// <summary>
	/// Setting each Text here fires that box's TextChanged handler, which returns while _isUpdating
	/// is set, so the env keeps its full-precision values rather than the formatted ones.
	/// </summary>
	private void UpdateUiFromProject() {
		try {
			var env = NcEnv;
			// With no env the boxes keep their old text; the finally block still runs, but the
			// flag is still false at this point.
			if (env == null) return;
			_isUpdating = true;

			// G6 keeps six significant digits. A rapid feedrate of 1234567 shows as 1.23457E+06.
			RapidFeedrateTextBox.Text = env.RapidFeedrate_mmdmin.ToString("G6");
			// Tooling time is shown in seconds; a TimeSpan of 1.5 minutes shows as 90.
			ToolingTimeTextBox.Text = env.ToolingTime.TotalSeconds.ToString("G6");

			// F4 keeps four decimals, so a limit of -500 shows as -500.0000.
			StrokeMinXTextBox.Text = env.StrokeLimitXyz_mm.Min.X.ToString("F4");
			StrokeMinYTextBox.Text = env.StrokeLimitXyz_mm.Min.Y.ToString("F4");
			StrokeMinZTextBox.Text = env.StrokeLimitXyz_mm.Min.Z.ToString("F4");
			StrokeMaxXTextBox.Text = env.StrokeLimitXyz_mm.Max.X.ToString("F4");
			StrokeMaxYTextBox.Text = env.StrokeLimitXyz_mm.Max.Y.ToString("F4");
			StrokeMaxZTextBox.Text = env.StrokeLimitXyz_mm.Max.Z.ToString("F4");

			// Axis indices 0, 1 and 2 stand for A, B and C here and in every rotary helper.
			AxisEnabledACheckBox.IsChecked = env.IsAxisExisted(0);
			AxisEnabledBCheckBox.IsChecked = env.IsAxisExisted(1);
			AxisEnabledCCheckBox.IsChecked = env.IsAxisExisted(2);

			// Runs after the checkboxes are set, because it reads their IsChecked values.
			UpdateRotaryControlStates();

			// Only axes the env has are written; boxes of a missing axis keep whatever text they
			// had and are disabled.
			for (int i = 0; i < 3; i++) {
				if (env.IsAxisExisted(i)) {
					double min = GetRotaryMinDegrees(i);
					double max = GetRotaryMaxDegrees(i);
					double maxSpeed = GetRotaryMaxRpm(i);

					switch (i) {
						case 0:
							RotaryMinATextBox.Text = min.ToString("F4");
							RotaryMaxATextBox.Text = max.ToString("F4");
							RotaryMaxSpeedATextBox.Text = maxSpeed.ToString("F4");
							break;
						case 1:
							RotaryMinBTextBox.Text = min.ToString("F4");
							RotaryMaxBTextBox.Text = max.ToString("F4");
							RotaryMaxSpeedBTextBox.Text = maxSpeed.ToString("F4");
							break;
						case 2:
							RotaryMinCTextBox.Text = min.ToString("F4");
							RotaryMaxCTextBox.Text = max.ToString("F4");
							RotaryMaxSpeedCTextBox.Text = maxSpeed.ToString("F4");
							break;
					}
				}
			}
		} catch (Exception ex) {
			// Errors are logged and not rethrown, and the finally block clears the flag even after
			// an error, so later user edits are not blocked.
			_logger.LogError(ex, "{Message}", ex.Message);
		} finally {
			_isUpdating = false;
		}
	}

	/// <summary>
	/// IsChecked is a nullable bool; an indeterminate (null) state disables the boxes, the same as
	/// unchecked.
	/// </summary>
	private void UpdateRotaryControlStates() {
		RotaryMinATextBox.IsEnabled = AxisEnabledACheckBox.IsChecked ?? false;
		RotaryMaxATextBox.IsEnabled = AxisEnabledACheckBox.IsChecked ?? false;
		RotaryMaxSpeedATextBox.IsEnabled = AxisEnabledACheckBox.IsChecked ?? false;

		RotaryMinBTextBox.IsEnabled = AxisEnabledBCheckBox.IsChecked ?? false;
		RotaryMaxBTextBox.IsEnabled = AxisEnabledBCheckBox.IsChecked ?? false;
		RotaryMaxSpeedBTextBox.IsEnabled = AxisEnabledBCheckBox.IsChecked ?? false;

		RotaryMinCTextBox.IsEnabled = AxisEnabledCCheckBox.IsChecked ?? false;
		RotaryMaxCTextBox.IsEnabled = AxisEnabledCCheckBox.IsChecked ?? false;
		RotaryMaxSpeedCTextBox.IsEnabled = AxisEnabledCCheckBox.IsChecked ?? false;
	}

	/// <summary>
	/// MemberAt(0) of StrokeLimitAbc_rad holds the lower rotary limits and MemberAt(1) the upper
	/// ones; π/2 rad converts to 90 degrees.
	/// </summary>
	private double GetRotaryMinDegrees(int axis) {
		var env = NcEnv;
		if (env == null) return 0;
		return env.StrokeLimitAbc_rad.MemberAt(0).At(axis) * 180.0 / Math.PI;
	}

	private double GetRotaryMaxDegrees(int axis) {
		var env = NcEnv;
		if (env == null) return 0;
		return env.StrokeLimitAbc_rad.MemberAt(1).At(axis) * 180.0 / Math.PI;
	}

	/// <summary>
	/// Converts rad/s to rpm by multiplying by 60 / 2π; 2π rad/s gives 60 rpm, and 10.472 rad/s
	/// gives about 100 rpm.
	/// </summary>
	private double GetRotaryMaxRpm(int axis) {
		var env = NcEnv;
		if (env == null) return 0;
		return env.MaxRotarySpeedABC_radds.At(axis) * 60.0 / (2 * Math.PI);
	}

	/// <summary>
	/// The assignment to At(axis) means that call returns a reference, so the radian value is
	/// written straight into the env's stored limits; 180 degrees stores π.
	/// </summary>
	private void SetRotaryMinDegrees(int axis, double degrees) {
		var env = NcEnv;
		if (env == null) return;
		double radians = degrees * Math.PI / 180.0;
		env.StrokeLimitAbc_rad.MemberAt(0).At(axis) = radians;
	}

	private void SetRotaryMaxDegrees(int axis, double degrees) {
		var env = NcEnv;
		if (env == null) return;
		double radians = degrees * Math.PI / 180.0;
		env.StrokeLimitAbc_rad.MemberAt(1).At(axis) = radians;
	}

	/// <summary>
	/// Reverses GetRotaryMaxRpm: 60 rpm stores 2π rad/s, and 30 rpm stores π.
	/// </summary>
	private void SetRotaryMaxRpm(int axis, double rpm) {
		var env = NcEnv;
		if (env == null) return;
		double radianSpeed = rpm * 2 * Math.PI / 60.0;
		env.MaxRotarySpeedABC_radds.At(axis) = radianSpeed;
	}

	/// <summary>
	/// TextChanged fires on every keystroke, so typing 1500 writes 1, 15, 150 and then 1500. Text
	/// that does not parse in the current culture, such as an empty box or a lone minus sign,
	/// writes nothing, and the env keeps the last value that did parse.
	/// </summary>
	private void RapidFeedrateTextBox_TextChanged(object sender, TextChangedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null || _isUpdating) return;
			if (double.TryParse(RapidFeedrateTextBox.Text, out double value)) {
				// The lambda captures this env and the parsed value, so the write goes to the env
				// that was current when the text changed.
				_looseRunner.TryRun((ct) => {
					env.RapidFeedrate_mmdmin = value;
				});
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}

	/// <summary>
	/// The box holds seconds; 2.5 becomes a TimeSpan of two and a half seconds.
	/// </summary>
	private void ToolingTimeTextBox_TextChanged(object sender, TextChangedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null || _isUpdating) return;
			if (double.TryParse(ToolingTimeTextBox.Text, out double seconds)) {
				_looseRunner.TryRun((ct) => {
					env.ToolingTime = TimeSpan.FromSeconds(seconds);
				});
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}

	/// <summary>
	/// Each stroke box writes one coordinate on its own; nothing here compares the Min values with
	/// the Max values.
	/// </summary>
	private void StrokeMinXTextBox_TextChanged(object sender, TextChangedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null || _isUpdating) return;
			if (double.TryParse(StrokeMinXTextBox.Text, out double value)) {
				_looseRunner.TryRun((ct) => {
					env.StrokeLimitXyz_mm.Min.X = value;
				});
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}

	private void StrokeMinYTextBox_TextChanged(object sender, TextChangedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null || _isUpdating) return;
			if (double.TryParse(StrokeMinYTextBox.Text, out double value)) {
				_looseRunner.TryRun((ct) => {
					env.StrokeLimitXyz_mm.Min.Y = value;
				});
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}

	private void StrokeMinZTextBox_TextChanged(object sender, TextChangedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null || _isUpdating) return;
			if (double.TryParse(StrokeMinZTextBox.Text, out double value)) {
				_looseRunner.TryRun((ct) => {
					env.StrokeLimitXyz_mm.Min.Z = value;
				});
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}

	private void StrokeMaxXTextBox_TextChanged(object sender, TextChangedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null || _isUpdating) return;
			if (double.TryParse(StrokeMaxXTextBox.Text, out double value)) {
				_looseRunner.TryRun((ct) => {
					env.StrokeLimitXyz_mm.Max.X = value;
				});
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}

	private void StrokeMaxYTextBox_TextChanged(object sender, TextChangedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null || _isUpdating) return;
			if (double.TryParse(StrokeMaxYTextBox.Text, out double value)) {
				_looseRunner.TryRun((ct) => {
					env.StrokeLimitXyz_mm.Max.Y = value;
				});
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}

	private void StrokeMaxZTextBox_TextChanged(object sender, TextChangedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null || _isUpdating) return;
			if (double.TryParse(StrokeMaxZTextBox.Text, out double value)) {
				_looseRunner.TryRun((ct) => {
					env.StrokeLimitXyz_mm.Max.Z = value;
				});
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}

	/// <summary>
	/// Clicking does not change the env: the checkbox is set back to the env's own axis flag, and
	/// only the enabled state of the rotary boxes is refreshed. No _isUpdating check is needed,
	/// because setting IsChecked from code does not raise Click.
	/// </summary>
	private void AxisEnabledCheckBox_Click(object sender, RoutedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null) return;

			// -1 marks a sender that is none of the three checkboxes, and then nothing is changed.
			int axis = -1;

			if (sender == AxisEnabledACheckBox) axis = 0;
			else if (sender == AxisEnabledBCheckBox) axis = 1;
			else if (sender == AxisEnabledCCheckBox) axis = 2;

			if (axis >= 0) {
				switch (axis) {
					case 0:
						AxisEnabledACheckBox.IsChecked = env.IsAxisAExisted;
						break;
					case 1:
						AxisEnabledBCheckBox.IsChecked = env.IsAxisBExisted;
						break;
					case 2:
						AxisEnabledCCheckBox.IsChecked = env.IsAxisCExisted;
						break;
				}

				UpdateRotaryControlStates();
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}

	/// <summary>
	/// Unlike the stroke handlers, this action calls SetRotaryMinDegrees, which reads NcEnv again
	/// when it runs, so the write goes to the env that is current at that moment.
	/// </summary>
	private void RotaryMinATextBox_TextChanged(object sender, TextChangedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null || _isUpdating) return;
			if (double.TryParse(RotaryMinATextBox.Text, out double value)) {
				_looseRunner.TryRun((ct) => {
					SetRotaryMinDegrees(0, value);
				});
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}

	private void RotaryMinBTextBox_TextChanged(object sender, TextChangedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null || _isUpdating) return;
			if (double.TryParse(RotaryMinBTextBox.Text, out double value)) {
				_looseRunner.TryRun((ct) => {
					SetRotaryMinDegrees(1, value);
				});
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}

	private void RotaryMinCTextBox_TextChanged(object sender, TextChangedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null || _isUpdating) return;
			if (double.TryParse(RotaryMinCTextBox.Text, out double value)) {
				_looseRunner.TryRun((ct) => {
					SetRotaryMinDegrees(2, value);
				});
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}

	/// <summary>
	/// The typed value is the upper limit in degrees for axis A; 45 stores π/4 rad.
	/// </summary>
	private void RotaryMaxATextBox_TextChanged(object sender, TextChangedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null || _isUpdating) return;
			if (double.TryParse(RotaryMaxATextBox.Text, out double value)) {
				_looseRunner.TryRun((ct) => {
					SetRotaryMaxDegrees(0, value);
				});
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}

	private void RotaryMaxBTextBox_TextChanged(object sender, TextChangedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null || _isUpdating) return;
			if (double.TryParse(RotaryMaxBTextBox.Text, out double value)) {
				_looseRunner.TryRun((ct) => {
					SetRotaryMaxDegrees(1, value);
				});
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}

	private void RotaryMaxCTextBox_TextChanged(object sender, TextChangedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null || _isUpdating) return;
			if (double.TryParse(RotaryMaxCTextBox.Text, out double value)) {
				_looseRunner.TryRun((ct) => {
					SetRotaryMaxDegrees(2, value);
				});
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}

	/// <summary>
	/// The typed value is in rpm for axis A and is stored in rad/s by SetRotaryMaxRpm.
	/// </summary>
	private void RotaryMaxSpeedATextBox_TextChanged(object sender, TextChangedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null || _isUpdating) return;
			if (double.TryParse(RotaryMaxSpeedATextBox.Text, out double value)) {
				_looseRunner.TryRun((ct) => {
					SetRotaryMaxRpm(0, value);
				});
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}

	private void RotaryMaxSpeedBTextBox_TextChanged(object sender, TextChangedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null || _isUpdating) return;
			if (double.TryParse(RotaryMaxSpeedBTextBox.Text, out double value)) {
				_looseRunner.TryRun((ct) => {
					SetRotaryMaxRpm(1, value);
				});
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}

	/// <summary>
	/// Same as the A and B speed handlers, using axis index 2 for C.
	/// </summary>
	private void RotaryMaxSpeedCTextBox_TextChanged(object sender, TextChangedEventArgs e) {
		try {
			var env = NcEnv;
			if (env == null || _isUpdating) return;
			if (double.TryParse(RotaryMaxSpeedCTextBox.Text, out double value)) {
				_looseRunner.TryRun((ct) => {
					SetRotaryMaxRpm(2, value);
				});
			}
		} catch (Exception ex) {
			_logger.LogError(ex, "{Message}", ex.Message);
		}
	}
}
