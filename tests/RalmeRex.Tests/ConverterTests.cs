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
        // The left margin is the first value times the second (10 × 2 = 20), and the top margin is
        // the third (30).
        var margin = new OffsetsToMarginConverter().Convert(new List<object> { 10.0, 2.0, 30.0 }, typeof(Thickness), null!, Culture);
        Assert.Equal(new Thickness(20, 30, 0, 0), margin);

        // The width is the total times the fraction: 200 × 0.25 = 50.
        var width = new PercentageToWidthConverter().Convert(new List<object> { 200.0, 0.25 }, typeof(double), null!, Culture);
        Assert.Equal(50.0, width);

        Assert.Throws<NotSupportedException>(() =>
            new PercentageToWidthConverter().Convert(new List<object> { "200", 0.25 }, typeof(double), null!, Culture));
        // A null input returns DoNothing, so the binding keeps its previous value instead of
        // failing.
        Assert.Same(BindingOperations.DoNothing,
            new OffsetsToMarginConverter().Convert(new List<object> { 10.0, null!, 30.0 }, typeof(Thickness), null!, Culture));
    }

    [Fact]
    public void Time_range_shows_both_ends_and_nothing_without_dates()
    {
        var converter = new DateTimeToTimeRangeConverter();
        var text = converter.Convert(new List<object> { new DateTime(2026, 1, 5, 9, 0, 0), new DateTime(2026, 1, 5, 14, 30, 0) }, typeof(string), null!, Culture);
        // The 12-hour format has no space before AM/PM, so 14:30 shows as 02:30PM.
        Assert.Equal("09:00AM - 02:30PM", text);
        Assert.Equal(string.Empty, converter.Convert(new List<object> { null!, null! }, typeof(string), null!, Culture));
    }

    [Fact]
    public void Sender_initials_come_from_the_address_local_part()
    {
        var converter = new EmailToInitialsConverter();
        // Initials take the first letter of each dot-separated part. A single part gives its first
        // two letters, upper-cased.
        Assert.Equal("JD", converter.Convert("john.doe@example.com", typeof(string), null!, Culture));
        Assert.Equal("AD", converter.Convert("admin@example.com", typeof(string), null!, Culture));
        Assert.Equal(string.Empty, converter.Convert(null!, typeof(string), null!, Culture));
    }

    [Fact]
    public void And_converter_needs_every_value_true_and_counts_non_zero_as_true()
    {
        var converter = new AndBooleanMultiConverter();
        // A non-zero number counts as true, while zero or null makes the result false.
        Assert.Equal(true, converter.Convert(new List<object> { true, 3 }, typeof(bool), null!, Culture));
        Assert.Equal(false, converter.Convert(new List<object> { true, 0 }, typeof(bool), null!, Culture));
        Assert.Equal(false, converter.Convert(new List<object> { true, null! }, typeof(bool), null!, Culture));
    }

    [Fact]
    public void Folder_count_parameter_turns_the_answer_round_for_the_empty_state()
    {
        var converter = new ObjectToHasCountConverter();
        var empty = new RalmeRex.Models.TreeNode { Count = 0 };
        var filled = new RalmeRex.Models.TreeNode { Count = 4 };
        // The parameter "False" yields true for a non-empty folder, and "True" inverts it for the
        // empty state. A null node is false either way.
        Assert.Equal(true, converter.Convert(filled, typeof(bool), "False", Culture));
        Assert.Equal(false, converter.Convert(empty, typeof(bool), "False", Culture));
        Assert.Equal(true, converter.Convert(empty, typeof(bool), "True", Culture));
        Assert.Equal(false, converter.Convert(null!, typeof(bool), "False", Culture));
    }

    [Fact]
    public void Null_and_empty_checks_treat_a_missing_list_as_empty()
    {
        Assert.Equal(true, new IsListEmptyConverter().Convert(null!, typeof(bool), null!, Culture));
        Assert.Equal(true, new IsListEmptyConverter().Convert(new List<int>(), typeof(bool), null!, Culture));
        Assert.Equal(true, new IsListNotEmptyConverter().Convert(new List<int> { 1 }, typeof(bool), null!, Culture));
        Assert.Equal(true, new IsNullConverter().Convert(null!, typeof(bool), null!, Culture));
        Assert.Equal(false, new IsNotNullConverter().Convert(null!, typeof(bool), null!, Culture));
        // A whitespace-only string counts as empty.
        Assert.Equal(false, new StringNotEmptyConverter().Convert("  ", typeof(bool), null!, Culture));
    }

    [Fact]
    public void Week_number_counts_weeks_from_sunday_and_only_processing_files_can_be_cancelled()
    {
        var week = new DateToWeekNumberConverter();
        // 3 January 2026 is a Saturday and the 4th a Sunday, so the 4th starts week 2.
        Assert.Equal("Week 1", week.Convert(new DateTime(2026, 1, 3), typeof(string), null!, Culture));
        Assert.Equal("Week 2", week.Convert(new DateTime(2026, 1, 4), typeof(string), null!, Culture));

        var status = new StatusToBooleanConverter();
        Assert.Equal(true, status.Convert(RalmeRex.Helpers.Enums.Status.Processing, typeof(bool), null!, Culture));
        Assert.Equal(false, status.Convert(RalmeRex.Helpers.Enums.Status.Completed, typeof(bool), null!, Culture));
    }

    [Fact]
    public void Password_converter_flags_a_mismatch()
    {
        var converter = new PasswordMatchToBoolConverter();
        // True means the two entries differ; a missing one gives false.
        Assert.Equal(true, converter.Convert(new List<object> { "secret", "other" }, typeof(bool), null!, Culture));
        Assert.Equal(false, converter.Convert(new List<object> { "secret", "secret" }, typeof(bool), null!, Culture));
        Assert.Equal(false, converter.Convert(new List<object> { null!, "x" }, typeof(bool), null!, Culture));
    }

    // The reading pane gets the mail's HTML as it is: markup written as text in it stays text
    [Fact]
    public void Mail_body_text_that_spells_out_markup_stays_text()
    {
        var uri = ((Uri)new MailBodyThemeConverter().Convert("<p>Type &lt;b&gt; for bold</p>", typeof(Uri), null!, Culture)).OriginalString;
        // The HTML follows "base64," in the data URI, so the 7 characters of that marker are
        // skipped.
        var html = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(uri[(uri.IndexOf("base64,") + 7)..]));
        Assert.Equal("<p>Type &lt;b&gt; for bold</p>", html);
    }
}
