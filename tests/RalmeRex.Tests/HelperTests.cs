using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using RalmeRex.Helpers;
using Xunit;

namespace RalmeRex.Tests;

public class HelperTests
{
    [Fact]
    public void Start_of_week_is_the_sunday_before_at_midnight()
    {
        // The time is dropped. A Sunday maps to itself, and Wednesday 9 December goes back to
        // Sunday the 6th.
        Assert.Equal(new DateTime(2026, 12, 6), new DateTime(2026, 12, 9, 15, 30, 0).StartOfWeek(DayOfWeek.Sunday));
        Assert.Equal(new DateTime(2026, 12, 6), new DateTime(2026, 12, 6, 8, 0, 0).StartOfWeek(DayOfWeek.Sunday));
        // With a Monday start, Sunday the 13th goes back six days to Monday the 7th.
        Assert.Equal(new DateTime(2026, 12, 7), new DateTime(2026, 12, 13).StartOfWeek(DayOfWeek.Monday));
    }

    // The day view's layout: appointments that overlap share the column side by side, also when they end the day
    [Fact]
    public async Task Overlapping_appointments_that_end_the_day_share_the_column()
    {
        var day = new DateTime(2024, 3, 11);
        var laidOut = await OLMHelper.AdjustOverlappingAppointments(new System.Collections.ObjectModel.ObservableCollection<RalmeRex.Models.AppointmentInfo>
        {
            new() { Subject = "Stand-up", StartDate = day.AddHours(9), EndDate = day.AddHours(9.5) },
            new() { Subject = "Review", StartDate = day.AddHours(10), EndDate = day.AddHours(11) },
            new() { Subject = "Call", StartDate = day.AddHours(10.5), EndDate = day.AddHours(11.5) },
        });

        // Stand-up overlaps nothing and gets the full width. Review and Call overlap from 10:30 to
        // 11:00, so each gets half, with Call shifted right by half.
        Assert.Equal([1.0, 0.5, 0.5], laidOut.Select(a => a.Width));
        Assert.Equal([0.0, 0.0, 0.5], laidOut.Select(a => a.XOffset));
    }

    // Brushes belong to Avalonia's UI thread: run where the headless App runs.
    [AvaloniaFact]
    public void A_sender_keeps_its_colour_and_the_dark_theme_lightens_it()
    {
        var mapper = new EmailColorMapper();
        var first = mapper.GetColorForEmail("Anna@Example.com").Color;
        // The colour depends only on the address, ignoring case and the mapper instance.
        Assert.Equal(first, new EmailColorMapper().GetColorForEmail("anna@example.com").Color);

        mapper.CurrentTheme = ThemeVariant.Dark;
        var dark = mapper.GetColorForEmail("anna@example.com").Color;
        // The dark theme raises no channel below the light colour and changes at least one.
        Assert.True(dark.R >= first.R && dark.G >= first.G && dark.B >= first.B && dark != first);
    }

    [AvaloniaFact]
    public void The_App_loads_its_theme_icons_and_converters_and_file_icons_come_from_them()
    {
        var app = Avalonia.Application.Current!;
        Assert.Contains(app.Styles, style => style is Avalonia.Themes.Fluent.FluentTheme);
        Assert.True(app.TryGetResource("MailRegular", null, out var mailIcon) && mailIcon is Avalonia.Media.StreamGeometry);
        Assert.True(app.TryGetResource("AndBooleanMultiConverter", null, out var converter) && converter is RalmeRex.Converters.AndBooleanMultiConverter);

        app.TryGetResource("DocumentRegular", null, out var document);
        // The exact resource instance is returned, and the extension's case is ignored.
        Assert.Same(document, FileIconHelper.GetIconForExtension(".pdf"));
        Assert.Same(mailIcon, FileIconHelper.GetIconForExtension(".EML"));
    }
}
