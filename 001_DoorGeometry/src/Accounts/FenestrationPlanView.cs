/*
 * Draws a plan section through one row of a FacadeGrid and lets the user select parts of it and
 * resize spans with the mouse. ComputeScale fits the model's Width and Height into the control and
 * sets scale, originX and originY. Drawing, hit testing and dragging all read those fields as
 * ComputeScale last left them. DrawPlan draws the row given by SelectedRow, showing each column's
 * cell type as a depth profile and each vertical mullion at its cumulative offset. Mouse handlers
 * fill SelectedCells and SelectedLines, and a drag on an inner line rewrites the model's
 * ColumnWidths or RowHeights in place. CreateIconImage is static and builds an elevation icon for
 * a cell type, independent of any instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Framing;
using WindowGeometry;


namespace Accounts;

    // Plan-view renderer for one row of a Fast Curtain grid. Cells and grid lines are
    // selected by clicking, and inner grid lines can be dragged to resize the spans
    // beside them. Plan Y is drawn flipped to screen space.
    internal sealed class FenestrationPlanView : FrameworkElement
    {
        /// <summary>
        /// Frozen brushes are read-only, so these statics can be shared by every instance and by
        /// the static icon builder without change tracking.
        /// </summary>
        private static readonly Brush GlassBrush=Frozen(Color.FromArgb(150,187,222,251));
        private static readonly Brush SolidPanelBrush=Frozen(Color.FromArgb(200,176,180,186));
        private static readonly Brush LouverBrush=Frozen(Color.FromArgb(170,154,160,168));
        private static readonly Brush EmptyBrush=Frozen(Color.FromArgb(40,255,255,255));
        private static readonly Brush WoodBrush=Frozen(Color.FromRgb(154,107,60));
        private static readonly Brush SelectionBrush=Frozen(Color.FromArgb(110,255,152,0));
        private static readonly Brush MullionBrush=Frozen(Color.FromRgb(69,79,92));
        private static readonly Brush SelectedMullionBrush=Frozen(Color.FromRgb(255,111,0));
        private static readonly Brush TextBrush=Frozen(Color.FromRgb(51,51,51));
        /// <summary>
        /// Mouse handlers return early while this is null, and dragging edits its ColumnWidths and
        /// RowHeights lists directly rather than a copy.
        /// </summary>
        public FacadeGrid Model;
        /// <summary>
        /// Cells are keyed as row*ColumnCount+col. For example, row 1, column 2 of a 4-column grid
        /// is 6. SelectedRow derives the drawn row from the smallest key.
        /// </summary>
        public readonly HashSet<int> SelectedCells=new(){};
        /// <summary>
        /// Keyed (true, index) for vertical lines, which are column boundaries, and (false, index)
        /// for horizontal ones. Index 0 is the left or bottom edge.
        /// </summary>
        public readonly HashSet<(bool w,int i)> SelectedLines=new();
        /// <summary>
        /// When true, a click selects a column of the current row and only vertical lines can be
        /// hit. When false, horizontal lines and cells of any row are hit tested too.
        /// </summary>
        public bool ColumnMode=true;
        public event Action SelectionChanged;
        public event Action DimensionsChanged;
        /// <summary>
        /// Pixels per model unit along X and along plan Y.
        /// </summary>
        private double scale;
        /// <summary>
        /// originX and originY are the screen position of model point (0,0). originY is the bottom
        /// of the drawn area because model Y grows upward.
        /// </summary>
        private double originX;
        private double originY;
        /// <summary>
        /// Set on mouse down over an inner line and cleared on mouse up. While it is set,
        /// OnMouseMove resizes spans instead of only updating the cursor.
        /// </summary>
        private (bool isWidth,int index)? dragLine;
        /// <summary>
        /// Records whether any resize happened, so releasing the button logs only real drags.
        /// </summary>
        private bool dragMoved;
        private static Brush Frozen(Color color)
        {
            SolidColorBrush brush=new(color);
            brush.Freeze();return brush;
        }
        public void Redraw(){
            base.InvalidateVisual();}
        private void ComputeScale()
        {
            // Reserves 46 px on the left and 34 px at the bottom for labels, plus 14 px on the
            // other sides. The floor of 10 keeps a tiny control from giving a zero or negative
            // scale.
            double availableWidth=Math.Max(10,base.ActualWidth-46-14);
            double availableHeight=Math.Max(10,base.ActualHeight-34-14);
            // The smaller axis ratio keeps the aspect and fits the whole grid, centred in the
            // spare space. E.g. for a 460x300 control and a 4000x2000 model, the available area is
            // 400x252, scale=min(0.1,0.126)=0.1, originX=46+(400-400)/2=46 and
            // originY=14+(252+200)/2=240.
            scale=Math.Min(availableWidth/Model.Width,availableHeight/Model.Height);
            originX=46+(availableWidth-Model.Width*scale)/2;
            originY=14+(availableHeight+Model.Height*scale)/2;
        }
        private double ToScreenX(double x){
            return originX+x*scale;}
        /// <summary>
        /// Subtracts because screen Y grows downward while model Y grows upward.
        /// </summary>
        private double ToScreenY(double y){
            return originY-y*scale;}
        /// <summary>
        /// Horizontal screen position follows the model X scale. The vertical screen axis is depth
        /// through the facade, centred on the control's mid height, with its own depthScale.
        /// </summary>
        private void DrawPlan(DrawingContext dc)
        {
            double centerY=base.ActualHeight/2;
            // Never smaller than scale, but grown so that 300 depth units cover 35% of the control
            // height. E.g. at a height of 400 this gives 400*0.35/300≈0.467.
            double depthScale=Math.Max(scale,base.ActualHeight*0.35/300);
            List<double>offsets=CumulativeOffsets(Model.ColumnWidths);
            int row=SelectedRow;
            // Positive depth moves up on screen; the "outside" label is placed at +260.
            double MapDepth(double depth)=>centerY-depth*depthScale;
            Pen axisPen=new(Brushes.Gray,1){DashStyle=DashStyles.Dash};
            dc.DrawLine(axisPen,new Point(ToScreenX(0),centerY),new Point(ToScreenX(Model.Width),centerY));
            Pen outlinePen=new(MullionBrush,1.2),swingPen=new(new SolidColorBrush(Color.FromRgb(30,90,168)),1.4);
            for(int col=0;col<Model.ColumnCount();col++)
            {
                double left=ToScreenX(offsets[col]),right=ToScreenX(offsets[col+1]);
                // Builds a rectangle across the column between two depths. Passing the far depth
                // as the top corner keeps the rectangle's height positive.
                Rect RectFor(double near,double far)=>new(
                    new Point(left,MapDepth(far)),
                    new Point(right,MapDepth(near)));
                double span=right-left;
                string type=Model.GetCell(row,col);
                // The selection band covers depth -150 to 150, since MapDepth(150) is its top and
                // its height is 300 depth units.
                if(SelectedCells.Contains(row*Model.ColumnCount()+col))
                dc.DrawRectangle(SelectionBrush,null,new Rect(left,MapDepth(150),span,300*depthScale));
                switch(type)
                {
                    case "Empty":
                        break;
                    case "Solid":
                        dc.DrawRectangle(SolidPanelBrush,outlinePen,RectFor(-15,15));
                        break;
                    case "Door1":
                    case "Door2":
                        // Door1 hinges on the left edge with one full-span leaf. Door2 hinges on
                        // both edges with two half-span leaves that meet in the middle.
                        double[] hinges=type=="Door1"?(new double[]{left}):(new double[]{left,right});
                        double leaf=type=="Door1"?span:span/2;
                        dc.DrawRectangle(GlassBrush,outlinePen,RectFor(-25,25));
                        foreach(double hinge in hinges)
                        {
                            // direction is +1 for the left hinge, so the closed leaf extends to
                            // the right, and -1 for the right hinge. The open leaf is drawn
                            // straight down from the hinge, with leaf in screen pixels added to
                            // the screen Y of depth -25.
                            double direction=hinge==left?1:-1;
                            Point hingePoint=new(hinge,MapDepth(-25)),openEnd=new(hinge,MapDepth(-25)+leaf),closedEnd=new(hinge+direction*leaf,MapDepth(-25));
                            dc.DrawLine(swingPen,hingePoint,openEnd);
                            StreamGeometry arc=new();
                            using(StreamGeometryContext arcContext=arc.Open())
                            {
                                arcContext.BeginFigure(openEnd,false,false);
                                // A radius of leaf from the open end to the closed end gives a
                                // quarter circle. The sweep direction flips with the hinge side so
                                // that the circle's centre lands on the hinge.
                                arcContext.ArcTo(closedEnd,new Size(leaf,leaf),0,false,
                                    direction>0?SweepDirection.Counterclockwise:SweepDirection.Clockwise,
                                    true,false);
                            }
                            dc.DrawGeometry(null,new Pen(swingPen.Brush,1)
                            {
                                DashStyle=DashStyles.Dash
                            },arc);
                        }
                        break;
                    case "Slide2":
                    case "AutoSlide":
                        // Two glass panels sit on separate depth tracks, -15..-45 and 15..45. Each
                        // is half the span plus 30 model units, so they overlap in the middle.
                        dc.DrawRectangle(GlassBrush,outlinePen,new Rect(new Point(left,MapDepth(-15)),
                            new Point(left+span/2+30*scale,MapDepth(-45))));
                        dc.DrawRectangle(GlassBrush,outlinePen,new Rect(new Point(right-span/2-30*scale,MapDepth(45)),
                            new Point(right,MapDepth(15))));
                        // Direction line at depth 60. AutoSlide adds a second line in the opposite
                        // direction at depth -60.
                        dc.DrawLine(swingPen,new Point(left+span*0.6,MapDepth(60)),
                            new Point(right-span*0.1,MapDepth(60)));
                        if(type=="AutoSlide")
                        dc.DrawLine(swingPen,new Point(right-span*0.6,MapDepth(-60)),
                            new Point(left+span*0.1,MapDepth(-60)));
                        break;
                    case "Awning":
                    case "Hopper":
                    case "Casement":
                    case "TiltTurn":
                        // Frame drawn from depth -40 to 40 with thin glass at -5 to 5. Casement
                        // and TiltTurn add a diagonal from the right edge as an opening line.
                        dc.DrawRectangle(null,outlinePen,RectFor(-40,40));
                        dc.DrawRectangle(GlassBrush,null,RectFor(-5,5));
                        if(type=="Casement"||type=="TiltTurn")
                        dc.DrawLine(swingPen,new Point(right,MapDepth(-40)),new Point(right-span*0.5,MapDepth(-40)+span*0.4));
                        break;
                    case "Louver":
                        dc.DrawRectangle(null,outlinePen,RectFor(-45,45));
                        // Blades start 6 px in and repeat every 9 px, each slanting from depth -35
                        // to 35. A column narrower than 12 px gets no blades.
                        for(double bladeX=left+6;bladeX<right-6;bladeX+=9)
                        dc.DrawLine(outlinePen,new Point(bladeX-4,MapDepth(-35)),new Point(bladeX+4,MapDepth(35)));
                        break;
                    default:
                        // Cell types not listed above are drawn as thin glass with an outline.
                        dc.DrawRectangle(GlassBrush,outlinePen,RectFor(-5,5));
                        break;
                }
            }
            // There are ColumnCount+1 offsets, one line per column boundary including both edges.
            // VerticalMullions must hold at least that many entries, because each line indexes it.
            for(int line=0;line<offsets.Count;line++)
            {
                Section section=Section.Parse(Model.VerticalMullions[line]);
                Brush fill=SelectedLines.Contains((true,line))?SelectedMullionBrush:MullionBrush;
                double lineX=ToScreenX(offsets[line]);
                // A code that Section.Parse turns into null is drawn as a dashed marker from depth
                // 80 to -80 instead of a profile.
                if(section==null)
                {
                    dc.DrawLine(new Pen(Brushes.DarkGray,1)
                    {
                        DashStyle=DashStyles.Dash
                    },new Point(lineX,MapDepth(80)),new Point(lineX,MapDepth(-80)));
                    continue;
                }
                if(section.IsRound())
                {
                    // The radius across the facade uses the plan scale and the radius through it
                    // uses depthScale, so a round section can show as an ellipse.
                    dc.DrawEllipse(fill,null,new Point(lineX,centerY),section.Width/2*scale,
                    section.Width/2*depthScale);
                    continue;
                }
                StreamGeometry outline=new();
                using(StreamGeometryContext outlineContext=outline.Open())
                {
                    List<(double,double)>points=section.GetOutline();
                    // Outline X offsets are scaled by the plan scale around the line, and Y values
                    // are treated as depths. The figure is closed and filled.
                    outlineContext.BeginFigure(new Point(lineX+points[0].Item1*scale,MapDepth(points[0].Item2)),true,true);
                    foreach((double,double)point in points.Skip(1))
                    outlineContext.LineTo(new Point(lineX+point.Item1*scale,MapDepth(point.Item2)),true,false);
                }
                outline.Freeze();
                dc.DrawGeometry(fill,null,outline);
            }
            Typeface typeface=new("Segoe UI");
            double pixelsPerDip=VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Side label above the section and caption below it. row+1 gives a 1-based row number.
            DrawLabel(dc,"outside",new Point(ToScreenX(Model.Width/2),MapDepth(260)),typeface,pixelsPerDip,false);
            DrawLabel(dc,$"Plan section through row {row+1} (from the bottom)",new Point(ToScreenX(Model.Width/2),
            MapDepth(-260)),typeface,pixelsPerDip,false);
            // Each column's width is formatted in millimetres with a "0" format and centred under
            // the column at depth -200.
            for(int col=0;col<Model.ColumnCount();col++)
            DrawLabel(dc,LengthUnits.FormatMillimetres(Model.ColumnWidths[col],"0"),new Point((ToScreenX(offsets[col])+ToScreenX(offsets[col+1]))/2,MapDepth(-200)),
            typeface,pixelsPerDip,false);
        }
        /// <summary>
        /// Fills the 40x48 frame according to the type over a white backing that reaches 4 units
        /// past the frame on each side. An Empty frame also gets a light diagonal. Freezing the
        /// group and the image makes the result read-only and shareable.
        /// </summary>
        public static ImageSource CreateIconImage(string type)
        {
            DrawingGroup group=new();
            using(DrawingContext dc=group.Open())
            {
                Rect frame=new(0,0,40,48);
                dc.DrawRectangle(Brushes.White,null,new Rect(-4,-4,48,56));
                dc.DrawRectangle(type=="Solid"?SolidPanelBrush:type=="Louver"?LouverBrush:type=="Empty"?EmptyBrush:GlassBrush,new Pen(MullionBrush,2.5),frame);
                if(type=="Empty")
                dc.DrawLine(new Pen(Brushes.LightGray,1),frame.TopLeft,frame.BottomRight);
                DrawOperationSymbol(dc,type,frame);
            }
            group.Freeze();
            DrawingImage image=new(group);
            image.Freeze();
            return image;
        }
        private static void DrawOperationSymbol(DrawingContext dc,string type,Rect frame)
        {
            // Draws nothing for types CurtainFamilyFactory.IsSupportedType rejects, or for frames
            // under 6 units on either side.
            if(!CurtainFamilyFactory.IsSupportedType(type)||frame.Width<6||frame.Height<6)
            return;
            Pen pen=new(new SolidColorBrush(Color.FromRgb(30,90,168)),1.2);
            Rect inner=new(frame.X+4,frame.Y+4,frame.Width-8,frame.Height-8);
            Point topLeft=inner.TopLeft,topRight=inner.TopRight,bottomLeft=inner.BottomLeft,bottomRight=inner.BottomRight;
            Point topMid=new(inner.X+inner.Width/2,inner.Top),bottomMid=new(inner.X+inner.Width/2,inner.Bottom);
            Point leftMid=new(inner.Left,inner.Y+inner.Height/2);
            // handleY sits 45% of the inner height above its bottom. E.g. the 40x48 icon frame
            // gives inner 32x40 at (4,4), so handleY=44-18=26.
            double handleY=inner.Bottom-Math.Min(inner.Height*0.45,0+inner.Height*0.45);
            switch(type)
            {
                case "Door1":
                    dc.DrawRectangle(null,pen,inner);
                    dc.DrawLine(pen,new Point(inner.Right-8,handleY-10),new Point(inner.Right-8,handleY+10));
                    break;
                case "Door2":
                    // Two half-width leaves, with a handle 6 units to each side of the middle.
                    dc.DrawRectangle(null,pen,new Rect(topLeft,bottomMid));
                    dc.DrawRectangle(null,pen,new Rect(topMid,bottomRight));
                    dc.DrawLine(pen,new Point(topMid.X-6,handleY-10),new Point(topMid.X-6,handleY+10));
                    dc.DrawLine(pen,new Point(topMid.X+6,handleY-10),new Point(topMid.X+6,handleY+10));
                    break;
                case "Slide2":
                case "AutoSlide":
                    // The two panels overlap by 8 units at the middle. Arrow lines stop 10 units
                    // short of the middle and of the edge.
                    dc.DrawRectangle(null,pen,new Rect(topLeft,new Point(topMid.X+4,inner.Bottom)));
                    dc.DrawRectangle(null,pen,new Rect(new Point(topMid.X-4,inner.Top),bottomRight));
                    dc.DrawLine(pen,new Point(topMid.X+10,handleY),new Point(inner.Right-10,handleY));
                    if(type=="AutoSlide")
                    dc.DrawLine(pen,new Point(topMid.X-10,handleY),new Point(inner.Left+10,handleY));
                    break;
                case "Awning":
                    // Awning has its apex at the top middle, Hopper at the bottom middle and
                    // Casement at the left middle. TiltTurn draws both the Casement and the Hopper
                    // marks.
                    dc.DrawLine(pen,bottomLeft,topMid);
                    dc.DrawLine(pen,topMid,bottomRight);
                    break;
                case "Hopper":
                    dc.DrawLine(pen,topLeft,bottomMid);
                    dc.DrawLine(pen,bottomMid,topRight);
                    break;
                case "Casement":
                    dc.DrawLine(pen,topRight,leftMid);
                    dc.DrawLine(pen,leftMid,bottomRight);
                    break;
                case "TiltTurn":
                    dc.DrawLine(pen,topRight,leftMid);
                    dc.DrawLine(pen,leftMid,bottomRight);
                    dc.DrawLine(pen,topLeft,bottomMid);
                    dc.DrawLine(pen,bottomMid,topRight);
                    break;
                case "Louver":
                    // Horizontal blades start 6 units below the top and repeat every 7 units.
                    for(double bladeY=inner.Top+6;bladeY<inner.Bottom;bladeY+=7)
                    dc.DrawLine(pen,new Point(inner.Left,bladeY),new Point(inner.Right,bladeY));
                    break;
            }
        }
        /// <summary>
        /// A stroke's width is the section width in pixels, but at least 2. A null section gives a
        /// 1 px dashed gray line. A selected real mullion gets a thin white centre line so the
        /// highlight shows its width.
        /// </summary>
        private void DrawGridLine(DrawingContext dc,bool vertical,int index,string code,Point start,
            Point end)
        {
            Section section=Section.Parse(code);
            bool selected=SelectedLines.Contains((vertical,index));
            double thickness=section==null?1:Math.Max(2,section.Width*scale);
            Pen pen=new(selected?SelectedMullionBrush:section==null?Brushes.DarkGray:MullionBrush,thickness)
            {
                DashStyle=section==null?DashStyles.Dash:DashStyles.Solid
            };
            dc.DrawLine(pen,start,end);
            if(selected&&section!=null)
            dc.DrawLine(new Pen(Brushes.White,1),start,end);
        }
        /// <summary>
        /// Centres the text on the given point by offsetting it by half its measured size. When
        /// rotated, the text is turned -90° about that centre, and Pop restores the transform
        /// afterwards.
        /// </summary>
        private static void DrawLabel(DrawingContext dc,string text,Point center,Typeface typeface,
            double pixelsPerDip,bool rotated)
        {
            FormattedText formatted=new(text,System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,typeface,11,TextBrush,pixelsPerDip);
            if(rotated)
            {
                dc.PushTransform(new RotateTransform(-90,center.X,center.Y));
                dc.DrawText(formatted,new Point(center.X-formatted.Width/2,center.Y-formatted.Height/2));
                dc.Pop();
                return;
            }
            dc.DrawText(formatted,new Point(center.X-formatted.Width/2,center.Y-formatted.Height/2));
        }
        /// <summary>
        /// Turns n sizes into n+1 running offsets that start at 0. E.g. [1000,1500] becomes
        /// [0,1000,2500], and an empty list becomes [0].
        /// </summary>
        private static List<double>CumulativeOffsets(List<double>sizes)
        {
            List<double>offsets=new(){0};
            foreach(double size in sizes)
            offsets.Add(offsets[offsets.Count-1]+size);
            return offsets;
        }
        /// <summary>
        /// Rejects points outside the grid box widened by 8 px. In ColumnMode the vertical bounds
        /// are skipped, because the plan's vertical axis is depth rather than model height.
        /// </summary>
        private (bool isWidth,int index)?HitTestLine(Point point)
        {
            List<double>columns=CumulativeOffsets(Model.ColumnWidths);
            List<double>rows=CumulativeOffsets(Model.RowHeights);
            if(!(point.X>this.ToScreenX(0)-8&&point.X<this.ToScreenX(Model.Width)+8&&
            (ColumnMode||(point.Y<this.ToScreenY(0)+8&&point.Y>this.ToScreenY(Model.Height)-8))))
            return null;
            (bool,int)?hit=null;
            // Only lines within 6 px count, and the nearest one wins. Because the comparison is
            // strict, a row line beats a column line only when it is strictly closer.
            double best=6;
            for(int col=0;col<columns.Count;col++)
            {
                if(Math.Abs(point.X-this.ToScreenX(columns[col]))<best)
                {
                    best=Math.Abs(point.X-this.ToScreenX(columns[col]));
                    hit=(true,col);
                }
            }
            for(int rowIndex=0;rowIndex<rows.Count&&!ColumnMode;rowIndex++)
            {
                if(Math.Abs(point.Y-this.ToScreenY(rows[rowIndex]))<best)
                {
                    best=Math.Abs(point.Y-this.ToScreenY(rows[rowIndex]));
                    hit=(false,rowIndex);
                }
            }
            return hit;
        }
        /// <summary>
        /// Converts the point to model X and takes the last column whose start offset is at or
        /// before it. The result is clamped so that x equal to Width maps to the last column. E.g.
        /// for widths [1000,1500] and x=2500, the raw index 2 clamps to 1.
        /// </summary>
        private int ColumnIndexAt(Point point)
        {
            double x=(point.X-originX)/scale;
            if(x<0||x>Model.Width)
            return-1;
            int col=Math.Max(0,Math.Min(Model.ColumnCount()-1,CumulativeOffsets(Model.ColumnWidths).FindLastIndex(offset=>offset<=x)));
            // Returns a cell key in the row currently drawn, not a bare column index.
            return SelectedRow*Model.ColumnCount()+col;
        }
        /// <summary>
        /// Same lookup as ColumnIndexAt on both axes. Points outside the grid return -1, and X and
        /// Y inside the grid map to row*ColumnCount+col.
        /// </summary>
        private int CellIndexAt(Point point)
        {
            double x=(point.X-originX)/scale;
            double y=(originY-point.Y)/scale;
            if(x<0||x>Model.Width||y<0||y>Model.Height)
            return-1;
            List<double>columns=CumulativeOffsets(Model.ColumnWidths);
            List<double>rows=CumulativeOffsets(Model.RowHeights);
            int col=Math.Max(0,Math.Min(Model.ColumnCount()-1,columns.FindLastIndex(offset=>offset<=x)));
            return Math.Max(0,Math.Min(Model.RowCount()-1,rows.FindLastIndex(offset=>offset<=
                    y)))*Model.ColumnCount()+col;
        }
        public int SelectedRow
        {
            get
            {
                // Row 0 when nothing is selected or there is no model. Otherwise it is the row of
                // the lowest selected key, clamped to the last row.
                if(SelectedCells.Count<=0||Model==null)
                return 0;
                return Math.Min(Model.RowCount()-1,SelectedCells.Min()/Model.ColumnCount());
            }
        }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if(Model==null)
            return;
            // Takes keyboard focus. Ctrl or Shift makes the click add to or toggle the selection
            // instead of replacing it.
            Focus();
            Point position=e.GetPosition(this);
            bool additive=(Keyboard.Modifiers&(ModifierKeys.Control|ModifierKeys.Shift))!=
            0;
            (bool,int)?line=HitTestLine(position);
            if(ColumnMode&&line.HasValue&&!line.Value.Item1)
            line=null;
            if(line.HasValue)
            {
                // A plain click on a line clears the cells. It clears other lines only when this
                // line was not already selected, so a multi-line selection survives a click on one
                // of its members.
                if(!additive)
                {
                    SelectedCells.Clear();
                    if(!SelectedLines.Contains(line.Value))
                    SelectedLines.Clear();
                }
                if(additive&&SelectedLines.Contains(line.Value))
                SelectedLines.Remove(line.Value);
                else
                    SelectedLines.Add(line.Value);
                int lineCount=line.Value.Item1?Model.VerticalMullions.Count:Model.HorizontalMullions.Count;
                // Only inner lines are dragged, so the outer edges and the overall size stay
                // fixed. Capturing the mouse keeps move and up events arriving when the pointer
                // leaves the control.
                if(line.Value.Item2>0&&line.Value.Item2<lineCount-1)
                {
                    dragLine=line;
                    dragMoved=false;
                    CaptureMouse();
                }
            }
            else
            {
                // A plain click clears everything first. Remove returns false when the cell was
                // absent, so the click then adds it, which toggles it. A -1 result from outside
                // the grid adds nothing.
                int cell=ColumnMode?ColumnIndexAt(position):CellIndexAt(position);
                if(!additive)
                {
                    SelectedLines.Clear();
                    SelectedCells.Clear();
                }
                if(cell>=0&&!SelectedCells.Remove(cell))
                SelectedCells.Add(cell);
            }
            Redraw();
            SelectionChanged?.Invoke();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if(Model==null)
            return;
            Point position=e.GetPosition(this);
            // When not dragging, the cursor shows which kind of line is under the pointer.
            if(dragLine==null)
            {
                (bool,int)? hover=HitTestLine(position);
                Cursor=!hover.HasValue?Cursors.Arrow:hover.Value.Item1?Cursors.SizeWE:Cursors.SizeNS;
                return;
            }
            bool isWidth=dragLine.Value.Item1;
            int index=dragLine.Value.Item2;
            List<double>sizes=isWidth?Model.ColumnWidths:Model.RowHeights;
            // The new boundary is measured from the start of span index-1 and snapped to 10 units.
            // Both spans are then kept at 50 or more, and their sum stays fixed, so the total size
            // is unchanged.
            double before=sizes.Take(index-1).Sum();
            double pairTotal=sizes[index-1]+sizes[index];
            double newSize=(isWidth?(position.X-originX)/scale:(originY-position.Y)/scale);newSize=
                    Math.Round((newSize-before)/10)*10;
            newSize=Math.Max(50,Math.Min(pairTotal-50,newSize));
            // An unchanged size skips the redraw and DimensionsChanged, so events fire only on
            // real changes.
            if(Math.Abs(newSize-sizes[index-1])<1e-6)
            return;
            sizes[index-1]=newSize;
            sizes[index]=pairTotal-newSize;
            dragMoved=true;
            Redraw();
            DimensionsChanged?.Invoke();
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if(dragLine!=null)
            {
                // Logs the line as V or H plus its index, followed by the model's string form,
                // with invariant formatting. Nothing is logged if no resize happened. dragLine is
                // cleared on every release.
                ReleaseMouseCapture();
                if(dragMoved)
                Log.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture,"Fast Curtain: line {0}{1} dragged: {2}",dragLine.Value.Item1?"V":"H",dragLine.Value.Item2,Model));
            }
            dragLine=null;
        }
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // scale and origin depend on ActualWidth and ActualHeight, so a size change needs a
            // redraw.
            Redraw();
        }
    }
