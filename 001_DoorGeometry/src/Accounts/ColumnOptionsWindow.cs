/*
 * A modeless WPF options panel for a column-placing tool. It edits its own ColumnFitOptions
 * object: the column family, the width and depth parameters, rounding, reuse of existing types,
 * type naming, and base and top levels with offsets. After each user edit it raises
 * SettingsChanged with a fresh Clone. The host opens it with Open, then drives it through
 * SetPickMode, UpdateFamilies, ShowColumnTypes and SetStatus, and listens to TypeChosen,
 * SizeApplied and PickRequested. The `updating` flag stops change handlers from treating the
 * code's own filling of controls as user edits. Finish and Esc post an Escape keystroke to the
 * owner window handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Framing;
using WindowGeometry;
using Orientation = System.Windows.Controls.Orientation;

namespace Accounts
{
	/// <summary>
	/// Panel for the options of one picking session; create it only through Open, which also
	/// records the owner handle that SendEscapeKey needs.
	/// </summary>
	public sealed class ColumnOptionsWindow : Window
	{
		/// <summary>
		/// Builds every control, lays them out, loads the settings into them, and only then
		/// attaches the change handlers, so that setting initial values does not publish settings
		/// halfway through loading.
		/// </summary>
		private ColumnOptionsWindow(IList<ShadingOptions> families, IList<string> levels, ColumnFitOptions settings)
		{
			this.prompt = ColumnOptionsWindow.Note("");
			this.rbStructural = new RadioButton
			{
				Content = "Structural Column",
				GroupName = "cat",
				Margin = new Thickness(0.0, 0.0, 16.0, 0.0)
			};
			this.rbArch = new RadioButton
			{
				Content = "Architectural Column",
				GroupName = "cat"
			};
			this.cbFamily = ColumnOptionsWindow.CreateCombo(false);
			this.cbWidth = ColumnOptionsWindow.CreateCombo(true);
			this.cbDepth = ColumnOptionsWindow.CreateCombo(true);
			this.cbBase = ColumnOptionsWindow.CreateCombo(false);
			this.cbTop = ColumnOptionsWindow.CreateCombo(false);
			this.cbLastType = ColumnOptionsWindow.CreateCombo(false);
			this.cbUnit = new ComboBox
			{
				ItemsSource = new string[]
				{
					"mm",
					"cm",
					"m"
				},
				Width = 70.0,
				Height = 26.0
			};
			this.familyInfo = ColumnOptionsWindow.Note("");
			this.nameExample = ColumnOptionsWindow.Note("");
			this.lastInfo = new TextBlock
			{
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
			};
			this.status = new TextBlock
			{
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
				Foreground = Brushes.DarkGreen
			};
			this.tbRound = ColumnOptionsWindow.CreateSmallTextBox();
			this.tbTolerance = ColumnOptionsWindow.CreateSmallTextBox();
			this.tbBaseOffset = ColumnOptionsWindow.CreateSmallTextBox();
			this.tbTopOffset = ColumnOptionsWindow.CreateSmallTextBox();
			this.tbLastWidth = ColumnOptionsWindow.CreateSmallTextBox();
			this.tbLastDepth = ColumnOptionsWindow.CreateSmallTextBox();
			this.tbPrefix = ColumnOptionsWindow.CreateTextBox(double.NaN);
			this.tbSeparator = ColumnOptionsWindow.CreateTextBox(60.0);
			this.tbUnitSeparator = ColumnOptionsWindow.CreateTextBox(60.0);
			CheckBox chReuse = new CheckBox();
			chReuse.Content = "Use an existing type within";
			chReuse.VerticalAlignment = VerticalAlignment.Center;
			this.chReuse = chReuse;
			CheckBox chShowUnit = new CheckBox();
			chShowUnit.Content = "write the unit";
			chShowUnit.VerticalAlignment = VerticalAlignment.Center;
			chShowUnit.Margin = new Thickness(10.0, 0.0, 0.0, 0.0);
			this.chShowUnit = chShowUnit;
			CheckBox chBaseScan = new CheckBox();
			chBaseScan.Content = "from the scan";
			chBaseScan.VerticalAlignment = VerticalAlignment.Center;
			chBaseScan.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
			this.chBaseScan = chBaseScan;
			CheckBox chTopScan = new CheckBox();
			chTopScan.Content = "from the scan";
			chTopScan.VerticalAlignment = VerticalAlignment.Center;
			chTopScan.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
			this.chTopScan = chTopScan;
			this.lastPanel = new StackPanel
			{
				Visibility = Visibility.Collapsed
			};
			this.btnApply = new Button
			{
				Content = "Apply",
				Padding = new Thickness(10.0, 2.0, 10.0, 2.0),
				Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
				ToolTip = "Give the last column this size (an existing type of this size, else a new type)"
			};
			this.btnFinish = new Button
			{
				Content = "Finish (Esc)",
				MinWidth = 110.0,
				Padding = new Thickness(8.0, 3.0, 8.0, 3.0),
				ToolTip = "End the tool (as Esc in the view)"
			};
			this.btnPickAgain = new Button
			{
				Content = "▶ Pick",
				MinWidth = 90.0,
				Padding = new Thickness(8.0, 3.0, 8.0, 3.0),
				Margin = new Thickness(0.0, 0.0, 8.0, 0.0),
				ToolTip = "Start picking again (after Esc)",
				IsEnabled = false
			};
			this.families = families;
			// All later reads and writes go to this Clone result; outsiders only ever receive
			// further Clone results from GetSettings.
			this.settings = settings.Clone();
			DialogHelpers.ConfigureDialogWindow(this, "Column - options", 470.0);
			base.Background = Brushes.White;
			base.FontFamily = new FontFamily("Segoe UI");
			base.FontSize = 13.0;
			base.MinWidth = 380.0;
			base.MinHeight = 200.0;
			StackPanel root = new StackPanel
			{
				Margin = new Thickness(16.0, 12.0, 16.0, 14.0)
			};
			root.Children.Add(this.prompt);
			root.Children.Add(DialogHelpers.CreateHeading("Family"));
			root.Children.Add(new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Margin = new Thickness(0.0, 0.0, 0.0, 4.0),
				Children = 
				{
					this.rbStructural,
					this.rbArch
				}
			});
			root.Children.Add(DialogHelpers.CreateLabeledRow("Family", this.cbFamily));
			root.Children.Add(DialogHelpers.CreateLabeledRow("Width b / diameter", this.cbWidth));
			this.depthRow = DialogHelpers.CreateLabeledRow("Depth h", this.cbDepth);
			root.Children.Add(this.depthRow);
			root.Children.Add(this.familyInfo);
			root.Children.Add(DialogHelpers.CreateHeading("Size"));
			root.Children.Add(DialogHelpers.CreateLabeledRow("Round sizes to", ColumnOptionsWindow.Row(new FrameworkElement[]
			{
				this.tbRound,
				ColumnOptionsWindow.Hint(LengthUnits.CurrentSuffix() + "  (0 = exact)")
			})));
			root.Children.Add(DialogHelpers.CreateLabeledRow("Existing types", ColumnOptionsWindow.Row(new FrameworkElement[]
			{
				this.chReuse,
				this.tbTolerance,
				ColumnOptionsWindow.Hint(LengthUnits.CurrentSuffix() + ", else a new type")
			})));
			root.Children.Add(ColumnOptionsWindow.Note("Steel families: always the nearest existing type."));
			StackPanel nameBody = new StackPanel();
			nameBody.Children.Add(DialogHelpers.CreateLabeledRow("Name (fixed)", this.tbPrefix));
			nameBody.Children.Add(DialogHelpers.CreateLabeledRow("Separator after it", this.tbSeparator));
			nameBody.Children.Add(DialogHelpers.CreateLabeledRow("Unit", ColumnOptionsWindow.Row(new FrameworkElement[]
			{
				this.cbUnit,
				this.chShowUnit
			})));
			nameBody.Children.Add(DialogHelpers.CreateLabeledRow("Separator before it", this.tbUnitSeparator));
			nameBody.Children.Add(this.nameExample);
			root.Children.Add(new Expander
			{
				Header = "Type name (new types)",
				Content = nameBody,
				Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
			});
			root.Children.Add(DialogHelpers.CreateHeading("Base and top"));
			this.cbBase.ItemsSource = LevelChoices("Auto (the current level)");
			this.cbTop.ItemsSource = LevelChoices("Auto (the level above)");
			this.cbBase.Width = (this.cbTop.Width = 170.0);
			root.Children.Add(DialogHelpers.CreateLabeledRow("Base", ColumnOptionsWindow.Row(new FrameworkElement[]
			{
				this.cbBase,
				this.chBaseScan,
				this.tbBaseOffset,
				ColumnOptionsWindow.Hint(LengthUnits.CurrentSuffix())
			})));
			root.Children.Add(DialogHelpers.CreateLabeledRow("Top", ColumnOptionsWindow.Row(new FrameworkElement[]
			{
				this.cbTop,
				this.chTopScan,
				this.tbTopOffset,
				ColumnOptionsWindow.Hint(LengthUnits.CurrentSuffix())
			})));
			this.lastPanel.Children.Add(DialogHelpers.CreateHeading("Last column"));
			this.lastPanel.Children.Add(this.lastInfo);
			this.lastDepthRow = ColumnOptionsWindow.Row(new FrameworkElement[]
			{
				ColumnOptionsWindow.Hint("  x  h "),
				this.tbLastDepth
			});
			this.lastPanel.Children.Add(DialogHelpers.CreateLabeledRow("Size (" + LengthUnits.UnitLabel(null) + ")", ColumnOptionsWindow.Row(new FrameworkElement[]
			{
				ColumnOptionsWindow.Hint("b "),
				this.tbLastWidth,
				this.lastDepthRow,
				this.btnApply
			})));
			this.cbLastType.MaxDropDownHeight = 360.0;
			this.lastPanel.Children.Add(DialogHelpers.CreateLabeledRow("Or a type", this.cbLastType));
			root.Children.Add(this.lastPanel);
			root.Children.Add(this.status);
			DockPanel buttons = new DockPanel
			{
				LastChildFill = false,
				Margin = new Thickness(0.0, 12.0, 0.0, 0.0)
			};
			this.btnFinish.Click += delegate(object _, RoutedEventArgs ___)
			{
				this.SendEscapeKey();
			};
			DockPanel.SetDock(this.btnFinish, Dock.Right);
			buttons.Children.Add(this.btnFinish);
			this.btnPickAgain.Click += delegate(object _, RoutedEventArgs ___)
			{
				this.btnPickAgain.IsEnabled = false;
				Action pickAgain = this.PickRequested;
				if (pickAgain == null)
				{
					return;
				}
				pickAgain();
			};
			DockPanel.SetDock(this.btnPickAgain, Dock.Right);
			buttons.Children.Add(this.btnPickAgain);
			root.Children.Add(buttons);
			base.Content = new ScrollViewer
			{
				Content = root,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
			};
			Rect work = SystemParameters.WorkArea;
			base.MaxHeight = work.Height - 40.0;
			// While this flag is set, ReadInputs and the selection handlers return at once, so the
			// half-filled controls are never read back into settings.
			this.updating = true;
			this.rbStructural.IsChecked = new bool?(this.settings.IsStructural);
			this.rbArch.IsChecked = new bool?(!this.settings.IsStructural);
			// Passing false keeps the stored width and depth parameters, provided the saved family
			// still appears in the list for the current category.
			this.LoadFamilies(false);
			// UseInches must be set before the round step is shown, because it decides which
			// stored step is used.
			this.settings.UseInches = LengthUnits.IsImperial(null);
			// FormatLength is given millimetres, as with the other *Mm values, so an inch step is
			// scaled first: 0.5 in becomes 12.7 mm. ReadInputs reverses this scaling.
			this.tbRound.Text = LengthUnits.FormatLength(this.settings.UseInches ? (this.settings.RoundStepInches * 25.4) : this.settings.RoundStepMm);
			this.chReuse.IsChecked = new bool?(this.settings.SuggestEnabled);
			this.tbTolerance.Text = LengthUnits.FormatLength(this.settings.SuggestToleranceMm);
			this.tbPrefix.Text = this.settings.NamePrefix;
			this.tbSeparator.Text = this.settings.NameSeparator;
			this.tbUnitSeparator.Text = this.settings.NameUnitSeparator;
			// In inch mode the unit is fixed to "in" and cannot be changed, so ReadInputs leaves
			// NameUnit untouched.
			if (this.settings.UseInches)
			{
				this.cbUnit.ItemsSource = new string[]
				{
					"in"
				};
				this.cbUnit.SelectedIndex = 0;
				this.cbUnit.IsEnabled = false;
				this.chShowUnit.IsEnabled = false;
			}
			else
			{
				// If NameUnit is not one of mm, cm or m, no item gets selected, and ReadInputs
				// later falls back to "mm".
				this.cbUnit.SelectedItem = this.settings.NameUnit;
			}
			this.chShowUnit.IsChecked = new bool?(this.settings.ShowUnit);
			// An empty level value selects the leading "Auto" entry, and so does a level name that
			// no longer exists.
			ColumnOptionsWindow.SelectLevel(this.cbBase, this.settings.BaseLevel);
			ColumnOptionsWindow.SelectLevel(this.cbTop, this.settings.TopLevel);
			this.chBaseScan.IsChecked = new bool?(this.settings.BaseFromScan);
			this.chTopScan.IsChecked = new bool?(this.settings.TopFromScan);
			this.tbBaseOffset.Text = LengthUnits.FormatLength(this.settings.BaseOffsetMm);
			this.tbTopOffset.Text = LengthUnits.FormatLength(this.settings.TopOffsetMm);
			this.UpdateInfo();
			this.updating = false;
			// Only Checked is handled: in a radio group, checking one button unchecks the other,
			// so each switch raises exactly one call.
			this.rbStructural.Checked += delegate(object _, RoutedEventArgs ___)
			{
				this.OnCategoryChanged();
			};
			this.rbArch.Checked += delegate(object _, RoutedEventArgs ___)
			{
				this.OnCategoryChanged();
			};
			// A new family resets the width and depth guesses to that family's parameters; the
			// settings are published after the flag is cleared, because ReadInputs ignores calls
			// while it is set.
			this.cbFamily.SelectionChanged += delegate(object _, SelectionChangedEventArgs ___)
			{
				if (this.updating)
				{
					return;
				}
				this.updating = true;
				this.LoadParameters(true);
				this.updating = false;
				this.ReadInputs();
			};
			foreach (ComboBox combo in new ComboBox[]
			{
				this.cbWidth,
				this.cbDepth
			})
			{
				// Reading is deferred because, when an editable ComboBox raises SelectionChanged,
				// its Text still holds the old item; the queued call reads the new text.
				combo.SelectionChanged += delegate(object _, SelectionChangedEventArgs ___)
				{
					this.Dispatcher.BeginInvoke(new Action(this.ReadInputs));
				};
				// TextChanged bubbles up from the editable text part of the combo, so parameter
				// names typed by hand are also picked up.
				combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(delegate(object _, TextChangedEventArgs ___)
				{
					this.ReadInputs();
				}));
			}
			// Each keystroke re-reads every control. Text that cannot be parsed leaves the
			// previous setting in place instead of clearing it.
			TextBox[] inputBoxes = new TextBox[]
			{
				this.tbRound,
				this.tbTolerance,
				this.tbBaseOffset,
				this.tbTopOffset,
				this.tbPrefix,
				this.tbSeparator,
				this.tbUnitSeparator
			};
			for (int i = 0; i < inputBoxes.Length; i++)
			{
				inputBoxes[i].TextChanged += delegate(object _, TextChangedEventArgs ___)
				{
					this.ReadInputs();
				};
			}
			foreach (ComboBox combo in new ComboBox[]
			{
				this.cbBase,
				this.cbTop,
				this.cbUnit
			})
			{
				combo.SelectionChanged += delegate(object _, SelectionChangedEventArgs ___)
				{
					this.ReadInputs();
				};
			}
			// Click fires only for user toggles, not when IsChecked is set in code, so loading the
			// initial values here does not trigger a read.
			foreach (CheckBox check in new CheckBox[]
			{
				this.chReuse,
				this.chShowUnit,
				this.chBaseScan,
				this.chTopScan
			})
			{
				check.Click += delegate(object _, RoutedEventArgs ___)
				{
					this.ReadInputs();
				};
			}
			this.btnApply.Click += delegate(object _, RoutedEventArgs ___)
			{
				this.OnApplyClicked();
			};
			// Pressing Enter in either size box goes through the same validation path as clicking
			// Apply.
			this.tbLastWidth.KeyDown += delegate(object _, KeyEventArgs e)
			{
				if (e.Key != Key.Return)
				{
					return;
				}
				this.btnApply.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
			};
			this.tbLastDepth.KeyDown += delegate(object _, KeyEventArgs e)
			{
				if (e.Key != Key.Return)
				{
					return;
				}
				this.btnApply.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
			};
			// ShowColumnTypes refills this list while `updating` is set, so only a selection made
			// by the user raises TypeChosen with the type name.
			this.cbLastType.SelectionChanged += delegate(object _, SelectionChangedEventArgs ___)
			{
				if (this.updating)
				{
					return;
				}
				ColumnChoice lastDef = this.cbLastType.SelectedItem as ColumnChoice;
				if (lastDef == null)
				{
					return;
				}
				Action<string> action = this.TypeChosen;
				if (action == null)
				{
					return;
				}
				action(lastDef.Value);
			};
			// Esc is taken over only while picking, which is when Finish is enabled. It is marked
			// handled and forwarded to the owner window. When not picking, the key passes through
			// normally.
			base.PreviewKeyDown += delegate(object _, KeyEventArgs e)
			{
				if (e.Key != Key.Escape)
				{
					return;
				}
				if (!this.btnFinish.IsEnabled)
				{
					return;
				}
				e.Handled = true;
				this.SendEscapeKey();
			};
			// The first entry has an empty Value, meaning automatic level choice. Each project
			// level follows, with the same text as label and value. The list is built from the
			// `levels` argument of the constructor.
			List<ColumnChoice> LevelChoices(string first)
			{
				return new ColumnChoice[]
				{
					new ColumnChoice
					{
						Label = first,
						Value = ""
					}
				}.Concat(from lv in levels
				select new ColumnChoice
				{
					Label = lv,
					Value = lv
				}).ToList<ColumnChoice>();
			}
		}

		/// <summary>
		/// Receives a copy, so handlers can keep it without seeing later edits made in the panel.
		/// </summary>
		public event Action<ColumnFitOptions> SettingsChanged;

		public event Action<string> TypeChosen;

		/// <summary>
		/// Arguments are width then depth, both parsed from the panel. For a round column, depth
		/// equals width.
		/// </summary>
		public event Action<double, double> SizeApplied;

		public event Action PickRequested;

		/// <summary>
		/// PostMessage only queues the message and returns; the owner processes it on its own
		/// message loop.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "PostMessage")]
		private static extern bool PostMessage(nint hWnd, int msg, nint wParam, nint lParam);

		public ColumnFitOptions GetSettings()
		{
			return this.settings.Clone();
		}

		/// <summary>
		/// The owner handle is used twice: WPF ownership keeps the panel tied to the host window,
		/// and SendEscapeKey posts to it. The panel does not take focus when shown. A saved
		/// position is used only when both left and top are given.
		/// </summary>
		public static ColumnOptionsWindow Open(nint owner, IList<ShadingOptions> families, IList<string> levels, ColumnFitOptions settings, double? left = null, double? top = null)
		{
			ColumnOptionsWindow w = new ColumnOptionsWindow(families, levels, settings);
			w.ownerHandle = owner;
			w.ShowActivated = false;
			w.ResizeMode = ResizeMode.CanResizeWithGrip;
			new WindowInteropHelper(w).Owner = owner;
			if (left != null && top != null)
			{
				w.WindowStartupLocation = WindowStartupLocation.Manual;
				w.Left = left.Value;
				w.Top = top.Value;
			}
			w.Show();
			return w;
		}

		/// <summary>
		/// Exactly one of Finish and Pick is enabled at a time. The prompt wording depends on the
		/// tool name matching "Pick to Column" exactly.
		/// </summary>
		public void SetPickMode(string tool, bool picking)
		{
			this.btnFinish.IsEnabled = picking;
			this.btnPickAgain.IsEnabled = !picking;
			base.Title = tool + " - options" + (picking ? "" : " (not picking: ▶ Pick to go on)");
			this.prompt.Text = ((tool == "Pick to Column") ? "Click two opposite corners, then one of the other two (a round family: three points of the edge). " : "Click inside a column's outline of points (seen from above, the Section Box through the columns). ") + "Changes count from the next column. Esc or Finish stops picking; ▶ Pick goes on; close the panel when done.";
		}

		/// <summary>
		/// Replaces the family list without resetting parameters, unless the chosen family has
		/// disappeared. It then publishes the settings, since Family or the parameter names may
		/// have changed.
		/// </summary>
		public void UpdateFamilies(IList<ShadingOptions> families)
		{
			this.updating = true;
			this.families = families;
			this.LoadFamilies(false);
			this.updating = false;
			Action<ColumnFitOptions> action = this.SettingsChanged;
			if (action == null)
			{
				return;
			}
			action(this.GetSettings());
		}

		/// <summary>
		/// Shows the last-column section. It fills the size boxes with the rounded width and depth,
		/// hides the depth box for round columns, and lists the candidate types. The entry whose
		/// name equals selectedName is preselected; if none matches, nothing is selected.
		/// </summary>
		public void ShowColumnTypes(string info, double width, double depth, bool isRound, IList<ElementSizing> types, string selectedName)
		{
			this.updating = true;
			this.lastIsRound = isRound;
			this.lastPanel.Visibility = Visibility.Visible;
			this.lastInfo.Text = info;
			this.tbLastWidth.Text = LengthUnits.FormatLength(this.settings.RoundSize(width));
			this.tbLastDepth.Text = LengthUnits.FormatLength(this.settings.RoundSize(depth));
			this.lastDepthRow.Visibility = (isRound ? Visibility.Collapsed : Visibility.Visible);
			List<ColumnChoice> choices = (from t in types
			select new ColumnChoice
			{
				// Each label holds the type name, then "D" plus the width for round columns or
				// width x height otherwise, then the type's Depth formatted in millimetres with at
				// most one decimal.
				Label = string.Format("{0}   ·   {1}   ·   {2} off", t.Name, isRound ? ("D " + LengthUnits.FormatLength(t.Width)) : (LengthUnits.FormatLength(t.Width) + " x " + LengthUnits.FormatLength(t.Height)), LengthUnits.FormatMillimetres(t.Depth, "0.#")),
				Value = t.Name
			}).ToList<ColumnChoice>();
			this.cbLastType.ItemsSource = choices;
			this.cbLastType.SelectedItem = choices.FirstOrDefault((ColumnChoice c) => c.Value == selectedName);
			this.updating = false;
		}

		/// <summary>
		/// A null text clears the line. The colour is green when ok is true and red otherwise.
		/// </summary>
		public void SetStatus(string text, bool ok = true)
		{
			this.status.Text = (text ?? "");
			this.status.Foreground = (ok ? Brushes.DarkGreen : Brushes.Firebrick);
		}

		/// <summary>
		/// Switching category swaps the whole family list, so the parameter guesses are always
		/// reset for the family that ends up selected.
		/// </summary>
		private void OnCategoryChanged()
		{
			if (this.updating)
			{
				return;
			}
			this.updating = true;
			this.settings.IsStructural = this.rbStructural.IsChecked.GetValueOrDefault();
			this.LoadFamilies(true);
			this.updating = false;
			this.ReadInputs();
		}

		/// <summary>
		/// Lists only the families in the current category. The saved family is kept if present;
		/// otherwise the first one is taken, and in that case the parameters are reset. Example: a
		/// saved "X" missing from the new list selects the first name, and resetParameters becomes
		/// true. An empty list leaves no selection.
		/// </summary>
		private void LoadFamilies(bool resetParameters)
		{
			List<string> typeNames = (from f in this.families
			where this.MatchesCategory(f)
			select f.Name).ToList<string>();
			this.cbFamily.ItemsSource = typeNames;
			bool survived = typeNames.Contains(this.settings.Family);
			this.cbFamily.SelectedItem = (survived ? this.settings.Family : typeNames.FirstOrDefault<string>());
			this.LoadParameters(resetParameters || !survived);
		}

		/// <summary>
		/// Points the width combo at the selected family's parameter names, and the depth combo at
		/// the same names with the no-depth placeholder in front. On reset it guesses both
		/// parameters. With no family, the lists are empty and Family becomes "".
		/// </summary>
		private void LoadParameters(bool resetParameters)
		{
			ShadingOptions f = this.SelectedFamily();
			this.settings.Family = ((f != null) ? f.Name : null) ?? "";
			IList<string> sizes = (f != null) ? f.Options : null;
			if (sizes == null)
			{
				sizes = new List<string>();
			}
			this.cbWidth.ItemsSource = sizes;
			List<string> additional = new List<string>
			{
				NoDepthParam
			};
			additional.AddRange(sizes);
			this.cbDepth.ItemsSource = additional;
			if (resetParameters && f != null)
			{
				// Priority lists are checked in order, and the first match wins. A family with the
				// Transparent flag looks for a diameter-like name first. If nothing matches, the
				// first parameter is used, or "" when the family has none.
				this.settings.WidthParam = (ColumnOptionsWindow.FirstPresent(sizes, f.Transparent ? new string[]
				{
					"Diameter",
					"D",
					"d",
					"b",
					"Width"
				} : new string[]
				{
					"b",
					"Width",
					"bf",
					"B",
					"Width b"
				}) ?? sizes.FirstOrDefault<string>()) ?? "";
				ColumnFitOptions target = this.settings;
				string depthParam;
				if (!f.Transparent)
				{
					// The depth guess skips the chosen width parameter, so both never name the
					// same parameter. Example: sizes {"d","Width"} give width "Width" and depth
					// "d".
					depthParam = (ColumnOptionsWindow.FirstPresent(sizes.Where(new Func<string, bool>(this.IsNotWidthParam)).ToList<string>(), new string[]
					{
						"h",
						"Depth",
						"d",
						"H",
						"Depth h"
					}) ?? "");
				}
				else
				{
					// "-" is the stored marker for having no depth parameter; the combo shows it
					// as NoDepthParam.
					depthParam = "-";
				}
				target.DepthParam = depthParam;
			}
			else if (f != null && f.Transparent && this.settings.DepthParam == "")
			{
				this.settings.DepthParam = "-";
			}
			this.cbWidth.Text = this.settings.WidthParam;
			// When the settings report a round column, the placeholder is shown instead of the
			// stored name; ReadInputs maps it back to "-".
			this.cbDepth.Text = (this.settings.IsRound() ? NoDepthParam : this.settings.DepthParam);
			this.UpdateInfo();
		}

		/// <summary>
		/// Matches on both the selected name and the current category. It returns null when nothing
		/// is selected.
		/// </summary>
		private ShadingOptions SelectedFamily()
		{
			return this.families.FirstOrDefault(new Func<ShadingOptions, bool>(this.IsSelectedFamily));
		}

		/// <summary>
		/// Returns the first word, in the order given, that appears in names, or null. The order of
		/// the words decides the result, not the order of the names.
		/// </summary>
		private static string FirstPresent(IList<string> names, params string[] notchWords)
		{
			return notchWords.FirstOrDefault((string w) => names.Contains(w));
		}

		/// <summary>
		/// Copies every control into settings, refreshes the info lines and publishes a copy.
		/// Values that fail to parse are skipped, and so are negative round steps and tolerances,
		/// so the previous value stays. Offsets may be negative.
		/// </summary>
		private void ReadInputs()
		{
			if (this.updating)
			{
				return;
			}
			this.settings.IsStructural = this.rbStructural.IsChecked.GetValueOrDefault();
			this.settings.WidthParam = (this.cbWidth.Text ?? "").Trim();
			string amtRaw = (this.cbDepth.Text ?? "").Trim();
			this.settings.DepthParam = ((amtRaw == NoDepthParam) ? "-" : amtRaw);
			double stepMm;
			if (LengthUnits.TryParseLength(this.tbRound.Text, out stepMm) && stepMm >= 0.0)
			{
				// The parsed value is in millimetres, so in inch mode it is divided by 25.4: 25.4
				// gives a step of 1 inch.
				if (this.settings.UseInches)
				{
					this.settings.RoundStepInches = stepMm / 25.4;
				}
				else
				{
					this.settings.RoundStepMm = stepMm;
				}
			}
			this.settings.SuggestEnabled = this.chReuse.IsChecked.GetValueOrDefault();
			double rb;
			if (LengthUnits.TryParseLength(this.tbTolerance.Text, out rb) && rb >= 0.0)
			{
				this.settings.SuggestToleranceMm = rb;
			}
			// The prefix is trimmed, but the separators are kept as typed so that spaces can act
			// as separators.
			this.settings.NamePrefix = this.tbPrefix.Text.Trim();
			this.settings.NameSeparator = this.tbSeparator.Text;
			this.settings.NameUnitSeparator = this.tbUnitSeparator.Text;
			if (!this.settings.UseInches)
			{
				this.settings.NameUnit = ((this.cbUnit.SelectedItem as string) ?? "mm");
			}
			this.settings.ShowUnit = this.chShowUnit.IsChecked.GetValueOrDefault();
			// A level combo without a selection leaves the stored level unchanged.
			ColumnChoice baseDef = this.cbBase.SelectedItem as ColumnChoice;
			if (baseDef != null)
			{
				this.settings.BaseLevel = baseDef.Value;
			}
			ColumnChoice topDef = this.cbTop.SelectedItem as ColumnChoice;
			if (topDef != null)
			{
				this.settings.TopLevel = topDef.Value;
			}
			this.settings.BaseFromScan = this.chBaseScan.IsChecked.GetValueOrDefault();
			this.settings.TopFromScan = this.chTopScan.IsChecked.GetValueOrDefault();
			double lb;
			if (LengthUnits.TryParseLength(this.tbBaseOffset.Text, out lb))
			{
				this.settings.BaseOffsetMm = lb;
			}
			double lh;
			if (LengthUnits.TryParseLength(this.tbTopOffset.Text, out lh))
			{
				this.settings.TopOffsetMm = lh;
			}
			this.UpdateInfo();
			Action<ColumnFitOptions> action = this.SettingsChanged;
			if (action == null)
			{
				return;
			}
			action(this.GetSettings());
		}

		/// <summary>
		/// Rebuilds the family summary, enables or disables the dependent inputs, and renders a
		/// sample name. It is called after every load and every read, so the text always reflects
		/// the current settings.
		/// </summary>
		private void UpdateInfo()
		{
			ShadingOptions f = this.SelectedFamily();
			this.familyInfo.Text = ((f != null) ? string.Format("{0} type(s) · {1} · {2} ({3}). {4}", new object[]
			{
				f.Transparency,
				this.settings.IsRound() ? "round: the diameter only" : "rectangular: b and h",
				f.Halftone ? "steel" : "concrete / other",
				f.Notes,
				(this.settings.IsRound() != f.Transparent) ? ("⚠ the family looks " + (f.Transparent ? "round" : "rectangular") + ": check the depth parameter.") : ""
			}) : ("No " + (this.rbStructural.IsChecked.GetValueOrDefault() ? "structural" : "architectural") + " column family in the project: load one (Insert > Load Family)."));
			// Offsets can be typed only when the level height is not taken from the scan. The unit
			// separator is editable only when the unit is written and the project is metric.
			this.tbBaseOffset.IsEnabled = !this.chBaseScan.IsChecked.GetValueOrDefault();
			this.tbTopOffset.IsEnabled = !this.chTopScan.IsChecked.GetValueOrDefault();
			this.tbUnitSeparator.IsEnabled = (this.chShowUnit.IsChecked.GetValueOrDefault() && !this.settings.UseInches);
			// The sample sizes 1247 x 1227 and round 503 are passed through RoundSize and
			// BuildName, so the example shows the effect of the current rounding and naming
			// options.
			this.nameExample.Text = string.Format("Example: {2} x {3} -> \"{0}\"; round {4} -> \"{1}\"", new object[]
			{
				this.settings.BuildName(this.settings.RoundSize(1247.0), this.settings.RoundSize(1227.0), false),
				this.settings.BuildName(this.settings.RoundSize(503.0), this.settings.RoundSize(503.0), true),
				LengthUnits.FormatLength(1247.0),
				LengthUnits.FormatLengthWithUnit(1227.0),
				LengthUnits.FormatLengthWithUnit(503.0)
			});
		}

		/// <summary>
		/// The width must parse and be above zero. The depth is checked only for rectangular
		/// columns. On failure a message is shown and no event is raised.
		/// </summary>
		private void OnApplyClicked()
		{
			double depth = 0.0;
			double width;
			if (!LengthUnits.TryParseLength(this.tbLastWidth.Text, out width) || width <= 0.0 || (!this.lastIsRound && (!LengthUnits.TryParseLength(this.tbLastDepth.Text, out depth) || depth <= 0.0)))
			{
				MessageBox.Show(this, "Type the size in " + LengthUnits.UnitDescription() + " (more than 0).", base.Title);
				return;
			}
			Action<double, double> action = this.SizeApplied;
			if (action == null)
			{
				return;
			}
			action(width, this.lastIsRound ? width : depth);
		}

		/// <summary>
		/// Does nothing until Open has stored a handle. It posts a key-down followed by a key-up,
		/// so the owner sees a complete Escape press.
		/// </summary>
		public void SendEscapeKey()
		{
			if (this.ownerHandle == 0)
			{
				return;
			}
			ColumnOptionsWindow.PostMessage(this.ownerHandle, WmKeyDown, VkEscape, 0);
			ColumnOptionsWindow.PostMessage(this.ownerHandle, WmKeyUp, VkEscape, 0);
		}

		/// <summary>
		/// Works only on lists of ColumnChoice. It selects the entry whose Value matches, otherwise
		/// the first entry.
		/// </summary>
		private static void SelectLevel(ComboBox box, string size)
		{
			IEnumerable<ColumnChoice> items = box.ItemsSource as IEnumerable<ColumnChoice>;
			if (items == null)
			{
				return;
			}
			box.SelectedItem = (items.FirstOrDefault((ColumnChoice t) => t.Value == size) ?? items.FirstOrDefault<ColumnChoice>());
		}

		private static StackPanel Row(params FrameworkElement[] items)
		{
			StackPanel row = new StackPanel
			{
				Orientation = Orientation.Horizontal
			};
			foreach (FrameworkElement item in items)
			{
				row.Children.Add(item);
			}
			return row;
		}

		private static TextBlock Hint(string text)
		{
			return new TextBlock
			{
				Text = text,
				Foreground = ColumnOptionsWindow.HintBrush,
				VerticalAlignment = VerticalAlignment.Center
			};
		}

		private static ComboBox CreateCombo(bool editable)
		{
			return new ComboBox
			{
				Height = 26.0,
				IsEditable = editable,
				IsTextSearchEnabled = true,
				Margin = new Thickness(0.0, 2.0, 0.0, 2.0)
			};
		}

		private static TextBox CreateSmallTextBox()
		{
			return new TextBox
			{
				Width = 56.0,
				Height = 26.0,
				Margin = new Thickness(6.0, 0.0, 0.0, 0.0),
				VerticalContentAlignment = VerticalAlignment.Center
			};
		}

		/// <summary>
		/// A NaN width lets the box stretch across its row; a fixed width keeps it left-aligned at
		/// that size.
		/// </summary>
		private static TextBox CreateTextBox(double width = double.NaN)
		{
			return new TextBox
			{
				Height = 26.0,
				Width = width,
				HorizontalAlignment = (double.IsNaN(width) ? HorizontalAlignment.Stretch : HorizontalAlignment.Left),
				VerticalContentAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0.0, 2.0, 0.0, 2.0)
			};
		}

		private static TextBlock Note(string text = "")
		{
			return new TextBlock
			{
				Text = text,
				Foreground = ColumnOptionsWindow.HintBrush,
				FontSize = 11.5,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0.0, 2.0, 0.0, 4.0)
			};
		}

		/// <summary>
		/// A family belongs to the current category when its Enabled flag equals the checked state
		/// of the structural radio button.
		/// </summary>
		private bool MatchesCategory(ShadingOptions f)
		{
			return f.Enabled == this.rbStructural.IsChecked.GetValueOrDefault();
		}

		/// <summary>
		/// Used to keep the depth guess from repeating the width parameter.
		/// </summary>
		private bool IsNotWidthParam(string name)
		{
			return name != this.settings.WidthParam;
		}

		/// <summary>
		/// Checking the category as well separates two families that share a name across
		/// categories.
		/// </summary>
		private bool IsSelectedFamily(ShadingOptions f)
		{
			return f.Name == (this.cbFamily.SelectedItem as string) && f.Enabled == this.rbStructural.IsChecked.GetValueOrDefault();
		}

		/// <summary>
		/// Win32 message codes and the virtual key used to post an Escape press.
		/// </summary>
		private const int WmKeyDown = 256;

		private const int WmKeyUp = 257;

		private const int VkEscape = 27;

		/// <summary>
		/// Display label in the depth combo for the stored "-" marker.
		/// </summary>
		private const string NoDepthParam = "(none: round family)";

		private IList<ShadingOptions> families;

		private readonly ColumnFitOptions settings;

		private nint ownerHandle;

		/// <summary>
		/// Set while code fills controls, so change handlers and ReadInputs ignore the events this
		/// causes.
		/// </summary>
		private bool updating;

		/// <summary>
		/// Set by ShowColumnTypes and read by OnApplyClicked, to decide whether a depth is
		/// required.
		/// </summary>
		private bool lastIsRound;

		private readonly TextBlock prompt;

		private readonly RadioButton rbStructural;

		private readonly RadioButton rbArch;

		private readonly ComboBox cbFamily;

		private readonly ComboBox cbWidth;

		private readonly ComboBox cbDepth;

		private readonly ComboBox cbBase;

		private readonly ComboBox cbTop;

		private readonly ComboBox cbLastType;

		private readonly ComboBox cbUnit;

		private readonly TextBlock familyInfo;

		private readonly TextBlock nameExample;

		private readonly TextBlock lastInfo;

		private readonly TextBlock status;

		private readonly TextBox tbRound;

		private readonly TextBox tbTolerance;

		private readonly TextBox tbBaseOffset;

		private readonly TextBox tbTopOffset;

		private readonly TextBox tbLastWidth;

		private readonly TextBox tbLastDepth;

		private readonly TextBox tbPrefix;

		private readonly TextBox tbSeparator;

		private readonly TextBox tbUnitSeparator;

		private readonly CheckBox chReuse;

		private readonly CheckBox chShowUnit;

		private readonly CheckBox chBaseScan;

		private readonly CheckBox chTopScan;

		private readonly StackPanel lastPanel;

		private readonly FrameworkElement depthRow;

		private readonly FrameworkElement lastDepthRow;

		private readonly Button btnApply;

		private readonly Button btnFinish;

		private readonly Button btnPickAgain;

		private static readonly Brush HintBrush = new SolidColorBrush(Color.FromRgb(96, 107, 120));

		/// <summary>
		/// Combo item whose ToString gives the displayed Label, while Value is what gets stored. An
		/// empty Value stands for the automatic level entry.
		/// </summary>
		private sealed class ColumnChoice
		{
			public override string ToString()
			{
				return this.Label;
			}

			public string Label;

			public string Value;
		}
	}
}
