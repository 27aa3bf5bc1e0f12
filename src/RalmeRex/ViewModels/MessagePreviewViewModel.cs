/*
 * Builds the display state for a single selected message. The constructor copies sender,
 * recipients, subject, date, time, initials, colour, attachments and HTML body from a MessageInfo
 * into observable properties. It also keeps the raw MapiMessage and the MessageInfo itself, so
 * later code can reach fields that were not copied.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using HtmlAgilityPack;
using RalmeRex.Models;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace RalmeRex.ViewModels
{
    public partial class MessagePreviewViewModel : ViewModelBase
    {
        [ObservableProperty]
        public string from;

        [ObservableProperty]
        public string to;

        [ObservableProperty]
        public string subject;

        [ObservableProperty]
        public string date;

        [ObservableProperty]
        public string time;

        [ObservableProperty]
        public string initials;

        [ObservableProperty]
        public SolidColorBrush randomColor;

        [ObservableProperty]
        public List<MapiAttachment> attachments;    

        [ObservableProperty]
        public string bodyHtml;

        /// <summary>
        /// When Attachments is null, the null-conditional comparison yields false. An empty list
        /// also gives false, because 0 &gt; 0 is false.
        /// </summary>
        public bool HasAttachment => Attachments?.Count > 0;

        [ObservableProperty]
        private MessageInfo selectedMessageInfo;

        [ObservableProperty]
        private MapiMessage selectedMessage;
        public MessagePreviewViewModel(MapiMessage selectedMessage, MessageInfo messageInfo)
        {
            From = messageInfo.SenderName;
            To = messageInfo.DisplayTo;
            Subject = messageInfo.Subject;
            Date = messageInfo.Date;
            Time = messageInfo.Time;
            Initials = messageInfo.Initials;
            RandomColor = messageInfo.RandomColor;
            // A null attachment list becomes an empty one, so anything that enumerates Attachments
            // never gets null from here.
            Attachments = messageInfo.Attachments ?? new List<MapiAttachment>();
            BodyHtml = messageInfo.BodyHtml;
            SelectedMessage = selectedMessage;
            SelectedMessageInfo = messageInfo;
        }

        /// <summary>
        /// The constructor never sets this, so it stays null until a node is assigned.
        /// </summary>
        [ObservableProperty]
        private TreeNode _selectedNode;

    }
}
