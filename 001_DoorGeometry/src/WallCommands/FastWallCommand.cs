/*
 * Two Revit wall commands built on WallCommandBase that differ in the names they return, and
 * PickWallCommand also answers true to RequiresPickSelection.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using i;

namespace WallCommands
{
    [Transaction(TransactionMode.Manual)]
    public class FastWallCommand : WallCommandBase
    {
        protected override string GetCommandName()
        {
            return "Fast Wall";
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class PickWallCommand : WallCommandBase
    {
        protected override string GetCommandName()
        {
            return "Pick to Wall";
        }

        /// <summary>
        /// Besides its name, this override is PickWallCommand's only difference from
        /// FastWallCommand.
        /// </summary>
        protected override bool RequiresPickSelection()
        {
            return true;
        }
    }
}
