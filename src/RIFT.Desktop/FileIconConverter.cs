/*
 * Converts a bound RemoteEntry into its shell icon through ShellIcons.For. Any other value returns
 * Binding.DoNothing, so the target keeps its current value.
 */
using System.Globalization;
using System.Windows.Data;
using RIFT.Core;
using RIFT.WindowsIntegration;

namespace RIFT.Desktop;

public sealed class FileIconConverter : IValueConverter
{
    public object Convert(object value,Type targetType,object? parameter,CultureInfo culture) =>
        value is not RemoteEntry entry?Binding.DoNothing:ShellIcons.For(entry);
    public object ConvertBack(object value,Type targetType,object? parameter,CultureInfo culture)=>throw new NotSupportedException();
}
