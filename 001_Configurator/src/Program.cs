/*
 * Holds application-wide state: the current project file name and XML document, and the port list
 * that both getPort methods search.
 */
using System.Collections.Generic;
using System.Windows;
using System.Xml;


namespace Configurator
{
    static class Program
    {
        public static string projectFileName = null;
        public static XmlDocument project = null;

        public static List<Port> ports = new List<Port>();

        /// <summary>
        /// Returns the first port whose name matches ignoring case, or null.
        /// </summary>
        public static Port getPort(string name)
        {
            for (int i = 0; i < ports.Count; i++)
            {
                if (string.Compare(ports[i].portname, name, true) == 0)
                {
                    return ports[i];
                }
            }

            return null;
        }
    }
}
