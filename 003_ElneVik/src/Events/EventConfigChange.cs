/*
 * Event arguments carrying one ChangeType value, set by the constructor.
 */
using System;

namespace ElneVik.Events
{
    public class EventConfigChange: EventArgs
    {
        public ChangeType type;
        public EventConfigChange(ChangeType type)
        {
            this.type = type;
        }
    }
}
