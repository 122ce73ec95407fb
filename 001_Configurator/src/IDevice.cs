namespace Configurator
{
    /// <summary>
    /// Устройство проекта
    /// </summary>
    public interface IDevice
    {
    }
}
