// FVC to the panel stand-in: connect, init, read both sets, change 1-22 in set 2, write, read back,
// go to the status menu, disconnect. Start the panel first: mono stubs/Panel/bin/Debug/net48/Panel.exe 5030
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using ElneVik;
using ElneVik.Common;

class Program
{
    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5030;
        // config.xml is read from the program's own directory rather than the working directory,
        // and the one XDocument is given to both Setup1 and Setup2.
        var config = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.xml"));
        IFVC fvc = new FVC { Setup1 = config, Setup2 = config };
        fvc.OnError += (s, e) => Console.WriteLine($"OnError ({e.Level}): {e.Message}");
        // The || short-circuits, so Init runs only after Connect succeeds; on either failure the
        // program returns without calling Disconnect.
        if (!fvc.Connect("127.0.0.1", port).Result || !fvc.Init().Result) return;
        Console.WriteLine($"connected to {fvc.type}, potentiometer {fvc.potenciometer}, {fvc.menu}: {fvc.value} {fvc.valueType}");
        var sets = fvc.ReadParams(CancellationToken.None, null).Result;
        Console.WriteLine($"1-22: set 1 = {XmlConfig.GetParamValue(XmlConfig.GetParam("1-22", sets[0]))}, set 2 = {XmlConfig.GetParamValue(XmlConfig.GetParam("1-22", sets[1]))}");
        // Only set 2's copy is changed, and set 1 is written back as it was read.
        XmlConfig.WriteData("1-22", sets[1], "415");
        fvc.WriteParams(CancellationToken.None, null, sets[0], sets[1]).Wait();
        var back = fvc.ReadParams(CancellationToken.None, null).Result;
        Console.WriteLine($"1-22 after write: set 1 = {XmlConfig.GetParamValue(XmlConfig.GetParam("1-22", back[0]))}, set 2 = {XmlConfig.GetParamValue(XmlConfig.GetParam("1-22", back[1]))}");
        fvc.SendCommand(Command.Menu);
        fvc.SendCommand(Command.Menu);
        Thread.Sleep(500);
        Console.Write($"menu {fvc.menu} -> ");
        fvc.GoToStatusMenu(CancellationToken.None).Wait();
        Console.WriteLine($"{fvc.menu}, state {fvc.state}");
        fvc.Disconnect().Wait();
        Console.WriteLine($"connected: {fvc.isConnect}");
    }
}
