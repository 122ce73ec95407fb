/*
 * Holds one serial port's settings, an offline flag and an XML node, and looks up a port by name
 * in the shared Program.ports list.
 */
using System;
using System.Xml;
using System.IO.Ports;

namespace Configurator
{
    public class Port : IPort
    {
        public string portname;
        public Int32 baud;
        public Parity parity;
        public Int32 databits;
        public StopBits stopbits;
        public bool isOffline;
        public XmlElement xml;


        /// <summary>
        /// Matches names ignoring case and returns the first port whose portname matches, or null
        /// when none does.
        /// </summary>
        public static Port getPort(string name)
        {
            for (int i = 0; i < Program.ports.Count; i++)
            {
                if (string.Compare(Program.ports[i].portname, name, true) == 0)
                {
                    return Program.ports[i];
                }
            }

            return null;
        }
    }
}
