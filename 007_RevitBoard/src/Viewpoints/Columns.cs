namespace RevitBoard.Viewpoints
{
    /// <summary>The tracker's own choice lists for the built-in columns.</summary>
    public static class Columns
    {
        public static readonly string[] Statuses = { "Open", "In progress", "Resolved", "Closed" };
        public static readonly string[] Priorities = { "High", "Medium", "Low" };
        public static readonly string[] Disciplines = { "Architecture", "Structure", "Mechanical", "Electrical", "Plumbing", "Fire" };

        /// <summary>Resolved and Closed rows are done.</summary>
        public static bool IsDone(string status) => status == "Resolved" || status == "Closed";
    }
}
