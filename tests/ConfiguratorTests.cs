/*
 * Exercises the Configurator device and feeder layer against the serial stand from Stands.
 * Theories run once for FC and once for ModbusRTU. Feeder tests install a recording IMessageBox on
 * the static Feeder.MessageBox, build a Device from project.xml with fixed port settings, then
 * open a feeder and check reads, writes, set selection, status and command words and closing.
 * Because Feeder.MessageBox is static and shared by every test, each test that opens a feeder sets
 * it first, so boxes shown by other tests never count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using Configurator;
using ElneVik;
using Xunit;
using Feeder = DataFeeder.DataFeeder;
using Protocol = DataFeeder.DataFeeder.Protocol;

namespace Tests
{
    public class ConfiguratorTests
    {
        /// <summary>
        /// Records the text and caption of every message box and answers OK to all of them, so
        /// feeder code never waits on a dialog and tests can count and inspect what would have been
        /// shown. The shorter overloads fill in an empty caption, the OK button and no image, then
        /// pass everything to the four-argument one.
        /// </summary>
        class Boxes : IMessageBox
        {
            public readonly List<(string Text, string Caption)> Shown = new List<(string, string)>();
            public MessageBoxResult Show(string text) => Show(text, "");
            public MessageBoxResult Show(string text, string caption) => Show(text, caption, MessageBoxButton.OK);
            public MessageBoxResult Show(string text, string caption, MessageBoxButton button) => Show(text, caption, button, MessageBoxImage.None);
            public MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage image)
            {
                Shown.Add((text, caption));
                return MessageBoxResult.OK;
            }
        }

        /// <summary>
        /// Logs each (register, index) pair handed to Do, in call order, and completes at once, so
        /// WriteXmlData's per-item hook can be checked without side effects.
        /// </summary>
        class Action : ISpecificAction
        {
            public readonly List<(ushort, byte)> Done = new List<(ushort, byte)>();
            public Task Do(ushort register, byte index)
            {
                Done.Add((register, index));
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Only remembers whether Close was called, for the CloseViews test.
        /// </summary>
        class View : IView
        {
            public bool Closed;
            public void Close() => Closed = true;
        }

        /// <summary>
        /// Installs a fresh recorder as the static feeder message box and returns it, so the test
        /// sees only boxes shown after this call.
        /// </summary>
        static Boxes NewBoxes()
        {
            var boxes = new Boxes();
            Feeder.MessageBox = boxes;
            return boxes;
        }

        /// <summary>
        /// Device on project.xml at bus address 1 with timeout 300, on the given tty at 9600 baud,
        /// no parity, 8 data bits and one stop bit; tests change address or port afterwards to
        /// force failures.
        /// </summary>
        static Device NewDevice(string tty, Protocol protocol) => new Device(Stands.Data("project.xml"))
        {
            address = 1, timeout = 300, ConnectionProtocol = protocol,
            port = new Port { portname = tty, baud = 9600, parity = Parity.None, databits = 8, stopbits = StopBits.One }
        };

        /// <summary>
        /// Loads a fresh copy of project.xml on each call, so read and read1 attributes set by one
        /// test never reach another; the items are the root's direct element children.
        /// </summary>
        static XmlElement[] Items()
        {
            var doc = new XmlDocument();
            doc.Load(Stands.Data("project.xml"));
            return doc.DocumentElement.ChildNodes.OfType<XmlElement>().ToArray();
        }

        /// <summary>
        /// First item whose number attribute matches; First throws InvalidOperationException if
        /// none does.
        /// </summary>
        static XmlElement Item(XmlElement[] items, string number) => items.First(i => i.GetAttribute("number") == number);

        [Theory]
        [InlineData(Protocol.FC)]
        [InlineData(Protocol.ModbusRTU)]
        public void OpenAndCloseFeeder(Protocol protocol)
        {
            var boxes = NewBoxes();
            using (var serial = Stands.Serial())
            {
                var device = NewDevice(serial.Tty, protocol);
                // Both open methods give a working feeder, and on a fresh stand the active set
                // reads as 1.
                var feeder = device.OpenFeederEnableEeprom();
                Assert.Equal(1, feeder.GetActiveSetup());
                device.CloseFeeder(feeder);
                // After CloseFeeder, any further call on that feeder must throw.
                Assert.ThrowsAny<Exception>(() => feeder.GetActiveSetup());
                // Closing null is accepted without throwing.
                device.CloseFeeder(null);
                feeder = device.OpenFeeder();
                Assert.Equal(1, feeder.GetActiveSetup());
                feeder.Uninit();
                // With the port marked offline, both open methods return null and, as the next
                // assert shows, no message box appears.
                device.port.isOffline = true;
                Assert.Null(device.OpenFeeder());
                Assert.Null(device.OpenFeederEnableEeprom());
                Assert.Empty(boxes.Shown);
                // A port name made by adding a suffix to the stand's tty makes OpenFeeder return
                // null and show exactly one box with the asserted caption.
                device.port = new Port { portname = serial.Tty + "-missing", baud = 9600, databits = 8, stopbits = StopBits.One };
                Assert.Null(device.OpenFeeder());
                Assert.Equal("Ошибка", boxes.Shown.Single().Caption);
            }
        }

        [Fact]
        public void EmptyPortNameIsShownThroughDefaultMessageBox()
        {
            // DefaultMessageBox is checked through console output. Console.Out is swapped for a
            // StringWriter and put back in finally, even when the assert throws, so later tests do
            // not write into this buffer.
            Feeder.MessageBox = new DefaultMessageBox();
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // An empty port name makes OpenFeeder return null and write the error text checked
                // below.
                Assert.Null(NewDevice("", Protocol.FC).OpenFeeder());
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Ошибка: Порт не задан", output.ToString());
        }

        [Theory]
        [InlineData(Protocol.FC)]
        [InlineData(Protocol.ModbusRTU)]
        public void ReadXmlDataReadsBothSets(Protocol protocol)
        {
            var boxes = NewBoxes();
            using (var serial = Stands.Serial())
            {
                var device = NewDevice(serial.Tty, protocol);
                var feeder = device.OpenFeeder();
                var items = Items();
                var progress = new List<int>();
                // The first call passes a progress sink and true, the second no progress and
                // false. Together they fill both read and read1 on each item, giving the value
                // pairs checked below.
                Assert.True(feeder.ReadXmlData(items, new Stands.ListProgress(progress), true, CancellationToken.None));
                Assert.True(feeder.ReadXmlData(items, CancellationToken.None, false));
                // Local helper that returns an item's read and read1 attributes as a two-element
                // array.
                string[] Read(string number) => new[] { Item(items, number).GetAttribute("read"), Item(items, number).GetAttribute("read1") };
                Assert.Equal(new[] { "1", "1" }, Read("0-10"));
                Assert.Equal(new[] { "7.5", "11" }, Read("1-20"));
                Assert.Equal(new[] { "400", "380" }, Read("1-22"));
                Assert.Equal(new[] { "50", "60" }, Read("3-03"));
                Assert.Equal(new[] { "-20", "10" }, Read("3-15"));
                Assert.Equal(new[] { "11", "21" }, Read("22-01"));
                Assert.Equal(new[] { "DRIVE ST", "DRIVE ST" }, Read("15-43"));
                // GetItemAttribute on 1-22c gives the same read value as item 1-22, matching the
                // ref-following shown in ItemAttributesFollowRef.
                Assert.Equal("400", Feeder.GetItemAttribute(Item(items, "1-22c"), "read"));
                // Only the first call has a progress sink, and it reports eight times.
                Assert.Equal(8, progress.Count);
                // Each of the two calls shows one box, in call order, and the first box's text
                // holds exactly one asterisk.
                Assert.Equal(new[] { "Набор 1: Ошибки чтения", "Набор 2: Ошибки чтения" }, boxes.Shown.Select(b => b.Caption));
                Assert.Equal(1, boxes.Shown[0].Text.Count(c => c == '*'));

                var cancelled = new CancellationTokenSource();
                cancelled.Cancel();
                // A token that is already cancelled makes ReadXmlData throw
                // OperationCanceledException instead of returning false, and afterwards the feeder
                // no longer answers.
                Assert.Throws<OperationCanceledException>(() => feeder.ReadXmlData(items, cancelled.Token));
                Assert.ThrowsAny<Exception>(() => feeder.GetActiveSetup());

                // With bus address 2, a newly opened feeder's read returns false and shows a
                // single box.
                device.address = 2;
                boxes.Shown.Clear();
                Assert.False(device.OpenFeeder().ReadXmlData(items, CancellationToken.None));
                Assert.Equal("Ошибка", boxes.Shown.Single().Caption);
            }
        }

        [Theory]
        [InlineData(Protocol.FC)]
        [InlineData(Protocol.ModbusRTU)]
        public void WriteXmlDataWritesModifiableItems(Protocol protocol)
        {
            var boxes = NewBoxes();
            using (var serial = Stands.Serial())
            {
                var device = NewDevice(serial.Tty, protocol);
                var feeder = device.OpenFeeder();
                var items = Items();
                // Only read1 is changed, so only the second set should take these values. Reading
                // after Put(11, 0, 2) shows the written values, and reading after Put(11, 0, 1)
                // shows 1-22 still at 400.
                foreach (var (number, value) in new[] { ("0-10", "2"), ("1-20", "12.5"), ("1-22", "415"), ("3-03", "-12.34"), ("3-15", "-7"), ("22-01", "99") })
                    Item(items, number).SetAttribute("read1", value);
                var action = new Action();
                // The arguments are null progress, false and the recording action. The call
                // returns true even though one box appears later in the test.
                Assert.True(feeder.WriteXmlData(items, null, false, CancellationToken.None, action));
                var drive = serial.Drive;
                drive.Put(11, 0, 2);
                // Decimal inputs are stored scaled by 100: 12.5 becomes 1250 and -12.34 becomes
                // the 32-bit pattern of -1234. The 22-01 value sits at index 1.
                Assert.Equal(new uint[] { 1, 1250, 415, unchecked((uint)-1234), 99 },
                    new[] { drive.Get(10, 0), drive.Get(120, 0), drive.Get(122, 0), drive.Get(303, 0), drive.Get(2201, 1) });
                // 3-15 comes back as a 16-bit signed -7.
                Assert.Equal(-7, (short)drive.Get(315, 0));
                drive.Put(11, 0, 1);
                Assert.Equal(400u, drive.Get(122, 0));
                // The action is called six times, once per write, with the register and index in
                // write order.
                Assert.Equal(new (ushort, byte)[] { (1199, 0), (1219, 0), (1219, 0), (3029, 0), (3149, 0), (22009, 1) }, action.Done);
                Assert.Equal("Набор 2: Ошибки записи", boxes.Shown.Single().Caption);

                var cancelled = new CancellationTokenSource();
                cancelled.Cancel();
                Assert.Throws<OperationCanceledException>(() => feeder.WriteXmlData(items, cancelled.Token));
            }
        }

        [Theory]
        [InlineData(Protocol.FC)]
        [InlineData(Protocol.ModbusRTU)]
        public void SingleValuesStatusAndControlWord(Protocol protocol)
        {
            NewBoxes();
            using (var serial = Stands.Serial())
            {
                var feeder = NewDevice(serial.Tty, protocol).OpenFeeder();
                // Each write is followed by a read of the same register and width, so this checks
                // round trips for byte, 16-bit and 32-bit values, both signed and unsigned.
                feeder.WriteByte((ushort)199, 7);
                Assert.Equal(7, feeder.ReadByte(199));
                feeder.WriteUInt16(1219, 333);
                Assert.Equal(333, feeder.ReadUInt16(1219));
                feeder.WriteUInt32(1199, 70000);
                Assert.Equal(70000u, feeder.ReadUInt32(1199));
                feeder.WriteInt16(3149, -5);
                Assert.Equal(-5, feeder.ReadInt16(3149));
                feeder.WriteInt32(3029, -90000);
                Assert.Equal(-90000, feeder.ReadInt32(3029));
                // Writing index 2 of register 22009 leaves index 1 at the stand's value of 11, so
                // an indexed write changes only its own element.
                feeder.WriteByte(22009, 2, 44);
                Assert.Equal(44, feeder.ReadUInt16(22009, 2));
                Assert.Equal(11, feeder.ReadUInt16(22009, 1));
                // Reads five characters of the text parameter, whose full value is DRIVE ST, as
                // the read test shows.
                Assert.Equal("DRIVE", feeder.ReadString(15429, 0, 5));
                // The status word starts at 0x0203. After a command word with reference 0x1000 it
                // reads 0x0A03, and the stand reports that reference as its speed.
                Assert.Equal(0x0203, feeder.ReadStatusWord());
                feeder.WriteCommandWord(0x047C, 0x1000);
                Assert.Equal(0x0A03, feeder.ReadStatusWord());
                Assert.Equal(0x1000, serial.Drive.Speed);
                feeder.Uninit();
            }
        }

        [Theory]
        [InlineData(Protocol.FC)]
        [InlineData(Protocol.ModbusRTU)]
        public void SetsAreChosenAndActiveSetIsRead(Protocol protocol)
        {
            NewBoxes();
            using (var serial = Stands.Serial())
            {
                var feeder = NewDevice(serial.Tty, protocol).OpenFeeder();
                // After selecting set 2, a 32-bit write lands in the second slot of the stand's
                // table entry 341, and the first slot keeps 300.
                feeder.SetChangeingSetup(SetupN.Setup2);
                feeder.WriteUInt32(3409, 777);
                Assert.Equal(new uint[] { 300, 777 }, serial.Drive.Table[341].Values[0]);
                // Passing 1 selects set 1 again, after which register 109 reads 1.
                feeder.SetChangeingSetup(1);
                Assert.Equal(1, feeder.ReadUInt16(109));
                // GetActiveSetup follows the stand's register 10: putting 2 there makes it report
                // 2.
                serial.Drive.Put(10, 0, 2);
                Assert.Equal(2, feeder.GetActiveSetup());
                feeder.Uninit();
            }
        }

        [Fact]
        public void SettingsAndPortsOfTheProject()
        {
            var device = new Device(Stands.Data("project.xml"));
            // LoadSettings fills settings from config.xml. A failed load throws an IOException and
            // leaves settings with no document element.
            device.LoadSettings("config.xml");
            Assert.Equal("root", device.settings.DocumentElement.Name);
            Assert.ThrowsAny<IOException>(() => device.LoadSettings("missing.xml"));
            Assert.Null(device.settings.DocumentElement);

            var port = new Port { portname = "COM3" };
            // Program.ports and Program.projectFileName are static, so the port is removed at the
            // end. Lookups ignore case, and a parameterless Device takes its project file name
            // from Program.
            Program.ports.Add(port);
            Program.projectFileName = "other.xml";
            Assert.Same(port, Port.getPort("com3"));
            Assert.Same(port, Program.getPort("Com3"));
            Assert.Null(Port.getPort("COM4"));
            Assert.Equal("other.xml", new Device().projectFileName);
            Program.ports.Remove(port);
        }

        [Fact]
        public async Task CloseViewsDisconnectsAndClosesViews()
        {
            // Connects an FVC client to the panel from Stands.Panel over loopback before handing
            // it to the device.
            var (_, port) = Stands.Panel();
            var fvc = new FVC();
            Assert.True(await fvc.Connect("127.0.0.1", port));
            // A null entry sits between two views. CloseViews does not throw on it, closes both
            // real views and disconnects the client.
            var views = new[] { new View(), null, new View() };
            var device = new Device("p.xml") { McSelviro = fvc };
            device.InitViews(views);
            device.CloseViews();
            Assert.False(fvc.isConnect);
            Assert.True(views[0].Closed && views[2].Closed);
        }

        [Fact]
        public void StepPBFromWorkerThread()
        {
            System.Windows.Forms.Form form = null;
            System.Windows.Forms.ProgressBar bar = null;
            var shown = new ManualResetEventSlim();
            // WinForms controls must be used on the thread that created them, so the form runs its
            // own STA message loop and signals when it is shown.
            var ui = new Thread(() =>
            {
                form = new System.Windows.Forms.Form();
                bar = new System.Windows.Forms.ProgressBar { Maximum = 10, Step = 3 };
                form.Controls.Add(bar);
                form.Shown += (s, e) => shown.Set();
                System.Windows.Forms.Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Waiting up to 20 seconds for Shown makes sure bar has been assigned before the
            // worker uses it.
            Assert.True(shown.Wait(20000));
            // StepPB is called from a pool thread. Two steps of 3 take the bar from 0 to 6, and
            // the value is read back through Invoke on the UI thread.
            Task.Run(() =>
            {
                var feeder = new Feeder();
                feeder.StepPB(bar);
                feeder.StepPB(bar);
            }).Wait();
            Assert.Equal(6, (int)bar.Invoke(new Func<int>(() => bar.Value)));
            // Closing the form through Invoke ends Application.Run, which lets Join return.
            form.Invoke(new System.Action(form.Close));
            ui.Join();
        }

        [Fact]
        public void ItemAttributesFollowRef()
        {
            var items = Items();
            // Setting read through 1-22c changes item 1-22. Reading type through 1-22c gives
            // uint16, while 3-15 gives int16.
            Feeder.SetItemAttribute(Item(items, "1-22c"), "read", "123");
            Assert.Equal("123", Item(items, "1-22").GetAttribute("read"));
            Assert.Equal("uint16", Feeder.GetItemAttribute(Item(items, "1-22c"), "type"));
            Assert.Equal("int16", Feeder.GetItemAttribute(Item(items, "3-15"), "type"));
        }
    }
}
