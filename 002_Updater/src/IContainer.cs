namespace Updater
{
    /// <summary>
    /// Установка обновления и перезапуск приложения
    /// </summary>
    public interface IContainer
    {
        void Install(string installator_fullPath);
        void Exit();
    }
}
