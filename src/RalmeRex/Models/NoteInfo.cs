/*
 * Models a note for display, built either from a MapiMessage or as sample data. Computed
 * properties give a one-line body and the formatted date and time.
 */
using Aspose.Email.Mapi;
using System.Collections.ObjectModel;

namespace RalmeRex.Models
{
    public class NoteInfo
    {

        public required string Subject { get; set; }
        public DateTime CreationDate { get; set; }
        public required string Body { get; set; }
        public required string BodyHtml { get; set; }

        public string DisplayBody => Body.Replace("\r\n", "").Replace("\n", "");
        public string Date => CreationDate.ToString("d MMM yyyy");
        public string Time => CreationDate.ToString("h:mm tt");
        public string DateTimeString => Date + " " + Time;

        /// <summary>
        /// The cast throws InvalidCastException when the message does not convert to a MapiNote, so
        /// only note items may be passed here.
        /// </summary>
        public static NoteInfo FromMapiMessage(MapiMessage mapiMessage)
        {
            var mapiNote = (MapiNote)mapiMessage.ToMapiMessageItem();
            return new NoteInfo
            {
                Subject = mapiNote.Subject,
                CreationDate = mapiNote.CreationDate,
                Body = mapiNote.Body,
                BodyHtml = mapiNote.BodyHtml,
            };
        }
        /// <summary>
        /// Builds five notes titled Note 1 to Note 5. Each is dated a random whole number of days
        /// from now, between ten days back and nine ahead, because Random.Next excludes its upper
        /// bound.
        /// </summary>
        public static ObservableCollection<NoteInfo> GenerateDummyData()
        {
            var rand = new Random();
            var notes = new ObservableCollection<NoteInfo>();
            for (int i = 0; i < 5; i++)
            {
                var note = new NoteInfo
                {
                    Subject = $"Note {i + 1}",
                    Body = $"Note {i + 1}",
                    BodyHtml = $"Note {i + 1}",
                    CreationDate = DateTime.Now.AddDays(rand.Next(-10, 10))
                };
                notes.Add(note);
            }
            return notes;
        }
    }
}
