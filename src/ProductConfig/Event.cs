using System;
using System.Collections.Generic;

namespace ProductConfig
{
    public class Event
    {
        public string Index { get; set; }
        public string Category { get; set; }
        public string ComponentSN { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Held as a string, not a date type, so any date format or parsing is up to the code that
        /// reads or writes it.
        /// </summary>
        public string EventDate { get; set; }
        public string ErrorId { get; set; }
        public string FailureId { get; set; }
        public string Data { get; set; }
    }

    public class BatteryHDDEvents
    {
        /// <summary>
        /// Nothing initializes this, so it stays null until a list is assigned.
        /// </summary>
        public IList<Event> Events { get; set; }
    }
}
