// FCdriver over TCP to the drive stand-in: read a parameter, write it, read it back, send a control word.
// Start the stand-in first: mono stubs/Drive/bin/Debug/net48/Drive.exe 5020
using System;
using System.Linq;
using System.Net.Sockets;
using FCprotocol;

class Program
{
    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5020;
        var driver = new FCdriver(new TcpSocketSerialImpl(new TcpClient("127.0.0.1", port)));
        var value = driver.ReadParameter(1, 0, 122, false).Result;
        Console.WriteLine($"1-22 = {BitConverter.ToUInt16(value, 2)}");
        driver.WriteParameter(1, 0, 122, false, BitConverter.GetBytes((ushort)415).Reverse().ToArray()).Wait();
        var (back, status) = driver.ReadParameterWithStatus(1, 0, 122, false).Result;
        Console.WriteLine($"1-22 after write = {BitConverter.ToUInt16(back, 2)}, status word 0x{BitConverter.ToUInt16(status, 0):X4}");
        var sw = driver.WriteCommand(1, 0x047C, 0x2000).Result;
        Console.WriteLine($"control word 0x047C sent, status word 0x{BitConverter.ToUInt16(sw, 0):X4}");
    }
}
