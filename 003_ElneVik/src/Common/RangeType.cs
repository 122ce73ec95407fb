namespace ElneVik.Common
{
    /// <summary>
    /// Тип диапазона значений параметра
    /// </summary>
    public enum RangeType
    {
        // Диапазон от - до
        Range = 0,
        // Выборочный диапазон
        Select = 1
    }
}
