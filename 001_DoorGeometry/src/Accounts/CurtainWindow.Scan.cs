using Framing;

namespace Accounts;

internal sealed partial class CurtainWindow
{
   /// <summary>The grid read from the last scan, kept until "Use the grid from the scan" takes it.</summary>
   FacadeGrid? scanGrid;

   /// <summary>Keeps the grid the scan found; the status says what it holds.</summary>
   public void LoadScan(FacadeGrid scanned)
   {
      scanGrid=scanned.Clone();
      scanLoaded=true;
      SetStatus("Scanned: "+scanned.ColumnCount()+" columns, "+scanned.RowCount()+" rows. 'Use the grid from the scan' takes them.", true);
   }

   /// <summary>The grid of the curtain wall being edited becomes the panel's own, so Apply with nothing changed makes that wall again.</summary>
   public void LoadGrid(FacadeGrid edited)=>ChangeGrid("the grid of the curtain wall edited", ()=>planView.Model=grid=edited.Clone());

   /// <summary>The scanned size, bottom above the level, spans and mullions replace the grid's; its cells become glass. Without a scan nothing changes.</summary>
   void ApplyScanGrid()
   {
      if(!scanLoaded||scanGrid==null)
      {
         SetStatus("Scan the curtain first.", false);
         return;
      }
      grid.Width=scanGrid.Width;
      grid.Height=scanGrid.Height;
      grid.BaseOffset=scanGrid.BaseOffset;
      grid.ColumnWidths=new(scanGrid.ColumnWidths);
      grid.RowHeights=new(scanGrid.RowHeights);
      grid.Cells=new(scanGrid.Cells);
      grid.VerticalMullions=new(scanGrid.VerticalMullions);
      grid.HorizontalMullions=new(scanGrid.HorizontalMullions);
   }
}
