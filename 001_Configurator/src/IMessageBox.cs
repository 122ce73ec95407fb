/*
 * Abstracts message boxes behind four Show overloads that add a caption, buttons and an icon in
 * turn, each returning WPF's MessageBoxResult.
 */
using System.Windows;

namespace Configurator
{
    /// <summary>
    /// Показ сообщений пользователю; DefaultMessageBox передаёт их WPF
    /// </summary>
    public interface IMessageBox
    {
        MessageBoxResult Show(string messageBoxText);
        MessageBoxResult Show(string messageBoxText, string caption);
        MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button);
        MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage boxImage);
    }
}
