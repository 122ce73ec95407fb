/*
 * Event arguments for read or write progress. getProgress writes count clamped into 0 to maxCount
 * back to the fields, with a maxCount of zero or less set to 1, then returns an integer percent,
 * so 7 of 9 gives 77.
 */
using System;

namespace ElneVik.Events
{
    public class EventReadWrite: EventArgs
    {
        public int maxCount;
        public int count;
        public ProgressType type;

        public EventReadWrite(ProgressType type, int maxCount, int count)
        {
            this.type = type;
            this.count = count;
            this.maxCount = maxCount;
        }

        public double getProgress()
        {
            if (maxCount <= 0)
                maxCount = 1;

            if(count < 0)
                count = 0;

            if (count > maxCount)
                count = maxCount;

            return count * 100 / maxCount;
        }
    }
}
