/*
 * Reads and writes device parameters, which are described by XML item elements, over a serial link
 * using either the FC or the Modbus RTU protocol. Init builds the IFVCSerialCommunication
 * connection that every typed read and write method forwards to, and Uninit disconnects it.
 * ReadXmlData and WriteXmlData first select a parameter set through register 109. They then walk
 * the item list, resolving ref aliases, converting values by the type and mul attributes, retrying
 * each item and pausing between device calls, and collect failures into one error box. Every error
 * reaches the user through the replaceable static MessageBox.
 */
using OsmModbusController.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Configurator;
using System.Windows;
using FCprotocol;
using System.Threading;
using System.IO.Ports;
using System.Windows.Forms;
using Configurator.Communications;

namespace DataFeeder
{
    public class DataFeeder
    {
        /// <summary>
        /// Chooses which IFVCSerialCommunication implementation the protocol-aware Init overload
        /// constructs.
        /// </summary>
        public enum Protocol
        {
            FC,
            ModbusRTU
        }

        /// <summary>
        /// Every error dialog in this class goes through this static instance, so assigning another
        /// IMessageBox implementation redirects or silences the dialogs for all DataFeeder objects.
        /// </summary>
        public static IMessageBox MessageBox = new DefaultMessageBox();
        
        OsmModbusController.ModbusDriver _modbusDriver;
        int slaveAddress;
        IFVCSerialCommunication _comm;
        /// <summary>
        /// Milliseconds slept after the set-selection write and after each processed item, spacing
        /// requests to the device.
        /// </summary>
        int pauseTime;
        /// <summary>
        /// Number of attempts per item in ReadXmlData and WriteXmlData; with a value of 0 or less
        /// no item is touched and both methods still return true.
        /// </summary>
        int Retries = 1;
        /// <summary>
        /// Milliseconds slept between a failed attempt and the next one; there is no sleep after
        /// the last attempt.
        /// </summary>
        int WaitToRetry = 100;
        SerialPort port;
        FCdriver fc;

        public DataFeeder()
        {
            
        }

        /// <summary>
        /// Stores the timing settings and opens an FC-protocol connection. It returns false when
        /// the port name is empty or the connection constructor throws, showing an error box first
        /// unless bSilent is set.
        /// </summary>
        public bool Init(string portname, int baud, Parity parity, int databits, StopBits stopbits, int address, int timeout, int pauseTime, int retries, int pauseAfterRetry, bool bSilent = false)
        {
            this.pauseTime = pauseTime;
            Retries = retries;
            WaitToRetry = pauseAfterRetry;
            if (string.IsNullOrEmpty(portname))
            {
                if (!bSilent) MessageBox.Show("Порт не задан", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            try
            {
                _comm = new FCCommunication(portname, baud, parity, databits, stopbits, address);
                return true;
            }
            catch (Exception e)
            {
                if (!bSilent) MessageBox.Show(e.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return false;
        }

        /// <summary>
        /// Works like the other Init, but the protocol argument picks FCCommunication or
        /// ModbusRTUCommunication, and only the Modbus RTU connection receives the timeout.
        /// </summary>
        public bool Init(string portname, int baud, Parity parity, int databits, StopBits stopbits, int address, int timeout, int pauseTime, int retries, int pauseAfterRetry, Protocol protocol, bool bSilent = false)
        {
            this.pauseTime = pauseTime;
            Retries = retries;
            WaitToRetry = pauseAfterRetry;
            if (string.IsNullOrEmpty(portname))
            {
                if (!bSilent) MessageBox.Show("Порт не задан", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            try
            {
                switch(protocol)
                {
                    case Protocol.FC: _comm = new FCCommunication(portname, baud, parity, databits, stopbits, address); break;
                    case Protocol.ModbusRTU: _comm = new ModbusRTUCommunication(portname, baud, parity, databits, stopbits, address, timeout); break;
                }
                
                return true;
            }
            catch (Exception e)
            {
                if (!bSilent) MessageBox.Show(e.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return false;
        }

        

        /// <summary>
        /// Disconnects the current connection and shows any exception in an error box instead of
        /// throwing it, including the exception raised when no Init has succeeded and _comm is
        /// null.
        /// </summary>
        public void Uninit()
        {
            try
            {
                _comm.Disconnect();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public bool EnableEepromWrite(
            string portname,
            int baud,
            Parity parity,
            int databits,
            StopBits stopbits,
            int address,
            int timeout
            )
        {
            return true;
        }

        /// <summary>
        /// The typed readers and writers below pass straight through to _comm, so they need a
        /// successful Init first and let its exceptions propagate to the caller.
        /// </summary>
        public ushort ReadStatusWord()
        {
            return _comm.ReadStatusWord();
        }

        /// <summary>
        /// The argument order here is address, index, value, while the ushort overload further down
        /// takes address, value, index; a call with a ushort address binds to that other overload.
        /// </summary>
        public void WriteByte(int addr, byte index, byte value)
        {
            _comm.WriteByte(addr, index, value);
        }

        public byte ReadByte(ushort addr, byte index = 0)
        {
            return _comm.ReadByte(addr, index);
        }

        public ushort ReadUInt16(ushort addr, byte index = 0)
        {
            return _comm.ReadUInt16(addr, index);
        }

        public uint ReadUInt32(ushort addr, byte index = 0)
        {
            return _comm.ReadUInt32(addr, index);
        }

        public short ReadInt16(ushort addr, byte index = 0)
        {
            return _comm.ReadInt16(addr, index);
        }

        public int ReadInt32(ushort addr, byte index = 0)
        {
            return _comm.ReadInt32(addr, index);
        }

        public string ReadString(ushort startAddress, byte index, int length)
        {
            return _comm.ReadString(startAddress, index, length);
        }

        /// <summary>
        /// Reads without progress reporting; isSetup1 chooses which parameter set is selected and
        /// which attribute receives the values.
        /// </summary>
        public bool ReadXmlData(XmlElement[] list, CancellationToken token, bool IsSetup1 = true)
        {
            return ReadXmlData(list, null, IsSetup1, token);
        }

        /// <summary>
        /// When the element has a non-empty ref, the attribute is taken from the first item
        /// anywhere in the document whose number equals that ref; if none matches, the element's
        /// own attribute is returned, and a missing attribute gives an empty string.
        /// </summary>
        public static string GetItemAttribute(XmlElement element, string attribute)
        {
            XmlElement e = element;
            string reference = e.GetAttribute("ref");
            if (!string.IsNullOrEmpty(reference))
            {
                XmlElement item = (XmlElement)e.OwnerDocument.SelectSingleNode("//item[@number='" + reference + "']");
                if (item != null) e = item;
            }
            return e.GetAttribute(attribute);
        }

        /// <summary>
        /// Uses the same ref resolution as GetItemAttribute, so setting a value on an alias changes
        /// the referenced item.
        /// </summary>
        public static void SetItemAttribute(XmlElement element, string attribute, string value)
        {
            XmlElement e = element;
            string reference = e.GetAttribute("ref");
            if (!string.IsNullOrEmpty(reference))
            {
                XmlElement item = (XmlElement)e.OwnerDocument.SelectSingleNode("//item[@number='" + reference + "']");
                if (item != null) e = item;
            }
            e.SetAttribute(attribute, value);
        }

        /// <summary>
        /// Fills each item's read attribute (set 1) or read1 attribute (set 2) with the value read
        /// from the device and reports the running count of successfully read items to progress. It
        /// returns true once the list is walked, even if some items failed after all retries; those
        /// failures are listed together in one error box.
        /// </summary>
        public bool ReadXmlData(XmlElement[] list, IProgress<int> progress, bool isSetup1, CancellationToken token)
        {
            int currentReported = 0;
            string attribute = isSetup1 ? "read" : "read1";
            string number = isSetup1 ? "Набор 1" : "Набор 2";

            try
            {
                // Failures that outlast all retries are collected here and reported together after
                // the loop.
                List<Exception> exceptions = new List<Exception>();

                //перед чтением указываем какой набор уставок читать
                WriteByte((ushort)109, isSetup1 ? (byte)1 : (byte)2, (byte)0);
                // The cast to ushort binds the selection write to the (addr, value, index)
                // overload, so 1 or 2 is the value written at index 0; this pause gives the device
                // time before the first read.
                Thread.Sleep(pauseTime);

                foreach (XmlElement item in list)
                {
                    // Cancellation is checked for each item and again before the device call;
                    // OperationCanceledException passes the retry filter and reaches the outer
                    // handler.
                    token.ThrowIfCancellationRequested();
                    
                    // A success breaks out after one pass, while a failure sleeps WaitToRetry and
                    // repeats the whole item; only the last attempt's exception is kept.
                    for (int i = 0; i < Retries; i++)
                        try
                        {
                            XmlElement element = item;
                            string reference = element.GetAttribute("ref");
                            // The value is stored on the referenced item rather than on the list
                            // entry, matching GetItemAttribute.
                            if (!string.IsNullOrEmpty(reference))
                            {
                                XmlElement target = (XmlElement)element.OwnerDocument.SelectSingleNode("//item[@number='" + reference + "']");
                                if (target != null) element = target;
                            }
                            
                            string type = element.GetAttribute("type");
                            // dec is the register address; a missing or non-numeric dec throws,
                            // and that counts as a failed attempt.
                            ushort dec = ushort.Parse(element.GetAttribute("dec"));
                            string index = element.GetAttribute("regidx");

                            byte regidx;

                            token.ThrowIfCancellationRequested();

                            // An absent or unparsable regidx leaves regidx at 0.
                            byte.TryParse(index, out regidx);

                            // Type names are matched ignoring case; a type that matches none of
                            // these branches leaves the attribute unchanged.
                            if (string.Compare(type, "uint8", true) == 0) element.SetAttribute(attribute, ReadByte(dec, regidx).ToString());
                            else if (string.Compare(type, "uint16", true) == 0) element.SetAttribute(attribute, ReadUInt16(dec, regidx).ToString());
                            else if (string.Compare(type, "uint32", true) == 0) element.SetAttribute(attribute, ReadUInt32(dec, regidx).ToString());
                            else if (string.Compare(type, "int16", true) == 0) element.SetAttribute(attribute, ReadInt16(dec, regidx).ToString());
                            else if (string.Compare(type, "int32", true) == 0) element.SetAttribute(attribute, ReadInt32(dec, regidx).ToString());
                            else if (type.Contains("VisStr"))
                            {
                                // For a type such as VisStr[16], splitting on the brackets gives
                                // VisStr, 16 and an empty string, so 16 characters are read;
                                // without a numeric length nothing is read.
                                string[] vsplits = type.Split(new char[] { '[', ']' });
                                int vl;
                                if (vsplits.Length >= 2 && int.TryParse(vsplits[1], out vl))
                                {
                                    element.SetAttribute(attribute, ReadString(dec, regidx, vl));
                                }
                            }


                            double mul = Convert.ToDouble(element.GetAttribute("mul"), System.Globalization.NumberFormatInfo.InvariantInfo);
                            if (mul != 1)
                            {
                                double val = Convert.ToDouble(element.GetAttribute(attribute), System.Globalization.NumberFormatInfo.InvariantInfo);
                                val *= mul;

                                // Invariant culture keeps the decimal separator a period, so
                                // WriteXmlData can parse the value back.
                                element.SetAttribute(attribute, val.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            }
                            Thread.Sleep(pauseTime);

                            // Progress counts only items read successfully, so the final count can
                            // be lower than the list length.
                            if (progress != null) progress.Report(++currentReported);
                            break;
                        }
                        catch (Exception e) when (!(e is OperationCanceledException))
                        {
                            if (i == Retries - 1)
                                exceptions.Add(e);
                            else Thread.Sleep(WaitToRetry);
                        }
                }

                if (exceptions.Any())
                {
                    if (exceptions.Any())
                    {
                        string str = "";

                        foreach (Exception e in exceptions)
                        {
                            str += "*" + e.Message;
                            str += "\r\n";
                            str += "\r\n";
                        }
                        // Each message is prefixed with an asterisk and followed by a blank line;
                        // the caption names the set that was read.
                        MessageBox.Show(str, number + ": Ошибки чтения", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                return true;
            }
            catch (DeviceIsNotRespondingException e)
            {
                MessageBox.Show(e.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (OperationCanceledException e)
            {
                Uninit();
                throw new OperationCanceledException("Процесс отменён!");
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }

        public void WriteByte(ushort addr, byte value, byte index = 0)
        {
            _comm.WriteByte(addr, index, value);
        }

        public void WriteCommandWord(ushort word, ushort speed)
        {
            _comm.WriteCommandWord(word, speed);
        }

        public void WriteUInt16(ushort addr, ushort value, byte index = 0)
        {
            _comm.WriteUInt16(addr, index, value);
        }

        public void WriteUInt32(ushort addr, uint value, byte index = 0)
        {
            _comm.WriteUInt32(addr, index, value);
        }

        public void WriteInt16(ushort addr, short value, byte index = 0)
        {
            _comm.WriteInt16(addr, index, value);
        }

        public void WriteInt32(ushort addr, int value, byte index = 0)
        {
            _comm.WriteInt32(addr, index, value);
        }

        delegate void StepDelegate(ProgressBar control);

        /// <summary>
        /// Advances a WinForms progress bar from any thread: when called off the UI thread it
        /// re-invokes itself on the control's thread through Invoke, which blocks until the step is
        /// done.
        /// </summary>
        public void StepPB(ProgressBar control)
        {
            if (control.InvokeRequired)
            {
                control.Invoke(new StepDelegate(StepPB), new object[] { control });
                return;
            }
            control.PerformStep();
        }

        public bool WriteXmlData(XmlElement[] list, CancellationToken token, IProgress<int> progress = null, bool isSetup1 = true)
        {
            return WriteXmlData(list, progress, isSetup1, token, null);
        }
        
        /// <summary>
        /// Sends each item's read value (set 1) or read1 value (set 2) to the device, the reverse
        /// of ReadXmlData: the value is divided by mul and converted to the item's integer type. An
        /// optional action runs after each item for the same register and index, and the method
        /// waits for it using the token.
        /// </summary>
        public bool WriteXmlData(XmlElement[] list, IProgress<int> progress, bool isSetup1, CancellationToken token, ISpecificAction action = null)
        {
            int currentReported = 0;

            string attribute = isSetup1 ? "read" : "read1";
            string number = isSetup1 ? "Набор 1" : "Набор 2";

            try
            {
                List<Exception> exceptions = new List<Exception>();
                
                //перед прошивкой указываем какой набор уставок прошивать 
                WriteByte((ushort)109, isSetup1 ? (byte)1 : (byte)2, (byte)0);
                Thread.Sleep(pauseTime);

                foreach (XmlElement item in list)
                {
                    token.ThrowIfCancellationRequested();
                    
                    for (int i = 0; i < Retries; i++)
                        try
                        {
                            XmlElement element = item;

                            // An item marked modify=НЕТ is skipped: continue ends this attempt
                            // without writing, sleeping or reporting progress, and every later
                            // attempt does the same, so the item is left out of the progress
                            // count.
                            if (element.GetAttribute("modify") == "НЕТ") continue;

                            string reference = element.GetAttribute("ref");
                            
                            if (!string.IsNullOrEmpty(reference))
                            {
                                XmlElement target = (XmlElement)element.OwnerDocument.SelectSingleNode("//item[@number='" + reference + "']");
                                if (target != null) element = target;
                            }

                            string type = element.GetAttribute("type");
                            ushort dec = ushort.Parse(element.GetAttribute("dec"));
                            double val = 0;
                            
                            // A value that does not parse as an invariant-culture number is not
                            // written, yet the item still counts as processed and is reported to
                            // progress.
                            if(double.TryParse(element.GetAttribute(attribute), System.Globalization.NumberStyles.Float, System.Globalization.NumberFormatInfo.InvariantInfo, out val))
                            {
                                double mul = Convert.ToDouble(element.GetAttribute("mul"), System.Globalization.NumberFormatInfo.InvariantInfo);
                                // Example: a stored 123.4 with mul 0.1 becomes 1234. Convert
                                // rounds to the nearest integer, so a floating-point result such
                                // as 1233.9999 still gives 1234, and an out-of-range value throws
                                // OverflowException and counts as a failed attempt.
                                if (mul != 1) val /= mul;

                                string index = element.GetAttribute("regidx");

                                token.ThrowIfCancellationRequested();
                                
                                byte regidx;
                                byte.TryParse(index, out regidx);

                                // Only the five integer types are written; for any other type
                                // whose value parses as a number, nothing is sent, but the action
                                // below still runs.
                                if (string.Compare(type, "uint8", true) == 0) WriteByte(dec, Convert.ToByte(val), regidx);
                                else if (string.Compare(type, "uint16", true) == 0) WriteUInt16(dec, Convert.ToUInt16(val), regidx);
                                else if (string.Compare(type, "uint32", true) == 0) WriteUInt32(dec, Convert.ToUInt32(val), regidx);
                                else if (string.Compare(type, "int16", true) == 0) WriteInt16(dec, Convert.ToInt16(val), regidx);
                                else if (string.Compare(type, "int32", true) == 0) WriteInt32(dec, Convert.ToInt32(val), regidx);

                                

                                // Task.Wait with the token throws OperationCanceledException on
                                // cancellation, which escapes the retry loop; a faulted action
                                // surfaces as AggregateException and is retried like a failed
                                // write.
                                if (action != null) action.Do(dec, regidx).Wait(token);
                            }
                            
                            Thread.Sleep(pauseTime);

                            if (progress != null) progress.Report(++currentReported);
                            break;
                        }
                        catch (Exception e) when (!(e is OperationCanceledException))
                        {
                            if (i == Retries - 1)
                                exceptions.Add(e);
                            else Thread.Sleep(WaitToRetry);
                        }
                }
                // The errors are reported as in ReadXmlData, and the method still returns true
                // when some items failed.
                if (exceptions.Any())
                {
                    string str = "";

                    foreach (Exception e in exceptions)
                    {
                        str += "*" + e.Message;
                        str += "\r\n";
                        str += "\r\n";
                    }
                    MessageBox.Show(str, number + ": Ошибки записи", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return true;
            }
            catch (DeviceIsNotRespondingException e)
            {
                MessageBox.Show(e.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (OperationCanceledException e)
            {
                Uninit();
                throw new OperationCanceledException("Процесс отменён!");
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return false;
        }

        #region SetupChangeMethods

        /// <summary>
        /// Selects which parameter set later reads and writes address, using the same register 109
        /// write that ReadXmlData and WriteXmlData perform.
        /// </summary>
        public void SetChangeingSetup(int number)
        {
            WriteByte((ushort)109, (byte)number, (byte)0);
        }

        /// <summary>
        /// Performs the same write using the underlying number of the SetupN value.
        /// </summary>
        public void SetChangeingSetup(SetupN number)
        {
            WriteByte((ushort)109, (byte)number, (byte)0);
        }

        /// <summary>
        /// Reads register 99 as an unsigned 16-bit value and widens it to int.
        /// </summary>
        public int GetActiveSetup()
        {
            return ReadUInt16(99, 0);
        }

        #endregion
    }
}
