/*
 * Two Revit commands on WallCommandBase, each returning its own name; the pick variant also
 * overrides IsAvailable.
 */
using Autodesk.Revit.Attributes;
using i;
namespace App.Walls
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
        /// Reports the command as available in every case, with no condition checked.
        /// </summary>
        protected override bool IsAvailable()
        {
            return true;
        }
    }
}
