using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using TormeTia.Revit.Views;
using WindowGeometry;
using Orientation = System.Windows.Controls.Orientation;

namespace Framing;

/// <summary>Small floating toolbar shown while points are picked, with Finish, Remove last and Cancel.</summary>
/// <remarks>
/// It is owned by the Revit window and is never activated. A button stores the chosen action, brings
/// the Revit window to the front and posts an Esc key press to it, so the running pick ends and the
/// caller can read the chosen action.
/// </remarks>
/// <seealso cref="T:System.Windows.Window" />
public sealed class PickToolbarWindow : System.Windows.Window
{
	/// <summary>The action chosen with a button; None while nothing was chosen.</summary>
	public PickToolbarAction CurrentAction
	{
		get
		{
			return currentAction;
		}
		private set
		{
			currentAction = value;
		}
	}

	/// <summary>Initializes a new instance of the <see cref="T:Framing.PickToolbarWindow" /> class.</summary>
	/// <param name="revitWindow">Revit window.</param>
	/// <param name="instruction">Instruction shown at the left.</param>
	/// <param name="undoLabel">Text of the button that removes the last point.</param>
	/// <param name="compact">Only the buttons, without instruction and status text.</param>
	/// <seealso cref="T:Framing.PickToolbarWindow" />
	public PickToolbarWindow(nint revitWindow, string instruction, string undoLabel = "↶ Undo last point", bool compact = false)
	{
		ownerWindow = revitWindow;
		base.WindowStyle = WindowStyle.None;
		base.ResizeMode = ResizeMode.NoResize;
		base.SizeToContent = SizeToContent.WidthAndHeight;
		base.ShowInTaskbar = false;
		// Never activated, so clicking the toolbar does not take focus from the Revit view where
		// points are being clicked.
		base.ShowActivated = false;
		base.Background = Brushes.White;
		base.BorderBrush = ButtonStyles.AccentBrush;
		base.BorderThickness = new Thickness(1.5);
		base.FontFamily = new FontFamily("Segoe UI");
		base.FontSize = 13.0;
		StackPanel row = new StackPanel();
		row.Orientation = Orientation.Horizontal;
		row.Margin = new Thickness(10.0, 6.0, 8.0, 6.0);
		this.buttonRow = row;
		TextBlock instructionText = new TextBlock
		{
			Text = instruction,
			FontWeight = FontWeights.SemiBold,
			Foreground = ButtonStyles.TextBrush,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0.0, 0.0, 12.0, 0.0)
		};
		TextBlock textBlock = new TextBlock
		{
			Foreground = Brushes.DimGray,
			VerticalAlignment = VerticalAlignment.Center,
			MinWidth = 150.0,
			Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
		};
		this.statusText = textBlock;
		Button finishButton = ButtonStyles.CreateDefaultButton("✓ Finish");
		finishButton.ToolTip = "Stop clicking and choose what to create (or press Esc)";
		finishButton.Click += OnFinishClicked;
		removeLastButton = ButtonStyles.CreateCancelButton(undoLabel);
		removeLastButton.Click += OnRemoveLastClicked;
		Button cancelButton = ButtonStyles.CreateCancelButton("✕ Cancel");
		cancelButton.ToolTip = "Stop without creating anything";
		cancelButton.Click += OnCancelClicked;
		if (!compact)
		{
			row.Children.Add(instructionText);
			row.Children.Add(textBlock);
		}
		row.Children.Add(finishButton);
		row.Children.Add(removeLastButton);
		row.Children.Add(cancelButton);
		base.Content = row;
		base.MouseLeftButtonDown += delegate(object? _, MouseButtonEventArgs e)
		{
			// Dragging starts only on the background, panels and text, so clicks on the buttons
			// still reach the buttons.
			if (e.OriginalSource is Border || e.OriginalSource is StackPanel || e.OriginalSource is TextBlock)
			{
				base.DragMove();
			}
		};
		// Owned by Revit so it stays above the Revit window and is minimised with it.
		new WindowInteropHelper(this).Owner = revitWindow;
	}

	/// <summary>Shows this instance centered over the Revit window.</summary>
	public void PositionOverRevit()
	{
		// Shown first so ActualWidth and the presentation source exist before the position is
		// worked out.
		base.Show();
		try
		{
			if (GetWindowRect(ownerWindow, out var lpRect))
			{
				PresentationSource? presentationSource = PresentationSource.FromVisual(this);
				// GetWindowRect gives device pixels; this turns them into WPF units. At 150 %
				// scaling a 1500 px wide window becomes 1000 units.
				Matrix matrix = ((presentationSource != null) ? presentationSource.CompositionTarget.TransformFromDevice : Matrix.Identity);
				Point topLeft = matrix.Transform(new Point(lpRect.Left, lpRect.Top));
				Point bottomRight = matrix.Transform(new Point(lpRect.Right, lpRect.Bottom));
				// Centred horizontally: with Revit from 0 to 1000 and a toolbar 400 wide, Left is
				// 300. Top is 190 units below Revit's top edge.
				base.Left = topLeft.X + (bottomRight.X - topLeft.X - base.ActualWidth) / 2.0;
				base.Top = topLeft.Y + 190.0;
			}
		}
		catch (Exception ex)
		{
			Log.Warn("Pick panel: could not place it over Revit: " + ex.Message);
		}
	}

	/// <summary>Updates the click counter (and enables Remove last when there is one).</summary>
	public void UpdatePointStatus(int clicks, string? lastPointLabel)
	{
		// For example 3 clicks and label "P3" gives "3 point(s) · last P3"; without a label the "·
		// last" part is left out.
		statusText.Text = ((clicks == 0) ? "click the first point" : $"{clicks} point(s){((lastPointLabel != null) ? " · last " + lastPointLabel : "")}");
		removeLastButton.IsEnabled = clicks > 0;
	}

	/// <summary>Sets the status line and the Remove last enabled state.</summary>
	public void ShowMessage(string instruction, bool removeLastEnabled)
	{
		statusText.Text = instruction;
		removeLastButton.IsEnabled = removeLastEnabled;
	}

	/// <summary>Adds the mode and Remove area buttons on first use and shows the current mode.</summary>
	public void SetRemoveMode(bool removeMode)
	{
		// The mode and Remove area buttons are created only once; later calls just update the
		// text, tooltip and colour.
		if (modeButton == null)
		{
			modeButton = ButtonStyles.CreateCancelButton("");
			modeButton.Click += OnModeClicked;
			Button removeArea = ButtonStyles.CreateCancelButton("▭ Remove area");
			removeArea.ToolTip = "Drag a rectangle in the view: the inner points in it are removed (corners stay)";
			removeArea.Click += OnRemoveAreaClicked;
			// The new buttons go just before the last three (Finish, Remove last and Cancel), so
			// that group stays at the right end.
			int index = buttonRow.Children.Count - 3;
			buttonRow.Children.Insert(index, modeButton);
			buttonRow.Children.Insert(index + 1, removeArea);
		}
		modeButton.Content = (removeMode ? "Mode: ✕ Remove" : "Mode: ＋ Add");
		modeButton.ToolTip = (removeMode ? "Clicks remove the point nearest to them. Press to go back to adding points" : "Clicks add or move points. Press to remove points by clicking near them");
		modeButton.Background = (removeMode ? new SolidColorBrush(Color.FromRgb(253, 226, 226)) : Brushes.White);
	}

	/// <summary>Clears the chosen action so the toolbar can take the next one.</summary>
	public void PickPoint()
	{
		// Must be called before each new pick, otherwise Choose ignores every button after the
		// first one.
		CurrentAction = PickToolbarAction.None;
	}

	/// <summary>Stores the chosen action and posts an Esc key press to Revit so the running pick ends.</summary>
	private void Choose(PickToolbarAction action)
	{
		// Only the first choice counts until PickPoint clears it, so a double click or a second
		// button cannot replace an action the caller has not read yet.
		if (CurrentAction != PickToolbarAction.None)
		{
			return;
		}
		CurrentAction = action;
		// Revit is brought to the front first so the posted Esc reaches the pick that is running
		// in it rather than this toolbar.
		SetForegroundWindow(ownerWindow);
		// WM_KEYDOWN then WM_KEYUP with VK_ESCAPE, posted to Revit so its running pick ends as if
		// Esc had been pressed.
		PostMessage(ownerWindow, 256u, 27u, IntPtr.Zero);
		PostMessage(ownerWindow, 257u, 27u, IntPtr.Zero);
	}

	/// <summary>Drops queued key messages, at most 50.</summary>
	/// <returns>How many key messages were dropped.</returns>
	public static int DrainKeyMessages()
	{
		int dropped = 0;
		// Removes messages from WM_KEYFIRST to WM_KEYLAST (PM_REMOVE) on this thread's queue; the
		// cap of 50 keeps the loop bounded.
		while (dropped < 50 && PeekMessage(out var _, IntPtr.Zero, 256u, 265u, 1u))
		{
			dropped++;
		}
		return dropped;
	}

	/// <summary>Ends clicking and asks what to create.</summary>
	private void OnFinishClicked(object sender, RoutedEventArgs e)
	{
		Choose(PickToolbarAction.Finish);
	}

	/// <summary>Removes the last entered point.</summary>
	private void OnRemoveLastClicked(object sender, RoutedEventArgs e)
	{
		Choose(PickToolbarAction.Undo);
	}

	private void OnCancelClicked(object sender, RoutedEventArgs e)
	{
		Choose(PickToolbarAction.Cancel);
	}

	private void OnModeClicked(object sender, RoutedEventArgs e)
	{
		Choose(PickToolbarAction.ToggleMode);
	}

	private void OnRemoveAreaClicked(object sender, RoutedEventArgs e)
	{
		Choose(PickToolbarAction.RemoveArea);
	}

	[DllImport("user32.dll")]
	private static extern bool PeekMessage(out NativeMessage lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

	[DllImport("user32.dll")]
	private static extern bool GetWindowRect(nint hWnd, out NativeRect lpRect);

	[DllImport("user32.dll")]
	private static extern bool SetForegroundWindow(nint hWnd);

	[DllImport("user32.dll")]
	private static extern bool PostMessage(nint hWnd, uint msg, nuint wParam, nint lParam);

	private const uint WM_KEYDOWN = 256u;

	private const uint WM_KEYUP = 257u;

	private const nuint VK_ESCAPE = 27u;

	private readonly nint ownerWindow;

	private readonly TextBlock statusText;

	private readonly Button removeLastButton;

	private readonly StackPanel buttonRow;

	private Button? modeButton;

	private PickToolbarAction currentAction;

	/// <summary>First key message removed by <see cref="M:Framing.PickToolbarWindow.DrainKeyMessages" />.</summary>
	private const int WM_KEYFIRST = 256;

	/// <summary>Last key message removed by <see cref="M:Framing.PickToolbarWindow.DrainKeyMessages" />.</summary>
	private const int WM_KEYLAST = 265;

	private const int PM_REMOVE = 1;

	[StructLayout(LayoutKind.Sequential)]
	private struct NativeMessage
	{
		public nint Hwnd;

		public int Message;

		public nint WParam;

		public nint LParam;

		public int Time;

		public int PointX;

		public int PointY;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct NativeRect
	{
		public int Left;

		public int Top;

		public int Right;

		public int Bottom;
	}
}
