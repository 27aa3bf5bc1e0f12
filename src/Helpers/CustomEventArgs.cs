/*
 * Event data that carries a message text and an opened flag.
 */
using System;

namespace RalmeRex.Helpers
{
    public class CustomEventArgs : EventArgs
    {
        public string Message { get; set; }
        public bool IsOpened { get; set; }
    }
}
