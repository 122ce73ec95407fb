using System.Threading.Tasks;

namespace Configurator
{
    /// <summary>
    /// Действие после записи параметра: регистр и индекс
    /// </summary>
    public interface ISpecificAction
    {
        Task Do(ushort register, byte index);
    }
}
