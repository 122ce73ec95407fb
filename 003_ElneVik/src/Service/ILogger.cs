/*
 * Logging contract with a plain debug message and an error given as a format string plus
 * arguments.
 */
namespace ElneVik.Service
{
    /// <summary>
    /// Журнал библиотеки
    /// </summary>
    public interface ILogger
    {
        void Debug(string message);
        void Error(string format, params object[] args);
    }
}
