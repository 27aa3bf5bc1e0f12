using Avalonia;
using Avalonia.Data;
using RalmeRex.Converters;
using System.Globalization;
using Xunit;

namespace RalmeRex.Tests;

public class ConverterTests
{
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    [Fact]
    public void Calendar_layout_converters_turn_offsets_and_percentages_into_sizes()
    {
        var margin = new OffsetsToMarginConverter().Convert(new List<object> { 10.0, 2.0, 30.0 }, typeof(Thickness), null!, Culture);
        Assert.Equal(new Thickness(20, 30, 0, 0), margin);

        var width = new PercentageToWidthConverter().Convert(new List<object> { 200.0, 0.25 }, typeof(double), null!, Culture);
        Assert.Equal(50.0, width);

        Assert.Throws<NotSupportedException>(() =>
            new PercentageToWidthConverter().Convert(new List<object> { "200", 0.25 }, typeof(double), null!, Culture));
        Assert.Same(BindingOperations.DoNothing,
            new OffsetsToMarginConverter().Convert(new List<object> { 10.0, null!, 30.0 }, typeof(Thickness), null!, Culture));
    }

    [Fact]
    public void Time_range_shows_both_ends_and_nothing_without_dates()
    {
        var converter = new DateTimeToTimeRangeConverter();
        var text = converter.Convert(new List<object> { new DateTime(2026, 1, 5, 9, 0, 0), new DateTime(2026, 1, 5, 14, 30, 0) }, typeof(string), null!, Culture);
        Assert.Equal("09:00AM - 02:30PM", text);
        Assert.Equal(string.Empty, converter.Convert(new List<object> { null!, null! }, typeof(string), null!, Culture));
    }

    [Fact]
    public void Sender_initials_come_from_the_address_local_part()
    {
        var converter = new EmailToInitialsConverter();
        Assert.Equal("JD", converter.Convert("john.doe@example.com", typeof(string), null!, Culture));
        Assert.Equal("AD", converter.Convert("admin@example.com", typeof(string), null!, Culture));
        Assert.Equal(string.Empty, converter.Convert(null!, typeof(string), null!, Culture));
    }

    [Fact]
    public void Password_converter_flags_a_mismatch()
    {
        var converter = new PasswordMatchToBoolConverter();
        Assert.Equal(true, converter.Convert(new List<object> { "secret", "other" }, typeof(bool), null!, Culture));
        Assert.Equal(false, converter.Convert(new List<object> { "secret", "secret" }, typeof(bool), null!, Culture));
        Assert.Equal(false, converter.Convert(new List<object> { null!, "x" }, typeof(bool), null!, Culture));
    }
}
