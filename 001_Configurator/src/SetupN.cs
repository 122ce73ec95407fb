namespace Configurator
{
    /// <summary>
    /// Набор параметров: значение регистра 109
    /// </summary>
    public enum SetupN
    {
        Setup1 = 1,
        Setup2 = 2
    }
}
