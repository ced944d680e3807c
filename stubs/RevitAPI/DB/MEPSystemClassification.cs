// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum MEPSystemClassification { UndefinedSystemClassification, SupplyAir, ReturnAir, ExhaustAir, SupplyHydronic, ReturnHydronic, DomesticHotWater, DomesticColdWater, Sanitary, Vent, Storm, FireProtectWet, FireProtectDry, OtherPipe, CableTrayConduit }
