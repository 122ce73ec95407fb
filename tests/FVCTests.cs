/*
 * Tests the FVC client against a Panel server on a loopback port. Each test gets a connected,
 * initialised client from Started. It then checks the client's fields and the panel's stored
 * values after commands, parameter reads and writes, or menu changes, and usually asserts that no
 * OnError event was raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ElneVik;
using ElneVik.Common;
using ElneVik.Events;
using ElneVik.Models;
using Xunit;

namespace Tests
{
    public class FVCTests
    {
        /// <summary>
        /// Errors are subscribed before Connect, so failures during connection or Init are captured
        /// too. The same config document serves as both setups, and the test fails here unless
        /// Connect and Init both return true.
        /// </summary>
        static async Task<(FVC, Panel.Panel, List<EventError>)> Started()
        {
            var (panel, port) = Stands.Panel();
            var config = XDocument.Load(Stands.Data("config.xml"));
            var fvc = new FVC { Setup1 = config, Setup2 = config };
            var errors = new List<EventError>();
            fvc.OnError += (s, e) => errors.Add(e);
            Assert.True(await fvc.Connect("127.0.0.1", port));
            Assert.True(await fvc.Init());
            return (fvc, panel, errors);
        }

        static string Value(XDocument doc, string number) => XmlConfig.GetParamValue(XmlConfig.GetParam(number, doc));

        [Fact]
        public async Task ConnectAndInitWithTypeFromPanel()
        {
            var (fvc, _, errors) = await Started();
            Assert.Equal((FVCtype.SELVIRO3, 35.0, true, true), (fvc.type, fvc.potenciometer, fvc.isConnect, fvc.isInit));
            Assert.Equal((Menu.Status, "0.0", ElneVik.ValueType.Hz), (fvc.menu, fvc.value, fvc.valueType));
            Assert.Empty(errors);
            await fvc.Disconnect();

            var refused = new FVC();
            var refusedErrors = new List<EventError>();
            refused.OnError += (s, e) => refusedErrors.Add(e);
            // FreePort has already stopped its listener, so nothing accepts the connection:
            // Connect returns false and raises exactly one Transmittion-level error.
            Assert.False(await refused.Connect("127.0.0.1", Stands.FreePort()));
            Assert.Equal(ErrorLevel.Transmittion, refusedErrors.Single().Level);

            var (starting, port) = Stands.Panel();
            // With the state byte set to 0x05 the connection still succeeds, but Init fails with
            // exactly one Kernel-level error.
            starting.StateByte = 0x05;
            var early = new FVC();
            var earlyErrors = new List<EventError>();
            early.OnError += (s, e) => earlyErrors.Add(e);
            Assert.True(await early.Connect("127.0.0.1", port, false));
            Assert.False(await early.Init());
            Assert.Equal(ErrorLevel.Kernel, earlyErrors.Single().Level);
            await early.Disconnect();
        }

        [Fact]
        public async Task UpdateLoopFollowsCommandsUntilStopped()
        {
            var (fvc, panel, errors) = await Started();
            int updates = 0;
            fvc.OnUpdate += (s, e) => updates++;
            // The update loop already runs after Started, so the Run command and the new
            // potenciometer value appear in the fields within 600 ms.
            fvc.potenciometer = 60;
            fvc.SendCommand(Command.Run);
            await Task.Delay(600);
            Assert.Equal((State.Run, "30.0", FVCprocess.Update), (fvc.state, fvc.value, fvc.process));
            fvc.SendCommand(Command.Menu);
            await Task.Delay(600);
            Assert.Equal(Menu.Quick, fvc.menu);
            await fvc.StopUpdate();
            Assert.Equal(FVCprocess.None, fvc.process);
            // The count is taken right after StopUpdate returns. It must exceed 2, showing the
            // loop ran, and must not grow over the next 400 ms, showing it stopped.
            int stopped = updates;
            await Task.Delay(400);
            Assert.True(stopped > 2 && updates == stopped);
            Assert.Empty(errors);
            await fvc.Disconnect();
        }

        [Fact]
        public async Task ReadParamsFillsBothSets()
        {
            var (fvc, _, errors) = await Started();
            var progress = new List<int>();
            // ReadParams returns one document per set, and progress records 33, 66 and 100 in
            // order.
            var sets = await fvc.ReadParams(CancellationToken.None, new Stands.ListProgress(progress));
            Assert.Equal(("7.50", "11.00"), (Value(sets[0], "1-20"), Value(sets[1], "1-20")));
            Assert.Equal(("-20", "10"), (Value(sets[0], "3-15"), Value(sets[1], "3-15")));
            Assert.Equal(("1", "1"), (Value(sets[0], "0-10"), Value(sets[1], "0-10")));
            Assert.Equal(new[] { "20", "21", "22" }, XmlConfig.GetParams("22-01", sets[1]).Select(XmlConfig.GetParamValue));
            // Setup1 keeps an empty 1-20, so the read values land in new documents rather than in
            // the setup.
            Assert.Equal("", Value(fvc.Setup1, "1-20"));
            Assert.Equal(new[] { 33, 66, 100 }, progress);
            Assert.Empty(errors);
            await fvc.Disconnect();
        }

        [Fact]
        public async Task WriteParamsReachesDriveAndRefusalRaisesError()
        {
            var (fvc, panel, errors) = await Started();
            var sets = await fvc.ReadParams(CancellationToken.None, null);
            XmlConfig.WriteData("1-22", sets[1], "415");
            XmlConfig.WriteData(XmlConfig.GetParams("22-01", sets[0])[2], "42");
            await fvc.WriteParams(CancellationToken.None, null, sets[0], sets[1]);
            Assert.Empty(errors);
            var back = await fvc.ReadParams(CancellationToken.None, null);
            Assert.Equal(("400", "415"), (Value(back[0], "1-22"), Value(back[1], "1-22")));
            // The first-set 1-22 keeps 400, and the panel's third 22-01 entry now holds 42.
            Assert.Equal(new long[] { 10, 11, 42 }, panel["22-01"].Sets[0]);

            // The panel refuses 5: WriteParams raises one error whose message contains "Error",
            // and the panel still holds 400.
            XmlConfig.WriteData("1-22", back[0], "5");
            await fvc.WriteParams(CancellationToken.None, null, back[0], back[1]);
            Assert.Contains("Error", errors.Single().Message);
            Assert.Equal(400, panel["1-22"].Sets[0][0]);
            await fvc.Disconnect();
        }

        [Fact]
        public async Task GoToStatusMenuAndDisconnect()
        {
            var (fvc, panel, errors) = await Started();
            // With the update loop stopped and the panel on menu 2, GoToStatusMenu must return
            // both the client and the panel to the status menu.
            await fvc.StopUpdate();
            panel.Menu = 2;
            await fvc.GoToStatusMenu(CancellationToken.None);
            Assert.Equal((Menu.Status, 0), (fvc.menu, panel.Menu));
            bool disconnected = false;
            fvc.OnDisconnect += (s, e) => disconnected = true;
            await fvc.Disconnect();
            Assert.True(disconnected);
            Assert.False(fvc.isConnect);
            Assert.Empty(errors);
        }
    }
}
