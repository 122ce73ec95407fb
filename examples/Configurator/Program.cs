// A Device with a Port on the drive's pty: open a feeder, read set 1 and set 2 of project.xml, change
// 1-22 in set 2, write, read back, print the values and the active set, close; over FC, then Modbus RTU.
// Start the drive stand-in and socat first (README), then run with LD_PRELOAD=stubs/serial-pty/serial-pty.so.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Xml;
using Configurator;

class Program
{
    static void Main(string[] args)
    {
        string tty = args.Length > 0 ? args[0] : "/tmp/ttyDRIVE";
        foreach (var protocol in new[] { DataFeeder.DataFeeder.Protocol.FC, DataFeeder.DataFeeder.Protocol.ModbusRTU })
        {
            var project = new XmlDocument();
            project.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "project.xml"));
            var items = project.DocumentElement.ChildNodes.OfType<XmlElement>().ToArray();
            var device = new Device("project.xml")
            {
                address = 1, timeout = 500, ConnectionProtocol = protocol,
                port = new Port { portname = tty, baud = 9600, parity = Parity.None, databits = 8, stopbits = StopBits.One }
            };
            var feeder = device.OpenFeeder();
            if (feeder == null) return;
            feeder.ReadXmlData(items, null, true, CancellationToken.None);
            feeder.ReadXmlData(items, null, false, CancellationToken.None);
            Print(protocol + " read", items);
            var voltage = items.First(i => i.GetAttribute("number") == "1-22");
            voltage.SetAttribute("read1", (int.Parse(voltage.GetAttribute("read1")) + 5).ToString());
            feeder.WriteXmlData(items, null, false, CancellationToken.None);
            feeder.ReadXmlData(items, null, false, CancellationToken.None);
            Print(protocol + " after writing 1-22 in set 2", items);
            Console.WriteLine($"active set {feeder.GetActiveSetup()}, status word 0x{feeder.ReadStatusWord():X4}");
            device.CloseFeeder(feeder);
        }
    }

    static void Print(string title, XmlElement[] items)
    {
        Console.WriteLine(title + ":");
        foreach (var item in items)
            Console.WriteLine($"  {item.GetAttribute("number"),-6} set 1 = {item.GetAttribute("read"),-10} set 2 = {item.GetAttribute("read1")}");
    }
}
