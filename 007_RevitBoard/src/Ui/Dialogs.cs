using System.Windows;

namespace RevitBoard.Ui
{
    /// <summary>The common file dialogs the tool windows use.</summary>
    public static class Dialogs
    {
        /// <summary>A folder chosen by the user, or null when cancelled.</summary>
        public static string PickFolder(Window owner, string start)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = start ?? "" };
            return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
        }
    }
}
