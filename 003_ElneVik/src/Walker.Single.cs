/*
 * Decides the next navigation command on the way from the current menu position to a destination,
 * one step per call. The numbered Walk compares the menus first. It then compares the two
 * dash-separated parts of the position numbers, and finally the values. It returns the command
 * with a flag that is set only when the destination value is already in place and no editing is
 * under way. The two-argument Walk only brings the menus into line.
 */
using ElneVik.Common;
using System;
using System.Linq;

namespace ElneVik
{
    public partial class Walker
    {
        /// <summary>
        /// Once the menus match, both numbers need at least two dash-separated parts, because the
        /// second part is indexed without a check.
        /// </summary>
        public virtual Tuple<Command, bool> Walk(Menu currMenu, string currNumber,  bool isValueChanging, string currValue, string destValue, Menu destMenu, string destNumber)
        {
            Command expectedCommand = Command.None;
            bool endWalk = false;

            // A different menu takes precedence: the command is Menu, and numbers and values are
            // not looked at.
            if (currMenu != destMenu)
            {
                expectedCommand = Command.Menu;
            }

            if (currMenu == destMenu)
            {
                string[] currValuesArr = currNumber.Split('-');
                string[] destValuesArr = destNumber.Split('-');
                if (currMenu == destMenu)
                {
                    // Differing first parts give Up, whatever the second parts hold.
                    if (currValuesArr[0] == destValuesArr[0])
                    {
                        // A current second part holding an underscore gives Enter before any
                        // comparison with the destination.
                        if (!currValuesArr[1].Contains("_"))
                        {
                            if (currValuesArr[1] == destValuesArr[1])
                            {
                                // While editing, a matching value is committed with Enter, and any
                                // other value steps with Up.
                                if (isValueChanging)
                                {
                                    if (currValue == destValue)
                                    {
                                        expectedCommand = Command.Enter;
                                    }
                                    else
                                    {
                                        expectedCommand = Command.Up;
                                    }
                                }
                                else if (currValue == destValue)
                                {
                                    // Only this case ends the walk, and the command stays None;
                                    // for example, "2-3" to "2-3" with equal values and no
                                    // editing.
                                    endWalk = true;
                                }
                                else
                                {
                                    // The position is right but the value is wrong outside
                                    // editing, so Enter starts editing.
                                    expectedCommand = Command.Enter;
                                }
                            }
                            else
                            {
                                // The second part differs, so editing is left with Back first,
                                // otherwise the walk moves Down; for example, "2-3" toward "2-5"
                                // outside editing gives Down.
                                if (isValueChanging)
                                {
                                    expectedCommand = Command.Back;
                                }
                                else
                                {
                                    expectedCommand = Command.Down;
                                }
                            }
                        }
                        else
                        {
                            expectedCommand = Command.Enter;
                        }

                    }
                    else
                    {
                        expectedCommand = Command.Up;
                    }
                }
            }

            return new Tuple<Command, bool>(expectedCommand, endWalk);
        }

        /// <summary>
        /// Returns Menu until the menus are equal, then ends the walk with None.
        /// </summary>
        public virtual Tuple<Command, bool> Walk(Menu currMenu, Menu destMenu)
        {
            Command expectedCommand = Command.None;
            bool endWalk = false;

            if (currMenu != destMenu)
            {
                expectedCommand = Command.Menu;
            }
            else
            {
                endWalk = true;
            }
       
            return new Tuple<Command, bool>(expectedCommand, endWalk);
        }
    }
}
