/*
 * Displays a task's subject, dates, state and status. FromMapiMessage builds a TaskInfo from a
 * MAPI message, and GenerateDummyData builds random sample tasks. Date and Time are both formatted
 * from StartDate, not DueDate, in the current culture.
 */
using System;
using System.Collections.ObjectModel;
using Aspose.Email.Mapi;

namespace RalmeRex.Models
{
    public class TaskInfo
    {
        public required string Subject { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime DueDate { get; set; }
        public MapiTaskState State { get; set; }
        public MapiTaskStatus Status { get; set; }
        /// <summary>
        /// A task counts as complete only when Status is MapiTaskStatus.Complete. State is not
        /// checked.
        /// </summary>
        public bool IsCompleted { get { return this.Status == MapiTaskStatus.Complete; } }
        public string Date
        {
            get
            {
                // Day without a leading zero, abbreviated month name and four-digit year.
                return this.StartDate.ToString("d MMM yyyy");
            }
        }
        public string Time
        {
            get
            {
                // A 12-hour clock with no leading zero on the hour, followed by the AM/PM
                // designator.
                return this.StartDate.ToString("h:mm tt");
            }
        }

        public static TaskInfo FromMapiMessage(MapiMessage mapiMessage)
        {
            // The explicit cast throws InvalidCastException if the converted item is not a
            // MapiTask.
            var taks = ((MapiTask)mapiMessage.ToMapiMessageItem());
            return new TaskInfo
            {
                Subject = taks.Subject,
                StartDate = taks.StartDate,
                DueDate = taks.DueDate,
                State = taks.State,
                Status = taks.Status,
            };
        }
        /// <summary>
        /// Builds five tasks. Each starts between 10 days before and 9 days after now and is due 1
        /// to 19 days ahead, because Random.Next excludes its upper bound. State and status are
        /// random integers from 0 to 4 cast to the enums.
        /// </summary>
        public static ObservableCollection<TaskInfo> GenerateDummyData()
        {
            var items = new ObservableCollection<TaskInfo>();
            var random = new Random();

            for (int i = 0; i < 5; i++)
            {
                var task = new TaskInfo
                {
                    Subject = $"Task {i + 1}",
                    StartDate = DateTime.Now.AddDays(random.Next(-10, 10)),
                    DueDate = DateTime.Now.AddDays(random.Next(1, 20)),
                    State = (MapiTaskState)random.Next(0, 5),
                    Status = (MapiTaskStatus)random.Next(0, 5),
                };

                items.Add(task);
            }

            return items;
        }
    }
}
