/*
 * Reaches Revit's ribbon through reflection on the AdWindows ComponentManager and sets MinWidth on
 * each writable item of the tab whose Id or Title matches. Apply tries at once. If the ribbon or
 * the tab is not there yet, it retries once when the application has initialized. The tab name and
 * width live in static fields shared by both attempts.
 */
using System;
using System.Collections;
using System.Reflection;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using WindowGeometry;

namespace App.Commands
{
    /// <summary>Gives every button on the add-in's ribbon tab a minimum
    /// width.</summary>
    internal static class RibbonSpacing
    {
        /// <summary>
        /// Set by Apply and read again by the deferred attempt.
        /// </summary>
        private static string tabName;
        private static double minWidth;

        public static void Apply(UIControlledApplication application, string tab, double width)
        {
            // A zero or negative width changes nothing and registers no handler.
            if (width <= 0d)
            {
                return;
            }
            tabName = tab;
            minWidth = width;
            // Only a false result, meaning the ribbon or tab was not found, defers the work;
            // success and exceptions do not.
            if (!TryApply(false))
            {
                application.ControlledApplication.ApplicationInitialized += OnApplicationInitialized;
            }
        }

        private static void OnApplicationInitialized(object sender, ApplicationInitializedEventArgs e)
        {
            TryApply(true);
        }

        /// <summary>
        /// Returns true when the work is done or has failed with an exception, and false when the
        /// ribbon or tab was not found. Only the deferred attempt passes reportMissing, so the
        /// early try stays silent.
        /// </summary>
        private static bool TryApply(bool reportMissing)
        {
            try
            {
                object ribbon = Type.GetType("Autodesk.Windows.ComponentManager, AdWindows", false)
                    ?.GetProperty("Ribbon", BindingFlags.Static | BindingFlags.Public)
                    ?.GetValue(null);
                IEnumerable tabs = ribbon?.GetType().GetProperty("Tabs")?.GetValue(ribbon) as IEnumerable;
                if (tabs == null)
                {
                    if (reportMissing)
                    {
                        Log.Info("Ribbon spacing: Revit's ribbon library was not found; buttons keep Revit's widths");
                    }
                    return false;
                }
                foreach (object tab in tabs)
                {
                    // A tab matches by Id or Title, exactly and with case; only the first match is
                    // changed.
                    if (PropertyEquals(tab, "Id", tabName) || PropertyEquals(tab, "Title", tabName))
                    {
                        int count = 0;
                        foreach (object panel in (IEnumerable)GetProperty(tab, "Panels"))
                        {
                            // Each panel's items are read from its Source, and panels without an
                            // item list are passed over.
                            IEnumerable items = GetProperty(GetProperty(panel, "Source"), "Items") as IEnumerable;
                            if (items != null)
                            {
                                foreach (object item in items)
                                {
                                    PropertyInfo widthProperty = item.GetType().GetProperty("MinWidth");
                                    // Items without a writable MinWidth are skipped and not
                                    // counted.
                                    if (widthProperty != null && widthProperty.CanWrite)
                                    {
                                        widthProperty.SetValue(item, minWidth);
                                        count++;
                                    }
                                }
                            }
                        }
                        Log.Info(string.Format("Ribbon spacing: {0} buttons at least {1:0} px wide", count, minWidth));
                        return true;
                    }
                }
                if (reportMissing)
                {
                    Log.Info("Ribbon spacing: the tab '" + tabName + "' was not found; buttons keep Revit's widths");
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Info("Ribbon spacing not applied (buttons keep Revit's widths): " + ex.Message);
                // Returning true here keeps Apply from subscribing for a retry.
                return true;
            }
        }

        private static object GetProperty(object target, string name)
        {
            // A null target and a missing property both give null.
            return target?.GetType().GetProperty(name)?.GetValue(target);
        }

        private static bool PropertyEquals(object target, string name, string value)
        {
            return string.Equals(GetProperty(target, name) as string, value, StringComparison.Ordinal);
        }
    }
}
