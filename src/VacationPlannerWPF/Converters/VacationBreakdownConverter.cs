/*
 * Pulls day counts out of a breakdown string for display, with the binding parameter choosing
 * which count. The value's ToString() result is split on commas into components, and each
 * component is tagged by a short or full-word prefix followed by a colon: main, additional or
 * travel. Each mode selects its components and parses colon-separated fields from them. Unparsable
 * numbers are skipped, and an unknown mode or any exception gives an empty string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace VacationPlannerWPF.Converters
{
    public class VacationBreakdownConverter : IValueConverter
    {
        /// <summary>
        /// Vacation breakdown converter
        /// </summary>
        /// <param name="value">VacationBreakdown</param>
        /// <param name="targetType">ignored</param>
        /// <param name="parameter">"Main" for main days, "Additional" for additional days with their reasons, "AdditionalRaw" raw additional days, "Travel" travel days</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return "";

            var breakdown = value.ToString();
            // A missing or non-string parameter falls back to "Main".
            var type = parameter as string ?? "Main";

            if (string.IsNullOrEmpty(breakdown)) return "";

            try
            {
                // Components keep their own spaces; prefix checks use TrimStart, and int.TryParse
                // accepts spaces around the number, so "M:20, A:1:5" still parses.
                var components = breakdown.Split(',');

                if (type == "Main")
                {
                    var mainComponent = components.FirstOrDefault(c =>
                        c.TrimStart().StartsWith("M:") || c.TrimStart().StartsWith("Main:"));

                    if (mainComponent != null)
                    {
                        // The main day count is the second field, so "M:20" gives "20"; only the
                        // first main component is read.
                        var parts = mainComponent.Split(':');
                        if (parts.Length >= 2 && int.TryParse(parts[1], out int days))
                        {                           
                            return $"{days}";
                        }
                    }
                    // Unlike the other modes, Main reports "0" rather than an empty string when
                    // the count is absent or unparsable.
                    return "0";
                }
                else if (type == "Additional")
                {
                    var additionalComponents = components.Where(c =>
                        c.TrimStart().StartsWith("A:") || c.TrimStart().StartsWith("Additional:"));

                    if (additionalComponents.Any())
                    {
                        var results = new List<string>();
                        foreach (var comp in additionalComponents)
                        {
                            var parts = comp.Split(':');
                            // Additional counts sit in the third field, and the optional fourth
                            // field is the reason; "A:1:5:Reason" gives "5 - Reason. ". Text after
                            // a further colon in the reason is dropped.
                            if (parts.Length >= 3 && int.TryParse(parts[2], out int days))
                            {
                                // When there is no fourth field, a default label is used.
                                var article = parts.Length >= 4 ? parts[3] : "Дополнительный";
                                results.Add($"{days} - {article}. ");
                            }
                        }
                        // Each entry goes on its own line, and entries without a valid count are
                        // left out, so this can be empty even when components matched.
                        return string.Join(Environment.NewLine, results);
                    }
                    return "";
                }
                else if (type == "AdditionalRaw")
                {
                    var additionalComponents = components.Where(c =>
                        c.TrimStart().StartsWith("A:") || c.TrimStart().StartsWith("Additional:"));

                    if (additionalComponents.Any())
                    {
                        var daysList = new List<string>();
                        foreach (var comp in additionalComponents)
                        {
                            var parts = comp.Split(':');
                            if (parts.Length >= 3 && int.TryParse(parts[2], out int days))
                            {
                                // The third field is parsed the same way as in Additional, but
                                // reasons are dropped, e.g. "3, 5".
                                daysList.Add(days.ToString());
                            }
                        }
                        return string.Join(", ", daysList);
                    }
                    return "";
                }
                else if (type == "Travel")
                {
                    var travelComponent = components.FirstOrDefault(c =>
                        c.TrimStart().StartsWith("T:") || c.TrimStart().StartsWith("Travel:"));

                    if (travelComponent != null)
                    {
                        // The travel count is the second field, read from the first travel
                        // component only; when it is missing, an empty string is returned rather
                        // than "0".
                        var parts = travelComponent.Split(':');
                        if (parts.Length >= 2 && int.TryParse(parts[1], out int resultDays))
                        {
                            return resultDays.ToString();
                        }
                    }
                    return "";
                }

                return "";
            }
            catch
            {
                return "";
            }
        }


        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way conversion: writing back to the source is not supported.
            throw new NotSupportedException();
        }
    }
}
