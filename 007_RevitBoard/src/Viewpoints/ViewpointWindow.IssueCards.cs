using System.Windows;
using System.Windows.Media;

namespace RevitBoard.Viewpoints
{
    public partial class ViewpointWindow : Window
    {
        // ---------------- the cards ----------------
        // one card per viewpoint: its picture, number, what it is, status, priority and what is unread
        private sealed class IssueCard
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string NumberText { get; set; }
            public string Meta { get; set; }
            public string Status { get; set; }
            public Brush StatusBrush { get; set; }
            public Brush StatusTextBrush { get; set; }

            // the status pill only shows when there is a status
            public Visibility StatusVisibility
            {
                // An empty string counts as no status, same as null, so a card never shows a blank
                // pill.
                get { return !string.IsNullOrEmpty(Status) ? Visibility.Visible : Visibility.Collapsed; }
            }

            public string Priority { get; set; }
            public Brush PriorityBrush { get; set; }

            public Visibility PriorityVisibility
            {
                get { return !string.IsNullOrEmpty(Priority) ? Visibility.Visible : Visibility.Collapsed; }
            }

            public string UnreadText { get; set; }
            /// <summary>
            /// Unlike the status and priority pills, this is set by whoever fills the card, so it
            /// must be kept in step with UnreadText by hand.
            /// </summary>
            public Visibility UnreadVisibility { get; set; }
            public ImageSource Thumb { get; set; }
            /// <summary>
            /// A plain auto-property with no change notice, so a binding will not see a change made
            /// in code after the card is shown.
            /// </summary>
            public bool Checked { get; set; }
        }

        // ---------------- the comments ----------------
        // one line of the conversation; your own lines get a background of their own
        private sealed class CommentLine
        {
            public string Author { get; set; }
            public string Time { get; set; }
            public string Text { get; set; }
            /// <summary>
            /// Set per line when it is built; no rule here decides which lines are your own.
            /// </summary>
            public Brush Background { get; set; }
        }
    }
}
