/*
 * Event arguments that carry an error message together with its severity level.
 */
using System;

namespace ElneVik.Events
{
    public class EventError : EventArgs
    {
        public string Message { get; set; }
        public ErrorLevel Level { get; set; }
        public EventError(string Message, ErrorLevel Level)
        {
            this.Message = Message;
            this.Level = Level;
        }
    }
}
