/*
 * AppointmentInfo holds one calendar entry for a day view: YOffset is the start as minutes since
 * midnight and Duration is the whole minutes from start to end. Two factory methods fill it from
 * Aspose MAPI data, the first converting a MapiMessage to a MapiCalendar first, and each picks a
 * random brush from ColorSelector. GenerateDummyData returns seven fixed entries for today.
 * CompareTo orders entries by time of day, so a sorted list runs through the day whatever the
 * dates.
 */
using Aspose.Email.Mapi;
using RalmeRex.Helpers;
using System;
using System.Collections.Generic;


namespace RalmeRex.Models
{
public class AppointmentInfo : IComparable<AppointmentInfo>
	{
		public string Subject { get; set; }
		public string Title { get; set; }
		public string Location { get; set; }
		public DateTime StartDate { get; set; }
		public DateTime EndDate { get; set; }
		public double XOffset { get; set; }
		public double YOffset { get; set; }
		/// <summary>
		/// The cast truncates toward zero, so an offset of 90.7 gives 90.
		/// </summary>
		public int XOffsetInt => (int)XOffset;
		public int YOffsetInt => (int)YOffset;
		public int Duration { get; set; }
		public double Width { get; set; }
		public Avalonia.Media.IBrush Color { get; set; }
		public static AppointmentInfo FromMapiMessage(MapiMessage mapiMessage)
		{
			// The explicit cast throws InvalidCastException when the message item is not a
			// calendar entry.
			var calendar = (MapiCalendar)mapiMessage.ToMapiMessageItem();

			// Title is the start in "h:mm tt" form, a newline, then the subject. For a 14:30 to
			// 15:45 entry, YOffset is 870 and Duration is 75, with any leftover seconds dropped by
			// the int cast.
			return new AppointmentInfo
			{
				Subject = calendar.Subject,
				Title = calendar.StartDate.ToString("h:mm tt") + "\n" + calendar.Subject,
				Location = calendar.Location,
				StartDate = calendar.StartDate,
				EndDate = calendar.EndDate,
				YOffset = calendar.StartDate.TimeOfDay.TotalMinutes,
				Duration = (int)(calendar.EndDate - calendar.StartDate).TotalMinutes,
				Color = new Avalonia.Media.SolidColorBrush(ColorSelector.GetRandomColor(), 1)
			};
		}
		/// <summary>
		/// This mapping matches FromMapiMessage field for field, so a change to one should be made
		/// to both.
		/// </summary>
		public static AppointmentInfo FromMapiCalendar(MapiCalendar calendar)
		{
			return new AppointmentInfo
			{
				Subject = calendar.Subject,
				Title = calendar.StartDate.ToString("h:mm tt") + "\n" + calendar.Subject,
				Location = calendar.Location,
				StartDate = calendar.StartDate,
				EndDate = calendar.EndDate,
				YOffset = calendar.StartDate.TimeOfDay.TotalMinutes,
				Duration = (int)(calendar.EndDate - calendar.StartDate).TotalMinutes,
				Color = new Avalonia.Media.SolidColorBrush(ColorSelector.GetRandomColor(), 1)
			};
		}
		/// <summary>
		/// Titles are hard-coded and not derived from StartDate, so they must be edited by hand
		/// when a time changes. The entries between 14:00 and 16:00 overlap one another.
		/// </summary>
		public static List<AppointmentInfo> GenerateDummyData()
		{
			var today = DateTime.Today;

			var appointments = new List<AppointmentInfo>();

			appointments.Add(new AppointmentInfo
			{
				Subject = "Team Meeting",
				Title = "10:00 AM\nTeam Meeting",
				Location = "Conference Room A",
				StartDate = today.AddHours(10),
				EndDate = today.AddHours(11),
				YOffset = today.AddHours(10).TimeOfDay.TotalMinutes,
				Duration = 60,
				Color = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Blue, 1)
			});

			appointments.Add(new AppointmentInfo
			{
				Subject = "Dentist Appointment",
				Title = "12:00 PM\nDentist Appointment",
				Location = "Dental Clinic",
				StartDate = today.AddHours(12),
				EndDate = today.AddHours(13),
				YOffset = today.AddHours(12).TimeOfDay.TotalMinutes,
				Duration = 60,
				Color = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Green, 1)
			});

			appointments.Add(new AppointmentInfo
			{
				Subject = "Lunch with Client",
				Title = "02:00 PM\nLunch with Client",
				Location = "Bistro Downtown",
				StartDate = today.AddHours(14),
				EndDate = today.AddHours(15),
				YOffset = today.AddHours(14).TimeOfDay.TotalMinutes,
				Duration = 60,
				Color = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Red, 1)
			});

			appointments.Add(new AppointmentInfo
			{
				Subject = "Project Review",
				Title = "02:30 PM\nProject Review",
				Location = "Meeting Room B",
				StartDate = today.AddHours(14).AddMinutes(30),
				EndDate = today.AddHours(15).AddMinutes(30),
				Duration = 60,
				YOffset = today.AddHours(14).AddMinutes(30).TimeOfDay.TotalMinutes,
				Color = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Brown, 1)
			});

			// This entry runs 75 minutes, from 14:45 to 16:00, giving a YOffset of 885.
			appointments.Add(new AppointmentInfo
			{
				Subject = "Gym",
				Title = "02:45 PM\nGym",
				Location = "FitLife Center",
				StartDate = today.AddHours(14).AddMinutes(45),
				EndDate = today.AddHours(16),
				Duration = 75,
				YOffset = today.AddHours(14).AddMinutes(45).TimeOfDay.TotalMinutes,
				Color = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Teal, 1)
			});

			appointments.Add(new AppointmentInfo
			{
				Subject = "Dinner with Family",
				Title = "06:00 PM\nDinner with Family",
				Location = "Home",
				StartDate = today.AddHours(18),
				EndDate = today.AddHours(19),
				Duration = 60,
				YOffset = today.AddHours(18).TimeOfDay.TotalMinutes,
				Color = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Orange, 1)
			});

			appointments.Add(new AppointmentInfo
			{
				Subject = "Read a Book",
				Title = "08:00 PM\nRead a Book",
				Location = "Home Office",
				StartDate = today.AddHours(20),
				EndDate = today.AddHours(21),
				Duration = 60,
				YOffset = today.AddHours(20).TimeOfDay.TotalMinutes,
				Color = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Purple, 1)
			});

			return appointments;
		}

		/// <summary>
		/// A null other returns 1, so null sorts before every instance. Dates are ignored, so
		/// entries at the same times on different days compare as equal.
		/// </summary>
		public int CompareTo(AppointmentInfo? other)
		{
			if (other == null)
				return 1;

			// Compare by TimeOfDay only, ignoring the Date part
			int result = StartDate.TimeOfDay.TotalMinutes.CompareTo(other.StartDate.TimeOfDay.TotalMinutes);
			// Only when start times tie does the end decide: an entry from 14:00 to 14:30 sorts
			// before one from 14:00 to 15:00.
			if (result != 0)
				return result;

			// If StartDate is the same, compare by EndDate TimeOfDay
			return EndDate.TimeOfDay.TotalMinutes.CompareTo(other.EndDate.TimeOfDay.TotalMinutes);
		}
	}


}
