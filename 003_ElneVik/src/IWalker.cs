using System;

namespace ElneVik
{
    /// <summary>
    /// Picks the next panel key to press to move from the current menu or parameter toward a
    /// target.
    /// </summary>
    public interface IWalker
    {
        /// <summary>
        /// Returns the next command together with a flag. What the flag means is defined by the
        /// implementation.
        /// </summary>
        Tuple<Command, bool> Walk(Menu currMenu, string currNumber, bool isValueChanging, string currValue, string destValue, Menu destMenu, string destNumber);
        Tuple<Command, bool> Walk(Menu currMenu, Menu destMenu);
        /// <summary>
        /// Количество шагов для достижения цели
        /// </summary>
        /// <param name="currMenu">Текущее меню</param>
        /// <param name="currNumber">Номер текущего параметра</param>
        /// <param name="destMenu">Целевое меню</param>
        /// <param name="destNumber">Номер параметра, к которому надо достичь</param>
        /// <returns></returns>
        int CalculateSteps(Menu currMenu, string currNumber, Menu destMenu, string destNumber);
    }
}
