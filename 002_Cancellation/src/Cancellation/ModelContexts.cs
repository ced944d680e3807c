using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using RevitBoard.Storage;

namespace Cancellation
{
    /// <summary>
    /// The board context of a Revit model: its key (the path of the file the team shares: the central
    /// model when work-shared), its title, and the "&lt;model&gt;.boards" folder beside that file.
    /// </summary>
    internal static class ModelContexts
    {
        /// <summary>The context last made for each open model, by its key or else its title.</summary>
        private static readonly Dictionary<string, ModelContext> known = new Dictionary<string, ModelContext>();

        internal static ModelContext For(Document doc)
        {
            if (doc == null) return null;
            string path = SharedPath(doc);
            var context = new ModelContext { Key = KeyOf(doc), Name = doc.Title, IsCloud = doc.IsModelInCloud };
            // Cloud models and models on a Revit server have no folder on disk beside them.
            if (!context.IsCloud && !string.IsNullOrEmpty(path) && Path.IsPathRooted(path))
                context.BoardsFolder = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + ".boards");
            else if (!context.IsCloud && context.Key != null)
                context.NoFolderReason = "is not a file on a disk.";
            known[context.Key ?? doc.Title] = context;
            return context;
        }

        /// <summary>The key of a model, or null while it has never been saved.</summary>
        internal static string KeyOf(Document doc)
        {
            if (doc == null) return null;
            string path = SharedPath(doc);
            return string.IsNullOrEmpty(path) ? null : path.ToLowerInvariant();
        }

        /// <summary>The context made for a model before, or null when none was.</summary>
        internal static ModelContext Find(Document doc) =>
            doc != null && known.TryGetValue(KeyOf(doc) ?? doc.Title, out var context) ? context : null;

        private static string SharedPath(Document doc)
        {
            if (doc.IsWorkshared)
            {
                ModelPath central = doc.GetWorksharingCentralModelPath();
                if (central != null) return ModelPathUtils.ConvertModelPathToUserVisiblePath(central);
            }
            return doc.PathName;
        }
    }
}
