/*
 * Tests the ElneVik panel library. It covers the TCP transport against the Stands panel and small
 * hand-built peers, reading and writing panel settings, Parser3 decoding of indicator frames, the
 * Walker menu navigator, and the fast-menu and config conversions in ConfigConverter and
 * XmlConfig, ending with progress events and the service locator. Frames are built byte by byte
 * with helpers such as Line and Indicator, so their layouts can be seen in the tests.
 * Transport.Client is static, which is why the tests check it to confirm a connection was closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using ElneVik;
using ElneVik.Common;
using ElneVik.Events;
using ElneVik.Models;
using ElneVik.Packet;
using Xunit;

namespace Tests
{
    public class ElneVikTests
    {
        [Fact]
        public async Task TransportOpensExchangesSettingsFrameAndCloses()
        {
            // Stands.Panel listens on a loopback port; the tuple's first item is the panel model,
            // which this test does not use.
            var (_, port) = Stands.Panel();
            var transport = new Transport("127.0.0.1", port);
            Assert.True(await transport.OpenConnection());
            // The answer is length-prefixed: byte 2 holds the text length and the text starts at
            // byte 3, giving 1.0 here.
            var answer = await transport.SendATPacketAsync(new byte[] { 0xA8, 0x05, 0x00 });
            Assert.Equal("1.0", Encoding.ASCII.GetString(answer, 3, answer[2]));
            await transport.CloseConnection();
            // CloseConnection clears the static Client.
            Assert.Null(Transport.Client);
            // Opening a connection to Stands.FreePort() returns false instead of throwing.
            Assert.False(await new Transport("127.0.0.1", Stands.FreePort()).OpenConnection());
        }

        /// <summary>A peer that reads one request, waits, sends its reply and hangs up a little later.</summary>
        static (Transport, Task) Peer(byte[] reply, int delay = 0)
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint for
            // the Transport.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var serve = Task.Run(() =>
            {
                using (var c = listener.AcceptTcpClient())
                {
                    var s = c.GetStream();
                    // Takes one read of up to 16 bytes as the request, ignores its content, then
                    // waits delay milliseconds before replying.
                    s.Read(new byte[16], 0, 16);
                    Task.Delay(delay).Wait();
                    s.Write(reply, 0, reply.Length);
                    // Keeping the socket open for 300 ms after the reply leaves the client time to
                    // read before the using block closes it.
                    Task.Delay(300).Wait();
                }
                listener.Stop();
            });
            return (new Transport("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port), serve);
        }

        [Fact]
        public async Task DriveFrameAfterLeadingBytesIsCheckedAtItsOwnOffsets()
        {
            // a special message Error in a write packet, behind a stray byte, its checksum not summed
            var (transport, serve) = Peer(new byte[] { 0x00, 0xE9, 7, 0x14, 0xFF, 2, 1, 0x55 });
            Assert.True(await transport.OpenConnection());
            // Although up to 64 bytes are allowed, only the seven bytes starting at 0xE9 come
            // back; the leading byte is dropped.
            var frame = await transport.SendPacketAsync(new Packager(FVCtype.SELVIRO3).createRequestReadStart(), 64, FVCtype.SELVIRO3);
            Assert.Equal(new byte[] { 0xE9, 7, 0x14, 0xFF, 2, 1, 0x55 }, frame);
            Assert.Equal((SpecialMessage.Error, 1), new Parser3().CheckSpecialMessage(frame, AnswerType.WritePacket));
            await transport.CloseConnection();
            await serve;
        }

        [Fact]
        public async Task SettingsFrameThatComesAfterOneReadTimeoutIsStillTaken()
        {
            // The reply is held back for 700 ms, yet the transport still returns it, so one read
            // timeout does not end the wait.
            var (transport, serve) = Peer(new byte[] { 0xA8, 0x05, 3, (byte)'2', (byte)'.', (byte)'0' }, 700);
            Assert.True(await transport.OpenConnection());
            var answer = await transport.SendATPacketAsync(new byte[] { 0xA8, 0x05, 0x00 });
            Assert.Equal("2.0", Encoding.ASCII.GetString(answer, 3, answer[2]));
            await transport.CloseConnection();
            await serve;
        }

        [Fact]
        public async Task PanelSettingsAreReadAndWritten()
        {
            var (panel, port) = Stands.Panel();
            var transport = new Transport("127.0.0.1", port);
            Assert.True(await transport.OpenConnection());
            var settings = new LCPSettings(transport);
            // ReadAll fills the name, password, version, potentiometer and state from the panel.
            await settings.ReadAll();
            Assert.Equal(("PANEL-STANDIN", "12345678", "1.0", (ushort)35), (settings.NameAp, settings.Password, settings.Ver, settings.Potenciometer));
            Assert.Equal((FVCtype.SELVIRO3, InitState.Ok), (settings.State.SELVIROType, settings.State.InitState));
            // Changing the panel's state byte to 0x03 changes what ReadState reports: SELVIRO1
            // with an undefined init state.
            panel.StateByte = 0x03;
            var state = await settings.ReadState();
            Assert.Equal((FVCtype.SELVIRO1, InitState.Undefined), (state.SELVIROType, state.InitState));

            Assert.Equal(WriteResponse.OK, await settings.WriteNameAp("NEW-ACCESS-POINT"));
            // A name containing spaces is refused with BadName instead of an exception; a
            // 31-character name or password throws, as the last checks show.
            Assert.Equal(WriteResponse.BadName, await settings.WriteNameAp("BAD NAME HERE"));
            Assert.Equal(WriteResponse.OK, await settings.WritePassword("secret-pass"));
            Assert.Equal(WriteResponse.OK, await settings.WritePotenciometer(77));
            Assert.Equal(WriteResponse.OK, await settings.WriteSaveCommand());
            await settings.ReadAll();
            Assert.Equal(("NEW-ACCESS-POINT", "secret-pass", (ushort)77), (settings.NameAp, settings.Password, await settings.ReadPotenciometer()));
            // The panel counts one save, from WriteSaveCommand.
            Assert.Equal(1, panel.SavedCount);
            // An empty password is accepted and stored as empty.
            Assert.Equal(WriteResponse.OK, await settings.WritePassword(""));
            Assert.Equal("", panel.Password);
            await Assert.ThrowsAsync<Exception>(() => settings.WriteNameAp(new string('x', 31)));
            await Assert.ThrowsAsync<Exception>(() => settings.WritePassword(new string('x', 31)));
            await transport.CloseConnection();
        }

        /// <summary>
        /// One display line: a 6-byte header with the text length in byte 0 and a marker in byte 2,
        /// followed by the ASCII text. In these tests marker 2 makes IsValueChanging true, and 0xFF
        /// is used for a line holding only a number.
        /// </summary>
        static byte[] Line(string text, byte marker = 0) =>
            new byte[] { (byte)text.Length, 0, marker, 0, 0, 0 }.Concat(Encoding.ASCII.GetBytes(text)).ToArray();

        /// <summary>
        /// An indicator frame: 0xE9, a zero byte, type 0x11, the state byte, the menu byte and a
        /// zero, then both lines and a trailing zero.
        /// </summary>
        static byte[] Indicator(byte state, byte menu, byte[] line1, byte[] line2) =>
            new byte[] { 0xE9, 0, 0x11, state, menu, 0 }.Concat(line1).Concat(line2).Concat(new byte[] { 0 }).ToArray();

        [Fact]
        public void Parser3ReadsStatusGeneralAndMessagePackets()
        {
            var parser = new Parser3();
            var status = parser.ParseStandartPacket(Indicator(0x04, 0x46, Line("50.0 Hz"), Line("35")));
            Assert.Equal((State.Run, Menu.Status, Setup.Setup1, true), (status.State, status.Menu, status.ActiveSetup, status.Reverse));
            Assert.Equal(("50.0", ElneVik.ValueType.Hz, true, 35.0), (status.Value, status.ValueType, status.IsHavePotencioInfo, status.Potenciometr));

            var general = parser.ParseStandartPacket(Indicator(0x12, 0x30, Line("1-20 Motor"), Line("7.50 kW", 2)));
            Assert.Equal((State.Stop, AlarmState.Alarm, Menu.General, Setup.Setup2), (general.State, general.AlarmState, general.Menu, general.ActiveSetup));
            Assert.Equal(("1-20", "7.50", true), (general.ValueNumber, general.Value, general.IsValueChanging));
            // A line with marker 0xFF followed by an empty second line gives the number with a
            // null value.
            var numberOnly = parser.ParseStandartPacket(Indicator(0x02, 0x50, Line("3-41", 0xFF), Line("")));
            Assert.Equal(("3-41", null), (numberOnly.ValueNumber, numberOnly.Value));

            // A negative value keeps its minus sign, both after a parameter number and as a status
            // value.
            var negative = parser.ParseStandartPacket(Indicator(0x02, 0x50, Line("3-15 Offset"), Line("-7 Hz")));
            Assert.Equal(("3-15", "-7"), (negative.ValueNumber, negative.Value));
            var below = parser.ParseStandartPacket(Indicator(0x04, 0x44, Line("-5.0 Hz"), Line("")));
            Assert.Equal(("-5.0", ElneVik.ValueType.Hz), (below.Value, below.ValueType));

            // A seven-byte frame of type 0x11 is a message: ParseStandartPacket reports
            // State.Message, and CheckSpecialMessage returns Alarm with the code from byte 5,
            // which is 12.
            var message = new byte[] { 0xE9, 7, 0x11, 0, 3, 12, 0 };
            Assert.Equal(State.Message, parser.ParseStandartPacket(message).State);
            Assert.Equal((SpecialMessage.Alarm, 12), parser.CheckSpecialMessage(message, parser.getAnswerType(message)));
            Assert.Equal((SpecialMessage.None, 0), parser.CheckSpecialMessage(Indicator(0x04, 0x46, Line("1"), Line("")), AnswerType.State));
            // Menu byte 0x40 makes parsing throw an Exception, and getAnswerType throws on a frame
            // of type 0x30. A six-byte 0x12 frame is WriteReady.
            Assert.Throws<Exception>(() => parser.ParseStandartPacket(Indicator(0x04, 0x40, Line("1"), Line(""))));
            Assert.Equal(AnswerType.WriteReady, parser.getAnswerType(new byte[] { 0xE9, 6, 0x12, 3, 2, 0 }));
            Assert.Throws<Exception>(() => parser.getAnswerType(new byte[] { 0xE9, 5, 0x30, 0, 0 }));
        }

        [Fact]
        public void WalkerChoosesKeysAndCountsSteps()
        {
            var walker = new Walker();
            // Walk returns the next key to press and whether the target has been reached. The
            // two-argument form compares menus only: a different menu gives Menu, the same menu
            // means done.
            Assert.Equal(Tuple.Create(Command.Menu, false), walker.Walk(Menu.General, Menu.Status));
            Assert.Equal(Tuple.Create(Command.None, true), walker.Walk(Menu.Status, Menu.Status));
            // The long form takes the current menu, number, editing flag and two values, then the
            // target menu and number. As the asserts show, a wrong menu gives Menu, and a wrong
            // number gives Up or Down, or Back while editing.
            Assert.Equal(Tuple.Create(Command.Menu, false), walker.Walk(Menu.Quick, "1-20", false, "1", "1", Menu.General, "1-20"));
            Assert.Equal(Tuple.Create(Command.Up, false), walker.Walk(Menu.General, "1-20", false, "1", "1", Menu.General, "3-41"));
            Assert.Equal(Tuple.Create(Command.Down, false), walker.Walk(Menu.General, "1-20", false, "1", "1", Menu.General, "1-22"));
            Assert.Equal(Tuple.Create(Command.Back, false), walker.Walk(Menu.General, "1-20", true, "1", "1", Menu.General, "1-22"));
            // A number containing an underscore gets Enter even though it differs from the target.
            Assert.Equal(Tuple.Create(Command.Enter, false), walker.Walk(Menu.General, "1-2_", false, "1", "1", Menu.General, "1-22"));
            // With the right number: unequal values give Enter when not editing and Up when
            // editing; equal values give Enter when editing and done when not.
            Assert.Equal(Tuple.Create(Command.Enter, false), walker.Walk(Menu.General, "1-20", false, "1", "2", Menu.General, "1-20"));
            Assert.Equal(Tuple.Create(Command.Up, false), walker.Walk(Menu.General, "1-20", true, "1", "2", Menu.General, "1-20"));
            Assert.Equal(Tuple.Create(Command.Enter, false), walker.Walk(Menu.General, "1-20", true, "2", "2", Menu.General, "1-20"));
            Assert.Equal(Tuple.Create(Command.None, true), walker.Walk(Menu.General, "1-20", false, "2", "2", Menu.General, "1-20"));
            Assert.Equal(2 + 2 + 21, walker.CalculateSteps(Menu.Status, "1-20", Menu.General, "3-41"));
            // CalculateSteps accepts a null current number.
            Assert.Equal(2 + 3 + 5, walker.CalculateSteps(Menu.General, null, Menu.Status, "3-5"));
        }

        [Fact]
        public void ConfigConverterMatchesFastMenuToConfig()
        {
            var config = XDocument.Load(Stands.Data("config.xml"));
            var fast = XDocument.Load(Stands.Data("fast.xml"));
            // Rows follow the fast menu's order, with each number padded by a space on both sides,
            // and take their values from config, for example 380 for 1-22.
            var rows = ConfigConverter.CreateFilledFastParams(NavType.FastMenu1, fast, config);
            Assert.Equal(new[] { " 1-22 ", " 1-20 " }, rows.Select(r => r.Number));
            Assert.Equal("380", XmlConfig.GetParamValue(rows[0].element));
            var styled = ConfigConverter.CreateFilledFastParams_for(NavType.FastMenu1, fast, config);
            Assert.Equal((Colors.Cell_Font_Changes, Colors.Cell_Font_Default), (styled[0].CellFontColor, styled[1].CellFontColor));
            // An empty fast document gives no styled rows.
            Assert.Empty(ConfigConverter.CreateFilledFastParams_for(NavType.FastMenu1, new XDocument(), config));
            var element = ConfigConverter.GetXmlParamsFromFastConfig(NavType.FastMenu2, fast, config).Single();
            Assert.Equal("Уставка 2", XmlConfig.GetName(element));
            // Adding an item 9-99, which config does not contain, makes GetXmlParamsFromFastConfig
            // throw an Exception and CreateFilledFastParams throw an InvalidOperationException.
            fast.Root.Elements().First().Add(new XElement("item", new XAttribute("number", "9-99"), new XAttribute("name", "?")));
            Assert.Throws<Exception>(() => ConfigConverter.GetXmlParamsFromFastConfig(NavType.FastMenu1, fast, config));
            Assert.Throws<InvalidOperationException>(() => ConfigConverter.CreateFilledFastParams(NavType.FastMenu1, fast, config));
        }

        [Fact]
        public void XmlConfigTurnsBytesOfBothSetsIntoValuesAndBack()
        {
            var doc = XDocument.Load(Stands.Data("config.xml"));
            var power = XmlConfig.GetParam("1-20", doc);
            var both = new byte[] { 0xEE, 0x02, 0x4C, 0x04 };   // 750 and 1100
            // GetArrayBySetup picks each set's two bytes, little-endian, and the item's scale
            // turns 750 into 7.50 and 1100 into 11.00.
            Assert.Equal("7.50", XmlConfig.ByteArrayConvertToSingleData(power, XmlConfig.GetArrayBySetup(Setup.Setup1, both, power)));
            Assert.Equal("11.00", XmlConfig.ByteArrayConvertToSingleData(power, XmlConfig.GetArrayBySetup(Setup.Setup2, both, power)));
            // FillArrayBySetup replaces only set 2's bytes: 1250 is 0x04E2, and set 1's 0xEE 0x02
            // stays.
            var set2 = XmlConfig.SingleDataConvertToByteArray(power, "12.5");
            Assert.Equal(new byte[] { 0xEE, 0x02, 0xE2, 0x04 }, XmlConfig.FillArrayBySetup(Setup.Setup2, set2, both));

            var array = XmlConfig.GetParams("22-01", doc);
            // Three uint16 values per set; set 2 is the second half, giving 20, 21 and 22.
            var arrayBytes = new byte[] { 10, 0, 11, 0, 12, 0, 20, 0, 21, 0, 22, 0 };
            Assert.Equal(new[] { "20", "21", "22" }, XmlConfig.ByteArrayConvertToMultipleData(array[0], XmlConfig.GetArrayBySetup(Setup.Setup2, arrayBytes, array[0])));
            // A five-byte array is rejected with an Exception.
            Assert.Throws<Exception>(() => XmlConfig.GetArrayBySetup(Setup.Setup1, new byte[5], array[0]));
            // -20 as int16 is 0xFFEC, stored low byte first.
            Assert.Equal(new byte[] { 0xEC, 0xFF }, XmlConfig.SingleDataConvertToByteArray(XmlConfig.GetParam("3-15", doc), "-20"));

            // AddGroup names group 5, and AddHideGroup for another number in group 5 returns the
            // same element.
            var group = XmlConfig.AddGroup("5-01", doc);
            Assert.Equal("Группа 5.", group.Attribute("name").Value);
            Assert.Same(group, XmlConfig.AddHideGroup("5-02", doc));
            // A parameter added to the group can be written and read back, while WriteData returns
            // false for a number not in config.
            var added = XmlConfig.AddParam("5-01", group, doc);
            Assert.True(XmlConfig.IsExistParam("5-01", doc) && XmlConfig.WriteData("5-01", doc, "3"));
            Assert.Equal("3", XmlConfig.GetAnyValue(added));
            Assert.Equal("1", XmlConfig.GetAnyValue(XmlConfig.GetParam("0-10", doc)));
            Assert.False(XmlConfig.WriteData("9-99", doc, "1"));
            // An item added by AddHideParam is reported as hidden by IsHide.
            Assert.True(XmlConfig.IsHide(XmlConfig.AddHideParam("5-02", group, doc)));

            var models = new[] { new ParamModel { number = "1-20" }, new ParamModel { number = "9-99" } };
            // RemoveAllNonExist replaces the array through ref, keeping only the models that
            // config contains.
            XmlConfig.RemoveAllNonExist(ref models, doc);
            Assert.Equal("1-20", models.Single().number);

            // A dash between two numbers splits min from max even when both are negative, and a
            // comma inside a number acts as the decimal point. A comma list is a Select range
            // whose first two entries become min and max.
            var negative = XmlConfig.GetParamRange("-100--1");
            Assert.Equal((-100.0, -1.0), (negative.Min, negative.Max));
            var signed = XmlConfig.GetParamRange("-50,8-50,7");
            Assert.Equal((-50.8, 50.7), (signed.Min, signed.Max));
            var select = XmlConfig.GetParamRange("1,2,3");
            Assert.Equal((1.0, 2.0, RangeType.Select), (select.Min, select.Max, select.Type));
            Assert.Equal((0.0, 100.0), (XmlConfig.GetParamRange("0-100").Min, XmlConfig.GetParamRange("0-100").Max));
        }

        /// <summary>
        /// Builds a detached item numbered 9-01 of the given type, with mul added when given. For a
        /// count above 1 it makes that many siblings with regidx 0, 1, and so on, and returns the
        /// first one, which keeps its parent and siblings.
        /// </summary>
        static XElement Param(string type, int count = 1, string mul = null) =>
            new XElement("item", Enumerable.Range(0, count).Select(i => new XElement("item", new XAttribute("number", "9-01"),
                new XAttribute("type", type), count > 1 ? new XAttribute("regidx", i) : null, mul == null ? null : new XAttribute("mul", mul)))).Elements().First();

        [Fact]
        public void XmlConfigKeepsSignsScalesGroupsAndLargeArrays()
        {
            // int8 reads are signed: 0xFB gives -5, and the same holds for each element of an
            // array.
            Assert.Equal("-5", XmlConfig.ByteArrayConvertToSingleData(Param("int8"), new byte[] { 0xFB }));
            Assert.Equal(new[] { "-1", "5" }, XmlConfig.ByteArrayConvertToMultipleData(Param("int8", 2), new byte[] { 0xFF, 0x05 }));
            // A mul of 0.01 scales 4.35 to 435, which is 0x01B3 stored low byte first.
            Assert.Equal(new byte[] { 0xB3, 0x01 }, XmlConfig.SingleDataConvertToByteArray(Param("uint16", 1, "0.01"), "4.35"));

            var array = Param("uint16", 150);
            var bytes = Enumerable.Range(0, 150).SelectMany(i => BitConverter.GetBytes((ushort)i))
                .Concat(Enumerable.Range(1000, 150).SelectMany(i => BitConverter.GetBytes((ushort)i))).ToArray();
            // Each set holds 150 elements, and set 2's are 1000 to 1149. Decoding runs on a pool
            // thread with a five-second limit, so a hang fails the test instead of stalling it.
            var values = Task.Run(() => XmlConfig.ByteArrayConvertToMultipleData(array, XmlConfig.GetArrayBySetup(Setup.Setup2, bytes, array)));
            Assert.True(values.Wait(5000));
            Assert.Equal(Enumerable.Range(1000, 150).Select(i => i.ToString()), values.Result);

            // A single number is a Select range whose min and max are equal.
            var single = XmlConfig.GetParamRange("5");
            Assert.Equal((5.0, 5.0, RangeType.Select), (single.Min, single.Max, single.Type));

            var doc = new XDocument(new XElement("root", new XElement("item", new XAttribute("name", "Группа 10."))));
            // AddGroup for 1-05 creates group 1 instead of matching the existing group 10, and
            // GetGroup for 10-01 still finds group 10.
            Assert.Equal("Группа 1.", XmlConfig.AddGroup("1-05", doc).Attribute("name").Value);
            Assert.Equal("Группа 10.", XmlConfig.GetGroup("10-01", doc).Attribute("name").Value);
        }

        [Fact]
        public void ProgressAndServiceLocator()
        {
            // The asserts show 1 of 3 giving 33, a total of 0 giving 100, and -1 done giving 0.
            Assert.Equal(33, new EventReadWrite(ProgressType.Read, 3, 1).getProgress());
            Assert.Equal(100, new EventReadWrite(ProgressType.Write, 0, 5).getProgress());
            Assert.Equal(0, new EventReadWrite(ProgressType.Write, 4, -1).getProgress());
            // A logger is registered by default. Registering a type a second time throws
            // ArgumentException, and asking for an unregistered type throws an Exception with the
            // asserted message.
            Assert.IsType<ElneVik.Service.ConsoleLogger>(ServiceLocator.GetService<ElneVik.Service.ILogger>());
            ServiceLocator.Add(typeof(Marker), new Marker());
            Assert.NotNull(ServiceLocator.GetService<Marker>());
            Assert.Throws<ArgumentException>(() => ServiceLocator.Add(typeof(Marker), new Marker()));
            Assert.Equal("The requested service is not registered", Assert.Throws<Exception>(() => ServiceLocator.GetService<ElneVikTests>()).Message);
        }

        /// <summary>
        /// Serves only as a service key for the locator checks.
        /// </summary>
        class Marker { }
    }
}
