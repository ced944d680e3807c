/*
 * Part of a WPF window for reviewing viewpoints. It bakes the shown screenshot and its ink markup
 * into frozen bitmaps, which are used for the clipboard and for the full-size viewer. It lists and
 * sends comments, starts the first scan or later change checks from a timer tick, saves window
 * placement on close and runs the chrome buttons. Members share the fields `current`, `store`,
 * `shownCommentCount`, `seenStamp`, `placement` and `fit`. Setting `shownCommentCount` to -1
 * before calling `ShowComments` makes the comment list jump to its end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RevitBoard.Storage;
using RevitBoard.Ui;

namespace RevitBoard.Viewpoints;

public partial class ViewpointWindow : Window
{
    /// <summary>
    /// Hex fill colours keyed by status name; a status not listed here has no entry.
    /// </summary>
    private static readonly Dictionary<string, string> StatusFill = new()
    {
        ["Open"] = "FDE2E1", ["In progress"] = "FFF1C2",
        ["Resolved"] = "D9F2DD", ["Closed"] = "E4E6EA"
    };

    // The coloured marker pens of the toolbar.
    private static readonly (string Tag, Color Color)[] PenColours =
    {
        ("Red", Color.FromRgb(229, 57, 53)),    ("Yellow", Color.FromRgb(253, 216, 53)),
        ("Green", Color.FromRgb(67, 160, 71)),  ("Blue", Color.FromRgb(30, 136, 229)),
        ("White", Colors.White),                ("Black", Colors.Black)
    };

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Returns null when no bitmap is shown. At 96 DPI one unit equals one pixel, so the rectangle
    /// of w by h covers the whole target and the strokes land at their canvas coordinates. Freezing
    /// makes the result immutable and usable from other threads.
    /// </summary>
    public BitmapSource? RenderShot()
    {
        if (shotImage.Source is not BitmapSource s) return null;
        int w = s.PixelWidth, h = s.PixelHeight;
        var dv = new DrawingVisual();
        using (DrawingContext dc = dv.RenderOpen())
        {
            dc.DrawImage(s, new Rect(0, 0, w, h));
            markupCanvas.Strokes.Draw(dc);
        }
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }

    // Clicking the screenshot in view mode opens it at full size in the viewer.
    private void Mark_MouseUp(object s, MouseButtonEventArgs e)
    {
        // Acts only in View mode with a viewpoint selected, and marks the click handled so it goes
        // no further.
        if (mode != "View" || current is null) return;
        Commit();
        OpenShotViewer(current);
        e.Handled = true;
    }

    // Opens the viewer on the listed viewpoints, starting at this one.
    private void OpenShotViewer(ViewpointEntry v)
    {
        if (store is null || v is null) return;
        // Starts from the items the list currently shows, dropping deleted ones; when the list has
        // no items source this is an empty list.
        var rows = (entryList.ItemsSource as List<EntryItem>)?.Select(r => r.Entry)
                       .Where(e => e.Status != "Deleted").ToList() ?? new();
        // With the table shown, every non-deleted entry in the store is used instead, ordered by
        // number.
        if (TableVisible)
            rows = store.Entries.Where(e => e.Status != "Deleted")
                     .OrderBy(e => e.Number).ToList();
        // Puts v first when it is not among the rows, so `IndexOf` always finds it and the viewer
        // opens on it.
        if (!rows.Contains(v)) rows.Insert(0, v);
        // The caption gives the comment count, with "1 comment" for exactly one and plural text
        // otherwise, including "0 comments". Each image is loaded through a callback when the
        // viewer asks for it, not up front.
        ImageViewer.Show(this, rows.Select(r => new ViewerImage(
            $"{r.Number} {r.Title}".Trim(), r.Comments.Count != 1
                ? $"{r.Comments.Count} comments" : "1 comment",
            ri => ImageLoad(r))).ToList(), rows.IndexOf(v));
    }

    /// <summary>
    /// The same drawing as `RenderShot`, but the shot and the markup are read from the store, so it
    /// works for viewpoints other than the one on screen.
    /// </summary>
    private BitmapSource? ImageLoad(ViewpointEntry v)
    {
        var raw = store!.ReadShot(v);
        var img = ViewerPane(raw, 0);
        if (img is null) return null;
        StrokeCollection? ink = null;
        // Markup bytes are read as a serialized stroke collection; any failure to read or parse is
        // swallowed, and the picture then shows without markup.
        try { if (store.ReadMarkup(v) is { } m) ink = new StrokeCollection(new MemoryStream(m)); }
        catch { }
        // Without strokes the decoded image is returned as it is, and no render pass is made.
        if (ink is null || ink.Count == 0) return img;
        var dv = new DrawingVisual();
        using (DrawingContext dc = dv.RenderOpen())
        {
            dc.DrawImage(img, new Rect(0, 0, img.PixelWidth, img.PixelHeight));
            ink.Draw(dc);
        }
        var rtb = new RenderTargetBitmap(img.PixelWidth, img.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }

    // "Copy" on the shot: the picture with its markup, to paste
    // wherever you want, no board needed.
    private void Copy_Click(object s, RoutedEventArgs e)
    {
        var img = RenderShot();
        if (img is null) return;
        try
        {
            // The picture goes on the clipboard twice: once as the standard bitmap and once as PNG
            // bytes under the "PNG" format name, for programs that read that format.
            var d = new DataObject();
            d.SetImage(img);
            d.SetData("PNG", new MemoryStream(ImageStore.EncodePng(img)));
            // Passing true keeps the data on the clipboard after the application exits. A
            // clipboard held by another process throws here, and the catch shows the message.
            Clipboard.SetDataObject(d, true);
            Status("Picture copied with its markup: paste it in a board, a mail or a chat.");
        }
        catch (Exception ex) { Status("Not copied: " + ex.Message); }
    }

    // ----------------------------------------------------- comments

    private void ShowComments(ViewpointEntry v)
    {
        // The list counts as at the bottom when it is within 4 pixels of the end: with
        // ScrollableHeight 300, an offset of 297 qualifies. A negative `shownCommentCount` forces
        // this.
        bool atBottom = commentScroller.VerticalOffset >= commentScroller.ScrollableHeight - 4 || shownCommentCount < 0;
        shownCommentCount = v.Comments.Count;
        var bar = (Brush)FindResource("SelectedBrush");
        commentList.ItemsSource = v.Comments.Select(c => new CommentVm(c, bar)).ToList();
        noCommentsText.Visibility = v.Comments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        commentsHeader.Text = v.Comments.Count == 0 ? "Comments" : $"Comments ({v.Comments.Count})";

        // The scroll is queued at Loaded priority so the new items are laid out first; scrolling
        // right away would stop short of them.
        if (atBottom) Dispatcher.BeginInvoke(() => commentScroller.ScrollToEnd(), DispatcherPriority.Loaded);
        if (MarkupAppliesTo(v)) ApplyMarkup();
    }

    private void Draft_KeyDown(object s, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Inserts the line break at the caret and moves the caret past it. Without this step,
        // Enter here would send the comment.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {                    // Shift+Enter: a new line, as everywhere else
            var i = draftBox.CaretIndex;
            draftBox.Text = draftBox.Text.Insert(i, Environment.NewLine);
            draftBox.CaretIndex = i + Environment.NewLine.Length;
        }
        else SendComment();
        // Handled in both cases, so the text box never acts on Enter itself.
        e.Handled = true;
    }

    private void Draft_TextChanged(object s, TextChangedEventArgs e)
        => draftHint.Visibility = draftBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void Send_Click(object s, RoutedEventArgs e) => SendComment();

    /// <summary>Sends the comment <paramref name="text"/> if given, else what
    /// is in the draft box (which it then clears).</summary>
    public void SendComment(string? text = null)
    {
        // Text that is empty or only whitespace after trimming, or no selected viewpoint, sends
        // nothing.
        var v = current; text = (text ?? draftBox.Text).Trim();
        if (v is null || text.Length == 0) return;
        try
        {
            store!.AddComment(v, text, settings.EffectiveDisplayName);
            // The draft is cleared only when it matches what was sent, so a text passed in leaves
            // an unrelated draft untouched.
            if (text == draftBox.Text.Trim()) draftBox.Text = "";
            seenStamp = CurrentStamp();         // so the poll does not ask again
            shownCommentCount = -1;             // force the list to redraw
            ShowComments(v);
            commentScroller.ScrollToEnd();
            ApplyMarkup();
            Status("Comment sent: the team sees it within a few seconds.");
        }
        catch (Exception ex) { Status("Comment not sent: " + ex.Message); }
    }

    /// <summary>
    /// Example results: "today 14:05", "yesterday 09:30", "03 Mar 09:15" within this year, and "03
    /// Mar 2023" for other years, with no time. The day is compared in local time.
    /// </summary>
    private static string WhenText(DateTime d)
    {
        var t = d.ToLocalTime();
        var today = DateTime.Today;
        if (t.Date == today) return "today " + t.ToString("HH:mm");
        if (t.Date == today.AddDays(-1)) return "yesterday " + t.ToString("HH:mm");
        return t.ToString(t.Year == today.Year ? "dd MMM HH:mm" : "dd MMM yyyy");
    }

    // ----------------------------------------------------- link and window

    private void Status(string s) => statusText.Text = s;

    /// <summary>Select a viewpoint by its id.</summary>
    public void Select(string id)
    {
        ApplyMarkup();
        // An id not among the listed items gives null, which clears the selection.
        entryList.SelectedItem = (entryList.ItemsSource as List<EntryItem>)?.FirstOrDefault(r => r.Entry.Id == id);
    }

    /// <summary>Look for new or changed viewpoints now.</summary>
    public void ScanNow() => Poll();

    /// <summary>
    /// The timer is stopped on each tick. The first tick runs a full `Poll`, and every later tick
    /// runs `CheckForChanges`.
    /// </summary>
    private void Poll_Tick(object? sender, EventArgs e)
    {
        pollTimer.Stop();
        if (pollStarted) CheckForChanges();
        else Poll();
        pollStarted = true;
    }

    /// <summary>
    /// Runs `RefreshList` on the window's dispatcher whatever the flag is, so store notifications
    /// never touch controls from another thread.
    /// </summary>
    private void Store_Changed(bool changed) => Dispatcher.BeginInvoke(new Action(RefreshList));

    private bool IsUnknown(string id) => store!.Get(id) is null;

    private ViewpointEntry? Find(string id) => store!.Get(id);

    private bool RowFilter(object o) => RowMatches((RowVm)o);

    private bool IsCurrentTable(TableDef t) => t.Id == (currentTable?.Id ?? tableId);

    private void EndSuppress() => suppressEvents = false;

    /// <summary>
    /// `SaveFields` is queued at Background priority so it runs after the focus change and pending
    /// input have been handled.
    /// </summary>
    private void Box_LostFocus(object s, KeyboardFocusChangedEventArgs e)
        => Dispatcher.BeginInvoke(() => SaveFields(false), DispatcherPriority.Background);

    private void Pick_LostFocus(object s, KeyboardFocusChangedEventArgs e)
        => Dispatcher.BeginInvoke(() => SaveFields(false), DispatcherPriority.Background);

    // ----------------------------------------------------- chrome

    private void Fit()
    {
        fit = new WindowFit(this);
        // Saved sizes of width 300 or less or height 200 or less fall back to 1100 by 720; a
        // placement that holds zeros gets that default.
        fit.Restore(placement.Left, placement.Top, placement.Width > 300 ? placement.Width : 1100, placement.Height > 200 ? placement.Height : 720, placement.Maximized);
        Topmost = placement.Topmost;
        topmostToggle.IsChecked = Topmost;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // The draft is stashed and edits committed before the loaded check, so they happen even if
        // the window closes before loading.
        idleTimer.Stop();
        StashDraft();
        Commit();
        if (!loaded) return;
        // Normal bounds are stored, not the current ones, so a maximized window reopens maximized
        // yet restores to its earlier size.
        var b = fit.NormalBounds;
        placement.Left = b.Left; placement.Top = b.Top;
        placement.Width = b.Width; placement.Height = b.Height;
        placement.Maximized = fit.IsFilled;
        placement.Topmost = Topmost;
        placement.Save();
    }

    private void ApplyTheme()
    {
        var dark = Ui.Theme.ToolIsDark();
        Ui.Theme.ApplyTool(this, dark);
        themeButton.Content = dark ? "☀" : "☾";
        themeButton.ToolTip = dark ? "Light look" : "Dark look";
        // The comment list is rebuilt with -1 so each item takes the selection brush looked up
        // again under the new theme.
        if (current is not null) { shownCommentCount = -1; ShowComments(current); }
    }

    private void Theme_Click(object s, RoutedEventArgs e) => Ui.Theme.SetToolTheme(!Ui.Theme.ToolIsDark());

    /// <summary>
    /// Settings are reloaded only when the dialog returns true.
    /// </summary>
    private void Settings_Click(object s, RoutedEventArgs e) { if (Ui.SettingsWindow.Open(this, "Viewpoints")) settings = BoardSettings.Load(); }

    private void Top_Click(object s, RoutedEventArgs e) => Topmost = topmostToggle.IsChecked == true;
    private void Minimize_Click(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Maximize_Click(object s, RoutedEventArgs e) => fit.Toggle();
    private void Close_Click(object s, RoutedEventArgs e) => Close();
}
