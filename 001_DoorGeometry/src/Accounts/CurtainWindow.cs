/*
 * Collects the settings for a curtain wall in a modeless WPF window: overall size, grid spans,
 * cell kinds and mullion profiles. All of these edit one FacadeGrid, which a FenestrationPlanView
 * draws and lets the user select and drag. Text boxes write into the grid through TextChanged
 * handlers. LoadFromGrid writes the grid back into the boxes while the syncing flag is set, so
 * those handlers do not feed the values back in. Selections in the picture pick which step is
 * shown on the right and preselect the matching kind or mullion type. The scan, stop and create
 * buttons do no work here; they only raise pickStateRequested or stopRequested, while
 * UpdateScanState, SetStatus and GetValidatedCurtain let the subscriber report back and read the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using Framing;
using WindowGeometry;
using Orientation = System.Windows.Controls.Orientation;

namespace Accounts;

internal sealed partial class CurtainWindow:Window
{
   /// <summary>
   /// Subscribes to the scan and create requests: the handler gets DoorAction.Pick from the scan
   /// button and DoorAction.Apply from the create button once validation passes.
   /// </summary>
   public void AddPickStateRequested(Action<DoorAction> handler)=>pickStateRequested+=handler;
   public void RemovePickStateRequested(Action<DoorAction> handler)=>pickStateRequested-=handler;
   /// <summary>
   /// The parameterless Action overload of AddPickStateRequested subscribes to stopRequested, which
   /// the Stop button raises; its Remove counterpart unsubscribes from the same event.
   /// </summary>
   public void AddPickStateRequested(Action handler)=>stopRequested+=handler;
   public void RemovePickStateRequested(Action handler)=>stopRequested-=handler;

   /// <summary>
   /// Validation also writes the parsed size, offsets and handle height into grid, so the value
   /// returned by grid.Clone() reflects the boxes at the time of the call; on any failure the
   /// status line shows why and null is returned.
   /// </summary>
   public FacadeGrid? GetValidatedCurtain()=>ValidateInputs()?grid.Clone():null;

   /// <summary>
   /// Win32 keyboard message ids and the virtual-key code for Escape, posted to the owner window by
   /// SendEscape.
   /// </summary>
   const int WmKeyDown=0x100;
   const int WmKeyUp=0x101;
   const int VkEscape=27;

   [DllImport("user32.dll", EntryPoint="PostMessage")] static extern bool PostMessage(nint hWnd,int msg,nint wParam,nint lParam);

   /// <summary>
   /// Native handle of the owner window, set by Open; SendEscape does nothing while it is zero.
   /// </summary>
   nint ownerHandle;
   static readonly Brush accentBrush=new SolidColorBrush(Color.FromRgb(30, 110, 230));
   static readonly Brush idleBrush=new SolidColorBrush(Color.FromRgb(240, 242, 245));

   readonly FenestrationPlanView planView=new FenestrationPlanView();
   readonly TextBox widthBox=DialogHelpers.CreateTextBox("");
   readonly TextBox heightBox=DialogHelpers.CreateTextBox("");
   readonly TextBox baseOffsetBox=DialogHelpers.CreateTextBox(LengthUnits.FormatLength(0.0));
   readonly TextBox faceOffsetBox=DialogHelpers.CreateTextBox("");
   readonly TextBox columnsBox=DialogHelpers.CreateTextBox("1");
   readonly TextBox rowsBox=DialogHelpers.CreateTextBox("1");
   readonly TextBox columnWidthsBox=DialogHelpers.CreateTextBox("");
   readonly TextBox rowHeightsBox=DialogHelpers.CreateTextBox("");
   /// <summary>
   /// One toggle per cell kind, keyed by the kind string; a kind that appears in more than one
   /// group keeps only the button created last.
   /// </summary>
   readonly Dictionary<string,ToggleButton> kindButtons=new Dictionary<string,ToggleButton>();
   /// <summary>
   /// The kind that ApplyKind writes into cells; SelectKind keeps it in step with the highlighted
   /// toggle.
   /// </summary>
   string selectedKind="Glass";
   readonly TextBox handleHeightBox=DialogHelpers.CreateTextBox(LengthUnits.FormatLength(1000.0));

   readonly ToggleButton elevationToggle=new ToggleButton{Content="Elevation",IsChecked=true,Padding=new Thickness(10.0,3.0,10.0,3.0)};
   readonly ToggleButton planToggle=new ToggleButton{Content="Plan section",Padding=new Thickness(10.0,3.0,10.0,3.0),Margin=new Thickness(4.0,0.0,0.0,0.0)};
   readonly ListBox mullionList=new ListBox{Height=120.0,Margin=new Thickness(0.0,4.0,0.0,0.0)};
   /// <summary>
   /// The order of these entries matches the letters of "RCIT" used by ReadSection and
   /// LoadSelectedMullion, so index 0 maps to 'R', 1 to 'C', 2 to 'I' and 3 to 'T'.
   /// </summary>
   readonly ComboBox profileCombo=new ComboBox{ItemsSource=new string[]
   {
      "Rect (solid rectangle)",
      "Round",
      "I (two flanges)",
      "T (flange outside)"
   },SelectedIndex=0};
   readonly TextBox profileWidthBox=DialogHelpers.CreateTextBox(LengthUnits.FormatLength(50.0));
   readonly TextBox profileDepthBox=DialogHelpers.CreateTextBox(LengthUnits.FormatLength(150.0));
   readonly TextBox flangeThicknessBox=DialogHelpers.CreateTextBox(LengthUnits.FormatLength(8.0));
   readonly TextBox webThicknessBox=DialogHelpers.CreateTextBox(LengthUnits.FormatLength(6.0));
   /// <summary>
   /// The depth, flange and web rows are kept so UpdateSectionPreview can enable or disable them
   /// for the chosen profile; they are assigned in the constructor, and UpdateSectionPreview
   /// returns early while depthRow is still null.
   /// </summary>
   readonly SectionView sectionView=new SectionView{Height=150.0};
   FrameworkElement flangeRow;
   FrameworkElement webRow;
   FrameworkElement depthRow;
   readonly Button scanButton=new Button
   {
      Content="Scan curtain",
      ToolTip="Click two opposite outer corners of the curtain wall: a bottom one, then the top one across",
      MinWidth=120.0,
      Padding=new Thickness(8.0,5.0,8.0,5.0),
      FontWeight=FontWeights.SemiBold
   };
   readonly Button stopButton=new Button
   {
      Content="Stop",
      ToolTip="Stop picking (Esc)",
      Padding=new Thickness(8.0,3.0,8.0,3.0),
      Margin=new Thickness(6.0,0.0,0.0,0.0)
   };
   readonly Button createButton=new Button
   {
      Content="Create curtain",
      Padding=new Thickness(14.0,7.0,14.0,7.0),
      Margin=new Thickness(0.0,12.0,0.0,0.0),
      FontSize=14.0,
      FontWeight=FontWeights.SemiBold,
      Background=accentBrush,
      Foreground=Brushes.White,
      HorizontalAlignment=HorizontalAlignment.Left
   };

   readonly TextBlock scanInfoText=CreateHint("");
   readonly TextBlock scanDetailText=CreateHint("");
   readonly TextBlock gridErrorText=new TextBlock{Foreground=Brushes.Firebrick,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0.0,4.0,0.0,0.0)};
   readonly TextBlock cellSelectionText=CreateHint("");
   readonly TextBlock lineSelectionText=CreateHint("");
   readonly TextBlock statusText=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0.0,6.0,0.0,0.0)};

   readonly List<Button> stepButtons=new List<Button>();
   readonly List<UIElement> stepPanels=new List<UIElement>();

   readonly ContentControl stepHost=new ContentControl();

   /// <summary>
   /// Mullion codes shown in mullionList, in list order; "-" means no mullion, and the list index
   /// of a code is what ApplyMullion and LoadSelectedMullion use to look it up.
   /// </summary>
   readonly List<string> mullionCodes=new List<string>
   {
      "-",
      "R50x150",
      "C60",
      "I60x150x8x6",
      "T50x150x8x6"
   };
   /// <summary>
   /// Unit label appended to each length caption, such as "Width (…)".
   /// </summary>
   readonly string unitSuffix=" (" + LengthUnits.UnitLabel(null) + ")";
   /// <summary>
   /// The single model shared with planView and edited by every handler in this window.
   /// </summary>
   FacadeGrid grid=new FacadeGrid();
   /// <summary>
   /// Set while code writes into the text boxes, so the TextChanged handlers skip parsing the
   /// values back into the grid.
   /// </summary>
   bool syncing;
   bool scanLoaded;
   /// <summary>
   /// True once the user has typed a non-blank face offset; LoadFromGrid then leaves that box alone
   /// instead of clearing it.
   /// </summary>
   bool faceOffsetEdited;

   Action<DoorAction>? pickStateRequested;
   Action? stopRequested;

   /// <summary>
   /// Builds the whole layout in code: the preview on the left, a splitter, and on the right a
   /// four-step bar whose panels are swapped into stepHost. Handlers are wired only after every
   /// control exists, and the final calls bind the model and fill the boxes.
   /// </summary>
   private CurtainWindow()
   {
      Title="Fast Curtain";
      // Fits the initial size inside the work area with a 40-unit margin; for example, a 900-high
      // work area gives Height = min(760, 860) = 760.
      Width=System.Math.Min(1000.0, SystemParameters.WorkArea.Width-40.0);
      Height=System.Math.Min(760.0, SystemParameters.WorkArea.Height-40.0);
      MinWidth=660.0;
      MinHeight=500.0;
      ShowInTaskbar=false;
      Background=Brushes.White;
      FontFamily=new FontFamily("Segoe UI");
      FontSize=13.0;
      var suffix=this.unitSuffix;

      Grid previewGrid=new Grid{Margin=new Thickness(12.0, 12.0, 4.0, 12.0)};
      previewGrid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
      previewGrid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1.0, GridUnitType.Star)});
      previewGrid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});

      StackPanel viewToggles=new StackPanel
      {
         Orientation=Orientation.Horizontal,
         Margin=new Thickness(0.0, 0.0, 0.0, 6.0)
      };
      viewToggles.Children.Add(this.elevationToggle);
      viewToggles.Children.Add(this.planToggle);
      previewGrid.Children.Add(viewToggles);

      Border previewBorder=new Border
      {
         BorderBrush=Brushes.Gainsboro,
         BorderThickness=new Thickness(1.0),
         Child=planView
      };
      Grid.SetRow(previewBorder, 1);
      previewGrid.Children.Add(previewBorder);

      TextBlock previewHint=CreateHint("Click cells or lines (Ctrl / Shift: more). Drag a line to move it. Brown dots: the scan.");
      Grid.SetRow(previewHint, 2);
      previewGrid.Children.Add(previewHint);

      StackPanel scanPanel=CreateStepPanel();
      StackPanel scanButtons=new StackPanel{Orientation=Orientation.Horizontal};
      scanButtons.Children.Add(scanButton);
      scanButtons.Children.Add(stopButton);
      scanPanel.Children.Add(scanButtons);
      scanPanel.Children.Add(scanInfoText);
      scanPanel.Children.Add(SideBySide(Emphasize(DialogHelpers.CreateLabeledRow("Width"+suffix, widthBox)), Emphasize(DialogHelpers.CreateLabeledRow("Height"+suffix, heightBox))));
      scanPanel.Children.Add(SideBySide(DialogHelpers.CreateLabeledRow("Bottom above the level"+suffix, baseOffsetBox), DialogHelpers.CreateLabeledRow("Behind the scanned face"+suffix, faceOffsetBox)));
      scanPanel.Children.Add(scanDetailText);

      StackPanel gridPanel=CreateStepPanel();
      gridPanel.Children.Add(SideBySide(Emphasize(DialogHelpers.CreateLabeledRow("Columns", columnsBox)), Emphasize(DialogHelpers.CreateLabeledRow("Rows", rowsBox))));
      gridPanel.Children.Add(DialogHelpers.CreateLabeledRow("Column widths, left to right"+suffix, columnWidthsBox));
      gridPanel.Children.Add(DialogHelpers.CreateLabeledRow("Row heights, bottom to top"+suffix, rowHeightsBox));
      gridPanel.Children.Add(CreateHint("Comma separated; * or empty = an equal share of the rest (e.g. 1200, *, *). Or drag the lines in the picture."));
      gridPanel.Children.Add(gridErrorText);

      WrapPanel gridButtons=new WrapPanel{Margin=new Thickness(0.0, 8.0, 0.0, 0.0)};
      Button equalColumnsButton=CreateButton("Equal columns");
      Button equalRowsButton=CreateButton("Equal rows");
      Button scanGridButton=CreateButton("Use the grid from the scan");
      gridButtons.Children.Add(equalColumnsButton);
      gridButtons.Children.Add(equalRowsButton);
      gridButtons.Children.Add(scanGridButton);
      gridPanel.Children.Add(gridButtons);

      StackPanel typePanel=CreateStepPanel();
      // Each group gives a heading and the kind strings it offers; each kind gets a toggle showing
      // its icon and short name.
      foreach((string,string[]) group in new (string, string[])[]
      {
         (
            "Panel",
            FacadeGrid.CellKinds
         ),
         (
            "Door",
            CurtainFamilyFactory.DoorTypes
         ),
         (
            "Window",
            CurtainFamilyFactory.WindowTypes
         )
      })
      {
         string heading=group.Item1;
         string[] kinds=group.Item2;
         typePanel.Children.Add(new TextBlock
         {
            Text=heading,
            FontWeight=FontWeights.SemiBold,
            Margin=new Thickness(0.0, 6.0, 0.0, 2.0)
         });
         WrapPanel kindRow=new WrapPanel();
         foreach(string kind in kinds)
         {
            StackPanel content=new StackPanel{Width=64.0};
            content.Children.Add(new Image
            {
               Source=FenestrationPlanView.CreateIconImage(kind),
               Width=40.0,
               Height=48.0,
               Margin=new Thickness(0.0, 2.0, 0.0, 2.0)
            });
            content.Children.Add(new TextBlock
            {
               Text=CurtainFamilyFactory.ShortTypeName(kind),
               FontSize=11.0,
               HorizontalAlignment=HorizontalAlignment.Center
            });
            ToggleButton kindButton=new ToggleButton
            {
               Content=content,
               Margin=new Thickness(0.0, 0.0, 6.0, 6.0),
               Padding=new Thickness(2.0),
               Background=Brushes.White,
               ToolTip=CurtainFamilyFactory.IsSupportedType(kind)?CurtainFamilyFactory.DescribeType(kind):(kind=="Solid"?"Solid panel":kind)
            };
            // The loop variable is captured per iteration, so each button passes its own kind.
            kindButton.Click+=(sender, e)=>OnKindClicked(kind);
            kindButtons[kind]=kindButton;
            kindRow.Children.Add(kindButton);
         }
         typePanel.Children.Add(kindRow);
         // The handle height row is placed directly under the door buttons.
         if(heading=="Door")
         {
            typePanel.Children.Add(DialogHelpers.CreateLabeledRow("Handle height"+suffix, handleHeightBox));
         }
      }
      WrapPanel applyButtons=new WrapPanel{Margin=new Thickness(0.0, 6.0, 0.0, 0.0)};
      Button applySelectedButton=CreateButton("Apply to selected");
      Button applyAllButton=CreateButton("Apply to all");
      applyButtons.Children.Add(applySelectedButton);
      applyButtons.Children.Add(applyAllButton);
      typePanel.Children.Add(applyButtons);
      typePanel.Children.Add(this.cellSelectionText);

      StackPanel mullionPanel=CreateStepPanel();
      mullionPanel.Children.Add(new TextBlock{Text="Mullion types ("+LengthUnits.UnitLabel(null)+")",FontWeight=FontWeights.SemiBold});
      mullionPanel.Children.Add(this.mullionList);
      mullionPanel.Children.Add(new TextBlock
      {
         Text="New type: choose the profile, give its sizes",
         FontWeight=FontWeights.SemiBold,
         Margin=new Thickness(0.0, 12.0, 0.0, 0.0)
      });
      mullionPanel.Children.Add(DialogHelpers.CreateLabeledRow("Profile", this.profileCombo));
      mullionPanel.Children.Add(new Border
      {
         BorderBrush=Brushes.Gainsboro,
         BorderThickness=new Thickness(1.0),
         Child=this.sectionView,
         Margin=new Thickness(0.0, 6.0, 0.0, 0.0)
      });
      this.depthRow=DialogHelpers.CreateLabeledRow("Depth D"+suffix, this.profileDepthBox);
      this.flangeRow=DialogHelpers.CreateLabeledRow("Flange thickness tf"+suffix, this.flangeThicknessBox);
      this.webRow=DialogHelpers.CreateLabeledRow("Web thickness tw"+suffix, this.webThicknessBox);
      mullionPanel.Children.Add(SideBySide(DialogHelpers.CreateLabeledRow("Width W / Ø"+suffix, this.profileWidthBox), this.depthRow));
      mullionPanel.Children.Add(SideBySide(this.flangeRow, this.webRow));
      Button addTypeButton=CreateButton("Add this type");
      addTypeButton.HorizontalAlignment=HorizontalAlignment.Left;
      mullionPanel.Children.Add(addTypeButton);
      mullionPanel.Children.Add(new TextBlock
      {
         Text="Apply the selected type to",
         FontWeight=FontWeights.SemiBold,
         Margin=new Thickness(0.0, 12.0, 0.0, 0.0)
      });
      WrapPanel lineButtons=new WrapPanel{Margin=new Thickness(0.0, 4.0, 0.0, 0.0)};
      Button selectedLinesButton=CreateButton("Selected lines");
      Button innerLinesButton=CreateButton("Inner lines");
      Button borderButton=CreateButton("Border");
      Button allLinesButton=CreateButton("All lines");
      Button[] lineButtonList=new Button[]{selectedLinesButton, innerLinesButton, borderButton, allLinesButton};
      foreach(Button lineButton in lineButtonList)
      {
         lineButtons.Children.Add(lineButton);
      }
      mullionPanel.Children.Add(lineButtons);
      mullionPanel.Children.Add(this.lineSelectionText);

      string[] stepTitles=new string[]
      {
         "1. Scan",
         "2. Grid",
         "3. Panel",
         "4. Mullions"
      };
      StackPanel[] stepContents=new StackPanel[]{scanPanel, gridPanel, typePanel, mullionPanel};
      UniformGrid stepBar=new UniformGrid{Columns=4,Margin=new Thickness(0.0, 0.0, 0.0, 6.0)};
      for(int index=0; index<stepContents.Length; index++)
      {
         // Copies the loop index so each step button's click handler keeps its own step number
         // rather than the final value of index.
         int step=index;
         Button button=new Button
         {
            Content=stepTitles[index],
            FontSize=14.0,
            FontWeight=FontWeights.SemiBold,
            Padding=new Thickness(6.0, 7.0, 6.0, 7.0),
            Margin=new Thickness(2.0),
            BorderBrush=Brushes.Gainsboro
         };
         button.Click+=(sender, e)=>ShowStep(step);
         stepBar.Children.Add(button);
         this.stepButtons.Add(button);
         this.stepPanels.Add(stepContents[index]);
      }

      Grid sidePanel=new Grid
      {
         Margin=new Thickness(4.0, 10.0, 14.0, 12.0)
      };
      sidePanel.RowDefinitions.Add(new RowDefinition
      {
         Height=GridLength.Auto
      });
      sidePanel.RowDefinitions.Add(new RowDefinition
      {
         Height=new GridLength(1.0, GridUnitType.Star)
      });
      sidePanel.RowDefinitions.Add(new RowDefinition
      {
         Height=GridLength.Auto
      });
      Border stepBorder=new Border
      {
         BorderBrush=Brushes.Gainsboro,
         BorderThickness=new Thickness(1.0),
         Child=new ScrollViewer{Content=this.stepHost,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}
      };
      StackPanel footer=new StackPanel();
      footer.Children.Add(this.createButton);
      footer.Children.Add(this.statusText);
      Grid.SetRow(stepBorder, 1);
      Grid.SetRow(footer, 2);
      sidePanel.Children.Add(stepBar);
      sidePanel.Children.Add(stepBorder);
      sidePanel.Children.Add(footer);
      // Shows the Scan step first; ShowStep indexes stepPanels, so it must run after the loop has
      // filled it.
      ShowStep(0);

      Grid root=new Grid
      {
         ColumnDefinitions=
         {
            new ColumnDefinition
            {
               Width=new GridLength(1.3, GridUnitType.Star),
               MinWidth=280.0
            },
            new ColumnDefinition
            {
               Width=new GridLength(6.0)
            },
            new ColumnDefinition
            {
               Width=new GridLength(1.0, GridUnitType.Star),
               MinWidth=340.0
            }
         }
      };
      GridSplitter splitter=new GridSplitter
      {
         Width=6.0,
         HorizontalAlignment=HorizontalAlignment.Stretch,
         Background=new SolidColorBrush(Color.FromRgb(225, 228, 233)),
         ResizeBehavior=GridResizeBehavior.PreviousAndNext
      };
      Grid.SetColumn(splitter, 1);
      Grid.SetColumn(sidePanel, 2);
      root.Children.Add(previewGrid);
      root.Children.Add(splitter);
      root.Children.Add(sidePanel);
      Content=root;

      // The window only raises events here; a subscriber is what starts picking, and
      // UpdateScanState reflects its state back onto the buttons.
      this.scanButton.Click+=(sender, e)=>pickStateRequested?.Invoke(DoorAction.Pick);
      this.stopButton.Click+=(sender, e)=>stopRequested?.Invoke();
      // Create raises Apply only when GetValidatedCurtain succeeds; otherwise the failure is
      // already shown in the status line.
      this.createButton.Click+=(sender, e)=>
      {
         if(GetValidatedCurtain()!=null)
         {
            pickStateRequested?.Invoke(DoorAction.Apply);
         }
      };
      // Dragging lines in the picture changes the grid spans, so DimensionsChanged reloads every
      // box from the model.
      this.planView.SelectionChanged+=new Action(this.OnSelectionChanged);
      this.planView.DimensionsChanged+=new Action(this.LoadFromGrid);
      widthBox.TextChanged+=(sender, e)=>ApplySize();
      heightBox.TextChanged+=(sender, e)=>ApplySize();
      // Editing the face offset box only records whether the user has given a value; the value
      // itself is read in ValidateInputs.
      faceOffsetBox.TextChanged+=(sender, e)=>
      {
         if(!syncing)
         {
            faceOffsetEdited=!string.IsNullOrWhiteSpace(faceOffsetBox.Text);
         }
      };
      // The base offset accepts either a length in the display unit or a plain number in the
      // current culture, and is written straight into the grid; unparsable text leaves the grid's
      // value unchanged.
      baseOffsetBox.TextChanged+=(sender, e)=>
      {
         double baseOffset;
         if(!syncing&&(LengthUnits.TryParseLength(baseOffsetBox.Text, out baseOffset)||double.TryParse(baseOffsetBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out baseOffset)))
         {
            grid.BaseOffset=baseOffset;
         }
      };
      // Handle height is written only when it parses; its 300–2000 range is enforced later by
      // ValidateInputs.
      handleHeightBox.TextChanged+=(sender, e)=>
      {
         double handleHeight;
         if(!syncing&&LengthUnits.TryParseLength(handleHeightBox.Text, out handleHeight))
         {
            grid.HandleDepth=handleHeight;
         }
      };
      // Counts and spans are parsed as the user types; ApplyCount and ApplySpans ignore partial or
      // invalid text instead of reverting it.
      columnsBox.TextChanged+=(sender, e)=>ApplyCount(true);
      rowsBox.TextChanged+=(sender, e)=>ApplyCount(false);
      columnWidthsBox.TextChanged+=(sender, e)=>ApplySpans(true);
      rowHeightsBox.TextChanged+=(sender, e)=>ApplySpans(false);
      // Grid-wide changes go through ChangeGrid, which clears the selection and reloads the boxes
      // after the change.
      equalColumnsButton.Click+=(sender, e)=>ChangeGrid("equal columns", ()=>grid.EqualizeColumns());
      equalRowsButton.Click+=(sender, e)=>ChangeGrid("equal rows", ()=>grid.EqualizeRows());
      scanGridButton.Click+=(sender, e)=>ChangeGrid("grid from the scan", new Action(this.ApplyScanGrid));
      // Apply to selected uses the cell indices currently selected in the picture; Apply to all
      // uses every index from 0 to Cells.Count − 1.
      applySelectedButton.Click+=(sender, e)=>ApplyKind(planView.SelectedCells.ToList<int>(), "selected");
      elevationToggle.Click+=(sender, e)=>SetPlanMode(false);
      planToggle.Click+=(sender, e)=>SetPlanMode(true);
      applyAllButton.Click+=(sender, e)=>ApplyKind(Enumerable.Range(0, grid.Cells.Count).ToList(), "all");
      this.profileCombo.SelectionChanged+=(sender, e)=>UpdateSectionPreview();
      TextBox[] sizeBoxes=new TextBox[]{this.profileWidthBox, this.profileDepthBox, this.flangeThicknessBox, this.webThicknessBox};
      foreach(TextBox sizeBox in sizeBoxes)
      {
         sizeBox.TextChanged+=(sender, e)=>UpdateSectionPreview();
      }
      // Choosing a mullion type fills the profile boxes from its code, so a new type can be made
      // by editing an existing one.
      this.mullionList.SelectionChanged+=(sender, e)=>LoadSelectedMullion();
      addTypeButton.Click+=(sender, e)=>AddMullionType();
      // Line buttons build (vertical, index) pairs: the picture's selection, lines that are not on
      // the border, border lines only, or every line.
      selectedLinesButton.Click+=(sender, e)=>ApplyMullion(planView.SelectedLines.ToList(), "selected");
      innerLinesButton.Click+=(sender, e)=>ApplyMullion(AllLines().Where(line=>!IsBorderLine(line)).ToList(), "inner");
      borderButton.Click+=(sender, e)=>ApplyMullion(AllLines().Where(IsBorderLine).ToList(), "border");
      allLinesButton.Click+=(sender, e)=>ApplyMullion(AllLines().ToList(), "all");

      // The model must be bound before LoadFromGrid, which ends with planView.Redraw.
      planView.Model=grid;
      // Brings the toggle highlight in line with the default selectedKind.
      SelectKind("Glass");
      // Selects the second code in mullionCodes; the resulting SelectionChanged fills the profile
      // boxes from it.
      RefreshMullionList(this.mullionCodes[1]);
      LoadFromGrid();
      OnSelectionChanged();
   }

   /// <summary>
   /// Switches only the title and the create button caption between the create and edit wording;
   /// the actions raised stay the same.
   /// </summary>
   public void SetEditMode(bool editing)
   {
      Title=(editing?"Edit Curtain":"Fast Curtain");
      createButton.Content=editing?"Apply":"Create curtain";
   }

   /// <summary>
   /// The constructor is private; Open builds the window, records the owner handle for SendEscape
   /// and shows it modelessly.
   /// </summary>
   public static CurtainWindow Open(nint owner)
   {
      CurtainWindow window=new CurtainWindow
      {
         ownerHandle=owner
      };
      // Makes the native owner window the WPF window's owner so the two stay linked on screen.
      new WindowInteropHelper(window).Owner=owner;
      // Starts in the idle state, which disables Stop before the window is shown.
      window.UpdateScanState(DoorAction.None);
      window.Show();
      return window;
   }

   /// <summary>
   /// Copies every grid value into the text boxes. syncing stays set until the finally block, even
   /// if formatting throws, so none of those writes is parsed back into the grid. The grid error is
   /// cleared because the boxes now match the model.
   /// </summary>
   void LoadFromGrid()
   {
      syncing=true;
      try
      {
         this.widthBox.Text=LengthUnits.FormatLength(grid.Width);
         this.heightBox.Text=LengthUnits.FormatLength(grid.Height);
         this.baseOffsetBox.Text=LengthUnits.FormatLength(grid.BaseOffset);
         // A face offset the user typed survives reloads; otherwise the box is left empty, which
         // ValidateInputs treats as no override.
         if(!faceOffsetEdited)
         {
            this.faceOffsetBox.Text="";
         }
         this.columnsBox.Text=grid.ColumnCount().ToString(CultureInfo.InvariantCulture);
         this.rowsBox.Text=grid.RowCount().ToString(CultureInfo.InvariantCulture);
         this.columnWidthsBox.Text=string.Join(", ", from double width in grid.ColumnWidths
                                                      select LengthUnits.FormatLength(width));
         this.rowHeightsBox.Text=string.Join(", ", from double height in grid.RowHeights
                                                    select LengthUnits.FormatLength(height));
         this.handleHeightBox.Text=LengthUnits.FormatLength(grid.HandleDepth);
         this.gridErrorText.Text="";
      }
      finally
      {
         syncing=false;
      }
      // Redraw runs after syncing is cleared, outside the try block.
      planView.Redraw();
   }

   /// <summary>
   /// Resizes the grid once both boxes parse and are at least 300; anything smaller or unparsable
   /// is ignored without an error message.
   /// </summary>
   void ApplySize()
   {
      if(syncing)
      {
         return;
      }
      double width;
      double height;
      // Both lengths must parse before either is checked, so typing "1" in the width box on the
      // way to "1200" changes nothing.
      if(LengthUnits.TryParseLength(this.widthBox.Text, out width)&&LengthUnits.TryParseLength(this.heightBox.Text, out height)&&width>=300.0&&height>=300.0)
      {
         grid.SetSize(width,height);
         // SetSize can change the spans, so both span boxes are rewritten under syncing to avoid
         // parsing them back in ApplySpans.
         syncing=true;
         this.columnWidthsBox.Text=string.Join(", ", from double columnWidth in grid.ColumnWidths
                                                      select LengthUnits.FormatLength(columnWidth));
         this.rowHeightsBox.Text=string.Join(", ", from double rowHeight in grid.RowHeights
                                                    select LengthUnits.FormatLength(rowHeight));
         syncing=false;
         this.gridErrorText.Text="";
         planView.Redraw();
      }
   }

   /// <summary>
   /// Changes the column or row count when the box holds an integer from 1 to 40 that differs from
   /// the current count.
   /// </summary>
   void ApplyCount(bool columns)
   {
      int count;
      if(syncing||(!int.TryParse((columns?this.columnsBox:this.rowsBox).Text, out count)||count<1||count>40))
      {
         return;
      }
      // An unchanged count returns early, so retyping the same number keeps the current selection.
      if(count==(columns?grid.ColumnCount():grid.RowCount()))
      {
         return;
      }
      if(columns)
      {
         grid.SetColumnCount(count);
      }
      else
      {
         grid.SetRowCount(count);
      }
      // Cell and line indices change with the count, so the old selection is dropped before the
      // boxes and the selection text are refreshed.
      planView.SelectedCells.Clear();
      planView.SelectedLines.Clear();
      LoadFromGrid();
      OnSelectionChanged();
   }

   /// <summary>
   /// Parses a comma-separated list of spans in which "*" or an empty entry stands for a share of
   /// the rest, then lets FacadeGrid.FillMissingSpans turn it into full spans. On any error the
   /// grid is left as it was and the message stays in gridErrorText, which makes ValidateInputs
   /// fail until it is corrected.
   /// </summary>
   void ApplySpans(bool columns)
   {
      if(syncing)
      {
         return;
      }
      string text=(columns?this.columnWidthsBox:this.rowHeightsBox).Text;
      int count=columns ? grid.ColumnCount() : grid.RowCount();
      List<double?> list=new List<double?>();
      // "1200, *, *" splits into three entries and becomes [1200, null, null]; an empty box yields
      // a single null entry.
      string[] parts=text.Split(',');
      foreach(string part in parts)
      {
         string entry=part.Trim();
         if(entry==""||entry=="*")
         {
            list.Add(default(double?));
         }
         else
         {
            double size;
            if(LengthUnits.TryParseLength(entry, out size))
            {
               list.Add(size);
            }
            else
            {
               // The first entry that does not parse stops the whole list.
               this.gridErrorText.Text="'"+entry+"' is not a length.";
               return;
            }
         }
      }
      // Giving more sizes than lines is an error, for example four widths for three columns; fewer
      // sizes are passed on with the count.
      if(list.Count>count)
      {
         this.gridErrorText.Text=string.Format("{0} sizes for {1} {2}: change the count first.", list.Count, count, columns?"columns":"rows");
         return;
      }
      List<double> spans=FacadeGrid.FillMissingSpans(list, count, (columns?grid.Width:grid.Height));
      // A null result is reported with the rule that the spans must add up to the width or height
      // with each at least 50.
      if(spans==null)
      {
         this.gridErrorText.Text=string.Format("The {0} must add up to {1}, each at least {2}.", columns?"widths":"heights", LengthUnits.FormatMillimetres(columns?this.grid.Width:this.grid.Height, "0"), LengthUnits.FormatMillimetres(50.0, "0"));
         return;
      }
      this.gridErrorText.Text="";
      if(columns)
      {
         grid.ColumnWidths=spans;
      }
      else
      {
         grid.RowHeights=spans;
      }
      planView.Redraw();
      return;
   }

   /// <summary>
   /// Parses every input box into the grid in order: size (each at least 300), base offset, handle
   /// height (300 to 2000), then the optional face offset. It stops at the first failure, shows it
   /// in the status line and returns false. Values that passed before a failure have already been
   /// written to the grid.
   /// </summary>
   bool ValidateInputs()
   {
      double width;
      double height;
      if(!LengthUnits.TryParseLength(this.widthBox.Text, out width)||width<300.0||!LengthUnits.TryParseLength(this.heightBox.Text, out height)||height<300.0)
      {
         return Fail("Give the width and height (at least "+LengthUnits.FormatMillimetres(300.0, "0")+").");
      }
      // The size is written here as well because ApplySize only runs when text changes.
      grid.SetSize(width,height);
      double baseOffset;
      if(!LengthUnits.TryParseLength(this.baseOffsetBox.Text, out baseOffset)&&!double.TryParse(this.baseOffsetBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out baseOffset))
      {
         return Fail("The bottom above the level is not a length.");
      }
      grid.BaseOffset=baseOffset;
      double handleHeight;
      if(!LengthUnits.TryParseLength(this.handleHeightBox.Text, out handleHeight)||handleHeight<300.0||handleHeight>2000.0)
      {
         return Fail("The handle height must be "+LengthUnits.FormatMillimetres(300.0, "0")+" to "+LengthUnits.FormatMillimetres(2000.0, "0")+".");
      }
      grid.HandleDepth=handleHeight;
      // A blank face offset box is stored as NaN in FaceOffsetOverride.
      if(string.IsNullOrWhiteSpace(this.faceOffsetBox.Text))
      {
         grid.FaceOffsetOverride=double.NaN;
      }
      else
      {
         double faceOffset;
         if(LengthUnits.TryParseLength(this.faceOffsetBox.Text, out faceOffset)||double.TryParse(this.faceOffsetBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out faceOffset))
         {
            grid.FaceOffsetOverride=faceOffset;
         }
         else
         {
            return Fail("The offset behind the scanned face is not a length.");
         }
      }
      // Passes when gridErrorText is empty; otherwise the pending grid error is repeated in the
      // status line and false is returned.
      return !(this.gridErrorText.Text!="")||Fail("Fix the grid sizes first: "+gridErrorText.Text);
   }

   /// <summary>
   /// Shows the message as an error and returns false, so validation can return it directly.
   /// </summary>
   bool Fail(string message)
   {
      this.SetStatus("✗ "+message, false);
      return false;
   }

   /// <summary>
   /// Runs a whole-grid change, clears the selection because its indices may no longer fit, reloads
   /// the boxes, and logs the description together with the grid.
   /// </summary>
   void ChangeGrid(string description, Action change)
   {
      change.Invoke();
      planView.SelectedCells.Clear();
      planView.SelectedLines.Clear();
      LoadFromGrid();
      OnSelectionChanged();
      Log.Info("Fast Curtain: "+description+": "+this.grid);
   }

   string SelectedKind=>selectedKind;

   /// <summary>
   /// Clicking a kind selects it and, if cells are selected, applies it to them at once; with no
   /// selection it only shows a hint.
   /// </summary>
   void OnKindClicked(string kind)
   {
      SelectKind(kind);
      if(planView.SelectedCells.Count>0)
      {
         ApplyKind(planView.SelectedCells.ToList<int>(), "selected");
         return;
      }
      SetStatus((CurtainFamilyFactory.IsSupportedType(kind)?CurtainFamilyFactory.DescribeType(kind):kind) + ": click cells, or Apply to all.", true);
   }

   /// <summary>
   /// Marks the chosen toggle with a thicker accent border and a tinted background, and resets
   /// every other toggle to the plain style.
   /// </summary>
   void SelectKind(string kind)
   {
      selectedKind=kind;
      foreach(KeyValuePair<string, ToggleButton> keyValuePair in this.kindButtons)
      {
         bool selected=keyValuePair.Key==kind;
         keyValuePair.Value.IsChecked=selected;
         keyValuePair.Value.BorderBrush=(selected?accentBrush:Brushes.Gainsboro);
         keyValuePair.Value.BorderThickness=new Thickness(selected?2.5:1.0);
         keyValuePair.Value.Background=(selected?new SolidColorBrush(Color.FromRgb(225, 238, 253)):Brushes.White);
      }
   }

   /// <summary>
   /// Switches the picture between elevation and plan section and keeps the two toggles mutually
   /// exclusive.
   /// </summary>
   void SetPlanMode(bool plan)
   {
      planView.ColumnMode=plan;
      this.planToggle.IsChecked=plan;
      this.elevationToggle.IsChecked=!plan;
      planView.Redraw();
   }

   /// <summary>
   /// Writes the selected kind into each listed cell. Indices at or beyond Cells.Count are skipped,
   /// while the count in the status line and log is the length of the list as given.
   /// </summary>
   void ApplyKind(List<int> cells, string scope)
   {
      if(cells.Count==0)
      {
         this.SetStatus("Click one or more cells in the picture first (Ctrl / Shift adds).", false);
         return;
      }
      string kind=SelectedKind;
      foreach(int cell in cells.Where(index=>index<grid.Cells.Count))
      {
         grid.Cells[cell]=kind;
      }
      planView.Redraw();
      this.SetStatus(string.Format("{0} to {1} cell(s).", kind, cells.Count), true);
      Log.Info(string.Concat(new string[]
      {
         "Fast Curtain: ",
         kind,
         " to ",
         scope,
         " cells (",
         cells.Count.ToString(),
         ")"
      }));
   }

   /// <summary>
   /// Lists vertical lines first as (true, i), then horizontal lines as (false, i), in index order.
   /// </summary>
   IEnumerable<(bool, int)> AllLines() => Enumerable.Concat(from int index in Enumerable.Range(0, grid.VerticalMullions.Count)
                                                              select (true, index), from int index in Enumerable.Range(0, grid.HorizontalMullions.Count)
                                                                                    select (false, index));

   /// <summary>
   /// A line is on the border when its index is the first or last in its direction; with four
   /// vertical lines, indices 0 and 3 count as border.
   /// </summary>
   bool IsBorderLine((bool, int) l) => l.Item2==0||l.Item2==(l.Item1 ? this.grid.VerticalMullions.Count : this.grid.HorizontalMullions.Count)-1;

   /// <summary>
   /// Writes the code selected in mullionList, or "-" when nothing is selected, to each given line,
   /// then refreshes the picture and the selection text.
   /// </summary>
   void ApplyMullion(List<(bool, int)> lines, string scope)
   {
      if(lines.Count==0)
      {
         this.SetStatus("Click one or more lines in the picture first (Ctrl / Shift adds).", false);
         return;
      }
      string code=(this.mullionList.SelectedIndex>=0) ? this.mullionCodes[this.mullionList.SelectedIndex] : "-";
      foreach((bool, int) line in lines)
      {
         bool vertical=line.Item1;
         int index=line.Item2;
         (vertical?this.grid.VerticalMullions:this.grid.HorizontalMullions)[index]=code;
      }
      this.planView.Redraw();
      this.OnSelectionChanged();
      this.SetStatus(string.Format("{0} on {1} line(s).", MullionLabel(code), lines.Count), true);
      Log.Info(string.Concat(new string[]
      {
         "Fast Curtain: mullion ",
         code,
         " to ",
         scope,
         " lines (",
         lines.Count.ToString(),
         ")"
      }));
   }

   /// <summary>
   /// Builds a Section from the profile boxes. Shape is taken from "RCIT" by combo index, with −1
   /// treated as 0. Depth is read unless the section is round, and flange and web only when it has
   /// flanges. Unparsable sizes come back as NaN and fail as "a size is not a length"; otherwise
   /// Section.Validate decides. Errors return null and, when report is true, are shown in the
   /// status line.
   /// </summary>
   Section ReadSection(bool report)
   {
      Section section=new Section
      {
         Shape="RCIT"[Math.Max(0, this.profileCombo.SelectedIndex)]
      };
      Func<TextBox, double> read=ReadRoundedLength;
      section.Width=read(this.profileWidthBox);
      if(!section.IsRound())
      {
         section.Height=read(this.profileDepthBox);
      }
      if(section.HasFlanges())
      {
         section.FlangeThickness=read(this.flangeThicknessBox);
         section.WebThickness=read(this.webThicknessBox);
      }
      string error=(double.IsNaN(section.Width)||double.IsNaN(section.Height)||double.IsNaN(section.FlangeThickness)||double.IsNaN(section.WebThickness))?"a size is not a length":section.Validate();
      if(error!=null)
      {
         if(report)
         {
            this.SetStatus("✗ "+section.KindName()+": "+error+".", false);
         }
         return null;
      }
      return section;
   }

   /// <summary>
   /// Returns NaN when the text does not parse; otherwise the value is rounded to one decimal
   /// place, so 50.04 reads as 50.0.
   /// </summary>
   static double ReadRoundedLength(TextBox box)
   {
      double value;
      if(!LengthUnits.TryParseLength(box.Text, out value))
      {
         return double.NaN;
      }
      return Math.Round(value, 1);
   }

   /// <summary>
   /// Keeps the profile rows and the section drawing in step with the combo and the size boxes. It
   /// skips the update while LoadSelectedMullion is filling the boxes and before the rows exist.
   /// </summary>
   void UpdateSectionPreview()
   {
      if((this.syncing)||(this.depthRow==null))
      {
         return;
      }
      int profile=Math.Max(0, this.profileCombo.SelectedIndex);
      this.depthRow.IsEnabled=(profile!=1);
      this.flangeRow.IsEnabled=(this.webRow.IsEnabled=(profile>=2));
      // The preview receives null for an invalid section, and no error is reported while the user
      // is typing.
      this.sectionView.Section=ReadSection(false);
      this.sectionView.InvalidateVisual();
   }

   /// <summary>
   /// Parses the selected code and copies its shape and sizes into the profile boxes; a code that
   /// does not parse, such as one meaning no mullion, leaves the boxes unchanged.
   /// </summary>
   void LoadSelectedMullion()
   {
      Section section=(this.mullionList.SelectedIndex>=0)&&(this.mullionList.SelectedIndex<this.mullionCodes.Count) ? Section.Parse(this.mullionCodes[this.mullionList.SelectedIndex]) : null;
      if(section==null)
      {
         return;
      }
      // syncing stops each box write from redrawing the preview; a single UpdateSectionPreview
      // follows once all values are set.
      this.syncing=true;
      this.profileCombo.SelectedIndex="RCIT".IndexOf(section.Shape);
      this.profileWidthBox.Text=LengthUnits.FormatLength(section.Width);
      this.profileDepthBox.Text=LengthUnits.FormatLength(section.Height);
      this.flangeThicknessBox.Text=LengthUnits.FormatLength(section.FlangeThickness);
      this.webThicknessBox.Text=LengthUnits.FormatLength(section.WebThickness);
      this.syncing=false;
      this.UpdateSectionPreview();
   }

   /// <summary>
   /// Reads and validates the section from the boxes, adds its code to the list unless it is
   /// already there, and selects it.
   /// </summary>
   void AddMullionType()
   {
      Section section=this.ReadSection(true);
      if(section==null)
      {
         return;
      }
      string text=section.ToCode();
      // Equal sections produce equal codes, so adding the same profile twice selects the existing
      // entry instead of duplicating it.
      if(!this.mullionCodes.Contains(text))
      {
         this.mullionCodes.Add(text);
      }
      this.RefreshMullionList(text);
      this.SetStatus(MullionLabel(text)+" added: select lines, then Apply.", true);
   }

   /// <summary>
   /// Rebuilds the labels from mullionCodes and selects the given code, falling back to the first
   /// entry when it is not found (IndexOf gives −1).
   /// </summary>
   void RefreshMullionList(string code)
   {
      this.mullionList.ItemsSource=null;
      this.mullionList.ItemsSource=this.mullionCodes.Select(MullionLabel).ToList();
      // Setting SelectedIndex raises SelectionChanged, which calls LoadSelectedMullion and refills
      // the profile boxes.
      this.mullionList.SelectedIndex=Math.Max(0, this.mullionCodes.IndexOf(code));
   }

   /// <summary>
   /// Uses the section's description when the code parses, and "No mullion" for anything that does
   /// not.
   /// </summary>
   static string MullionLabel(string code)
   {
      Section section=Section.Parse(code);
      if(section!=null)
      {
         return section.Describe();
      }
      return "No mullion";
   }

   /// <summary>
   /// Returns null when the index is outside the mullion list for that direction.
   /// </summary>
   string MullionAt((bool, int) line)
   {
      return (line.Item1 ? grid.VerticalMullions : grid.HorizontalMullions).ElementAtOrDefault(line.Item2);
   }

   /// <summary>
   /// Updates both selection summaries and moves to the matching step. Selected cells take
   /// precedence and open the Panel step. Lines open the Mullions step only when no cell is
   /// selected.
   /// </summary>
   void OnSelectionChanged()
   {
      int cellCount=this.planView.SelectedCells.Count;
      int lineCount=this.planView.SelectedLines.Count;
      // Out-of-range cell indices are left out of the summary, but they are still included in the
      // count.
      this.cellSelectionText.Text=((cellCount==0)?"No cell selected: click cells in the picture.":(cellCount.ToString() + " cell(s) selected: " + string.Join(", ", this.planView.SelectedCells.Where(index=>index<grid.Cells.Count).Select(index=>grid.Cells[index]).Distinct<string>())));
      this.lineSelectionText.Text=((lineCount==0)?"No line selected: click lines in the picture.":(lineCount.ToString() + " line(s) selected: " + string.Join(", ", this.planView.SelectedLines.Select(this.MullionAt).Distinct<string>().Select<string, string>(MullionLabel))));
      if(cellCount>0)
      {
         // When every selected cell has the same kind, that kind becomes the selected one, so
         // Apply reuses it.
         List<string> kinds=this.planView.SelectedCells.Where(index=>index<grid.Cells.Count).Select(index=>grid.Cells[index]).Distinct().ToList<string>();
         if(kinds.Count==1)
         {
            this.SelectKind(kinds[0]);
         }
         this.ShowStep(2);
      }
      else
      {
         if(lineCount>0)
         {
            // When all selected lines carry one real mullion code, that code is added to the list
            // if it is new and then selected.
            List<string> mullions=this.planView.SelectedLines.Select(this.MullionAt).Where(code=>code!=null).Distinct().ToList<string>();
            if(mullions.Count==1&&mullions[0]!="-")
            {
               if(!this.mullionCodes.Contains(mullions[0]))
               {
                  this.mullionCodes.Add(mullions[0]);
               }
               this.RefreshMullionList(mullions[0]);
            }
            this.ShowStep(3);
         }
      }
      // Plan section mode draws the selection, so it is redrawn here; elevation mode is left as it
      // is.
      if(this.planView.ColumnMode)
      {
         this.planView.Redraw();
      }
   }

   /// <summary>
   /// Highlights Scan while picking (Pick) and enables Stop for any state other than None.
   /// </summary>
   public void UpdateScanState(DoorAction state)
   {
      bool picking=state==DoorAction.Pick;
      this.scanButton.Background=(picking?accentBrush:idleBrush);
      this.scanButton.Foreground=(picking?Brushes.White:Brushes.Black);
      this.stopButton.IsEnabled=(state!=DoorAction.None);
   }

   /// <summary>
   /// Shows the message in black when ok is true and in firebrick otherwise; null is shown as empty
   /// text.
   /// </summary>
   public void SetStatus(string message, bool ok=true)
   {
      this.statusText.Text=(message??"");
      this.statusText.Foreground=(ok?Brushes.Black:Brushes.Firebrick);
   }

   /// <summary>
   /// Posts an Escape key-down and key-up to the owner window without waiting for it to handle
   /// them; does nothing when no owner handle was given.
   /// </summary>
   public void SendEscape()
   {
      if(this.ownerHandle==IntPtr.Zero)
      {
         return;
      }
      PostMessage(this.ownerHandle, WmKeyDown, VkEscape, IntPtr.Zero);
      PostMessage(this.ownerHandle, WmKeyUp, VkEscape, IntPtr.Zero);
   }

   /// <summary>
   /// Puts the step's panel into stepHost and highlights only its button; step must be from 0 to 3.
   /// </summary>
   void ShowStep(int step)
   {
      this.stepHost.Content=this.stepPanels[step];
      for(int index=0; index<this.stepButtons.Count; index++)
      {
         bool active=index==step;
         this.stepButtons[index].Background=(active?accentBrush:idleBrush);
         this.stepButtons[index].Foreground=(active?Brushes.White:Brushes.Black);
      }
   }

   /// <summary>
   /// Rounds to the nearest multiple of five: 1237 / 5 = 247.4, which rounds to 247, giving 1235.
   /// </summary>
   static double RoundToFive(double value)
   {
      return Math.Round(value/5.0)*5.0;
   }

   static StackPanel CreateStepPanel()
   {
      return new StackPanel{Margin=new Thickness(8.0, 10.0, 8.0, 8.0)};
   }

   static TextBlock CreateHint(string text)
   {
      return new TextBlock
      {
         Text=text,
         TextWrapping=TextWrapping.Wrap,
         Margin=new Thickness(0.0, 6.0, 0.0, 0.0),
         Foreground=Brushes.DimGray,
         FontSize=12.0
      };
   }

   static Button CreateButton(string text)
   {
      return new Button
      {
         Content=text,
         Padding=new Thickness(8.0, 3.0, 8.0, 3.0),
         Margin=new Thickness(0.0, 4.0, 6.0, 0.0)
      };
   }

   /// <summary>
   /// Makes labels semibold and tints input boxes, but only among the direct children of a Panel;
   /// any other element is returned unchanged.
   /// </summary>
   static FrameworkElement Emphasize(FrameworkElement element)
   {
      if(element is Panel panel)
      {
         foreach(UIElement uIElement in panel.Children)
         {
            if(uIElement is TextBlock textBlock)
            {
               textBlock.FontWeight=FontWeights.SemiBold;
            }
            if(uIElement is TextBox textBox)
            {
               textBox.Background=new SolidColorBrush(Color.FromRgb(232, 241, 253));
            }
         }
      }
      return element;
   }

   /// <summary>
   /// Places two elements in equal star-sized columns with a 10-unit gap; the left one stays in
   /// column 0 by default.
   /// </summary>
   static Grid SideBySide(FrameworkElement left, FrameworkElement right)
   {
      Grid grid=new Grid();
      grid.ColumnDefinitions.Add(new ColumnDefinition());
      grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(10.0)});
      grid.ColumnDefinitions.Add(new ColumnDefinition());
      Grid.SetColumn(right, 2);
      grid.Children.Add(left);
      grid.Children.Add(right);
      return grid;
   }
}
