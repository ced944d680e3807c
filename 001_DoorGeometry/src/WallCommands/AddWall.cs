/*
 * Declares two Revit wall commands on WallCommandBase, each returning its own name. Only the pick
 * variant overrides IsPickRequired.
 */
#region Namespaces


using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;


using LorreNia.Batch;

#endregion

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

    // 선택 (Pick) 모드
    [Transaction(TransactionMode.Manual)]
    public class PickWallCommand : WallCommandBase
    {
        protected override string GetCommandName()
        {
            return "Pick to Wall";
        }

        /// <summary>
        /// Returning true is this class's only difference from FastWallCommand besides its name.
        /// </summary>
        protected override bool IsPickRequired()
        {
            return true;
        }
    }
}
