/*
 * Maps a list's item count and loading flag to the Visibility of one of three sibling views.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Dalrovan.App.Controls;

/// <summary>Shows exactly one of three list states from (Count, IsLoading): the
/// empty state and skeleton placeholders must never overlap the list.
/// ConverterParameter picks the branch: "loading" (skeleton), "empty" (empty state),
/// anything else (list). The first value is read untyped: an int is a count, a bool
/// means "is empty", and any other value counts as empty.</summary>
public sealed class ListStateConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // With no values at all, isEmpty is false and only the list shows.
        bool isEmpty = values.Length > 0 && (values[0] is int count ? count == 0 : values[0] is bool empty ? empty : true);
        bool isLoading = values.Length > 1 && values[1] is bool loading && loading;

        // Count 0 while loading shows the skeleton, Count 0 after loading shows the empty state,
        // and any count above 0 shows the list even while loading.
        bool show = parameter as string switch
        {
            "loading" => isEmpty && isLoading,
            "empty" => isEmpty && !isLoading,
            _ => !isEmpty,
        };
        return show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// One-way only.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
