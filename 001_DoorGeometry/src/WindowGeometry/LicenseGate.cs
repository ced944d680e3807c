/*
 * Looks up whether a command or tool type is gated to trial plans or to pro plans, and whether a
 * plan name grants either tier. It also builds pricing page addresses with an optional tool
 * parameter. Type checks are exact set lookups, so a derived type is not matched through its base
 * type.
 */
using System;
using System.Collections.Generic;

namespace WindowGeometry
{
    /// <summary>Which tools and plan tiers are gated, and where the pricing
    /// pages are.</summary>
    internal static class LicenseGate
    {
        /// <summary>
        /// Types that IsTrialType reports as gated.
        /// </summary>
        private static readonly HashSet<Type> trialTypes = new HashSet<Type>
        {
            typeof(global::Commands.PickToPipeCommand),
            typeof(global::FittingKinds.ElbowFitting),
            typeof(global::App.Imports.MepKindOneCommand),
            typeof(global::FittingKinds.TeeFitting),
            typeof(global::App.Imports.MepKindThreeCommand),
            typeof(global::App.Imports.MepKindTwoCommand),
            typeof(global::FittingKinds.TapFitting),
            typeof(global::App.Imports.MepKindFourCommand),
            typeof(global::Commands.FastSupportCommand),
            typeof(global::Commands.EditSupportCommand),
            typeof(global::Commands.LaunchTransferCommand),
            typeof(global::Commands.FastValveCommand),
            typeof(global::FamilyTransfer.FastTransferFamilyCommand),
            typeof(global::FittingKinds.PickToColumnTool),
            typeof(global::RevitCommands.MainCommand),
            typeof(global::Commands.ResetHideCommand),
            typeof(global::Commands.EditDoorCommand),
            typeof(global::Commands.OpenValveLibraryCommand),
            typeof(global::Commands.EditWindowCommand2),
            typeof(global::Commands.ShowHideCommand),
            typeof(global::Commands.FastCurtainSettings),
            typeof(global::Commands.EditCurtainCommand),
            typeof(global::RevitCommands.FastBeamCommand),
            typeof(global::Commands.FastDoorEditCommand),
            typeof(global::Commands.EditWindowCommand),
            typeof(global::Commands.FastSurfaceCommand),
            typeof(global::Commands.FitBoxCommand),
            typeof(global::Commands.CylinderBoxCommand),
            typeof(global::Commands.TransferByPasteCommand),
            typeof(global::Commands.ShowSettingsCommand),
            typeof(global::FittingKinds.FirstToolCommand),
            typeof(global::FittingKinds.SecondToolCommand),
            typeof(global::FittingKinds.ThirdToolCommand),
            typeof(global::FittingKinds.FourthToolCommand),
            typeof(global::FittingKinds.FifthToolCommand),
            typeof(global::FittingKinds.SixthToolCommand),
            typeof(global::FittingKinds.SeventhToolCommand),
            typeof(global::FittingKinds.EighthToolCommand),
        };

        /// <summary>
        /// Types that IsProType reports as gated.
        /// </summary>
        private static readonly HashSet<Type> proTypes = new HashSet<Type>
        {
            typeof(global::Commands.ShowLinkCommand),
            typeof(global::Commands.OpenLogFolderCommand),
        };

        public static bool IsTrialType(Type type)
        {
            return trialTypes.Contains(type);
        }

        public static bool IsProType(Type type)
        {
            return proTypes.Contains(type);
        }

        public static bool IsTrialTier(string plan)
        {
            // True for ultra, trial and tester in any letter case; null and any other name give
            // false.
            return string.Equals(plan, "ultra", StringComparison.OrdinalIgnoreCase)
                || string.Equals(plan, "trial", StringComparison.OrdinalIgnoreCase)
                || string.Equals(plan, "tester", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsProTier(string plan)
        {
            // True for pro, ultra and tester. Together with IsTrialTier, ultra and tester pass
            // both checks, trial passes only the trial check and pro only the pro check.
            return string.Equals(plan, "pro", StringComparison.OrdinalIgnoreCase)
                || string.Equals(plan, "ultra", StringComparison.OrdinalIgnoreCase)
                || string.Equals(plan, "tester", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsUpgradeGateType(Type type)
        {
            // Only these two exact types count.
            return type == typeof(global::Commands.OpenFolderCommand) || type == typeof(global::RevitCommands.ShowPanelCommand);
        }

        public static string PricingUrl(string tool = null)
        {
            // The tool name is escaped and added as a query parameter only when it is non-empty,
            // e.g. "Fast Door" becomes tool=Fast%20Door.
            return "https://www.vendor.example/pricing" + (string.IsNullOrEmpty(tool) ? "" : "?tool=" + Uri.EscapeDataString(tool));
        }

        public static string UltraPricingUrl(string tool = null)
        {
            // The tool is joined with & because the base address already carries a plan parameter.
            return "https://www.vendor.example/pricing?plan=ultra" + (string.IsNullOrEmpty(tool) ? "" : "&tool=" + Uri.EscapeDataString(tool));
        }
    }
}
