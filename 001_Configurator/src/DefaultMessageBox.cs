/*
 * Implements IMessageBox by passing each overload straight to the WPF MessageBox.Show with the
 * same arguments and returning its result, so code that depends on IMessageBox shows real dialogs
 * while other implementations can be supplied in its place.
 */
using System.Windows;

namespace Configurator
{
    public class DefaultMessageBox : IMessageBox
    {
        public MessageBoxResult Show(string messageBoxText)
        {
            return MessageBox.Show(messageBoxText);
        }

        public MessageBoxResult Show(string messageBoxText, string caption)
        {
            return MessageBox.Show(messageBoxText, caption);
        }

        public MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return MessageBox.Show(messageBoxText, caption, button);
        }

        public MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button,
            MessageBoxImage boxImage)
        {
            return MessageBox.Show(messageBoxText, caption, button, boxImage);
        }
    }
}
