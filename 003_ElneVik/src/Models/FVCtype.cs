namespace ElneVik.Models
{
    /// <summary>
    /// Тип преобразователя SELVIRO1, SELVIRO3 ... ?
    /// </summary>
    public enum FVCtype
    {
        /// <summary>
        /// Undefined is the default Init argument.
        /// </summary>
        Undefined,
        SELVIRO1,
        SELVIRO3
    }
}
