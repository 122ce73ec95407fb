/*
 * Estimates the number of navigation steps between two menu positions as the sum of the menu
 * distance and the distances between the two dash-separated number parts.
 */
using ElneVik.Common;
using System;

namespace ElneVik
{
    public partial class Walker : IWalker
    {
        // Calculates delta steps between the current menu and the desired menu.
        public int CalculateSteps(Menu currMenu, string currNumber, Menu destMenu, string destNumber)
        {
            int steps = 0;
            // The menu distance is the absolute difference of the enum values.
            steps = Math.Abs((int)destMenu - (int)currMenu);

            int firstDelta = 0;
            int lastDelta = 0;

            string[] findvcNumberArr = destNumber.Split('-');

            double firstFindvcValue = findvcNumberArr[0].ToDouble();
            double lastFindvcValue = findvcNumberArr[1].ToDouble();

            // With no current number, each destination part counts in full, as if measured from
            // zero.
            if (string.IsNullOrEmpty(currNumber))
            {
                return (int)(steps + firstFindvcValue + lastFindvcValue);
            }

            string[] selviroNumberArr = currNumber.Split('-');

            double firstSelviroValue = selviroNumberArr[0].ToDouble();
            double lastSelviroValue = selviroNumberArr[1].ToDouble();


            // For example, menus 1 and 3 with "2-1" to "4-3" give 2 + 2 + 2 = 6.
            firstDelta = (int)Math.Abs(firstSelviroValue - firstFindvcValue);
            lastDelta = (int)Math.Abs(lastSelviroValue - lastFindvcValue);
            return steps + firstDelta + lastDelta;
        }
    }
}
