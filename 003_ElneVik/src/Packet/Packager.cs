/*
 * Builds every request sent to the converter. Each one passes through Pack, which frames the data
 * with a start byte chosen by converter type, the total length, the request type and a trailing
 * checksum from Transport.GetBcc. Status requests carry the command and potentiometer, and read
 * requests a packet number. Write starts carry a set number, and write packets carry parameter
 * records.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using ElneVik.Common;
using ElneVik.Models;
using ElneVik.PacketStruct;

namespace ElneVik.Packet
{
    /// <summary>
    /// Собирает запросы к преобразователю: старт, длина, тип, данные, контрольная сумма
    /// </summary>
    public class Packager : IPackager
    {
        private readonly byte _startByte;

        public Packager(FVCtype type)
        {
            // SELVIRO1 has its own start byte; every other type, Undefined included, gets the
            // SELVIRO3 one.
            _startByte = type == FVCtype.SELVIRO1 ? StructSELVIRO1.startByte : StructSELVIRO3.startByte;
        }

        public byte[] createRequest(Command command, double potenciometr)
        {
            // Math.Round rounds halves to even, so 50.5 becomes 50 and 51.5 becomes 52.
            return Pack(StructSELVIRO3.StatusRequest, (byte)command, (byte)Math.Round(potenciometr));
        }

        /// <summary>
        /// Для каждого параметра значения набора setupNumber из doc кладутся в его байты, байты другого набора остаются
        /// </summary>
        public void fillWriteParamsModels(ref ParamModel[] Params, XDocument doc, Setup setupNumber)
        {
            XmlConfig.RemoveAllNonExist(ref Params, doc);
            foreach (var model in Params)
            {
                var elements = XmlConfig.GetParams(model.number, doc);
                var setBytes = XmlConfig.GetArrayBySetup(setupNumber, model.byteArray, elements[0]);
                int size = XmlConfig.TypeToBytes(XmlConfig.GetDataType(elements[0]));
                for (int i = 0; i < elements.Length; i++)
                {
                    var value = XmlConfig.GetAnyValue(elements[i]);
                    if (string.IsNullOrEmpty(value))
                        continue;
                    // Element i goes at i times the element size: in an array of two-byte values,
                    // the third element fills bytes 4 and 5. Empty values leave those bytes as
                    // they were.
                    XmlConfig.SingleDataConvertToByteArray(elements[i], value).CopyTo(setBytes, i * size);
                }
                model.byteArray = XmlConfig.FillArrayBySetup(setupNumber, setBytes, (byte[])model.byteArray.Clone());
            }
        }

        /// <summary>
        /// Записи: k, k ASCII байт номера, m, m байт значения
        /// </summary>
        public byte[] PackParamModels_ToWritePacket(ParamModel[] Params, byte packetNumber)
        {
            // Same record layout that Parser.ToParamModels reads: number "1-22" with a two-byte
            // value gives 04, the four characters, 02 and the two value bytes.
            var data = new List<byte> { packetNumber };
            foreach (var model in Params)
            {
                var number = Encoding.ASCII.GetBytes(model.number);
                data.Add((byte)number.Length);
                data.AddRange(number);
                data.Add((byte)model.byteArray.Length);
                data.AddRange(model.byteArray);
            }
            return Pack(StructSELVIRO3.WriteRequest, data.ToArray());
        }

        public byte[] createRequestReadStart()
        {
            return createRequestRead(0);
        }

        public byte[] createRequestRead(int number)
        {
            return Pack(StructSELVIRO3.ReadRequest, (byte)number);
        }

        public byte[] createRequestWriteStart1()
        {
            // A write start is a write request with 0 in the packet-number place and the set
            // number after it.
            return Pack(StructSELVIRO3.WriteRequest, 0, 1);
        }

        public byte[] createRequestWriteStart2()
        {
            return Pack(StructSELVIRO3.WriteRequest, 0, 2);
        }

        private byte[] Pack(byte type, params byte[] data)
        {
            var packet = new byte[data.Length + 4];
            packet[StructSELVIRO3.START] = _startByte;
            // The length byte counts the whole packet, header and checksum included: a read
            // request for packet 3 has one data byte and a length of 5.
            packet[StructSELVIRO3.LENGTH] = (byte)packet.Length;
            packet[StructSELVIRO3.TYPEANSWER] = type;
            data.CopyTo(packet, StructSELVIRO3.STATE);
            // The checksum covers every byte before it.
            packet[packet.Length - 1] = Transport.GetBcc(packet, 0, packet.Length - 1);
            return packet;
        }
    }
}
