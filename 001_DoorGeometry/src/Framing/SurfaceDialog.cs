using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using App.Commands;
using TormeTia.Revit.Services;
using TormeTia.Revit.Views;
using WindowGeometry;
using Orientation = System.Windows.Controls.Orientation;

namespace Framing;

/// <summary>Small modal question: what to create out of the picked points (slab/floor, roof or wall) and which base type.</summary>
/// <seealso cref="T:System.Windows.Window" />
public sealed class SurfaceDialog : System.Windows.Window
{
	private readonly Func<SurfaceKind, IList<SymbolReference>> getTypes;

	private readonly Func<SurfaceKind, string?> getKindName;

	private readonly ComboBox typeCombo;

	/// <summary>The button the dialog was closed with; Cancel when it was closed otherwise.</summary>
	public SurfaceDialogChoice Choice
	{
		get
		{
			return choice;
		}
		private set
		{
			choice = value;
		}
	}

	/// <summary>The chosen kind.</summary>
	public SurfaceKind SelectedKind
	{
		get
		{
			return selectedKind;
		}
		private set
		{
			selectedKind = value;
		}
	}

	/// <summary>The chosen type, null when the project has none of that kind.</summary>
	public SymbolReference? SelectedType
	{
		get
		{
			return selectedType;
		}
		private set
		{
			selectedType = value;
		}
	}

	/// <summary>Initializes a new instance of the <see cref="T:Framing.SurfaceDialog" /> class.</summary>
	/// <param name="picks">Points picked: the boundary and the parts are shown.</param>
	/// <param name="selected">Kind selected by default.</param>
	/// <param name="getTypes">Types of one kind.</param>
	/// <param name="getKindName">Name of the type to preselect for a kind, or null.</param>
	/// <param name="lastError">Error of the last create, shown at the top, or null.</param>
	/// <seealso cref="T:Framing.SurfaceDialog" />
	private SurfaceDialog(PointSet picks, SurfaceKind selected, Func<SurfaceKind, IList<SymbolReference>> getTypes, Func<SurfaceKind, string?> getKindName, string? lastError)
	{
		kindButtons = new Dictionary<SurfaceKind, System.Windows.Controls.RadioButton>();
		// Cancel is the default, so closing with the title bar, IsCancel or Esc leaves Cancel as
		// the choice.
		choice = SurfaceDialogChoice.Cancel;
		this.getTypes = getTypes;
		this.getKindName = getKindName;
		base.Title = "Pick to Surface";
		base.Width = 460.0;
		base.SizeToContent = SizeToContent.Height;
		base.ResizeMode = ResizeMode.NoResize;
		base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		base.ShowInTaskbar = false;
		base.Background = System.Windows.Media.Brushes.White;
		base.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
		base.FontSize = 13.0;
		StackPanel panel = new StackPanel();
		panel.Margin = new Thickness(20.0, 16.0, 20.0, 18.0);
		panel.Children.Add(new System.Windows.Controls.TextBlock
		{
			Text = "Create from the picked points",
			FontSize = 14.0,
			FontWeight = FontWeights.SemiBold,
			Foreground = ButtonStyles.TextBrush
		});
		panel.Children.Add(new System.Windows.Controls.TextBlock
		{
			Text = DescribePicks(picks),
			TextWrapping = TextWrapping.Wrap,
			Foreground = System.Windows.Media.Brushes.DimGray,
			Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
		});
		if (lastError != null)
		{
			panel.Children.Add(new System.Windows.Controls.TextBlock
			{
				Text = "⚠ " + lastError,
				TextWrapping = TextWrapping.Wrap,
				Foreground = ButtonStyles.WarningBrush,
				Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
			});
		}
		StackPanel kindRow = new StackPanel();
		kindRow.Orientation = Orientation.Horizontal;
		kindRow.Margin = new Thickness(0.0, 14.0, 0.0, 0.0);
		SurfaceKind[] kinds = new SurfaceKind[3]
		{
			SurfaceKind.Floor,
			SurfaceKind.Roof,
			SurfaceKind.Toposolid
		};
		foreach (SurfaceKind kind in kinds)
		{
			System.Windows.Controls.RadioButton radioButton = new System.Windows.Controls.RadioButton();
			radioButton.Content = kind.ToString();
			radioButton.GroupName = "kind";
			radioButton.Margin = new Thickness(0.0, 0.0, 22.0, 0.0);
			radioButton.FontSize = 14.0;
			// Each handler captures its own loop variable kind, so each radio button shows the
			// types of its own kind.
			radioButton.Checked += delegate
			{
				ShowTypesOf(kind);
			};
			kindButtons[kind] = radioButton;
			kindRow.Children.Add(radioButton);
		}
		panel.Children.Add(kindRow);
		panel.Children.Add(new System.Windows.Controls.TextBlock
		{
			Text = "Type",
			Foreground = ButtonStyles.TextBrush,
			Margin = new Thickness(0.0, 12.0, 0.0, 4.0)
		});
		typeCombo = new ComboBox();
		typeCombo.Height = 28.0;
		typeCombo.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
		panel.Children.Add(typeCombo);
		panel.Children.Add(new System.Windows.Controls.TextBlock
		{
			Text = "The boundary joins the outer points; the top passes through every point (floor and roof: the top face).",
			TextWrapping = TextWrapping.Wrap,
			FontSize = 11.5,
			Foreground = System.Windows.Media.Brushes.DimGray,
			Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
		});
		Button createButton = ButtonStyles.CreateDefaultButton("Create");
		createButton.IsDefault = true;
		createButton.Click += OnCreateClicked;
		Button pickMoreButton = ButtonStyles.CreateCancelButton("Pick more");
		pickMoreButton.Click += OnPickMoreClicked;
		Button removeLastButton = ButtonStyles.CreateCancelButton("Remove last point");
		// Remove last point is available only when at least one point exists.
		removeLastButton.IsEnabled = picks.GetPoints().Count > 0;
		removeLastButton.Click += OnRemoveLastClicked;
		Button cancel = ButtonStyles.CreateCancelButton("Cancel");
		cancel.IsCancel = true;
		WrapPanel buttonRow = new WrapPanel();
		buttonRow.HorizontalAlignment = HorizontalAlignment.Right;
		buttonRow.Margin = new Thickness(0.0, 16.0, 0.0, 0.0);
		System.Windows.Controls.Button[] buttons = new System.Windows.Controls.Button[4] { createButton, pickMoreButton, removeLastButton, cancel };
		foreach (System.Windows.Controls.Button button in buttons)
		{
			button.Margin = new Thickness(8.0, 4.0, 0.0, 0.0);
			buttonRow.Children.Add(button);
		}
		panel.Children.Add(buttonRow);
		base.Content = panel;
		// Checked only after typeCombo exists, because the Checked handler fills that list.
		kindButtons[selected].IsChecked = true;
		// MaxValue until Loaded, so the time difference is negative and any Esc that comes before
		// the window has loaded is also ignored.
		DateTime openedAt = DateTime.MaxValue;
		base.Loaded += delegate
		{
			openedAt = DateTime.Now;
		};
		base.PreviewKeyDown += delegate(object? _s, KeyEventArgs _e)
		{
			// Swallows an Esc within 800 ms of opening, so a key press still waiting from ending
			// the pick does not cancel the dialog at once.
			if (_e.Key == Key.Escape && (DateTime.Now - openedAt).TotalMilliseconds < EscapeGuardMilliseconds)
			{
				_e.Handled = true;
				Log.Info("Pick to Surface: an Esc right after the dialog opened was ignored");
			}
		};
	}

	private readonly Dictionary<SurfaceKind, System.Windows.Controls.RadioButton> kindButtons;

	private SurfaceDialogChoice choice;

	/// <summary>Shows the modal dialog: it returns when a button is used or the dialog is closed.</summary>
	/// <returns>The dialog, so the user's choice can be read.</returns>
	public static SurfaceDialog Ask(nint revitWindow, PointSet picks, SurfaceKind selected, Func<SurfaceKind, IList<SymbolReference>> getTypes, Func<SurfaceKind, string?> getKindName, string? lastError)
	{
		SurfaceDialog window = new SurfaceDialog(picks, selected, getTypes, getKindName, lastError);
		// Owned by the Revit window so CenterOwner centres the dialog over Revit and it stays
		// above it while it is open.
		new WindowInteropHelper(window).Owner = revitWindow;
		window.ShowDialog();
		return window;
	}

	/// <summary>Closes the dialog with the given choice.</summary>
	private void CloseWith(SurfaceDialogChoice result)
	{
		Choice = result;
		// Setting DialogResult closes the modal window and makes ShowDialog return in Ask.
		base.DialogResult = true;
	}

	/// <summary>Refills the type list with the current kind, selecting the preferred type by name when it exists.</summary>
	private void ShowTypesOf(SurfaceKind kind)
	{
		SelectedKind = kind;
		IList<SymbolReference> list = getTypes(kind);
		string? targetName = getKindName(kind);
		typeCombo.ItemsSource = list;
		// The type with the preferred name is selected; if there is none, or the name is null, the
		// first one is; if the list is empty nothing is selected.
		typeCombo.SelectedItem = list.FirstOrDefault(type => type.Name() == targetName) ?? list.FirstOrDefault();
	}

	/// <summary>Summary of the picked points: counts, elevations and area.</summary>
	private static string DescribePicks(PointSet picks)
	{
		// With no points there are no elevations or area to show, so only this short text is
		// returned.
		if (picks.GetPoints().Count == 0)
		{
			return "No point picked.";
		}
		string format = "{0} point(s): {1} on the boundary, {2} inside. Elevations {3} to {4} ({5} apart). Area {6:0.00} m².";
		object[] args = new object[7];
		args[0] = picks.GetPoints().Count;
		args[1] = picks.GetHullPoints().Count;
		args[2] = picks.GetInsidePoints().Count;
		args[3] = LengthUnits.FormatMillimetres(Math.Round(UnitConversion.FromInternalMillimeters(picks.GetMinZ())), "0");
		args[4] = LengthUnits.FormatMillimetres(Math.Round(UnitConversion.FromInternalMillimeters(picks.GetMaxZ())), "0");
		args[5] = LengthUnits.FormatMillimetres(Math.Round(UnitConversion.FromInternalMillimeters(picks.GetMaxZ() - picks.GetMinZ())), "0");
		// Multiplied by the square of metres per internal unit to turn the value into m². With
		// feet, 0.3048² ≈ 0.0929, so 100 gives about 9.29 m².
		args[6] = picks.GetArea() * Math.Pow(UnitConversion.FromInternalMeters(1.0), 2.0);
		string summary = string.Format(format, args);
		if (picks.GetDuplicateCount() > 0)
		{
			summary += $" {picks.GetDuplicateCount()} click(s) too close to another were left out.";
		}
		// Fewer than three boundary points enclose no area, so the text warns about it.
		if (picks.GetHullPoints().Count < 3)
		{
			summary += " At least 3 points around an area are needed.";
		}
		return summary;
	}

	/// <summary>Stores the chosen type and closes with Create; warns instead when the kind has no type.</summary>
	private void OnCreateClicked(object sender, RoutedEventArgs e)
	{
		// The selected item is null when the kind has no types, and then the dialog stays open.
		SelectedType = typeCombo.SelectedItem as SymbolReference;
		if (SelectedType == null)
		{
			System.Windows.MessageBox.Show(this, "The project has no type of this kind.", base.Title);
		}
		else
		{
			CloseWith(SurfaceDialogChoice.Create);
		}
	}

	/// <summary>Closes asking to keep clicking.</summary>
	private void OnPickMoreClicked(object sender, RoutedEventArgs e)
	{
		CloseWith(SurfaceDialogChoice.PickMore);
	}

	/// <summary>Closes asking to remove the last point.</summary>
	private void OnRemoveLastClicked(object sender, RoutedEventArgs e)
	{
		CloseWith(SurfaceDialogChoice.RemoveLast);
	}

	/// <summary>Time after opening during which an Esc is ignored.</summary>
	private const double EscapeGuardMilliseconds = 800.0;

	private SurfaceKind selectedKind;

	private SymbolReference? selectedType;
}
