/*
 * Runs a frequency converter through its panel over a Transport. Connect opens the link and
 * LCPSettings. Init fixes the converter type, builds a matching parser and packager, checks one
 * state exchange, and starts the Update loop, which polls state and then waits 100 ms. That loop
 * and every job wrapped in Run take the single-slot _gate, so only one exchange is on the link at
 * a time. Commands wait in _command for the next poll. Failures surface through OnError, except
 * cancellation of a Run job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ElneVik.Common;
using ElneVik.Events;
using ElneVik.Models;
using ElneVik.Packet;

namespace ElneVik
{
    /// <summary>
    /// Работа с преобразователем через панель: подключение, инициализация, обновление индикатора,
    /// чтение и запись наборов параметров. Задачи выполняются по одной.
    /// </summary>
    public class FVC : IFVC
    {
        private const int BufferSize = 256;
        /// <summary>
        /// Held for each poll exchange and for the whole of each Run job, so requests and answers
        /// of different tasks never interleave on the link.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private readonly IWalker _walker = new Walker();
        private IParser _parser;
        private IPackager _packager;
        /// <summary>
        /// Replaced whole on every successful state exchange. The display properties read from it,
        /// and the initial empty instance gives them a value before Init.
        /// </summary>
        private Display _display = new Display();
        /// <summary>
        /// Kept as int because Interlocked.Exchange has no enum overload. A second SendCommand
        /// before the next poll replaces the first, and the poll swaps in None, so each command
        /// goes out once.
        /// </summary>
        private int _command = (int)Command.None;
        private CancellationTokenSource _updateCancel;
        private Task _updateTask;

        public FVCtype type { get; private set; }
        public string ip { get; private set; }
        public int port { get; private set; }
        public bool isInit { get; private set; }
        public bool isConnect { get; private set; }
        public FVCprocess process { get; private set; }
        public XDocument Setup1 { get; set; }
        public XDocument Setup2 { get; set; }
        public Transport Transport { get; set; }
        public LCPSettings LCPSettings { get; set; }
        public Setup activeSetup => _display.ActiveSetup;
        public string value => _display.Value;
        public ValueType valueType => _display.ValueType;
        public string valueNumber => _display.ValueNumber;
        public double mux => _display.Mux;
        public bool isValueChanging => _display.IsValueChanging;
        public Menu menu => _display.Menu;
        public int errorCode => _display.ErrorCode;
        public SpecialMessage message => _display.Message;
        public double potenciometer { get; set; }
        public bool reverse => _display.Reverse;
        public State state => _display.State;
        public AlarmState alarmState => _display.AlarmState;

        public event EventHandler OnConnect;
        public event EventHandler OnInit;
        public event EventHandler OnDisconnect;
        public event EventHandler OnUpdate;
        public event EventHandler<EventError> OnError;

        /// <summary>
        /// On failure the error is reported at Transmittion level. The result and OnConnect follow
        /// isConnect after the attempt, and with readPotenciometer false the previous potenciometer
        /// value is kept.
        /// </summary>
        public async Task<bool> Connect(string ip, int port, bool readPotenciometer = true)
        {
            this.ip = ip;
            this.port = port;
            process = FVCprocess.Connect;
            try
            {
                Transport = new Transport(ip, port);
                if (!await Transport.OpenConnection())
                    throw new Exception($"Не удалось подключиться к {ip}:{port}");
                LCPSettings = new LCPSettings(Transport);
                if (readPotenciometer)
                    potenciometer = await LCPSettings.ReadPotenciometer();
                isConnect = true;
            }
            catch (Exception e)
            {
                Error(e.Message, ErrorLevel.Transmittion);
            }
            process = FVCprocess.None;
            if (isConnect) OnConnect?.Invoke(this, EventArgs.Empty);
            return isConnect;
        }

        public async Task<bool> Init(FVCtype type = FVCtype.Undefined)
        {
            process = FVCprocess.Init;
            try
            {
                if (!isConnect)
                    throw new Exception("Нет подключения к преобразователю");
                // Without an explicit type, the panel must report a finished start and a known
                // converter type. A given type is used without asking the panel.
                if (type == FVCtype.Undefined)
                {
                    var lcpState = await LCPSettings.ReadState();
                    if (lcpState.InitState != InitState.Ok)
                        throw new Exception("Панель ещё не запустилась");
                    if (lcpState.SELVIROType == FVCtype.Undefined)
                        throw new Exception("Не определён тип преобразователя");
                    type = lcpState.SELVIROType;
                }
                this.type = type;
                _parser = new Parser3 { FVCtype = type };
                _packager = new Packager(type);
                // One state exchange checks that the parser and packager fit the device before
                // isInit is set. The loop is not running yet, so the gate is not taken.
                await UpdateDisplay(Command.None, CancellationToken.None);
                isInit = true;
            }
            catch (Exception e)
            {
                Error("Ошибка инициализации: " + e.Message, ErrorLevel.Kernel);
                process = FVCprocess.None;
                return false;
            }
            OnInit?.Invoke(this, EventArgs.Empty);
            _updateCancel = new CancellationTokenSource();
            // Not awaited: the loop runs until StopUpdate. Because Update sets process before its
            // first await, process already reads Update when Init returns.
            _updateTask = Update(_updateCancel.Token);
            return true;
        }

        /// <summary>
        /// Запросы состояния с ожидающей командой и потенциометром, пока не остановлено
        /// </summary>
        private async Task Update(CancellationToken token)
        {
            process = FVCprocess.Update;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The token lets StopUpdate end a wait for a Run job holding the gate.
                    // Cancellation from here or from the delay is swallowed, and the loop
                    // condition then ends the loop.
                    await _gate.WaitAsync(token);
                    try
                    {
                        // the exchange is not cut short, so no late answer is left on the link
                        await UpdateDisplay((Command)Interlocked.Exchange(ref _command, (int)Command.None), CancellationToken.None);
                    }
                    finally
                    {
                        _gate.Release();
                    }
                    // Raised only after a successful exchange, and after the gate is released.
                    OnUpdate?.Invoke(this, EventArgs.Empty);
                    await Task.Delay(100, token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception e)
                {
                    // After an error the loop skips the 100 ms delay, and the command swapped out
                    // for that exchange is not sent again.
                    Error("UPDATE: " + e.Message, ErrorLevel.Transmittion);
                }
            }
            process = FVCprocess.None;
        }

        /// <summary>
        /// _display is assigned last, so a failed or non-State exchange leaves the previous display
        /// in place.
        /// </summary>
        private async Task UpdateDisplay(Command command, CancellationToken token)
        {
            var response = await Transport.SendPacketAsync(_packager.createRequest(command, potenciometer), BufferSize, type, token);
            if (_parser.getAnswerType(response) != AnswerType.State)
                throw new Exception("Ожидался пакет состояния");
            var display = _parser.ParseStandartPacket(response);
            var (message, code) = _parser.CheckSpecialMessage(response, AnswerType.State);
            display.Message = message;
            // Without a special message the parsed error code is kept; with one, the message code
            // replaces it.
            if (message != SpecialMessage.None) display.ErrorCode = code;
            _display = display;
        }

        /// <summary>
        /// Awaiting the loop does not throw, because Update catches every exception it meets.
        /// </summary>
        public async Task StopUpdate()
        {
            _updateCancel?.Cancel();
            if (_updateTask != null) await _updateTask;
            _updateTask = null;
        }

        public async Task Disconnect()
        {
            await StopUpdate();
            if (Transport != null) await Transport.CloseConnection();
            isConnect = false;
            isInit = false;
            OnDisconnect?.Invoke(this, EventArgs.Empty);
        }

        public void SendCommand(Command command)
        {
            Interlocked.Exchange(ref _command, (int)command);
        }

        /// <summary>
        /// Reads every packet and writes the set 1 and set 2 values into the results of
        /// Setup1.Clone() and Setup2.Clone(), so both must be set first. On failure Run reports the
        /// error and the result is null.
        /// </summary>
        public async Task<List<XDocument>> ReadParams(CancellationToken cancellationToken, IProgress<int> progress)
        {
            return await Run(FVCprocess.Read, async () =>
            {
                var packets = await ReadPackets(cancellationToken, progress);
                var models = _parser.ReadPackets_ToParamModels(packets).ToArray();
                var setup1 = Setup1.Clone();
                var setup2 = Setup2.Clone();
                _parser.ParamModels_ToXML(models, ref setup1, Setup.Setup1);
                _parser.ParamModels_ToXML(models, ref setup2, Setup.Setup2);
                return new List<XDocument> { setup1, setup2 };
            });
        }

        /// <summary>
        /// The packets are read first to get the device's current parameter layout and bytes. Each
        /// packet is then sent once per set, with that set's values overlaid. Errors show only
        /// through OnError, because Run's false result is discarded.
        /// </summary>
        public async Task WriteParams(CancellationToken cancellationToken, IProgress<int> progress, XDocument setup1, XDocument setup2)
        {
            await Run(FVCprocess.Write, async () =>
            {
                var packets = await ReadPackets(cancellationToken, null);
                int done = 0;
                foreach (var (setup, doc) in new[] { (Setup.Setup1, setup1), (Setup.Setup2, setup2) })
                {
                    var start = setup == Setup.Setup1 ? _packager.createRequestWriteStart1() : _packager.createRequestWriteStart2();
                    // The device must answer the write start with WriteReady before any packet of
                    // this set is sent.
                    var ready = await Send(start, cancellationToken);
                    if (_parser.getAnswerType(ready) != AnswerType.WriteReady)
                        throw new Exception("Преобразователь не готов к записи");
                    foreach (var packet in packets)
                    {
                        var models = _parser.ReadPackets_ToParamModels(new List<byte[]> { packet }).ToArray();
                        _packager.fillWriteParamsModels(ref models, doc, setup);
                        var response = await Send(_packager.PackParamModels_ToWritePacket(models, (byte)_parser.getPacketNumber(packet)), cancellationToken);
                        var (message, code) = _parser.CheckSpecialMessage(response, _parser.getAnswerType(response));
                        if (message != SpecialMessage.None)
                            throw new Exception($"Преобразователь не принял запись: {message} {code}");
                        // The reply echoes the stored parameters. Only this set's bytes are
                        // compared, and a parameter missing from the reply counts as a failed
                        // write.
                        var stored = _parser.WritePacket_toParamModel(response);
                        foreach (var model in models)
                        {
                            var element = XmlConfig.GetParams(model.number, doc)[0];
                            var answer = stored.FirstOrDefault(x => x.number == model.number);
                            if (answer == null || !XmlConfig.GetArrayBySetup(setup, answer.byteArray, element)
                                    .SequenceEqual(XmlConfig.GetArrayBySetup(setup, model.byteArray, element)))
                                throw new Exception($"Параметр {model.number} записан с ошибкой");
                        }
                        // The total covers two passes: with 5 packets the total is 10, and the
                        // last packet of set 1 reports 5 of 10.
                        progress?.Report((int)new EventReadWrite(ProgressType.Write, packets.Count * 2, ++done).getProgress());
                    }
                }
                return true;
            });
        }

        /// <summary>
        /// Запрос начала чтения, затем пакеты 1..количество
        /// </summary>
        private async Task<List<byte[]>> ReadPackets(CancellationToken cancellationToken, IProgress<int> progress)
        {
            // Its reply must be ReadReady, and its packet-number byte holds the count of packets
            // to fetch.
            var ready = await Send(_packager.createRequestReadStart(), cancellationToken);
            if (_parser.getAnswerType(ready) != AnswerType.ReadReady)
                throw new Exception("Преобразователь не готов к чтению");
            int count = _parser.getPacketNumber(ready);
            var packets = new List<byte[]>();
            for (int n = 1; n <= count; n++)
            {
                var packet = await Send(_packager.createRequestRead(n), cancellationToken);
                var answerType = _parser.getAnswerType(packet);
                var (message, code) = _parser.CheckSpecialMessage(packet, answerType);
                // Each reply must be a read packet with no special message and the number asked
                // for, or the whole read fails. A count of 0 gives an empty list.
                if (answerType != AnswerType.ReadPacket || message != SpecialMessage.None || _parser.getPacketNumber(packet) != n)
                    throw new Exception($"Ошибка чтения пакета {n}: {message} {code}");
                packets.Add(packet);
                progress?.Report((int)new EventReadWrite(ProgressType.Read, count, n).getProgress());
            }
            return packets;
        }

        private Task<byte[]> Send(byte[] request, CancellationToken cancellationToken)
        {
            // Checked here as well, so a cancellation between packets stops before the next
            // request is sent.
            cancellationToken.ThrowIfCancellationRequested();
            return Transport.SendPacketAsync(request, BufferSize, type, cancellationToken);
        }

        public async Task GoToStatusMenu(CancellationToken cancellationToken)
        {
            await Run(FVCprocess.Update, async () =>
            {
                var command = Command.None;
                // The first exchange sends no command, only to learn the current menu. The walker
                // then picks each next command from the menu shown, until it reports the end or
                // cancellation stops it.
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await UpdateDisplay(command, cancellationToken);
                    bool endWalk;
                    (command, endWalk) = _walker.Walk(menu, Menu.Status);
                    if (endWalk) return true;
                }
            });
        }

        /// <summary>
        /// Одна задача за раз: ошибка сообщается через OnError, отмена передаётся вызывающему
        /// </summary>
        private async Task<T> Run<T>(FVCprocess work, Func<Task<T>> action)
        {
            // Waits without a token, so a job starts only once any poll exchange in progress has
            // finished.
            await _gate.WaitAsync();
            var previous = process;
            process = work;
            try
            {
                return await action();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Other failures become an OnError event (Walking level for the menu walk) and
                // default(T): null for ReadParams, false for the other jobs.
                Error(e.Message, work == FVCprocess.Update ? ErrorLevel.Walking : ErrorLevel.Transmittion);
                return default(T);
            }
            finally
            {
                process = previous;
                _gate.Release();
            }
        }

        private void Error(string message, ErrorLevel level)
        {
            OnError?.Invoke(this, new EventError(message, level));
        }
    }
}
