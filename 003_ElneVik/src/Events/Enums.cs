namespace ElneVik.Events
{
    /// <summary>
    /// Тип изменения
    /// </summary>
    public enum ChangeType
    {
        /// <summary>
        /// Kind of change made to a configuration.
        /// </summary>
        Load = 0,
        Save = 1,
        Edit = 2
    }

    /// <summary>
    /// Уровень ошибки
    /// </summary>
    public enum ErrorLevel
    {
        /// <summary>
        /// Error sources, ordered from informational to kernel.
        /// </summary>
        Info = 0,
        Transmittion = 1,
        Parsing = 2,
        Walking = 3,
        Kernel = 4
    }

    /// <summary>
    /// Тип процесса, о продвижении которого сообщается
    /// </summary>
    public enum ProgressType
    {
        Read = 0,
        Write = 1
    }
}
