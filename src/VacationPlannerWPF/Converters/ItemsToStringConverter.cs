/*
 * Turns a bound collection into a short summary string for display: an empty collection or a value
 * that is not a collection shows "Все", one or two items are listed, and longer lists show the
 * first two items plus a count of the rest.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Data;

namespace VacationPlannerWPF.Converters
{
    public class ItemsToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is IEnumerable enumerable)
            {
                var items = enumerable.Cast<object>().ToList();

                if (!items.Any())
                    return "Все";

                if (items.Count == 1)
                    return items[0].ToString()!;

                if (items.Count == 2)
                    return $"{items[0]}, {items[1]}";

                // For items A, B, C, D, E this gives "A, B и еще 3", where 3 is Count minus the
                // two items shown.
                return $"{items[0]}, {items[1]} и еще {items.Count - 2}";
            }

            return "Все";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The conversion is display-only, so binding a value back is rejected.
            throw new NotSupportedException();
        }
    }
}
