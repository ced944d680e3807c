using System;
using System.Diagnostics;
using Autodesk.Revit.UI;

namespace WindowGeometry
{
    /// <summary>The licence prompts of the command gate: upgrade offers and the trial reminder.</summary>
    internal static class LicensePrompts
    {
        /// <summary>The trial reminder shows from this many days left, once a session.</summary>
        private const int TrialReminderDays = 3;

        private static bool trialPromptShown;

        /// <summary>Opens the Ultra pricing page for a tool only Ultra includes.</summary>
        public static void OpenUltraPricing(string tool)
        {
            OpenPage(LicenseGate.UltraPricingUrl(tool));
        }

        /// <summary>Says the tool needs a Pro plan and offers the pricing page.</summary>
        public static void ShowProToolPrompt(UIApplication app, string tool)
        {
            if (TaskDialog.Show("TormeTia", "'" + tool + "' is part of the Pro plan. Open the pricing page?", TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No) == TaskDialogResult.Yes)
            {
                OpenPage(LicenseGate.PricingUrl(tool));
            }
        }

        /// <summary>Near the end of a trial, says how many days are left and offers the pricing page.</summary>
        public static void ShowTrialPrompt(UIApplication app)
        {
            int? days = License.TrialDaysLeft;
            if (trialPromptShown || days == null || days.Value > TrialReminderDays)
            {
                return;
            }
            trialPromptShown = true;
            string left = days.Value <= 0 ? "Your TormeTia trial ends today." : "Your TormeTia trial ends in " + days.Value + (days.Value == 1 ? " day." : " days.");
            if (TaskDialog.Show("TormeTia", left + " Open the pricing page?", TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No) == TaskDialogResult.Yes)
            {
                OpenPage(LicenseGate.PricingUrl());
            }
        }

        private static void OpenPage(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "LicensePrompts");
            }
        }
    }
}
