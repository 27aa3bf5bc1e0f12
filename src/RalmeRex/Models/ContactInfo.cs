/*
 * Maps Aspose MAPI contacts into flat records for a contact list, with derived initials, a
 * ColorHelper brush and a checked flag. FromMapiMessage unwraps a message into a MapiContact and
 * copies the name parts, company details, home pages, the first e-mail address and three phone
 * numbers. GetInitials derives the initials from the assembled full name.
 */
using Aspose.Email.Mapi;
using Avalonia.Media;
using RalmeRex.Helpers;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;


namespace RalmeRex.Models
{
    public class ContactInfo
    {
        /// <summary>
        /// FullName and Email are required members, so every object initializer must set both or
        /// the compiler rejects it.
        /// </summary>
        public required string FullName { get; set; }
        public string Business { get; set; }
        public string Mobile { get; set; }
        public string Home { get; set; }
        public string Company { get; set; }
        public string Title { get; set; }
        public string PersonalHomePage { get; set; }
        public string BusinessHomePage { get; set; }
        public required string Email { get; set; }
        /// <summary>
        /// Recomputed from FullName on each read, so it follows later changes to the name.
        /// </summary>
        public string Initials => GetInitials(FullName);
        public SolidColorBrush RandomColor { get; set; }
        public bool IsChecked { get; set; }
        public static string GetInitials(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return string.Empty;

            StringBuilder sb = new StringBuilder();
            // Splits on single spaces only, and the runs of spaces produce empty segments, which
            // are skipped. Example: "first middle last" yields "FML", trimmed to "FM" below.
            foreach (var name in fullName.Split(' '))
            {
                if (!string.IsNullOrEmpty(name))
                {
                    sb.Append(char.ToUpperInvariant(name[0]));
                }
            }

            // Return first two characters in uppercase
            string initials = sb.ToString();
            return initials.Length > 2 ? initials.Substring(0, 2) : initials;
        }

        public static ContactInfo FromMapiMessage(MapiMessage mapiMessage)
        {
            // The message must hold a contact item; otherwise the explicit cast throws
            // InvalidCastException.
            var contact = (MapiContact)mapiMessage.ToMapiMessageItem();
            // String concatenation treats a null name part as empty, so a missing middle name
            // leaves two spaces, which GetInitials tolerates.
            return new ContactInfo
            {
                FullName = contact.NameInfo.GivenName + " " + contact.NameInfo.MiddleName + " " + contact.NameInfo.Surname,
                Company = contact.ProfessionalInfo.CompanyName,
                Title = contact.ProfessionalInfo.Title,
                PersonalHomePage = contact.PersonalInfo.PersonalHomePage,
                BusinessHomePage = contact.PersonalInfo.BusinessHomePage,
                Email = contact.ElectronicAddresses.Email1.EmailAddress,
                Business = contact.Telephones.BusinessTelephoneNumber,
                Mobile = contact.Telephones.MobileTelephoneNumber,
                Home = contact.Telephones.HomeTelephoneNumber,
                RandomColor = ColorHelper.GetRandomColor(),
                IsChecked = false
            };
        }


        public static ObservableCollection<ContactInfo> GenerateDummyData()
        {
            return new ObservableCollection<ContactInfo>
            {
               new ContactInfo { FullName = "John Doe", Business = "+1-555-0101",Mobile="+1-555-0101",Home="+1-555-0101", Company="Acme Corp", Email="john.doe@example.com", RandomColor= ColorHelper.GetRandomColor(),IsChecked=true },
               new ContactInfo { FullName = "Alice Smith", Business = "+1-555-0102",Mobile="+1-555-0102",Home="+1-555-0102", Company="Contoso Inc.", Email="alice.smith@example.com", RandomColor= ColorHelper.GetRandomColor(),IsChecked=false }
            };
        }

    }
}
