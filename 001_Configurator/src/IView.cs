namespace Configurator
{
    /// <summary>
    /// Окно устройства
    /// </summary>
    public interface IView
    {
        void Close();
    }
}
