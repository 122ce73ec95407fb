namespace Configurator
{
    /// <summary>
    /// Настройки последовательного порта
    /// </summary>
    public interface IPort
    {
    }
}
