/*
 * Holds a static catalogue of valve kinds, fourteen nominal sizes and per-size dimension tables,
 * and turns a kind, standard, end connection, operator and size into a ViewBounds record or a list
 * of Orientation shapes. ResolveConnection and ResolveOperator pick a connection and an operator
 * the tables can serve, and IsAvailable checks a size. GetDimensions and BuildShapes then look up
 * the same SizeTable through GetTable, using the size's Style as the array index. The tables are
 * built once when the type initializes, many derived from others by scaling and NaN masking, where
 * NaN marks a size a table does not cover. BuildShapes draws six kinds itself and passes kinds
 * ordered at or after GateValveNrs to AddExtraShapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WindowGeometry
{
    /// <summary>
    /// All state is static readonly and set once when the type initializes; the methods below only
    /// read it, so their results depend on their arguments alone. Static field initializers run top
    /// to bottom, so a table built from another table's arrays must be declared below that table.
    /// </summary>
    internal static class ValveLibrary
    {
	    /// <summary>
	    /// Each valve's Path below is copied from this array by position. Inserting or reordering
	    /// labels therefore moves valves into other categories. The code reads indexes 0 to 5 only.
	    /// </summary>
	    public static readonly string[] Categories = new string[6] { "Isolation valves", "Check valves", "Regulating valves", "Strainers", "Accessories", "Fire protection" };
	
	    /// <summary>
	    /// Builds the fourteen sizes from (number, text) pairs. Select's index becomes Style, and
	    /// every per-size array in this class uses Style as its subscript: index 5 is (50, "2"),
	    /// index 8 is (100, "4") and index 13 is (300, "12"). Every table array, including the four
	    /// flange arrays, must keep fourteen entries in this same order, or lookups at the top
	    /// sizes throw IndexOutOfRangeException.
	    /// </summary>
	    public static readonly LabelFormatter[] Sizes = new (int, string)[14]
	    {
	        (15,  "1/2"), (20,  "3/4"),
	        (25,  "1"),   (32,  "1 1/4"),
	        (40,  "1 1/2"), (50, "2"),
	        (65,  "2 1/2"), (80, "3"),
	        (100, "4"),   (125, "5"),
	        (150, "6"),   (200, "8"),
	        (250, "10"),  (300, "12")
	    }.Select((r, index) => new LabelFormatter
        {
	        Style = index, 
	        Number = r.Item1,
	        Text = r.Item2
	    }).ToArray();
	
	    /// <summary>
	    /// Catalogue of the 29 valve kinds. Get finds an entry by its Mode with First, so if a Mode
	    /// appeared twice only the earlier entry would ever be returned. Entries that don't set
	    /// Priority keep ExportRequest's default for it, and IsAvailable then compares the size
	    /// index against that default.
	    /// </summary>
	    public static readonly ExportRequest[] Valves = new ExportRequest[29]
	    {
	        new ExportRequest
	        {
	            // Mode is the key read by Get, GetTable, BuildShapes and the coefficient methods.
	            // The order inside Steps and Items matters: ResolveConnection falls back to
	            // Steps[0] and scans Steps front to back, and ResolveOperator falls back to
	            // Items[0].
	            Mode        = ExportFormat.GateValve,
	            Name        = "Gate Valve",
	            Path        = Categories[0],
	            Description = "On / off, full bore. Outside screw & yoke (flanged), rising stem, handwheel.",
	            Steps       = new EndConnection[2] { EndConnection.Flanged, EndConnection.Threaded },
	            Items       = new OperatorType[1] { OperatorType.Handwheel }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.BallValve,
	            Name        = "Ball Valve",
	            Path        = Categories[0],
	            Description = "Quarter-turn on / off, full bore. Lever; gear operator on large sizes.",
	            Steps       = new EndConnection[2] { EndConnection.Flanged, EndConnection.Threaded },
	            Items       = new OperatorType[2] { OperatorType.Lever, OperatorType.Gear }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.ButterflyValve,
	            Name        = "Butterfly Valve",
	            Path        = Categories[0],
	            Description = "Quarter-turn, short body between flanges (DN50 / 2\" and up). Lever or gear.",
	            Steps       = new EndConnection[3] { EndConnection.Wafer, EndConnection.Lug, EndConnection.Flanged },
	            Items       = new OperatorType[2] { OperatorType.Lever, OperatorType.Gear }, 
	            Priority    = 5
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.SwingCheckValve,
	            Name        = "Swing Check Valve",
	            Path        = Categories[1],
	            Description = "Lets flow one way only (arrow = flow; Flip turns it).",
	            IsEnabled   = true,
	            Steps       = new EndConnection[2] { EndConnection.Flanged, EndConnection.Threaded },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.GlobeValve,
	            Name        = "Globe Valve",
	            Path        = Categories[2],
	            Description = "Throttles and regulates flow. Rising stem, handwheel.",
	            IsEnabled   = true,
	            Steps       = new EndConnection[2] { EndConnection.Flanged, EndConnection.Threaded },
	            Items       = new OperatorType[1] { OperatorType.Handwheel }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.YStrainer,
	            Name        = "Y-Strainer",
	            Path        = Categories[3],
	            Description = "Screens debris; the screen leg points down and downstream.",
	            IsEnabled   = true,
	            Steps       = new EndConnection[2] { EndConnection.Flanged, EndConnection.Threaded },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.GateValveNrs,
	            Name        = "Gate Valve NRS",
	            Path        = Categories[0],
	            Description = "Gate valve, inside screw, non-rising stem: lower, for tight spaces and buried lines.",
	            Steps       = new EndConnection[1] { EndConnection.Flanged },
	            Items       = new OperatorType[1] { OperatorType.Handwheel }, 
	            Priority    = 4
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.PlugValve,
	            Name        = "Plug Valve",
	            Path        = Categories[0],
	            Description = "Quarter-turn lubricated plug; wrench, gear operator on large sizes (proportions estimated).",
	            Steps       = new EndConnection[1] { EndConnection.Flanged },
	            Items       = new OperatorType[2] { OperatorType.Lever, OperatorType.Gear }, 
	            Priority    = 5
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.DualPlateCheckValve,
	            Name        = "Dual-plate Check Valve",
	            Path        = Categories[1],
	            Description = "Wafer check with two spring-loaded plates, between flanges; very short.",
	            IsEnabled   = true,
	            Steps       = new EndConnection[1] { EndConnection.Wafer },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }, 
	            Priority    = 4
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.LiftCheckValve,
	            Name        = "Lift Check Valve",
	            Path        = Categories[1],
	            Description = "Check valve with a lifting disc in a globe body; horizontal lines (proportions estimated).",
	            IsEnabled   = true,
	            Steps       = new EndConnection[2] { EndConnection.Flanged, EndConnection.Threaded },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.BalancingValve,
	            Name        = "Balancing Valve",
	            Path        = Categories[2],
	            Description = "Manual balancing with a handwheel and two test points (proportions estimated).",
	            IsEnabled   = true,
	            Steps       = new EndConnection[2] { EndConnection.Flanged, EndConnection.Threaded },
	            Items       = new OperatorType[1] { OperatorType.Handwheel }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.PressureReducingValve,
	            Name        = "Pressure Reducing Valve",
	            Path        = Categories[2],
	            Description = "Spring-loaded pressure reducing valve, gauge port downstream (proportions estimated).",
	            IsEnabled   = true,
	            Steps       = new EndConnection[2] { EndConnection.Flanged, EndConnection.Threaded },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.MotorizedControlValve,
	            Name        = "Motorized Control Valve",
	            Path        = Categories[2],
	            Description = "Two-way globe control valve with its actuator on a yoke (proportions estimated).",
	            IsEnabled   = true,
	            Steps       = new EndConnection[2] { EndConnection.Flanged, EndConnection.Threaded },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.BasketStrainer,
	            Name        = "Basket Strainer",
	            Path        = Categories[3],
	            Description = "Upright basket chamber with a bolted cover on top (proportions estimated).",
	            Steps       = new EndConnection[1] { EndConnection.Flanged },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }, 
	            Priority    = 5
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.KnifeGateValve,
	            Name        = "Knife Gate Valve",
	            Path        = Categories[0],
	            Description = "Thin gate for slurry and wastewater, between flanges; rising stem, handwheel (MSS SP-81 lengths).",
	            Steps       = new EndConnection[2] { EndConnection.Wafer, EndConnection.Lug },
	            Items       = new OperatorType[1] { OperatorType.Handwheel }, 
	            Priority    = 5
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.BackflowPreventer,
	            Name        = "Backflow Preventer (RPZ)",
	            Path        = Categories[1],
	            Description = "Reduced pressure zone assembly: two checks, relief valve below (proportions estimated).",
	            IsEnabled   = true,
	            Steps       = new EndConnection[2] { EndConnection.Flanged, EndConnection.Threaded },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.TripleDutyValve,
	            Name        = "Triple Duty Valve",
	            Path        = Categories[2],
	            Description = "Pump discharge: shut-off, check and balancing in one body, two gauge ports (proportions estimated).",
	            IsEnabled   = true,
	            Steps       = new EndConnection[1] { EndConnection.Flanged },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }, 
	            Priority    = 5
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.SolenoidValve,
	            Name        = "Solenoid Valve",
	            Path        = Categories[2],
	            Description = "Electrically operated on / off valve, coil on top (proportions estimated).",
	            IsEnabled   = true,
	            Steps       = new EndConnection[2] { EndConnection.Flanged, EndConnection.Threaded },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.DuplexStrainer,
	            Name        = "Duplex Strainer",
	            Path        = Categories[3],
	            Description = "Two basket chambers and a change-over handle: clean one while the other runs (proportions estimated).",
	            Steps       = new EndConnection[1] { EndConnection.Flanged },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }, 
	            Priority    = 2
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.FlexibleConnector,
	            Name        = "Flexible Connector",
	            Path        = Categories[4],
	            Description = "Rubber single-sphere expansion joint between flanges, against vibration (typical lengths).",
	            Steps       = new EndConnection[1] { EndConnection.Flanged },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.WaterMeter,
	            Name        = "Water Meter",
	            Path        = Categories[4],
	            Description = "Multi-jet (threaded) or Woltman (flanged) meter, register on top (ISO 4064 lengths).",
	            IsEnabled   = true,
	            Steps       = new EndConnection[2] { EndConnection.Flanged, EndConnection.Threaded },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.Picv,
	            Name        = "PICV",
	            Path        = Categories[2],
	            Description = "Pressure independent control valve: flow set on a dial, actuator on top, two test points (proportions estimated).",
	            IsEnabled   = true,
	            Steps       = new EndConnection[2] { EndConnection.Threaded, EndConnection.Flanged },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.SilentCheckValve,
	            Name        = "Silent Check Valve",
	            Path        = Categories[1],
	            Description = "Spring-loaded globe-style check: closes before flow reverses, no slam (proportions estimated).",
	            IsEnabled   = true,
	            Steps       = new EndConnection[2] { EndConnection.Flanged, EndConnection.Threaded },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.DiaphragmValve,
	            Name        = "Diaphragm Valve",
	            Path        = Categories[0],
	            Description = "Weir-type diaphragm valve: rubber diaphragm, wide bonnet, handwheel (proportions estimated).",
	            Steps       = new EndConnection[2] { EndConnection.Flanged, EndConnection.Threaded },
	            Items       = new OperatorType[1] { OperatorType.Handwheel }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.NeedleValve,
	            Name        = "Needle Valve",
	            Path        = Categories[2],
	            Description = "Small fine-throttling valve for instruments and gauges, T-handle; DN15-25 threaded (proportions estimated).",
	            IsEnabled   = true,
	            Steps       = new EndConnection[1] { EndConnection.Threaded },
	            Items       = new OperatorType[1] { OperatorType.Handwheel }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.MotorizedValve,
	            Name        = "Motorized Valve",
	            Path        = Categories[0],
	            Description = "On / off ball valve with an electric actuator on a bracket (proportions estimated).",
	            Steps       = new EndConnection[2] { EndConnection.Threaded, EndConnection.Flanged },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.PneumaticControlValve,
	            Name        = "Pneumatic Control Valve",
	            Path        = Categories[2],
	            Description = "Globe control valve with a pneumatic diaphragm actuator on a yoke (proportions estimated).",
	            IsEnabled   = true,
	            Steps       = new EndConnection[2] { EndConnection.Flanged, EndConnection.Threaded },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.AlarmValve,
	            Name        = "Alarm Valve",
	            Path        = Categories[5],
	            Description = "Wet sprinkler alarm check valve with its trim and gauges, DN65-200 (proportions estimated).",
	            IsEnabled   = true,
	            Steps       = new EndConnection[1] { EndConnection.Flanged },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }, 
	            Priority    = 6
	        },
	        new ExportRequest
	        {
	            Mode        = ExportFormat.DelugeValve,
	            Name        = "Deluge Valve",
	            Path        = Categories[5],
	            Description = "Deluge valve: diaphragm chamber on top, trim with solenoid release, DN65-200 (proportions estimated).",
	            IsEnabled   = true,
	            Steps       = new EndConnection[1] { EndConnection.Flanged },
	            Items       = new OperatorType[1] { OperatorType.NoOperator }, 
	            Priority    = 6
	        }
        };
	
	    /// <summary>
	    /// Pairs a name with one of the Categories labels. These entries carry no Mode, so none of
	    /// the table, shape or coefficient code in this class can serve them.
	    /// </summary>
	    public static readonly (string Name, string Category)[] PlannedValves = new (string, string)[9]
	    {
	        ("Angle Valve", Categories[0]),
	        ("Foot Valve", Categories[1]),
	        ("3-Way Control Valve", Categories[2]),
	        ("Air Release Valve", Categories[2]),
	        ("Pressure Relief Valve", Categories[2]),
	        ("Safety Valve", Categories[2]),
	        ("Float Valve", Categories[2]),
	        ("Sampling Valve", Categories[4]),
	        ("Test and Drain Valve", Categories[5])
	    };
	
	    private const double NA = double.NaN;
	
	    /// <summary>
	    /// CreateTable takes a source label, the first and last verified size index, then lengths
	    /// and heights, and optionally widths, body diameters and depths, each indexed by Style.
	    /// HasSize tests only Lengths, so a NaN length is what removes a size. Here indexes 8 to 13
	    /// (100 and up) are NaN, so a threaded gate valve stops at 80, and ResolveConnection moves
	    /// larger sizes to another connection the valve offers.
	    /// </summary>
	    private static readonly SizeTable GateThreaded = CreateTable("KITZ AK125M", 0, 7, new double[14]
	    {
	        51, 56, 66, 68, 74, 84, 115, 130,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        129, 155, 180, 216, 257, 296, 371, 432,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        55, 60, 70, 80, 90, 100, 135, 155,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN
	    }, null, null);
	
	    /// <summary>
	    /// The threaded lift check, pressure reducing, control, diaphragm and pneumatic tables
	    /// below are built from these arrays through Scale and UpTo, and the lift check shares the
	    /// Lengths array itself. Editing a value here shifts all of them.
	    /// </summary>
	    private static readonly SizeTable GlobeThreaded = CreateTable("KITZ AKA", 0, 8, new double[14]
	    {
	        48, 53, 62, 73, 81, 93, 115, 131, 171,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        69, 80, 93, 104, 127, 147, 179, 200, 250,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        55, 60, 70, 80, 90, 100, 115, 135, 180,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN
	    }, null, null);
	
	    /// <summary>
	    /// No widths are passed, so GetDimensions reports Width as 0 for threaded swing checks. The
	    /// swing check shapes don't read width.
	    /// </summary>
	    private static readonly SizeTable CheckThreaded = CreateTable("KITZ AKR", 0, 8, new double[14]
	    {
	        60, 70, 80, 92, 102, 122, 150, 165, 195,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        39, 44, 52, 61, 67, 78, 91, 102, 119,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN
	    }, null, null, null);
	
	    private static readonly SizeTable StrainerThreaded = CreateTable("KITZ AKYU", 0, 7, new double[14]
	    {
	        80, 100, 115, 135, 160, 195, 230, 240,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        49, 58, 71, 81, 97, 120, 148, 180,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN
	    }, null, null, null);
	
	    /// <summary>
	    /// Lengths run to index 7 but the verified range ends at 5. Sizes 65 and 80 are still
	    /// drawn, but GetDimensions flags them as estimated.
	    /// </summary>
	    private static readonly SizeTable BallThreaded = CreateTable("NIBCO T-585-70", 0, 5, new double[14]
	    {
	        62, 75, 85, 106, 120, 131, 160, 180,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        48, 57, 60, 76, 80, 89, 105, 115,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        132, 159, 164, 171, 230, 235, 300, 330,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN
	    }, null, null);
	
	    /// <summary>
	    /// Lengths cover all fourteen sizes, but only indexes 5 to 13 are verified. GetDimensions
	    /// therefore flags sizes 15 to 40 as estimated, even though they have real entries.
	    /// </summary>
	    private static readonly SizeTable GateImperial = CreateTable("KITZ 125FCL", 5, 13, new double[14]
	    {
	        108, 117, 127, 140, 165, 178, 190, 203,
	        229, 254, 267, 292, 330, 356
	    }, new double[14]
	    {
	        142, 170, 198, 238, 283, 328, 382,
	        436, 532, 627, 726, 919, 1134, 1363
	    }, new double[14]
	    {
	        100, 110, 120, 140, 150, 160,
	        170, 170, 225, 225, 250, 280,
	        350, 450
	    }, null, null);
	
	    /// <summary>
	    /// Later tables read GlobeImperial's Lengths, Heights and Widths, either directly or
	    /// through Scale and From. It must therefore stay above all of them. Declared lower, it
	    /// would still be null when their initializers run, and type initialization would fail.
	    /// </summary>
	    private static readonly SizeTable GlobeImperial = CreateTable("KITZ 125FCJ", 5, 11, new double[14]
	    {
	        108, 117, 127, 140, 165, 203, 216,
	        241, 292, 330, 356, 495, 622, 698
	    }, new double[14]
	    {
	        120, 135, 150, 165, 190, 277, 307,
	        353, 404, 467, 533, 620, 720, 820
	    }, new double[14]
	    {
	        100, 110, 125, 140, 160, 180,
	        180, 225, 280, 300, 350, 450,
	        500, 560
	    }, null, null);
	
	    private static readonly SizeTable CheckImperial = CreateTable("KITZ 125FCO", 5, 13, new double[14]
	    {
	        108, 117, 127, 140, 165, 203, 216,
	        241, 292, 330, 356, 495, 622, 698
	    }, new double[14]
	    {
	         60,  66,  75,  85,  95, 111, 121,
	        145, 165, 207, 225, 268, 315, 356
	    }, null, null, null);
	
	    private static readonly SizeTable StrainerImperial = CreateTable("KITZ 125FCYU", 5, 13, new double[14]
	    {
	        130, 150, 160, 180, 200, 250, 285,
	        315, 370, 420, 490, 570, 680, 800
	    }, new double[14]
	    {
	         70,  80,  90, 100, 120, 168, 212,
	        242, 284, 325, 370, 440, 515, 600
	    }, null, null, null);
	
	    private static readonly SizeTable BallImperial = CreateTable("KITZ 125FCTB", 5, 11, new double[14]
	    {
	        108, 117, 127, 140, 165, 178, 190,
	        203, 229, 356, 394, 457, 533, 610
	    }, new double[14]
	    {
	         70,  80,  85,  95, 110, 120, 155,
	        165, 200, 250, 295, 355, 420, 480
	    }, new double[14]
	    {
	        150, 160, 170, 200, 220, 230,
	        400, 400, 460, 700, 1000, 1500,
	        1500, 1500
	    }, null, null);
	
	    /// <summary>
	    /// The verified range starts at index 4 here, one size lower than in the imperial gate
	    /// table, so only sizes 15 to 32 are flagged as estimated.
	    /// </summary>
	    private static readonly SizeTable GateMetric = CreateTable("KITZ 10FCL", 4, 13, new double[14]
	    {
	        120, 130, 140, 150, 165, 180, 190,
	        200, 230, 250, 270, 290, 330, 350
	    }, new double[14]
	    {
	        200, 220, 250, 280, 306, 343, 389,
	        462, 547, 648, 759, 956, 1168, 1363
	    }, new double[14]
	    {
	        100, 100, 125, 140, 160, 170, 170,
	        200, 250, 280, 300, 350, 400, 450
	    }, null, null);
	
	    /// <summary>
	    /// Heights and Widths are GlobeImperial's own arrays, not copies, because CreateTable
	    /// stores references. A write to either array changes both tables.
	    /// </summary>
	    private static readonly SizeTable GlobeMetric = CreateTable("EN 558 S1 + KITZ 125FCJ heights", 5, 11, new double[14]
	    {
	        130, 150, 160, 180, 200, 230, 290,
	        310, 350, 400, 480, 600, 730, 850
	    }, GlobeImperial.Heights, GlobeImperial.Widths, null, null);
	
	    private static readonly SizeTable CheckMetric = CreateTable("KITZ 10FCO", 4, 13, new double[14]
	    {
	        130, 150, 160, 180, 190, 200, 220,
	        240, 290, 360, 410, 500, 620, 700
	    }, new double[14]
	    {
	         60,  66,  75,  85, 106, 111, 121,
	        145, 165, 207, 225, 268, 315, 356
	    }, null, null, null);
	
	    private static readonly SizeTable StrainerMetric = CreateTable("KITZ 10FCY", 0, 13, new double[14]
	    {
	        125, 140, 150, 170, 190, 230, 305,
	        360, 415, 465, 515, 580, 680, 800
	    }, new double[14]
	    {
	         57,  63,  77,  90, 100, 138, 208,
	        237, 280, 325, 370, 457, 536, 625
	    }, null, null, null);
	
	    /// <summary>
	    /// The verified range 99..-1 is empty, so every metric ball size is flagged as estimated.
	    /// Heights and widths are shared by reference with BallImperial.
	    /// </summary>
	    private static readonly SizeTable BallMetric = CreateTable("EN 558 S27 lengths (not checked) + KITZ 125FCTB heights", 99, -1, new double[14]
	    {
	        115, 120, 125, 130, 140, 150, 170,
	        180, 190, 325, 350, 400, 450, 500
	    }, BallImperial.Heights, BallImperial.Widths, null, null);
	
	    /// <summary>
	    /// The four butterfly arrays are NaN at indexes 0 to 4, which lines up with the butterfly
	    /// entry's Priority of 5. All three butterfly tables share them by reference.
	    /// </summary>
	    private static readonly double[] ButterflyBodyDiameters = new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, 102, 119, 130, 155, 184, 210, 264, 318, 381
	    };
	
	    private static readonly double[] ButterflyHeights = new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, 137, 149, 155, 175, 187, 203, 235, 267, 305
	    };
	
	    private static readonly double[] ButterflyDepths = new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, 73, 83, 86, 102, 121, 134, 165, 203, 235
	    };
	
	    private static readonly double[] ButterflyLeverLengths = new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, 254, 254, 254, 254, 305, 305, 356, 356, 356
	    };
	
	    /// <summary>
	    /// The butterfly tables are the only ones given Depths. BuildShapes reads dims.Depth for
	    /// the butterfly's lower trunnion, and every other table leaves Depth at 0.
	    /// </summary>
	    private static readonly SizeTable ButterflyImperial = CreateTable("NIBCO WD-2000", 5, 13, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        43, 46, 46, 52, 56, 56, 60, 68, 76
	    }, ButterflyHeights, ButterflyLeverLengths, ButterflyBodyDiameters, ButterflyDepths);
	
	    /// <summary>
	    /// Matches ButterflyImperial except for the length at index 13, which is 78 here against 76
	    /// there.
	    /// </summary>
	    private static readonly SizeTable ButterflyMetric = CreateTable("EN 558 S20 + NIBCO WD-2000", 5, 13, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        43, 46, 46, 52, 56, 56, 60, 68, 78
	    }, ButterflyHeights, ButterflyLeverLengths, ButterflyBodyDiameters, ButterflyDepths);
	
	    /// <summary>
	    /// GetTable picks this table for every flanged butterfly, whatever the standard. Its
	    /// lengths are well over twice the other butterfly lengths, for example 108 against 43 at
	    /// index 5.
	    /// </summary>
	    private static readonly SizeTable ButterflyFlanged = CreateTable("EN 558 S13 + NIBCO WD-2000", 5, 13, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        108, 112, 114, 127, 140, 140, 152, 165, 178
	    }, ButterflyHeights, ButterflyLeverLengths, ButterflyBodyDiameters, ButterflyDepths);
	
	    /// <summary>
	    /// NaN below index 4 lines up with the NRS entry's Priority of 4. GetTable ignores the
	    /// connection for this kind, and the entry offers only Flanged.
	    /// </summary>
	    private static readonly SizeTable GateNrsImperial = CreateTable("KITZ 125FCWI / 125FCHI", 4, 13, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        140, 178, 190, 203, 229, 254, 267, 292, 330, 356
	    }, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        210, 250, 285, 350, 400, 465, 515, 630, 760, 870
	    }, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        140, 140, 160, 160, 180, 225, 225, 300, 350, 350
	    }, null, null);
	
	    /// <summary>
	    /// Lengths are new, while heights and widths are the imperial NRS arrays themselves. The
	    /// empty verified range flags every size as estimated.
	    /// </summary>
	    private static readonly SizeTable GateNrsMetric = CreateTable("KITZ 10FCL lengths + 125FCWI heights (estimated)", 99, -1, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        165, 180, 190, 200, 230, 250, 270, 290, 330, 350
	    }, GateNrsImperial.Heights, GateNrsImperial.Widths, null, null);
	
	    /// <summary>
	    /// The dual-plate tables give BodyDiameters but no Widths or Depths. The dual-plate shapes
	    /// are drawn from BodyDiameter and length only, and height is not used for them.
	    /// </summary>
	    private static readonly SizeTable DualCheckImperial = CreateTable("KITZ 7022", 5, 13, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        54, 54, 57, 64, 70, 76, 94, 108, 143
	    }, new double[14], null, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        105, 123, 137, 175, 197, 221, 279, 340, 409
	    }, null);
	
	    private static readonly SizeTable DualCheckMetric = CreateTable("KITZ 10FWZ", 4, 13, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        54, 56, 56, 59, 66, 72, 78, 96, 109, 145
	    }, new double[14], null, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        86, 101, 121, 131, 156, 187, 217, 267, 330, 375
	    }, null);
	
	    /// <summary>
	    /// One table serves the plug valve for both standards and for every connection, because
	    /// GetTable returns it without testing either. Data starts at index 5, matching the plug
	    /// entry's Priority.
	    /// </summary>
	    private static readonly SizeTable Plug = CreateTable("estimated (ASME B16.10 short pattern)", 99, -1, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        178, 191, 203, 229, 254, 267, 292, 330, 356
	    }, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        150, 170, 180, 210, 235, 260, 320, 380, 440
	    }, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        300, 300, 350, 400, 450, 500, 600, 600, 600
	    }, null, null);
	
	    /// <summary>
	    /// The lift check reuses globe lengths and scales globe heights by 0.55 with rounding. For
	    /// example, GlobeThreaded's height 69 at index 0 gives Math.Round(37.95) = 38. Widths are
	    /// null, so Width reads as 0.
	    /// </summary>
	    private static readonly SizeTable LiftCheckThreaded = CreateTable("estimated (KITZ AKA globe body)", 99, -1, GlobeThreaded.Lengths, Scale(GlobeThreaded.Heights, 0.55), null, null, null);
	
	    private static readonly SizeTable LiftCheckImperial = CreateTable("estimated (KITZ 125FCJ globe body)", 99, -1, GlobeImperial.Lengths, Scale(GlobeImperial.Heights, 0.55), null, null, null);
	
	    /// <summary>
	    /// The metric lift check takes its heights from GlobeImperial, so its heights match
	    /// LiftCheckImperial and only the lengths differ.
	    /// </summary>
	    private static readonly SizeTable LiftCheckMetric = CreateTable("estimated (EN 558 S1)", 99, -1, GlobeMetric.Lengths, Scale(GlobeImperial.Heights, 0.55), null, null, null);
	
	    /// <summary>
	    /// Covers indexes 0 to 5 only. Larger threaded requests therefore fall back to a flanged
	    /// table in ResolveConnection.
	    /// </summary>
	    private static readonly SizeTable BalancingThreaded = CreateTable("estimated (typical threaded balancing valve)", 99, -1, new double[14]
	    {
	        90, 97, 110, 124, 130, 155,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        95, 100, 105, 110, 120, 130,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        50, 50, 55, 60, 65, 70,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, null, null);
	
	    /// <summary>
	    /// From blanks indexes below 5, so the flanged balancing valve starts at 50 even though the
	    /// globe data begins at 15. At index 5 the height is 277 × 0.75 = 207.75 → 208 and the
	    /// width is 180 × 0.5 = 90.
	    /// </summary>
	    private static readonly SizeTable BalancingImperial = CreateTable("estimated (globe pattern)", 99, -1, From(GlobeImperial.Lengths, 5), From(Scale(GlobeImperial.Heights, 0.75), 5), From(Scale(GlobeImperial.Widths, 0.5), 5), null, null);
	
	    private static readonly SizeTable BalancingMetric = CreateTable("estimated (EN 558 S1)", 99, -1, From(GlobeMetric.Lengths, 5), From(Scale(GlobeImperial.Heights, 0.75), 5), From(Scale(GlobeImperial.Widths, 0.5), 5), null, null);
	
	    /// <summary>
	    /// Takes threaded globe lengths × 1.3 and keeps only indexes 0 to 5. For example, 48 × 1.3
	    /// = 62.4 gives 62 at index 0, while indexes 6 to 8, which the globe table has, become NaN.
	    /// </summary>
	    private static readonly SizeTable PrvThreaded = CreateTable("estimated (typical threaded PRV)", 99, -1, UpTo(Scale(GlobeThreaded.Lengths, 1.3), 5), 
	    UpTo(Scale(GlobeThreaded.Heights, 1.6), 5), UpTo(Scale(GlobeThreaded.Widths, 0.9), 5), null, null);
	
	    private static readonly SizeTable PrvImperial = CreateTable("estimated (globe pattern)", 99, -1, From(GlobeImperial.Lengths, 5), From(Scale(GlobeImperial.Heights, 1.6), 5), From(Scale(GlobeImperial.Widths, 0.9), 5), null, null);
	
	    private static readonly SizeTable PrvMetric = CreateTable("estimated (EN 558 S1)", 99, -1, From(GlobeMetric.Lengths, 5), From(Scale(GlobeImperial.Heights, 1.6), 5), From(Scale(GlobeImperial.Widths, 0.9), 5), null, null);
	
	    /// <summary>
	    /// Lengths are globe threaded × 1.2 up to index 5 (48 → 57.6 → 58). Heights are given
	    /// directly. The constant width of 120 becomes the actuator box size in the motorized
	    /// control shapes.
	    /// </summary>
	    private static readonly SizeTable ControlThreaded = CreateTable("estimated (typical threaded control valve)", 99, -1, UpTo(Scale(GlobeThreaded.Lengths, 1.2), 5), new double[14]
	    {
	        215, 224, 234, 243, 262, 278,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        120, 120, 120, 120, 120, 120,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, null, null);
	
	    private static readonly double[] ControlActuatorWidths = new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, 150, 150, 180, 180, 220, 220, 260, 300, 300
	    };
	
	    /// <summary>
	    /// Heights start at index 5. The ControlActuatorWidths array is shared with ControlMetric,
	    /// which also takes these Heights by reference.
	    /// </summary>
	    private static readonly SizeTable ControlImperial = CreateTable("estimated (globe + actuator)", 99, -1, From(GlobeImperial.Lengths, 5), new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        414, 438, 497, 538, 619, 671, 771, 881, 961
	    }, ControlActuatorWidths, null, null);
	
	    private static readonly SizeTable ControlMetric = CreateTable("estimated (EN 558 S1 + actuator)", 99, -1, From(GlobeMetric.Lengths, 5), ControlImperial.Heights, ControlActuatorWidths, null, null);
	
	    /// <summary>
	    /// Basket strainer lengths are 1.15 times the Y-strainer lengths from index 5. 250 × 1.15 =
	    /// 287.5 becomes 288 under Math.Round's default round-half-to-even rule, and 285 × 1.15 =
	    /// 327.75 becomes 328. Widths are null, and the basket shapes size themselves from the
	    /// flange diameter rather than from height.
	    /// </summary>
	    private static readonly SizeTable BasketImperial = CreateTable("estimated (class 125 basket strainer)", 99, -1, From(Scale(StrainerImperial.Lengths, 1.15), 5), new double[14], null, null, null);
	
	    private static readonly SizeTable BasketMetric = CreateTable("estimated (PN16 / 10K basket strainer)", 99, -1, From(Scale(StrainerMetric.Lengths, 1.15), 5), new double[14], null, null, null);
	
	    /// <summary>
	    /// A single table for both standards and both the Wafer and Lug connections. Data starts at
	    /// index 5, matching the knife gate entry's Priority.
	    /// </summary>
	    private static readonly SizeTable KnifeGate = CreateTable("MSS SP-81 lengths, heights estimated", 99, -1, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        48, 48, 51, 51, 57, 57, 70, 70, 76
	    }, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        280, 320, 360, 420, 480, 540, 680, 820, 960
	    }, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        200, 200, 200, 250, 250, 300, 350, 400, 450
	    }, null, null);
	
	    /// <summary>
	    /// The threaded and flanged RPZ tables split the size range: threaded covers indexes 0 to 5
	    /// and flanged covers 6 to 13. ResolveConnection therefore ends on whichever side has the
	    /// requested size.
	    /// </summary>
	    private static readonly SizeTable RpzThreaded = CreateTable("estimated (typical RPZ, threaded)", 99, -1, new double[14]
	    {
	        280, 300, 330, 360, 400, 430,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14], null, null, null);
	
	    private static readonly SizeTable RpzFlanged = CreateTable("estimated (typical RPZ, flanged)", 99, -1, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        400, 450, 550, 620, 700, 800, 950, 1100
	    }, new double[14], null, null, null);
	
	    /// <summary>
	    /// One table for every standard. It uses globe imperial lengths × 1.25 and heights × 0.8
	    /// from index 5. At index 5 that gives 203 × 1.25 = 253.75 → 254 and 277 × 0.8 = 221.6 →
	    /// 222.
	    /// </summary>
	    private static readonly SizeTable TripleDuty = CreateTable("estimated (straight triple duty)", 99, -1, From(Scale(GlobeImperial.Lengths, 1.25), 5), 
	    From(Scale(GlobeImperial.Heights, 0.8), 5), null, null, null);
	
	    private static readonly SizeTable SolenoidThreaded = CreateTable("estimated (typical solenoid, threaded)", 99, -1, new double[14]
	    {
	        65, 75, 95, 110, 120, 160,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        95, 100, 115, 125, 140, 160,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        50, 55, 60, 70, 80, 90,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, null, null);
	
	    /// <summary>
	    /// Covers indexes 5 to 10, and the threaded table covers 0 to 5. No solenoid table has a
	    /// length at 200 and above, so IsAvailable is false there for either connection.
	    /// </summary>
	    private static readonly SizeTable SolenoidFlanged = CreateTable("estimated (EN 558 S1 + coil)", 99, -1, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        230, 290, 310, 350, 400, 480,
	        double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        240, 260, 280, 320, 360, 400,
	        double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        100, 100, 110, 120, 130, 140,
	        double.NaN, double.NaN, double.NaN
	    }, null, null);
	
	    /// <summary>
	    /// Lengths start at index 2, matching the duplex entry's Priority of 2. Widths are null,
	    /// and the duplex shapes read the flange diameter rather than height.
	    /// </summary>
	    private static readonly SizeTable DuplexStrainer = CreateTable("estimated (typical duplex basket strainer)", 99, -1, new double[14]
	    {
	        double.NaN, double.NaN, 220, 240, 260, 300, 350,
	        400, 460, 520, 600, 720, 850, 980
	    }, new double[14], null, null, null);
	
	    /// <summary>
	    /// Lengths cover all fourteen sizes. The connector shapes read only the body span and the
	    /// flange diameter.
	    /// </summary>
	    private static readonly SizeTable FlexibleConnector = CreateTable("typical single-sphere rubber joint", 99, -1, new double[14]
	    {
	        95, 95, 95, 95, 95, 105, 115, 130, 135, 170, 180, 205, 240, 260
	    }, new double[14], null, null, null);
	
	    /// <summary>
	    /// Covers indexes 0 to 5, and the flanged meter table covers 5 to 13. Both have index 5.
	    /// With no requested connection, ResolveConnection picks Threaded there because indexes up
	    /// to 5 prefer it.
	    /// </summary>
	    private static readonly SizeTable MeterThreaded = CreateTable("ISO 4064 lengths (multi-jet), register estimated", 99, -1, new double[14]
	    {
	        165, 190, 260, 260, 300, 300,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        100, 105, 115, 120, 140, 150,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, null, null, null);
	
	    /// <summary>
	    /// With no widths, Width reads as 0. The flanged meter's register is placed from the flange
	    /// diameter, so this table's heights are not used for it.
	    /// </summary>
	    private static readonly SizeTable MeterFlanged = CreateTable("ISO 4064 lengths (Woltman), register estimated", 99, -1, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        200, 200, 225, 250, 250, 300, 350, 450, 500
	    }, new double[14], null, null, null);
	
	    private static readonly SizeTable PicvThreaded = CreateTable("estimated (typical threaded PICV + actuator)", 99, -1, new double[14]
	    {
	        90, 97, 110, 124, 130, 155,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        170, 175, 185, 195, 215, 235,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        60, 60, 60, 70, 70, 70,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, null, null);
	
	    private static readonly double[] PicvHeights = new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, 400, 420, 460, 520, 580, 640, 760, 880, 980
	    };
	
	    private static readonly double[] PicvActuatorWidths = new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, 150, 150, 150, 180, 180, 220, 260, 300, 300
	    };
	
	    /// <summary>
	    /// The imperial and metric PICV tables differ only in their lengths. They share PicvHeights
	    /// and PicvActuatorWidths by reference.
	    /// </summary>
	    private static readonly SizeTable PicvImperial = CreateTable("estimated (globe pattern PICV + actuator)", 99, -1, From(GlobeImperial.Lengths, 5), PicvHeights, PicvActuatorWidths, null, null);
	
	    private static readonly SizeTable PicvMetric = CreateTable("estimated (EN 558 S1 PICV + actuator)", 99, -1, From(GlobeMetric.Lengths, 5), PicvHeights, PicvActuatorWidths, null, null);
	
	    private static readonly SizeTable SilentCheckThreaded = CreateTable("estimated (typical threaded silent check)", 99, -1, new double[14]
	    {
	        60, 70, 85, 95, 105, 125,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14], null, null, null);
	
	    /// <summary>
	    /// Silent check lengths are 0.75 of the globe lengths from index 5, for example 203 × 0.75
	    /// = 152.25 → 152. The silent check shapes don't read height.
	    /// </summary>
	    private static readonly SizeTable SilentCheckImperial = CreateTable("estimated (globe style silent check)", 99, -1, From(Scale(GlobeImperial.Lengths, 0.75), 5), new double[14], null, null, null);
	
	    private static readonly SizeTable SilentCheckMetric = CreateTable("estimated (globe style silent check)", 99, -1, From(Scale(GlobeMetric.Lengths, 0.75), 5), new double[14], null, null, null);
	
	    private static readonly SizeTable DiaphragmThreaded = CreateTable("estimated (threaded weir diaphragm valve)", 99, -1, UpTo(Scale(GlobeThreaded.Lengths, 1.1), 5), 
	    UpTo(Scale(GlobeThreaded.Heights, 1.1), 5), UpTo(Scale(GlobeThreaded.Widths, 0.9), 5), null, null);
	
	    /// <summary>
	    /// Not masked with From, so the flanged diaphragm tables cover all fourteen sizes. Lengths
	    /// are GlobeImperial's own array, and heights and widths are scaled copies at 0.9 and 0.8.
	    /// </summary>
	    private static readonly SizeTable DiaphragmImperial = CreateTable("estimated (weir diaphragm valve)", 99, -1, GlobeImperial.Lengths, Scale(GlobeImperial.Heights, 0.9), Scale(GlobeImperial.Widths, 0.8), null, null);
	
	    private static readonly SizeTable DiaphragmMetric = CreateTable("estimated (EN 558 S1 weir diaphragm valve)", 99, -1, GlobeMetric.Lengths, Scale(GlobeImperial.Heights, 0.9), Scale(GlobeImperial.Widths, 0.8), null, null);
	
	    /// <summary>
	    /// Covers indexes 0 to 2 only. The needle entry offers only Threaded, so ResolveConnection
	    /// has nothing to fall back to above size 25.
	    /// </summary>
	    private static readonly SizeTable Needle = CreateTable("estimated (instrument needle valve)", 99, -1, new double[14]
	    {
	        60, 70, 80,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        95, 105, 120,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        45, 50, 55,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN
	    }, null, null);
	
	    /// <summary>
	    /// The body length is the threaded ball valve's, kept up to index 5. Heights and widths are
	    /// given directly for the actuator.
	    /// </summary>
	    private static readonly SizeTable MotorizedThreaded = CreateTable("estimated (NIBCO T-585 body + actuator)", 99, -1, UpTo(BallThreaded.Lengths, 5), new double[14]
	    {
	        150, 155, 160, 170, 180, 190,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        75, 75, 80, 85, 90, 95,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, null, null);
	
	    private static readonly double[] MotorizedHeights = new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, 300, 320, 340, 380, 420, 480,
	        double.NaN, double.NaN, double.NaN
	    };
	
	    private static readonly double[] MotorizedActuatorWidths = new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, 120, 120, 140, 160, 180, 200,
	        double.NaN, double.NaN, double.NaN
	    };
	
	    /// <summary>
	    /// UpTo(From(…, 5), 10) keeps indexes 5 to 10 only, which for BallImperial is 178, 190,
	    /// 203, 229, 356 and 394. MotorizedHeights and MotorizedActuatorWidths are NaN outside that
	    /// same range.
	    /// </summary>
	    private static readonly SizeTable MotorizedImperial = CreateTable("estimated (KITZ 125FCTB body + actuator)", 99, -1, UpTo(From(BallImperial.Lengths, 5), 10), MotorizedHeights, MotorizedActuatorWidths, null, null);
	
	    private static readonly SizeTable MotorizedMetric = CreateTable("estimated (EN 558 S27 body + actuator)", 99, -1, UpTo(From(BallMetric.Lengths, 5), 10), MotorizedHeights, MotorizedActuatorWidths, null, null);
	
	    private static readonly SizeTable PneumaticThreaded = CreateTable("estimated (threaded globe + diaphragm actuator)", 99, -1, UpTo(Scale(GlobeThreaded.Lengths, 1.2), 5), new double[14]
	    {
	        280, 290, 300, 310, 330, 350,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, new double[14]
	    {
	        160, 160, 160, 200, 200, 200,
	        double.NaN, double.NaN, double.NaN, double.NaN,
	        double.NaN, double.NaN, double.NaN, double.NaN
	    }, null, null);
	
	    /// <summary>
	    /// NaN below index 5 only. Unlike the motorized valve arrays, these go all the way to index
	    /// 13.
	    /// </summary>
	    private static readonly double[] PneumaticHeights = new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, 520, 560, 620, 680, 760, 820, 980, 1100, 1200
	    };
	
	    private static readonly double[] PneumaticActuatorWidths = new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, 280, 280, 350, 350, 430, 430, 530, 530, 530
	    };
	
	    private static readonly SizeTable PneumaticImperial = CreateTable("estimated (globe + diaphragm actuator)", 99, -1, From(GlobeImperial.Lengths, 5), PneumaticHeights, PneumaticActuatorWidths, null, null);
	
	    private static readonly SizeTable PneumaticMetric = CreateTable("estimated (EN 558 S1 + diaphragm actuator)", 99, -1, From(GlobeMetric.Lengths, 5), PneumaticHeights, PneumaticActuatorWidths, null, null);
	
	    /// <summary>
	    /// Covers indexes 6 to 11 (65 to 200), and the alarm entry's Priority is 6. Widths are
	    /// null, so no Width reaches the alarm shapes.
	    /// </summary>
	    private static readonly SizeTable AlarmValve = CreateTable("estimated (typical wet alarm check valve + trim)", 99, -1, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        230, 250, 290, 320, 340, 410,
	        double.NaN, double.NaN
	    }, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        270, 290, 320, 350, 380, 440,
	        double.NaN, double.NaN
	    }, null, null, null);
	
	    private static readonly SizeTable DelugeValve = CreateTable("estimated (typical deluge valve + trim)", 99, -1, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        260, 280, 320, 350, 380, 450,
	        double.NaN, double.NaN
	    }, new double[14]
	    {
	        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
	        300, 320, 360, 400, 440, 510,
	        double.NaN, double.NaN
	    }, null, null, null);
	
	    /// <summary>
	    /// The flange arrays cover all fourteen sizes with no NaN. GetDimensions picks imperial or
	    /// metric by standard alone, so threaded valves get a FlangeDiameter and FlangeThickness
	    /// too.
	    /// </summary>
	    private static readonly double[] ImperialFlangeDiameters = new double[14]
	    {
	        89, 99, 108, 117, 127, 152, 178, 190, 229, 254, 279, 343, 406, 483
	    };
	
	    private static readonly double[] ImperialFlangeThicknesses = new double[14]
	    {
	        11, 12, 13, 14, 16, 15.9, 17.5, 19.1, 23.9, 23.9, 25.4, 28.6, 30.2, 31.8
	    };
	
	    private static readonly double[] MetricFlangeDiameters = new double[14]
	    {
	        95, 100, 125, 135, 140, 155, 175, 185, 210, 250, 280, 330, 400, 445
	    };
	
	    private static readonly double[] MetricFlangeThicknesses = new double[14]
	    {
	        12, 14, 14, 16, 16, 16, 18, 18, 18, 20, 22, 22, 24, 24
	    };
	
	    /// <summary>
	    /// A linear search of Valves by Mode. Enumerable.First throws InvalidOperationException
	    /// when no entry has that Mode.
	    /// </summary>
	    public static ExportRequest Get(ExportFormat kind)
	    {
	        return Valves.First((ExportRequest v) => v.Mode == kind);
	    }
	
	    /// <summary>
	    /// Stores the arrays by reference, so tables built from another table's arrays share them.
	    /// firstVerified and lastVerified form an inclusive index range that only GetDimensions
	    /// reads, and passing 99 and -1 leaves that range empty.
	    /// </summary>
	    private static SizeTable CreateTable(string source, int firstVerified, int lastVerified, double[] lengths, double[] heights, double[] widths = null, double[] bodyDiameters = null, double[] depths = null)
	    {
	        return new SizeTable
	        {
	            Lengths = lengths,
	            Heights = heights,
	            Widths = widths,
	            BodyDiameters = bodyDiameters,
	            Depths = depths,
	            FirstVerified = firstVerified,
	            LastVerified = lastVerified,
	            Source = source
	        };
	    }
	
	    /// <summary>
	    /// Returns a new array holding each value times factor, rounded by Math.Round's default
	    /// half-to-even rule. NaN stays NaN, so sizes masked in the source stay masked. For
	    /// example, 277 × 0.75 = 207.75 becomes 208.
	    /// </summary>
	    private static double[] Scale(double[] values, double factor)
	    {
	        return values.Select((double r) => Math.Round(r * factor)).ToArray();
	    }
	
	    /// <summary>
	    /// Returns a new array with every index below first set to NaN. From(x, 5) keeps indexes 5
	    /// to 13, that is, sizes 50 and up.
	    /// </summary>
	    private static double[] From(double[] values, int first)
	    {
	        return values.Select((double r, int index) => (index >= first) ? r : double.NaN).ToArray();
	    }
	
	    /// <summary>
	    /// Returns a new array with every index above last set to NaN. UpTo(x, 5) keeps indexes 0
	    /// to 5, that is, sizes up to 50. Nested with From, it keeps a band of indexes.
	    /// </summary>
	    private static double[] UpTo(double[] values, int last)
	    {
	        return values.Select((double r, int index) => (index <= last) ? r : double.NaN).ToArray();
	    }
	
	    /// <summary>
	    /// Maps kind, standard and connection to one of the static SizeTable instances, and callers
	    /// receive the shared instance itself. Kinds with a single table ignore both flags and some
	    /// ignore one of them. The default branch serves the butterfly valve and any kind the
	    /// switch does not list.
	    /// </summary>
	    private static SizeTable GetTable(ExportFormat kind, LabelStyle standard, EndConnection connection)
	    {
	        // Only LabelStyle.Imperial counts as imperial; every other value reads as metric. Only
	        // EndConnection.Threaded counts as threaded.
	        bool imperial = standard == LabelStyle.Imperial;
	        bool threaded = connection == EndConnection.Threaded;
	        switch (kind)
	        {
	            case ExportFormat.GateValve:
	                // For kinds with three tables, the connection is tested first. A threaded
	                // request gets the threaded table whatever the standard, and only non-threaded
	                // requests split by standard.
	                return threaded ? GateThreaded : (imperial ? GateImperial : GateMetric);
	            case ExportFormat.GlobeValve:
	                return threaded ? GlobeThreaded : (imperial ? GlobeImperial : GlobeMetric);
	            case ExportFormat.SwingCheckValve:
	                return threaded ? CheckThreaded : (imperial ? CheckImperial : CheckMetric);
	            case ExportFormat.YStrainer:
	                return threaded ? StrainerThreaded : (imperial ? StrainerImperial : StrainerMetric);
	            case ExportFormat.BallValve:
	                return threaded ? BallThreaded : (imperial ? BallImperial : BallMetric);
	            case ExportFormat.GateValveNrs:
	                // The NRS, dual-plate and basket strainer kinds split by standard only, so any
	                // connection gets a flanged-style table.
	                return imperial ? GateNrsImperial : GateNrsMetric;
	            case ExportFormat.PlugValve:
	                return Plug;
	            case ExportFormat.DualPlateCheckValve:
	                return imperial ? DualCheckImperial : DualCheckMetric;
	            case ExportFormat.LiftCheckValve:
	                return threaded ? LiftCheckThreaded : (imperial ? LiftCheckImperial : LiftCheckMetric);
	            case ExportFormat.BalancingValve:
	                return threaded ? BalancingThreaded : (imperial ? BalancingImperial : BalancingMetric);
	            case ExportFormat.PressureReducingValve:
	                return threaded ? PrvThreaded : (imperial ? PrvImperial : PrvMetric);
	            case ExportFormat.MotorizedControlValve:
	                return threaded ? ControlThreaded : (imperial ? ControlImperial : ControlMetric);
	            case ExportFormat.BasketStrainer:
	                return imperial ? BasketImperial : BasketMetric;
	            case ExportFormat.KnifeGateValve:
	                return KnifeGate;
	            case ExportFormat.BackflowPreventer:
	                // The backflow, solenoid and water meter kinds choose by connection only, with
	                // the same table for both standards.
	                return threaded ? RpzThreaded : RpzFlanged;
	            case ExportFormat.TripleDutyValve:
	                return TripleDuty;
	            case ExportFormat.SolenoidValve:
	                return threaded ? SolenoidThreaded : SolenoidFlanged;
	            case ExportFormat.DuplexStrainer:
	                return DuplexStrainer;
	            case ExportFormat.FlexibleConnector:
	                return FlexibleConnector;
	            case ExportFormat.WaterMeter:
	                return threaded ? MeterThreaded : MeterFlanged;
	            case ExportFormat.Picv:
	                return threaded ? PicvThreaded : (imperial ? PicvImperial : PicvMetric);
	            case ExportFormat.SilentCheckValve:
	                return threaded ? SilentCheckThreaded : (imperial ? SilentCheckImperial : SilentCheckMetric);
	            case ExportFormat.DiaphragmValve:
	                return threaded ? DiaphragmThreaded : (imperial ? DiaphragmImperial : DiaphragmMetric);
	            case ExportFormat.NeedleValve:
	                return Needle;
	            case ExportFormat.MotorizedValve:
	                return threaded ? MotorizedThreaded : (imperial ? MotorizedImperial : MotorizedMetric);
	            case ExportFormat.PneumaticControlValve:
	                return threaded ? PneumaticThreaded : (imperial ? PneumaticImperial : PneumaticMetric);
	            case ExportFormat.AlarmValve:
	                return AlarmValve;
	            case ExportFormat.DelugeValve:
	                return DelugeValve;
	            default:
	                // For the butterfly, Flanged picks ButterflyFlanged for both standards. Wafer,
	                // Lug and any other connection use the shorter imperial or metric table.
	                return connection == EndConnection.Flanged ? ButterflyFlanged : (imperial ? ButterflyImperial : ButterflyMetric);
	        }
	    }
	
	    public static string StandardLabel(LabelStyle standard)
	    {
	        // Any value other than LabelStyle.Imperial is labelled metric, matching the standard test in
	        // GetTable.
	        if (standard != LabelStyle.Imperial)
	        {
	            return "Metric · DN · JIS 10K / EN 558";
	        }
	        return "Imperial · inch · ASME Class 125";
	    }
	
	    /// <summary>
	    /// Builds a short label from the kind and standard alone; the connection is never
	    /// consulted, so a threaded valve gets the same label as a flanged one of that kind.
	    /// GetDimensions builds its own Label from the table's Source instead, so the two strings
	    /// can differ.
	    /// </summary>
	    public static string SourceLabel(ExportRequest valve, LabelStyle standard)
	    {
	        bool imperial = standard == LabelStyle.Imperial;
	        switch (valve.Mode)
	        {
	            case ExportFormat.GateValve:
	                {
	                    if (!imperial)
	                    {
	                        return "KITZ 10FCL · JIS 10K";
	                    }
	                    return "KITZ 125FCL · AK125M";
	                }
	            case ExportFormat.GlobeValve:
	                {
	                    if (!imperial)
	                    {
	                        return "EN 558 S1 · KITZ";
	                    }
	                    return "KITZ 125FCJ · AKA";
	                }
	            case ExportFormat.SwingCheckValve:
	                {
	                    if (!imperial)
	                    {
	                        return "KITZ 10FCO · JIS 10K";
	                    }
	                    return "KITZ 125FCO · AKR";
	                }
	            case ExportFormat.YStrainer:
	                {
	                    if (!imperial)
	                    {
	                        return "KITZ 10FCY · JIS 10K";
	                    }
	                    return "KITZ 125FCYU · AKYU";
	                }
	            case ExportFormat.BallValve:
	                {
	                    if (!imperial)
	                    {
	                        return "EN 558 S27 · KITZ";
	                    }
	                    return "KITZ 125FCTB · NIBCO T-585";
	                }
	            case ExportFormat.GateValveNrs:
	                {
	                    if (!imperial)
	                    {
	                        return "KITZ 10FCL lengths · est.";
	                    }
	                    return "KITZ 125FCWI · 125FCHI";
	                }
	            case ExportFormat.DualPlateCheckValve:
	                {
	                    if (!imperial)
	                    {
	                        return "KITZ 10FWZ · JIS 10K";
	                    }
	                    return "KITZ 7022 · Class 125/150";
	                }
	            case ExportFormat.PlugValve:
	                {
	                    if (!imperial)
	                    {
	                        return "Short pattern · estimated";
	                    }
	                    return "ASME B16.10 · estimated";
	                }
	            case ExportFormat.LiftCheckValve:
	                {
	                    if (!imperial)
	                    {
	                        return "EN 558 S1 · estimated";
	                    }
	                    return "Globe body (KITZ) · est.";
	                }
	            case ExportFormat.BalancingValve:
	                {
	                    if (!imperial)
	                    {
	                        return "EN 558 S1 · estimated";
	                    }
	                    return "Globe pattern · estimated";
	                }
	            case ExportFormat.PressureReducingValve:
	                {
	                    if (!imperial)
	                    {
	                        return "EN 558 S1 · estimated";
	                    }
	                    return "Globe pattern · estimated";
	                }
	            case ExportFormat.MotorizedControlValve:
	                {
	                    if (!imperial)
	                    {
	                        return "EN 558 S1 · estimated";
	                    }
	                    return "Globe + actuator · est.";
	                }
	            case ExportFormat.BasketStrainer:
	                {
	                    if (!imperial)
	                    {
	                        return "PN16 / 10K · estimated";
	                    }
	                    return "Class 125 · estimated";
	                }
	            // The knife gate, triple duty, duplex, flexible connector, water meter, needle,
	            // alarm and deluge labels don't depend on the standard.
	            case ExportFormat.KnifeGateValve:
	                return "MSS SP-81 · estimated";
	            case ExportFormat.BackflowPreventer:
	                {
	                    if (!imperial)
	                    {
	                        return "EN 12729 · estimated";
	                    }
	                    return "ASSE 1013 · estimated";
	                }
	            case ExportFormat.TripleDutyValve:
	                return "Straight pattern · estimated";
	            case ExportFormat.SolenoidValve:
	                {
	                    if (!imperial)
	                    {
	                        return "BSP / PN16 · estimated";
	                    }
	                    return "NPT / Class 125 · est.";
	                }
	            case ExportFormat.DuplexStrainer:
	                return "Class 125 / PN16 · est.";
	            case ExportFormat.FlexibleConnector:
	                return "Single sphere · typical";
	            case ExportFormat.WaterMeter:
	                return "ISO 4064 lengths";
	            case ExportFormat.Picv:
	                {
	                    if (!imperial)
	                    {
	                        return "BSP / PN16 · estimated";
	                    }
	                    return "NPT / Class 125 · est.";
	                }
	            case ExportFormat.SilentCheckValve:
	                {
	                    if (!imperial)
	                    {
	                        return "EN 558 · estimated";
	                    }
	                    return "Globe style · estimated";
	                }
	            case ExportFormat.DiaphragmValve:
	                {
	                    if (!imperial)
	                    {
	                        return "EN 558 S1 · estimated";
	                    }
	                    return "Weir type · estimated";
	                }
	            case ExportFormat.NeedleValve:
	                return "Instrument · estimated";
	            case ExportFormat.MotorizedValve:
	                {
	                    if (!imperial)
	                    {
	                        return "Ball + actuator · est.";
	                    }
	                    return "Ball + actuator · est.";
	                }
	            case ExportFormat.PneumaticControlValve:
	                {
	                    if (!imperial)
	                    {
	                        return "EN 558 S1 · estimated";
	                    }
	                    return "Globe + diaphragm · est.";
	                }
	            case ExportFormat.AlarmValve:
	                return "UL / EN 12259-2 · est.";
	            case ExportFormat.DelugeValve:
	                return "UL / EN 12259-9 · est.";
	            // The default branch covers the butterfly valve and any kind not listed above.
	            default:
	                {
	                    if (!imperial)
	                    {
	                        return "EN 558 S20 · NIBCO";
	                    }
	                    return "NIBCO WD-2000 / LD-2000";
	                }
	        }
	    }
	
	    /// <summary>
	    /// Picks the size whose Number is closest to diameter. OrderBy is a stable sort, so a tie
	    /// goes to the earlier, smaller size: 22.5 gives 20 and 90 gives 80. Anything above 300
	    /// gives 300 and anything below 15 gives 15. All fourteen sizes are sorted on every call.
	    /// </summary>
	    public static LabelFormatter NearestSize(double diameter)
	    {
	        return Sizes.OrderBy((LabelFormatter s) => Math.Abs(s.Number - diameter)).First();
	    }
	
	    /// <summary>
	    /// A size counts as present when the table has a non-NaN length at that index; heights and
	    /// widths are not checked. A sizeIndex outside 0..13 throws IndexOutOfRangeException.
	    /// </summary>
	    private static bool HasSize(ExportFormat kind, LabelStyle standard, EndConnection connection, int sizeIndex)
	    {
	        return !double.IsNaN(GetTable(kind, standard, connection).Lengths[sizeIndex]);
	    }
	
	    /// <summary>
	    /// Returns a connection for the valve at this size, preferring the request, and falls back
	    /// to another connection in Steps when the first choice has no length at that size.
	    /// </summary>
	    public static EndConnection ResolveConnection(ExportRequest valve, LabelStyle standard, EndConnection requested, int sizeIndex)
	    {
	        // First choice: the requested connection if the valve offers it. Otherwise Wafer if
	        // offered, then Threaded if offered and the index is at most 5 (size 50), and failing
	        // both, Steps[0]. For example, a water meter with no request gets Threaded at index 3
	        // and Steps[0], Flanged, at index 7.
	        EndConnection chosen = (requested != EndConnection.None && valve.Steps.Contains(requested)) ? requested : (valve.Steps.Contains(EndConnection.Wafer) ? EndConnection.Wafer : ((sizeIndex <= 5 && valve.Steps.Contains(EndConnection.Threaded)) ? EndConnection.Threaded : valve.Steps[0]));
	        if (HasSize(valve.Mode, standard, chosen, sizeIndex))
	        {
	            return chosen;
	        }
	        // When the first choice has no length, the first entry of Steps that has one wins. A
	        // PICV at index 8 first picks Threaded (Steps[0]), finds PicvThreaded NaN there, and
	        // returns Flanged. If no connection has the size, the first choice is returned
	        // unchanged, and IsAvailable then reports the size missing.
	        EndConnection[] connections = valve.Steps;
	        foreach (EndConnection candidate in connections)
	        {
	            if (HasSize(valve.Mode, standard, candidate, sizeIndex))
	            {
	                return candidate;
	            }
	        }
	        return chosen;
	    }
	
	    /// <summary>
	    /// Returns an operator for the valve at this size, honouring a request where the valve
	    /// lists it and otherwise choosing a gear above a size threshold.
	    /// </summary>
	    public static OperatorType ResolveOperator(ExportRequest valve, OperatorType requested, int sizeIndex)
	    {
	        // A gear request on a ball or plug valve below index 8 (100) becomes Lever before
	        // Items is checked. Neither kind therefore gets Gear below 100, although both list it.
	        // At index 8 itself a gear request passes through.
	        if (requested == OperatorType.Gear && ((valve.Mode == ExportFormat.BallValve || valve.Mode == ExportFormat.PlugValve) && sizeIndex < 8))
	        {
	            return OperatorType.Lever;
	        }
	        // A request the valve lists is returned as is. OperatorType.None, which OperatorLabel
	        // shows as the automatic choice, goes on to the size rule below. So does any request
	        // the valve doesn't list, such as Gear on a gate valve.
	        if (requested != OperatorType.None && valve.Items.Contains(requested))
	        {
	            return requested;
	        }
	        // The automatic gear threshold is above index 8 (100) for most kinds and above 10
	        // (150) for the butterfly and plug valves. A ball at index 9 gets Gear. A butterfly at
	        // index 10 falls through to Items[0], Lever, and at index 11 gets Gear. Kinds without
	        // Gear always end on Items[0].
	        if (valve.Items.Contains(OperatorType.Gear) && sizeIndex > ((valve.Mode != ExportFormat.ButterflyValve && valve.Mode != ExportFormat.PlugValve) ? 8 : 10))
	        {
	            return OperatorType.Gear;
	        }
	        return valve.Items[0];
	    }
	
	    /// <summary>
	    /// OperatorType and EndConnection both use None to mean "choose for me"; here it is shown
	    /// as the automatic label, and any other value is shown as its enum name.
	    /// </summary>
	    public static string ConnectionLabel(EndConnection connection)
	    {
	        if (connection != EndConnection.None)
	        {
	            return connection.ToString();
	        }
	        return "Auto (by size)";
	    }
	
	    /// <summary>
	    /// NoOperator is shown as "None", while OperatorType.None is shown as the automatic choice,
	    /// matching how ResolveOperator treats None as no request.
	    /// </summary>
	    public static string OperatorLabel(OperatorType operatorType)
	    {
	        return operatorType switch
	        {
	            OperatorType.NoOperator => 
	            "None", 
	            OperatorType.None => 
	            "Auto (by size)", 
	            _ => 
	            operatorType.ToString(), 
	        };
	    }
	
	    /// <summary>
	    /// A size is offered only when its Style is at least the valve's Priority and the chosen
	    /// connection's table has a length there. For example, a butterfly at index 4 (40) is
	    /// refused by Priority 5 before any table is read.
	    /// </summary>
	    public static bool IsAvailable(ExportRequest valve, LabelStyle standard, EndConnection connection, LabelFormatter size)
	    {
	        if (size.Style >= valve.Priority)
	        {
	            return HasSize(valve.Mode, standard, connection, size.Style);
	        }
	        return false;
	    }
	
	    /// <summary>
	    /// Reads one index from each array of the chosen table. A missing size comes back as NaN
	    /// length and height rather than an error; IsAvailable is the check that rules such sizes
	    /// out.
	    /// </summary>
	    public static ViewBounds GetDimensions(ExportRequest valve, LabelStyle standard, EndConnection connection, LabelFormatter size)
	    {
	        int index = size.Style;
	        SizeTable table = GetTable(valve.Mode, standard, connection);
	        bool imperial = standard == LabelStyle.Imperial;
	        ViewBounds result = new ViewBounds();
	        // Length is face to face; Width is the handwheel, lever or actuator width.
	        result.Length = table.Lengths[index];
	        result.Height = table.Heights[index];
	        // Optional arrays left null by CreateTable come out as 0 here rather than NaN.
	        result.Width = ((table.Widths != null) ? table.Widths[index] : 0.0);
	        result.BodyDiameter = ((table.BodyDiameters != null) ? table.BodyDiameters[index] : 0.0);
	        result.Depth = ((table.Depths != null) ? table.Depths[index] : 0.0);
	        // The flange values depend on the standard only, never on the connection, so a
	        // threaded valve still receives them and some shape code uses them for threaded bodies
	        // too.
	        result.FlangeDiameter = (imperial ? ImperialFlangeDiameters[index] : MetricFlangeDiameters[index]);
	        result.FlangeThickness = (imperial ? ImperialFlangeThicknesses[index] : MetricFlangeThicknesses[index]);
	        // PadSize is fixed: 83 up to index 11 (DN200) and 121 for DN250 and DN300.
	        // The butterfly body uses it as the side of its square top pad.
	        result.PadSize = ((index <= 11) ? 83 : 121);
	        // IsEstimated is true when the index lies outside
	        // FirstVerified..LastVerified. Tables built with 99 and -1 have an empty range, so
	        // every size they hold is flagged as estimated. StrainerMetric, built with 0 and 13,
	        // flags no size.
	        result.IsEstimated = index < table.FirstVerified || index > table.LastVerified;
	        // Label is the table's Source, with " (size estimated)" appended for flagged sizes.
	        // For example, GateImperial at index 2 lies below its verified range 5..13, so its
	        // label gets the suffix.
	        result.Label = table.Source + (result.IsEstimated ? " (size estimated)" : "");
	        return result;
	    }
	
	    /// <summary>
	    /// The same table lookup as GetDimensions, returning just the length. It is NaN for an
	    /// uncovered size.
	    /// </summary>
	    public static double GetLength(ExportRequest valve, LabelStyle standard, EndConnection connection, LabelFormatter size)
	    {
	        return GetTable(valve.Mode, standard, connection).Lengths[size.Style];
	    }
	
	    /// <summary>
	    /// Builds the shape list for one valve: end pieces from the connection first, then the body
	    /// and operator for six kinds in the switch, a flow arrow for the globe, the remaining
	    /// kinds through AddExtraShapes, and finally an optional removal of detail shapes. Every
	    /// size comes from GetDimensions, so the result shares its NaN behaviour for uncovered
	    /// sizes.
	    /// </summary>
	    public static List<Orientation> BuildShapes(ExportRequest valve, LabelStyle standard, EndConnection connection, OperatorType operatorType, LabelFormatter size, bool includeDetails = true)
	    {
	        ViewBounds dims = GetDimensions(valve, standard, connection, size);
	        List<Orientation> shapes = new List<Orientation>();
	        double length = dims.Length;
	        double height = dims.Height;
	        double width = dims.Width;
	        double flangeDiameter = dims.FlangeDiameter;
	        double diameter = size.Number;
	        // Width across the hex ends, derived from the nominal number as (1.25 × d + 14) / √3.
	        // d = 25 gives 45.25 / 1.732 ≈ 26.1, and d = 50 gives ≈ 44.2. Threaded ends use it as
	        // their radius, and threaded bodies scale it.
	        double hexAcross = (diameter * 1.25 + 14.0) / Math.Sqrt(3.0);
	        bool threaded = connection == EndConnection.Threaded;
	        bool flanged = connection == EndConnection.Flanged;
	        double endLength = 0.0;
	        // Flanged ends add two Resistor shapes on Axis.Copper, one at each end of the
	        // face-to-face length, each FlangeThickness long with half the flange diameter as
	        // radius. Wafer, Lug and any other connection add no end pieces and leave endLength at
	        // 0.
	        if (flanged)
	        {
	            endLength = dims.FlangeThickness;
	            shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Copper, -length / 2.0, endLength, flangeDiameter / 2.0));
	            shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Copper, length / 2.0 - endLength, endLength, flangeDiameter / 2.0));
	        }
	        else if (threaded)
	        {
	            // Threaded ends take a fifth of the length, at least 10. A threaded gate valve at
	            // size 25 has length 66, so each end gets 13.2.
	            endLength = Math.Max(10.0, length * 0.2);
	            shapes.Add(new Orientation(ShapeKind.Diode, Axis.Copper, -length / 2.0, endLength, hexAcross));
	            shapes.Add(new Orientation(ShapeKind.Diode, Axis.Copper, length / 2.0 - endLength, endLength, hexAcross));
	        }
	        // The body span is what the end pieces leave over. In the example above it starts at
	        // -33 + 13.2 = -19.8 and is 66 - 26.4 = 39.6 long. With no end pieces it is the full
	        // length.
	        double bodyStart = -length / 2.0 + endLength;
	        double bodyLength = length - 2.0 * endLength;
	        // The stem radius grows with size but never drops below 4: d = 50 gives 3, which is
	        // raised to 4, and d = 100 gives 6.
	        double stemRadius = Math.Max(4.0, diameter * 0.06);
	        // This switch draws only the gate, globe, swing check, Y-strainer, ball and butterfly
	        // kinds. Any other kind adds nothing here.
	        switch (valve.Mode)
	        {
	            case ExportFormat.GateValve:
	            case ExportFormat.GlobeValve:
	                {
	                    bool globe = valve.Mode == ExportFormat.GlobeValve;
	                    // Globe bodies are larger than gate bodies: 1.25 against 1.05 of hexAcross
	                    // when threaded, and 0.42 against 0.36 of the flange diameter otherwise.
	                    // The flow arrow call after the switch repeats the globe formula, so the
	                    // two must change together.
	                    double bodyRadius = (threaded ? (hexAcross * (globe ? 1.25 : 1.05)) : (flangeDiameter * (globe ? 0.42 : 0.36)));
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, bodyRadius));
	                    double wheelThickness = Math.Max(5.0, width * 0.06);
	                    // Threaded wheels sit at the full height. Otherwise the wheel is lowered
	                    // to 0.84 (gate) or 0.9 (globe) of the height. For a flanged imperial gate
	                    // at 100 (height 532, width 225), wheelThickness is 13.5 and wheelHeight
	                    // is 446.88 - 13.5 = 433.38.
	                    double wheelHeight = (threaded ? (height - wheelThickness) : (height * (globe ? 0.9 : 0.84) - wheelThickness));
	                    double bonnetTop = height * (globe ? 0.5 : 0.45);
	                    // The bonnet radius is limited by both the body radius and the body span.
	                    // In the gate example above it is min(82.44 × 0.72, 181.2 × 0.45) = 59.36,
	                    // and bonnetTop is 239.4.
	                    double bonnetRadius = Math.Min(bodyRadius * 0.72, bodyLength * 0.45);
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, 0.0, bonnetTop, bonnetRadius));
	                    // Flanged gate and globe valves get a bonnet flange, two yoke posts at ±
	                    // 0.75 of the bonnet radius and a crossbar just under yokeTop. In the gate
	                    // example the posts sit at ± 44.52 and reach 433.38 - 15.96 = 417.42.
	                    if (flanged)
	                    {
	                        double flangeThickness = Math.Max(6.0, height * 0.035);
	                        shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Component, 0.0, bonnetTop - flangeThickness, Math.Min(bodyRadius * 0.95, bodyLength * 0.5), 0.0, flangeThickness));
	                        double yokeOffset = bonnetRadius * 0.75;
	                        double yokeHalfWidth = Math.Max(4.0, bonnetRadius * 0.18);
	                        double yokeHalfDepth = Math.Max(6.0, bonnetRadius * 0.35);
	                        double yokeTop = wheelHeight - Math.Max(6.0, height * 0.03);
	                        shapes.Add(new Orientation(ShapeKind.Solder, Axis.Component, -yokeOffset - yokeHalfWidth, -yokeOffset + yokeHalfWidth, -yokeHalfDepth, yokeHalfDepth, bonnetTop, yokeTop));
	                        shapes.Add(new Orientation(ShapeKind.Solder, Axis.Component, yokeOffset - yokeHalfWidth, yokeOffset + yokeHalfWidth, -yokeHalfDepth, yokeHalfDepth, bonnetTop, yokeTop));
	                        shapes.Add(new Orientation(ShapeKind.Solder, Axis.Component, -yokeOffset - yokeHalfWidth, yokeOffset + yokeHalfWidth, -yokeHalfDepth, yokeHalfDepth, yokeTop - Math.Max(6.0, height * 0.04), yokeTop));
	                    }
	                    else
	                    {
	                        // Without flanges, the bonnet continues as a narrower Hole up to 0.62
	                        // of the height, with 0.62 of the bonnet radius, instead of a yoke.
	                        shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, bonnetTop, height * 0.62, bonnetRadius * 0.62));
	                    }
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Hid, bonnetTop, height, stemRadius));
	                    // AddHandwheel is given half the table width as the wheel radius. A table
	                    // without widths therefore gives a wheel of radius 0.
	                    AddHandwheel(shapes, wheelHeight, width / 2.0, stemRadius, wheelThickness);
	                    break;
	                }
	            case ExportFormat.SwingCheckValve:
	                {
	                    // A swing check body uses the gate proportions, 1.1 of hexAcross when
	                    // threaded and 0.36 of the flange diameter otherwise. A cover cap sits at
	                    // the top of the height.
	                    double bodyRadius = (threaded ? (hexAcross * 1.1) : (flangeDiameter * 0.36));
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, bodyRadius));
	                    double capThickness = Math.Max(5.0, height * 0.08);
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, 0.0, height - capThickness, Math.Min(bodyRadius * 0.95, bodyLength * 0.42)));
	                    shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Component, 0.0, height - capThickness, Math.Min(bodyRadius * 1.1, bodyLength * 0.48), 0.0, capThickness));
	                    double hingeRadius = Math.Max(5.0, bodyRadius * 0.18);
	                    // The hinge Hole is offset along the body by a negative amount of at most
	                    // 1.05 of the body radius. The offset is also limited to half the body
	                    // span less the hinge radius, which keeps the hinge inside the body.
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, bodyRadius * 0.3, height * 0.72, hingeRadius, -Math.Min(bodyLength * 0.5 - hingeRadius, bodyRadius * 1.05)));
	                    AddFlowArrow(shapes, bodyLength, bodyRadius);
	                    break;
	                }
	            case ExportFormat.YStrainer:
	                {
	                    // The Y-strainer leg is angled. Its horizontal reach runs out to just
	                    // short of the end piece, and its vertical drop runs to the table height,
	                    // less part of the cap radius.
	                    double bodyRadius = (threaded ? hexAcross : (flangeDiameter * 0.33));
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, bodyRadius));
	                    double legRadius = (threaded ? (hexAcross * 0.85) : (flangeDiameter * 0.26));
	                    double capRadius = legRadius * 1.2;
	                    double capLength = Math.Max(5.0, height * 0.06);
	                    // Worked example, threaded size 25 (length 115, height 71, endLength 23,
	                    // hexAcross 26.13, capRadius 26.65): reach = max(13.07, 57.5 - 23 - 15.99)
	                    // = 18.51 and drop = max(26.13, 71 - 18.66) = 52.34.
	                    double reach = Math.Max(bodyRadius * 0.5, length / 2.0 - endLength - capRadius * 0.6);
	                    double drop = Math.Max(bodyRadius, height - capRadius * 0.7);
	                    double angle = Math.Atan2(drop, reach);
	                    // Continuing the example: angle = atan2(52.34, 18.51) ≈ 70.5° and
	                    // legLength ≈ 55.52.
	                    double legLength = Math.Sqrt(reach * reach + drop * drop);
	                    // Shortens the leg when the far cap rim would exceed the height: the
	                    // overshoot is legLength·sin + capRadius·cos - height, converted back
	                    // along the leg by dividing by sin. In the example 52.34 + 8.88 = 61.22
	                    // stays under 71, so nothing is removed.
	                    legLength -= Math.Max(0.0, legLength * Math.Sin(angle) + capRadius * Math.Cos(angle) - height) / Math.Sin(angle);
	                    double angleDegrees = angle * 180.0 / Math.PI;
	                    // The leg and cap are given the angle in degrees. The cap is the last
	                    // capLength of the leg and sits on Axis.Copper.
	                    shapes.Add(new Orientation(ShapeKind.Fiducial, Axis.Component, legRadius, 0.0, legLength - capLength, angleDegrees));
	                    shapes.Add(new Orientation(ShapeKind.Fiducial, Axis.Copper, capRadius, legLength - capLength, legLength, angleDegrees));
	                    AddFlowArrow(shapes, bodyLength, bodyRadius);
	                    break;
	                }
	            case ExportFormat.BallValve:
	                {
	                    // Threaded ball bodies are at least 0.27 of the length. At size 25 (length
	                    // 85) that is max(30.05, 22.95) = 30.05, so hexAcross decides.
	                    double bodyRadius = (threaded ? Math.Max(hexAcross * 1.15, length * 0.27) : (flangeDiameter * 0.42));
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, bodyRadius));
	                    // With Gear, the lever is skipped. AddGearOperator receives the body
	                    // radius as the shaft start and the table height as the box top. For a
	                    // flanged imperial ball at 125 (flange 254, height 250), the box is 127
	                    // long and 81.28 high, from 168.72 to 250.
	                    if (operatorType == OperatorType.Gear)
	                    {
	                        AddGearOperator(shapes, bodyRadius, height, flangeDiameter, stemRadius);
	                        break;
	                    }
	                    double leverThickness = Math.Max(4.0, width * 0.03);
	                    double leverWidth = Math.Max(14.0, width * 0.09);
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, bodyRadius * 0.8, height - leverThickness, stemRadius));
	                    // The lever runs from max(2.5 × stem radius, 0.12 × width) on the negative
	                    // side to leverEnd. A threaded lever ends at -length/2 + width, which for
	                    // size 25 is -42.5 + 164 = 121.5, while a flanged lever ends at 0.85 ×
	                    // width.
	                    double leverEnd = (threaded ? (-length / 2.0 + width) : (width * 0.85));
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Hid, -Math.Max(stemRadius * 2.5, width * 0.12), leverEnd, -leverWidth / 2.0, leverWidth / 2.0, height - leverThickness, height));
	                    break;
	                }
	            case ExportFormat.ButterflyValve:
	                {
	                    // dims.BodyDiameter is read from the butterfly tables; other
	                    // kinds leave it 0.
	                    double bodyRadius = dims.BodyDiameter / 2.0;
	                    // Flanged butterflies fit the disc between the flanges, with the radius
	                    // held under 0.45 of the flange diameter. Lug adds a Copper ring over the
	                    // middle 70% of the length, at least 0.48 of the flange diameter. Wafer
	                    // runs the body over the whole length.
	                    if (flanged)
	                    {
	                        shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, Math.Min(bodyRadius, flangeDiameter * 0.45)));
	                    }
	                    else if (connection == EndConnection.Lug)
	                    {
	                        shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, -length / 2.0, length, bodyRadius));
	                        shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Copper, -length / 2.0 + length * 0.15, length * 0.7, Math.Max(bodyRadius, flangeDiameter * 0.48)));
	                    }
	                    else
	                    {
	                        shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, -length / 2.0, length, bodyRadius));
	                    }
	                    // The neck radius is at least 12. At index 5 (body diameter 102) 9.18 is
	                    // raised to 12. The square pad sits on top of the table height, with
	                    // PadSize as its side.
	                    double neckRadius = Math.Max(12.0, dims.BodyDiameter * 0.09);
	                    double padThickness = Math.Max(8.0, height * 0.05);
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, bodyRadius * 0.9, height - padThickness, neckRadius));
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Component, -dims.PadSize / 2.0, dims.PadSize / 2.0, -dims.PadSize / 2.0, dims.PadSize / 2.0, height - padThickness, height));
	                    // The lower trunnion runs from Depth below the centre up into
	                    // the body.
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, -dims.Depth, -bodyRadius * 0.9, neckRadius * 0.8));
	                    if (operatorType == OperatorType.Gear)
	                    {
	                        // The gear box sits on top of the pad, because boxBase is the height.
	                        // At index 11 (body diameter 264, height 235) scale is 290.4, so the
	                        // box is 145.2 long and 92.93 high from 235. With boxBase given, the
	                        // shaft start and top arguments don't affect the result.
	                        AddGearOperator(shapes, height - bodyRadius, height + Math.Max(70.0, dims.BodyDiameter * 0.4), dims.BodyDiameter * 1.1, stemRadius, height);
	                        break;
	                    }
	                    double leverThickness = Math.Max(6.0, width * 0.03);
	                    double leverWidth = Math.Max(25.0, width * 0.1);
	                    // Without a gear, a short shaft rises 25 above the pad, and the lever
	                    // plate sits there, running from -0.15 to 0.85 of the width.
	                    double leverBase = height + 25.0;
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, height, leverBase, Math.Max(8.0, neckRadius * 0.5)));
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Hid, -width * 0.15, width * 0.85, -leverWidth / 2.0, leverWidth / 2.0, leverBase, leverBase + leverThickness));
	                    break;
	                }
	        }
	        // The globe flow arrow is added after the switch, where the body radius local is out
	        // of scope, so the globe radius formula is repeated here.
	        if (valve.Mode == ExportFormat.GlobeValve)
	        {
	            AddFlowArrow(shapes, bodyLength, threaded ? (hexAcross * 1.25) : (flangeDiameter * 0.42));
	        }
	        // This is an ordinal enum comparison, so the declaration order of ExportFormat members
	        // decides which kinds reach AddExtraShapes. A kind that is neither in the switch above
	        // nor at or after GateValveNrs gets only its end pieces.
	        if (valve.Mode >= ExportFormat.GateValveNrs)
	        {
	            AddExtraShapes(shapes, valve, dims, threaded, bodyStart, bodyLength, hexAcross, stemRadius, operatorType, size.Style, connection);
	        }
	        if (!includeDetails)
	        {
	            // Only shapes on Axis.Silkscreen are stripped. AddFlowArrow is the one helper here that
	            // adds Axis.Silkscreen shapes, so turning details off removes the flow arrows and nothing
	            // else.
	            shapes.RemoveAll((Orientation p) => p.Direction == Axis.Silkscreen);
	        }
	        return shapes;
	    }
	
	    /// <summary>
	    /// Draws every kind that the BuildShapes switch does not handle, appending to the same
	    /// list. It receives the end-piece span and the stem radius that BuildShapes already
	    /// computed, so its bodies line up with the end pieces.
	    /// </summary>
	    private static void AddExtraShapes(List<Orientation> shapes, ExportRequest valve, ViewBounds dims, bool threaded, double bodyStart, double bodyLength, double hexAcross, double stemRadius, OperatorType operatorType, int sizeIndex, EndConnection connection)
	    {
	        double length = dims.Length;
	        double height = dims.Height;
	        double width = dims.Width;
	        double flangeDiameter = dims.FlangeDiameter;
	        // The shared default body radius uses the globe proportions. The lift check,
	        // balancing, PRV, motorized control, PICV and pneumatic cases draw with it, while the
	        // other cases compute their own casing radius.
	        double bodyRadius = (threaded ? (hexAcross * 1.25) : (flangeDiameter * 0.42));
	        switch (valve.Mode)
	        {
	            // The NRS valve is drawn like a flanged gate with its bonnet top at 0.55 of the
	            // height. Instead of a yoke, a narrow Hole rises from the bonnet to the wheel. The
	            // stem Hole spans only the top 10 below the wheel up to the full height.
	            case ExportFormat.GateValveNrs:
	                {
	                    double casingRadius = flangeDiameter * 0.36;
	                    double wheelThickness = Math.Max(5.0, width * 0.06);
	                    double wheelHeight = height - wheelThickness;
	                    double bonnetTop = height * 0.55;
	                    double bonnetRadius = Math.Min(casingRadius * 0.72, bodyLength * 0.45);
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, casingRadius));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, 0.0, bonnetTop, bonnetRadius));
	                    double flangeThickness = Math.Max(6.0, height * 0.035);
	                    shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Component, 0.0, bonnetTop - flangeThickness, Math.Min(casingRadius * 0.95, bodyLength * 0.5), 0.0, flangeThickness));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, bonnetTop, wheelHeight, bonnetRadius * 0.45));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Hid, wheelHeight - 10.0, height, stemRadius));
	                    AddHandwheel(shapes, wheelHeight, width / 2.0, stemRadius, wheelThickness);
	                    break;
	                }
	            // The plug valve's tapered Hole starts below the centre line at -0.42 of the
	            // flange diameter and rises to 0.62 of the height. A square head, ± 0.17 of the
	            // flange diameter, sits above it up to 0.78 of the height.
	            case ExportFormat.PlugValve:
	                {
	                    double casingRadius = flangeDiameter * 0.36;
	                    double plugRadius = Math.Min(bodyLength * 0.48, flangeDiameter * 0.42);
	                    double headHalf = flangeDiameter * 0.17;
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, casingRadius));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, -flangeDiameter * 0.42, height * 0.62, plugRadius));
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Component, -headHalf, headHalf, -headHalf, headHalf, height * 0.62, height * 0.78));
	                    // Gear boxes on plug valves sit on the square head at 0.78 of the height.
	                    // At index 11 imperial (flange 343, height 320) the box starts at 249.6
	                    // and is max(80, 171.5) = 171.5 long.
	                    if (operatorType == OperatorType.Gear)
	                    {
	                        AddGearOperator(shapes, height * 0.78, height + Math.Max(60.0, flangeDiameter * 0.32), flangeDiameter, stemRadius, height * 0.78);
	                        break;
	                    }
	                    // The wrench is a flat plate at the top of the height, running from -0.12
	                    // to 0.88 of the width. Its thickness and width have floors of 6 and 20
	                    // for small sizes.
	                    double wrenchThickness = Math.Max(6.0, width * 0.03);
	                    double wrenchWidth = Math.Max(20.0, width * 0.08);
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, height * 0.78, height - wrenchThickness, stemRadius * 1.3));
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Hid, -width * 0.12, width * 0.88, -wrenchWidth / 2.0, wrenchWidth / 2.0, height - wrenchThickness, height));
	                    break;
	                }
	            case ExportFormat.DualPlateCheckValve:
	                {
	                    // The dual-plate disc runs over the whole short length, because this kind
	                    // is wafer only and BuildShapes adds no end pieces. At index 5 imperial
	                    // the radius is 105 / 2 = 52.5.
	                    double discRadius = dims.BodyDiameter / 2.0;
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, -length / 2.0, length, discRadius));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, discRadius * 0.9, discRadius + 8.0, Math.Max(6.0, length * 0.12)));
	                    // Indexes 10 and up (150 and larger) add two further shapes above the
	                    // disc, a Hole from discRadius + 8 to + 25 and a Via at discRadius + 40.
	                    if (sizeIndex >= 10)
	                    {
	                        shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, discRadius + 8.0, discRadius + 25.0, 7.0));
	                        shapes.Add(new Orientation(ShapeKind.Via, Axis.Component, 0.0, discRadius + 40.0, 16.0, 9.0, -4.0, 8.0));
	                    }
	                    break;
	                }
	            case ExportFormat.LiftCheckValve:
	                {
	                    // The lift check body uses the default globe radius, with a Hole and a cap
	                    // closing at the table height. The height is already 0.55 of the globe
	                    // height in the lift check tables.
	                    double capThickness = Math.Max(5.0, height * 0.1);
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, bodyRadius));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, 0.0, height - capThickness, Math.Min(bodyRadius * 0.7, bodyLength * 0.42)));
	                    shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Component, 0.0, height - capThickness, Math.Min(bodyRadius * 0.85, bodyLength * 0.48), 0.0, capThickness));
	                    break;
	                }
	            case ExportFormat.BalancingValve:
	                {
	                    // The balancing wheel is thick, at least 8 and 0.18 of the width. It sits
	                    // directly on the bonnet at the top of the height. Two Hid port Holes
	                    // stand at ± 0.32 of the body span.
	                    double wheelThickness = Math.Max(8.0, width * 0.18);
	                    double bonnetRadius = Math.Min(bodyRadius * 0.6, bodyLength * 0.4);
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, bodyRadius));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, 0.0, height - wheelThickness, bonnetRadius));
	                    shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Hid, 0.0, height - wheelThickness, width / 2.0, 0.0, wheelThickness));
	                    double portRadius = Math.Max(4.0, bodyRadius * 0.12);
	                    foreach (double offset in new double[2] { -bodyLength * 0.32, bodyLength * 0.32 })
	                    {
	                        shapes.Add(new Orientation(ShapeKind.Hole, Axis.Hid, bodyRadius * 0.6, bodyRadius * 1.25, portRadius, offset));
	                    }
	                    break;
	                }
	            case ExportFormat.PressureReducingValve:
	                {
	                    // The PRV spring housing takes half the table width as its radius and
	                    // reaches 0.72 of the height. A cap covers 60% of the remaining height,
	                    // and a Hid stem runs to the top. The extra Hole offset by +0.33 of the
	                    // body span sits on the positive side.
	                    double springRadius = width / 2.0;
	                    double springTop = height * 0.72;
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, bodyRadius));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, 0.0, bodyRadius * 1.1, Math.Min(bodyRadius * 0.8, bodyLength * 0.45)));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, bodyRadius * 1.1, springTop, springRadius));
	                    shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Component, 0.0, springTop, springRadius * 0.8, 0.0, (height - springTop) * 0.6));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Hid, springTop, height, Math.Max(4.0, springRadius * 0.15)));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, bodyRadius * 0.5, bodyRadius * 1.2, Math.Max(5.0, bodyRadius * 0.14), bodyLength * 0.33));
	                    break;
	                }
	            case ExportFormat.MotorizedControlValve:
	                {
	                    double actuatorWidth = width;
	                    double actuatorHeight = width * 0.75;
	                    // The yoke base leaves room under the actuator box, whose height is 0.75
	                    // of the width. For threaded size 25 (height 234, width 120) the actuator
	                    // height is 90 and yokeBase = 234 - 90 - 45 = 99. A small table height can
	                    // push yokeBase below the body.
	                    double yokeBase = height - actuatorHeight - Math.Max(40.0, actuatorHeight * 0.5);
	                    double bonnetRadius = Math.Min(bodyRadius * 0.6, bodyLength * 0.4);
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, bodyRadius));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, 0.0, yokeBase, bonnetRadius));
	                    double yokeOffset = bonnetRadius * 0.8;
	                    double yokeHalf = Math.Max(4.0, bonnetRadius * 0.18);
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Component, -yokeOffset - yokeHalf, -yokeOffset + yokeHalf, -yokeHalf * 1.5, yokeHalf * 1.5, yokeBase, height - actuatorHeight));
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Component, yokeOffset - yokeHalf, yokeOffset + yokeHalf, -yokeHalf * 1.5, yokeHalf * 1.5, yokeBase, height - actuatorHeight));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, yokeBase, height - actuatorHeight, stemRadius));
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Hid, -actuatorWidth / 2.0, actuatorWidth / 2.0, -actuatorWidth * 0.4, actuatorWidth * 0.4, height - actuatorHeight, height));
	                    break;
	                }
	            case ExportFormat.KnifeGateValve:
	                {
	                    // The knife gate has a thin body over the full length, with a Lug ring on
	                    // Axis.Copper at half the flange diameter, or otherwise a Component ring
	                    // at 0.4 of it. The gate plate rises to 0.62 of the flange diameter.
	                    double lugRadius = flangeDiameter * 0.5;
	                    double wheelThickness = Math.Max(6.0, width * 0.06);
	                    double wheelHeight = height - wheelThickness;
	                    double gateTop = flangeDiameter * 0.62;
	                    shapes.Add(new Orientation(ShapeKind.Resistor, (connection == EndConnection.Lug) ? Axis.Copper : Axis.Component, -length / 2.0, length, (connection == EndConnection.Lug) ? lugRadius : (flangeDiameter * 0.4)));
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Component, -length / 2.0, length / 2.0, -flangeDiameter * 0.36, flangeDiameter * 0.36, 0.0, gateTop));
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Component, -length * 0.7, length * 0.7, -flangeDiameter * 0.3, flangeDiameter * 0.3, gateTop, gateTop + Math.Max(10.0, length * 0.3)));
	                    // Two posts at ± 0.25 of the flange diameter carry a crosshead 25 to 10
	                    // below the wheel. The posts are at least 5 thick each way, or 0.12 of the
	                    // length.
	                    double postOffset = flangeDiameter * 0.25;
	                    double postHalf = Math.Max(5.0, length * 0.12);
	                    foreach (double offset in new double[2] { -postOffset, postOffset })
	                    {
	                        shapes.Add(new Orientation(ShapeKind.Solder, Axis.Component, -postHalf, postHalf, offset - postHalf, offset + postHalf, gateTop, wheelHeight - 15.0));
	                    }
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Component, -postHalf * 1.5, postHalf * 1.5, -postOffset - postHalf, postOffset + postHalf, wheelHeight - 25.0, wheelHeight - 10.0));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Hid, gateTop, height, stemRadius));
	                    AddHandwheel(shapes, wheelHeight, width / 2.0, stemRadius, wheelThickness);
	                    break;
	                }
	            case ExportFormat.BackflowPreventer:
	                {
	                    // The backflow preventer gets two check domes at -0.27 and +0.22 of the
	                    // body span, a relief Hole hanging to -2.2 of the casing radius with an
	                    // outlet on Copper below it, and three Hid test points at -0.42, -0.05 and
	                    // +0.4.
	                    double casingRadius = (threaded ? (hexAcross * 1.2) : (flangeDiameter * 0.36));
	                    double checkRadius = Math.Min(bodyLength * 0.16, casingRadius * 0.9);
	                    double capThickness = Math.Max(5.0, casingRadius * 0.15);
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, casingRadius));
	                    foreach (double offset in new double[2] { -bodyLength * 0.27, bodyLength * 0.22 })
	                    {
	                        shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, 0.0, casingRadius * 1.45, checkRadius, offset));
	                        shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Component, offset, casingRadius * 1.45, checkRadius * 1.15, 0.0, capThickness));
	                    }
	                    double reliefRadius = Math.Max(10.0, casingRadius * 0.45);
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, -casingRadius * 2.2, 0.0, reliefRadius, -bodyLength * 0.02));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Copper, -casingRadius * 2.6, -casingRadius * 2.2, reliefRadius * 0.6, -bodyLength * 0.02));
	                    foreach (double offset in new double[3] { -bodyLength * 0.42, -bodyLength * 0.05, bodyLength * 0.4 })
	                    {
	                        shapes.Add(new Orientation(ShapeKind.Hole, Axis.Hid, casingRadius * 0.7, casingRadius * 1.25, Math.Max(3.0, casingRadius * 0.08), offset));
	                    }
	                    break;
	                }
	            case ExportFormat.TripleDutyValve:
	                {
	                    // The triple duty casing is wider than the globe, at 0.44 of the flange
	                    // diameter. The table has no widths, so nothing here reads width. A side
	                    // Hole hangs below at +0.2 of the body span, beside two Hid ports at ±
	                    // 0.36.
	                    double casingRadius = flangeDiameter * 0.44;
	                    double bonnetRadius = Math.Min(casingRadius * 0.6, bodyLength * 0.35);
	                    double capHeight = Math.Max(15.0, height * 0.08);
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, casingRadius));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, 0.0, height - capHeight, bonnetRadius));
	                    shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Hid, 0.0, height - capHeight, bonnetRadius * 0.75, 0.0, capHeight));
	                    foreach (double offset in new double[2] { -bodyLength * 0.36, bodyLength * 0.36 })
	                    {
	                        shapes.Add(new Orientation(ShapeKind.Hole, Axis.Hid, casingRadius * 0.6, casingRadius * 1.25, Math.Max(4.0, casingRadius * 0.08), offset));
	                    }
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, -casingRadius * 1.2, 0.0, Math.Max(8.0, casingRadius * 0.2), bodyLength * 0.2));
	                    break;
	                }
	            case ExportFormat.SolenoidValve:
	                {
	                    // The solenoid coil is a square block as wide as the table width and 0.9
	                    // of it tall, sitting at the top of the height. A narrow tube connects it
	                    // to the body, and a side box projects from one face of the coil.
	                    double casingRadius = (threaded ? (hexAcross * 1.15) : (flangeDiameter * 0.4));
	                    double tubeRadius = Math.Max(8.0, width * 0.18);
	                    double coilHeight = width * 0.9;
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, casingRadius));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, 0.0, height - coilHeight, tubeRadius));
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Hid, -width / 2.0, width / 2.0, -width / 2.0, width / 2.0, height - coilHeight, height));
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Component, width / 2.0, width / 2.0 + Math.Max(10.0, width * 0.2), -width * 0.12, width * 0.12, height - coilHeight * 0.6, height - coilHeight * 0.3));
	                    break;
	                }
	            case ExportFormat.DuplexStrainer:
	                {
	                    // The duplex strainer is sized from the flange diameter alone. Chambers
	                    // stand at ± 0.25 of the body span, from 0.9 of the flange diameter below
	                    // the centre to 1.3 above, each with a Copper cover.
	                    double chamberTop = flangeDiameter * 1.3;
	                    double chamberBottom = flangeDiameter * 0.9;
	                    double chamberRadius = Math.Min(bodyLength * 0.22, flangeDiameter * 0.45);
	                    double coverThickness = Math.Max(10.0, flangeDiameter * 0.08);
	                    double chamberOffset = bodyLength * 0.25;
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, flangeDiameter * 0.36));
	                    foreach (double offset in new double[2] { -chamberOffset, chamberOffset })
	                    {
	                        shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, -chamberBottom, chamberTop - coverThickness, chamberRadius, offset));
	                        shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Copper, offset, chamberTop - coverThickness, chamberRadius * 1.12, 0.0, coverThickness));
	                    }
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, flangeDiameter * 0.36, chamberTop * 0.85, Math.Max(8.0, flangeDiameter * 0.06)));
	                    // The change-over handle is at least 150 long and sits at 0.85 of the
	                    // chamber top, running from -0.15 to 0.85 of its length.
	                    double handleLength = Math.Max(150.0, flangeDiameter * 1.2);
	                    double handleWidth = Math.Max(20.0, flangeDiameter * 0.08);
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Hid, -handleWidth / 2.0, handleWidth / 2.0, -handleLength * 0.15, handleLength * 0.85, chamberTop * 0.85, chamberTop * 0.85 + Math.Max(8.0, handleWidth * 0.4)));
	                    break;
	                }
	            case ExportFormat.FlexibleConnector:
	                // The flexible connector is a sleeve of 0.4 of the flange diameter over the
	                // body, plus a bulge of 0.46 over the middle 60% that starts a fifth of the
	                // way in.
	                shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, flangeDiameter * 0.4));
	                shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart + bodyLength * 0.2, bodyLength * 0.6, flangeDiameter * 0.46));
	                break;
	            case ExportFormat.WaterMeter:
	                {
	                    double casingRadius = (threaded ? (hexAcross * 1.1) : (flangeDiameter * 0.36));
	                    // A threaded meter's register is at least 30 in radius and tops out at the
	                    // table height. A flanged register is limited by the body span and flange
	                    // diameter and tops out at 0.95 of the flange diameter, so the flanged
	                    // table's heights are not used.
	                    double registerRadius = (threaded ? Math.Max(30.0, length * 0.22) : Math.Min(bodyLength * 0.3, flangeDiameter * 0.42));
	                    double registerTop = (threaded ? height : (flangeDiameter * 0.95));
	                    double lidThickness = Math.Max(5.0, registerRadius * 0.12);
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, casingRadius));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, 0.0, registerTop - lidThickness, registerRadius));
	                    shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Hid, 0.0, registerTop - lidThickness, registerRadius * 1.05, 0.0, lidThickness));
	                    break;
	                }
	            case ExportFormat.BasketStrainer:
	                {
	                    // The basket chamber radius is the smaller of 0.42 of the body span and
	                    // 0.6 of the flange diameter. It runs from 0.9 of the flange diameter
	                    // below to 1.3 above, with a drain Hole a further 20 below.
	                    double basketRadius = Math.Min(bodyLength * 0.42, flangeDiameter * 0.6);
	                    double coverTop = flangeDiameter * 1.3;
	                    double basketBottom = flangeDiameter * 0.9;
	                    double coverThickness = Math.Max(10.0, flangeDiameter * 0.08);
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, flangeDiameter * 0.36));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, -basketBottom, coverTop - coverThickness, basketRadius));
	                    shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Copper, 0.0, coverTop - coverThickness, basketRadius * 1.15, 0.0, coverThickness));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Copper, -basketBottom - 20.0, -basketBottom, Math.Max(10.0, basketRadius * 0.15)));
	                    break;
	                }
	            case ExportFormat.Picv:
	                {
	                    double actuatorWidth = width;
	                    // The PICV actuator is at least 0.9 of the width tall, or 0.3 of the
	                    // height. At index 8 imperial (width 180, height 520) that is 162, the
	                    // dial is 21.6 thick, and the bonnet stops at 336.4.
	                    double actuatorHeight = Math.Max(actuatorWidth * 0.9, height * 0.3);
	                    double bonnetRadius = Math.Min(bodyRadius * 0.6, bodyLength * 0.4);
	                    double dialThickness = Math.Max(6.0, actuatorWidth * 0.12);
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, bodyRadius));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, 0.0, height - actuatorHeight - dialThickness, bonnetRadius));
	                    shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Component, 0.0, height - actuatorHeight - dialThickness, Math.Min(actuatorWidth * 0.5, bonnetRadius * 1.4), 0.0, dialThickness));
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Hid, -actuatorWidth / 2.0, actuatorWidth / 2.0, -actuatorWidth * 0.4, actuatorWidth * 0.4, height - actuatorHeight, height));
	                    double portRadius = Math.Max(4.0, bodyRadius * 0.12);
	                    foreach (double offset in new double[2] { -bodyLength * 0.34, bodyLength * 0.34 })
	                    {
	                        shapes.Add(new Orientation(ShapeKind.Hole, Axis.Hid, bodyRadius * 0.6, bodyRadius * 1.25, portRadius, offset));
	                    }
	                    break;
	                }
	            case ExportFormat.SilentCheckValve:
	                {
	                    // The silent check is a casing plus a bulge over 62% of the body span,
	                    // starting 12% in. Threaded bodies scale hexAcross by 1.05 and 1.3, and
	                    // flanged bodies use 0.38 and 0.47 of the flange diameter.
	                    double casingRadius = (threaded ? (hexAcross * 1.05) : (flangeDiameter * 0.38));
	                    double bulgeRadius = (threaded ? (hexAcross * 1.3) : (flangeDiameter * 0.47));
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, casingRadius));
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart + bodyLength * 0.12, bodyLength * 0.62, bulgeRadius));
	                    break;
	                }
	            case ExportFormat.DiaphragmValve:
	                {
	                    double casingRadius = (threaded ? (hexAcross * 1.05) : (flangeDiameter * 0.36));
	                    // The diaphragm valve's square bonnet spans ± bonnetHalf from 0.6 of the
	                    // casing radius to bonnetTop. bonnetTop is at least 1.6 of the casing
	                    // radius, so short tables still leave a bonnet above the casing.
	                    double bonnetHalf = Math.Min(bodyLength * 0.42, casingRadius * 1.25);
	                    double bonnetTop = Math.Max(casingRadius * 1.6, height * 0.45);
	                    double wheelThickness = Math.Max(5.0, width * 0.06);
	                    double wheelHeight = height - wheelThickness;
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, casingRadius));
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Component, -bonnetHalf, bonnetHalf, -bonnetHalf, bonnetHalf, casingRadius * 0.6, bonnetTop));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, bonnetTop, wheelHeight, Math.Max(stemRadius * 1.6, bonnetHalf * 0.35)));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Hid, wheelHeight - 5.0, height, stemRadius));
	                    AddHandwheel(shapes, wheelHeight, width / 2.0, stemRadius, wheelThickness);
	                    break;
	                }
	            case ExportFormat.NeedleValve:
	                {
	                    // The needle valve is always threaded. The body uses the Diode kind, like
	                    // threaded ends, at 1.05 of hexAcross. A T-handle plate as long as the
	                    // table width caps the top.
	                    double bonnetRadius = hexAcross * 0.7;
	                    double handleWidth = Math.Max(5.0, width * 0.14);
	                    shapes.Add(new Orientation(ShapeKind.Diode, Axis.Component, bodyStart, bodyLength, hexAcross * 1.05));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, 0.0, height * 0.55, bonnetRadius));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Hid, height * 0.55, height - handleWidth, Math.Max(3.0, stemRadius * 0.8)));
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Hid, -width / 2.0, width / 2.0, -handleWidth / 2.0, handleWidth / 2.0, height - handleWidth, height));
	                    break;
	                }
	            case ExportFormat.MotorizedValve:
	                {
	                    double casingRadius = (threaded ? Math.Max(hexAcross * 1.15, length * 0.27) : (flangeDiameter * 0.42));
	                    double actuatorWidth = width;
	                    // The motorized valve's actuator is at least 0.8 of the width tall, or
	                    // 0.55 of the space above the casing. A bracket plate ± 0.35 of the width
	                    // wide sits just below the actuator box.
	                    double actuatorHeight = Math.Max(actuatorWidth * 0.8, (height - casingRadius) * 0.55);
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, casingRadius));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, casingRadius * 0.8, height - actuatorHeight, Math.Max(stemRadius * 1.5, actuatorWidth * 0.18)));
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Component, -actuatorWidth * 0.35, actuatorWidth * 0.35, -actuatorWidth * 0.3, actuatorWidth * 0.3, height - actuatorHeight - Math.Max(6.0, actuatorHeight * 0.12), height - actuatorHeight));
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Hid, -actuatorWidth / 2.0, actuatorWidth / 2.0, -actuatorWidth * 0.4, actuatorWidth * 0.4, height - actuatorHeight, height));
	                    break;
	                }
	            case ExportFormat.PneumaticControlValve:
	                {
	                    double diaphragmRadius = width / 2.0;
	                    double diaphragmHeight = Math.Max(30.0, width * 0.32);
	                    double diaphragmBase = height - diaphragmHeight;
	                    // The pneumatic yoke base is held at least 1.5 body radii up. For index 8
	                    // imperial (width 350, height 680, flange 229), diaphragmHeight is 112,
	                    // the diaphragm base is 568, and yokeBase = max(144.27, 568 - 204) = 364.
	                    double yokeBase = Math.Max(bodyRadius * 1.5, diaphragmBase - Math.Max(60.0, height * 0.3));
	                    double bonnetRadius = Math.Min(bodyRadius * 0.6, bodyLength * 0.4);
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, bodyRadius));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, 0.0, yokeBase, bonnetRadius));
	                    double yokeOffset = bonnetRadius * 0.8;
	                    double yokeHalf = Math.Max(4.0, bonnetRadius * 0.18);
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Component, -yokeOffset - yokeHalf, -yokeOffset + yokeHalf, -yokeHalf * 1.5, yokeHalf * 1.5, yokeBase, diaphragmBase));
	                    shapes.Add(new Orientation(ShapeKind.Solder, Axis.Component, yokeOffset - yokeHalf, yokeOffset + yokeHalf, -yokeHalf * 1.5, yokeHalf * 1.5, yokeBase, diaphragmBase));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, yokeBase, diaphragmBase, stemRadius));
	                    // The diaphragm case is three stacked ResistorCap layers covering 45%, 20%
	                    // and 35% of diaphragmHeight. Together they fill the space exactly from
	                    // diaphragmBase to the table height.
	                    shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Hid, 0.0, diaphragmBase, diaphragmRadius * 0.85, 0.0, diaphragmHeight * 0.45));
	                    shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Hid, 0.0, diaphragmBase + diaphragmHeight * 0.45, diaphragmRadius, 0.0, diaphragmHeight * 0.2));
	                    shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Hid, 0.0, diaphragmBase + diaphragmHeight * 0.65, diaphragmRadius * 0.85, 0.0, diaphragmHeight * 0.35));
	                    break;
	                }
	            case ExportFormat.AlarmValve:
	            case ExportFormat.DelugeValve:
	                {
	                    // The alarm and deluge valves share the casing, chamber, gauges and drain.
	                    // The deluge valve differs in a wider, 2.5 times thicker Hid cover and an
	                    // extra Hid box on the negative side at 0.55 of the height.
	                    bool deluge = valve.Mode == ExportFormat.DelugeValve;
	                    double casingRadius = flangeDiameter * 0.5;
	                    double chamberRadius = Math.Min(bodyLength * 0.32, casingRadius * 0.8);
	                    double chamberTop = casingRadius * 1.25;
	                    double coverThickness = Math.Max(8.0, casingRadius * 0.12);
	                    shapes.Add(new Orientation(ShapeKind.Resistor, Axis.Component, bodyStart, bodyLength, casingRadius));
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, 0.0, chamberTop - coverThickness, chamberRadius));
	                    if (deluge)
	                    {
	                        shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Hid, 0.0, chamberTop - coverThickness, chamberRadius * 1.25, 0.0, coverThickness * 2.5));
	                    }
	                    else
	                    {
	                        shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Copper, 0.0, chamberTop - coverThickness, chamberRadius * 1.15, 0.0, coverThickness));
	                    }
	                    double pipeRadius = Math.Max(8.0, casingRadius * 0.1);
	                    double gaugeRadius = Math.Max(22.0, casingRadius * 0.3);
	                    double gaugeDepth = Math.Max(10.0, gaugeRadius * 0.35);
	                    // The gauge pipes stand at ± 0.38 of the body span, and each gauge's top
	                    // edge is at the table height.
	                    foreach (double offset in new double[2] { -bodyLength * 0.38, bodyLength * 0.38 })
	                    {
	                        shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, casingRadius * 0.5, height - gaugeDepth - gaugeRadius * 0.4, pipeRadius, offset));
	                        shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Hid, offset, height - gaugeDepth, gaugeRadius, 0.0, gaugeDepth));
	                    }
	                    if (deluge)
	                    {
	                        shapes.Add(new Orientation(ShapeKind.Solder, Axis.Hid, -bodyLength * 0.38 - gaugeRadius * 0.8, -bodyLength * 0.38 + gaugeRadius * 0.8, -gaugeRadius * 0.6, gaugeRadius * 0.6, height * 0.55, height * 0.55 + gaugeRadius * 1.2));
	                    }
	                    shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, -casingRadius * 1.3, -casingRadius * 0.5, Math.Max(10.0, casingRadius * 0.15), bodyLength * 0.2));
	                    break;
	                }
	        }
	    }
	
	    /// <summary>
	    /// A loss coefficient per kind. Every kind in Valves has its own arm, so the default of 3.0
	    /// covers only other enum values. No arm returns 0, so FlowCoefficient never divides by
	    /// zero.
	    /// </summary>
	    public static double LossCoefficient(ExportFormat kind)
	    {
	        return kind switch
	        {
	            ExportFormat.BallValve => 
	            0.05, 
	            ExportFormat.MotorizedValve => 
	            0.05, 
	            ExportFormat.GateValve => 
	            0.15, 
	            ExportFormat.GateValveNrs => 
	            0.15, 
	            ExportFormat.KnifeGateValve => 
	            0.2, 
	            ExportFormat.PlugValve => 
	            0.3, 
	            ExportFormat.ButterflyValve => 
	            0.6, 
	            ExportFormat.FlexibleConnector => 
	            0.1, 
	            ExportFormat.DualPlateCheckValve => 
	            1.5, 
	            ExportFormat.BasketStrainer => 
	            1.5, 
	            ExportFormat.SwingCheckValve => 
	            2.0, 
	            ExportFormat.DuplexStrainer => 
	            2.0, 
	            ExportFormat.DiaphragmValve => 
	            2.3, 
	            ExportFormat.YStrainer => 
	            3.0, 
	            ExportFormat.AlarmValve => 
	            3.0, 
	            ExportFormat.DelugeValve => 
	            3.0, 
	            ExportFormat.SolenoidValve => 
	            4.0, 
	            ExportFormat.SilentCheckValve => 
	            4.0, 
	            ExportFormat.BalancingValve => 
	            5.0, 
	            ExportFormat.WaterMeter => 
	            5.0, 
	            ExportFormat.GlobeValve => 
	            6.0, 
	            ExportFormat.MotorizedControlValve => 
	            6.0, 
	            ExportFormat.TripleDutyValve => 
	            6.0, 
	            ExportFormat.PneumaticControlValve => 
	            6.0, 
	            ExportFormat.Picv => 
	            8.0, 
	            ExportFormat.LiftCheckValve => 
	            10.0, 
	            ExportFormat.PressureReducingValve => 
	            10.0, 
	            ExportFormat.BackflowPreventer => 
	            12.0, 
	            ExportFormat.NeedleValve => 
	            20.0, 
	            _ => 
	            3.0, 
	        };
	    }
	
	    public static double FlowCoefficient(ExportFormat kind, LabelFormatter size)
	    {
	        // Computed as 0.04 × Number² / √(loss coefficient), rounded to one decimal. A ball
	        // valve at 50 gives 100 / 0.2236 = 447.2, a globe valve at 100 gives 400 / 2.449 =
	        // 163.3, and a needle valve at 15 gives 9 / 4.472 = 2.0.
	        return Math.Round(0.04 * size.Number * size.Number / Math.Sqrt(LossCoefficient(kind)), 1);
	    }
	
	    public static (string Class, string Type) IfcClass(ExportFormat kind)
	    {
	        // Returns a class name and a type string per kind. The gate, ball, butterfly, NRS,
	        // plug, knife gate, solenoid, diaphragm and motorized valves have no arm and take the
	        // default pair.
	        return kind switch
	        {
	            ExportFormat.WaterMeter => 
	            ("IfcFlowMeter", "WATERMETER"), 
	            ExportFormat.BasketStrainer => 
	            ("IfcFilter", "STRAINER"), 
	            ExportFormat.FlexibleConnector => 
	            ("IfcPipeSegment", "FLEXIBLESEGMENT"), 
	            ExportFormat.SwingCheckValve => 
	            ("IfcValve", "CHECK"), 
	            ExportFormat.DualPlateCheckValve => 
	            ("IfcValve", "DOUBLECHECK"), 
	            ExportFormat.PressureReducingValve => 
	            ("IfcValve", "PRESSUREREDUCING"), 
	            ExportFormat.BalancingValve => 
	            ("IfcValve", "DOUBLEREGULATING"), 
	            ExportFormat.GlobeValve => 
	            ("IfcValve", "REGULATING"),
	            ExportFormat.MotorizedControlValve => 
	            ("IfcValve", "REGULATING"), 
	            ExportFormat.TripleDutyValve => 
	            ("IfcValve", "REGULATING"), 
	            ExportFormat.Picv => 
	            ("IfcValve", "REGULATING"), 
	            ExportFormat.SilentCheckValve => 
	            ("IfcValve", "CHECK"), 
	            ExportFormat.NeedleValve => 
	            ("IfcValve", "REGULATING"), 
	            ExportFormat.PneumaticControlValve => 
	            ("IfcValve", "REGULATING"), 
	            ExportFormat.DelugeValve => 
	            ("IfcValve", "USERDEFINED"), 
	            ExportFormat.AlarmValve => 
	            ("IfcValve", "CHECK"),
	            ExportFormat.YStrainer => 
	            ("IfcFilter", "STRAINER"), 
	            ExportFormat.LiftCheckValve => 
	            ("IfcValve", "CHECK"), 
	            ExportFormat.DuplexStrainer => 
	            ("IfcFilter", "STRAINER"), 
	            ExportFormat.BackflowPreventer => 
	            ("IfcValve", "DOUBLECHECK"), 
	            _ => 
	            ("IfcValve", "ISOLATING"), 
	        };
	    }
	
	    /// <summary>
	    /// Draws a wheel on Axis.Hid at wheelHeight, with inner radius 0.84 of the outer, two
	    /// crossed spokes over ± 0.9 of the radius, and a hub rising from below the wheel to its
	    /// top face. For radius 112.5 the spokes are 7.875 wide.
	    /// </summary>
	    private static void AddHandwheel(List<Orientation> shapes, double wheelHeight, double radius, double stemRadius, double thickness)
	    {
	        shapes.Add(new Orientation(ShapeKind.ResistorCap, Axis.Hid, 0.0, wheelHeight, radius, radius * 0.84, thickness));
	        double spokeWidth = Math.Max(4.0, radius * 0.07);
	        shapes.Add(new Orientation(ShapeKind.Solder, Axis.Hid, -radius * 0.9, radius * 0.9, -spokeWidth / 2.0, spokeWidth / 2.0, wheelHeight, wheelHeight + thickness * 0.7));
	        shapes.Add(new Orientation(ShapeKind.Solder, Axis.Hid, -spokeWidth / 2.0, spokeWidth / 2.0, -radius * 0.9, radius * 0.9, wheelHeight, wheelHeight + thickness * 0.7));
	        shapes.Add(new Orientation(ShapeKind.Hole, Axis.Hid, wheelHeight - thickness * 0.4, wheelHeight + thickness, Math.Max(stemRadius * 2.0, radius * 0.16)));
	    }
	
	    /// <summary>
	    /// Draws a gear box with a side shaft and a handwheel on Axis.Hid. The box is at least 80
	    /// long and 60 high, or 0.5 and 0.32 of scale, and 0.75 as wide as it is long.
	    /// </summary>
	    private static void AddGearOperator(List<Orientation> shapes, double shaftStart, double top, double scale, double shaftRadius, double boxBase = double.NaN)
	    {
	        double boxLength = Math.Max(80.0, scale * 0.5);
	        double boxWidth = boxLength * 0.75;
	        double boxHeight = Math.Max(60.0, scale * 0.32);
	        // With boxBase given, the box starts there and no shaft Hole is added. With boxBase
	        // left as NaN, the box hangs down from top, and a Hole runs from 0.8 × shaftStart up
	        // to its bottom.
	        double boxBottom = (double.IsNaN(boxBase) ? (top - boxHeight) : boxBase);
	        if (double.IsNaN(boxBase))
	        {
	            shapes.Add(new Orientation(ShapeKind.Hole, Axis.Component, shaftStart * 0.8, boxBottom, shaftRadius * 1.4));
	        }
	        shapes.Add(new Orientation(ShapeKind.Solder, Axis.Hid, -boxLength / 2.0, boxLength / 2.0, -boxWidth / 2.0, boxWidth / 2.0, boxBottom, boxBottom + boxHeight));
	        // The wheel diameter is at least 80, or 0.45 of scale. It sits 30 beyond the box side,
	        // level with the middle of the box, joined by a shaft plate of twice shaftRadius.
	        double wheelRadius = Math.Max(80.0, scale * 0.45) / 2.0;
	        shapes.Add(new Orientation(ShapeKind.Solder, Axis.Hid, -shaftRadius, shaftRadius, boxWidth / 2.0, boxWidth / 2.0 + 30.0, boxBottom + boxHeight / 2.0 - shaftRadius, boxBottom + boxHeight / 2.0 + shaftRadius));
	        shapes.Add(new Orientation(ShapeKind.Via, Axis.Hid, 0.0, boxBottom + boxHeight / 2.0, wheelRadius, wheelRadius * 0.82, boxWidth / 2.0 + 30.0, Math.Max(6.0, wheelRadius * 0.12)));
	    }
	
	    private static void AddFlowArrow(List<Orientation> shapes, double bodyLength, double bodyRadius)
	    {
	        // The arrow is between 12 and 35% of the body length long on each side, capped at 0.9
	        // of the body radius. It is drawn on Axis.Silkscreen, so it is removed when includeDetails is
	        // false.
	        double halfLength = Math.Max(12.0, Math.Min(bodyLength * 0.35, bodyRadius * 0.9));
	        // Example: a threaded globe body at size 25, with span 39.6 and radius 32.66, gives
	        // halfLength = max(12, min(13.86, 29.39)) = 13.86 and a head size of max(8, 9.8) =
	        // 9.8.
	        shapes.Add(new Orientation(ShapeKind.Arrow, Axis.Silkscreen, -halfLength, halfLength, 0.0, bodyRadius - 1.0, Math.Max(8.0, bodyRadius * 0.3)));
	    }
	
	    /// <summary>
	    /// Parallel per-size arrays, all indexed by Style. Widths, BodyDiameters and Depths may be
	    /// null, while Lengths and Heights are always set by the tables in this class. The verified
	    /// pair is an inclusive range of size indexes.
	    /// </summary>
	    private sealed class SizeTable
	    {
	        public double[] Lengths;
	        public double[] Heights;
	        public double[] Widths;
	        public double[] BodyDiameters;
	        public double[] Depths;
	        public int FirstVerified;
	        public int LastVerified;
	        public string Source;
	    }
    }
}
