/*
 * Base for the converter's reply parsers; subclasses supply only ParseStandartPacket. Replies are
 * read at fixed positions: [1] total length, [2] answer type, [3] packet number or marker, and
 * parameter records from [4] up to the last byte. Read and write replies become ParamModel lists.
 * ParamModels_ToXML moves one set's bytes into XML elements through XmlConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ElneVik.Common;
using ElneVik.Models;
using ElneVik.PacketStruct;

namespace ElneVik.Packet
{
    /// <summary>
    /// Общая часть разбора ответов преобразователя: тип ответа, специальные сообщения, пакеты параметров
    /// </summary>
    public abstract class Parser : IParser
    {
        public FVCtype FVCtype { get; set; } = FVCtype.SELVIRO3;

        public abstract Display ParseStandartPacket(byte[] response);

        public AnswerType getAnswerType(byte[] response)
        {
            // Read-start replies tell read readiness from write readiness by [4]. Any other type
            // or [4] value falls through to the exception.
            switch (response[2])
            {
                case StructSELVIRO3.StatusPacket:
                    return AnswerType.State;
                case StructSELVIRO3.ReadStart:
                    if (response[4] == 1) return AnswerType.ReadReady;
                    if (response[4] == 2) return AnswerType.WriteReady;
                    break;
                case StructSELVIRO3.ReadData:
                    return AnswerType.ReadPacket;
                case StructSELVIRO3.WriteData:
                    return AnswerType.WritePacket;
            }
            throw new Exception("Неизвестный тип ответа");
        }

        /// <summary>
        /// Пакеты чтения/записи с 0xFF в [3] и состояние с 0 в [3] несут сообщение в [4] и его код в [5]
        /// </summary>
        public (SpecialMessage, int) CheckSpecialMessage(byte[] response, AnswerType type)
        {
            bool special = (type == AnswerType.ReadPacket || type == AnswerType.WritePacket) && response[3] == 0xFF
                           || type == AnswerType.State && response[3] == 0;
            // Replies under 6 bytes carry no message. [5] is taken as the code only when it is not
            // the last byte, so a 6-byte reply gives code 0.
            if (!special || response.Length < 6)
                return (SpecialMessage.None, 0);
            return ((SpecialMessage)response[4], response.Length > 6 ? response[5] : 0);
        }

        public int getPacketNumber(byte[] response)
        {
            // In a ReadReady reply this byte is the packet count that ReadPackets uses.
            return response[3];
        }

        public List<ParamModel> ReadPackets_ToParamModels(List<byte[]> packets)
        {
            return packets.SelectMany(ToParamModels).ToList();
        }

        public void ParamModels_ToXML(ParamModel[] Params, ref XDocument doc, Setup setupNumber)
        {
            foreach (var model in Params)
            {
                var elements = XmlConfig.GetParams(model.number, doc);
                // Parameters that have no element in the document are skipped.
                if (elements.Length == 0)
                    continue;
                var bytes = XmlConfig.GetArrayBySetup(setupNumber, model.byteArray, elements[0]);
                if (XmlConfig.IsArray(elements[0]))
                {
                    var values = XmlConfig.ByteArrayConvertToMultipleData(elements[0], bytes);
                    // Values and elements are paired up to the shorter of the two.
                    for (int i = 0; i < elements.Length && i < values.Length; i++)
                        XmlConfig.WriteData(elements[i], values[i]);
                }
                else
                {
                    XmlConfig.WriteData(elements[0], XmlConfig.ByteArrayConvertToSingleData(elements[0], bytes));
                }
            }
        }

        public ParamModel[] WritePacket_toParamModel(byte[] response)
        {
            return ToParamModels(response).ToArray();
        }

        /// <summary>
        /// Записи пакета с [4] до контрольной суммы: k, k ASCII байт номера, m, m байт значения
        /// </summary>
        private static IEnumerable<ParamModel> ToParamModels(byte[] packet)
        {
            // The bound comes from the length byte minus the trailing checksum, not from the array
            // length. For length 12, a record with a 4-character number and a 1-byte value runs
            // from 4 to 10 and leaves pos at 11, which ends the loop.
            int end = packet[1] - 1;
            for (int pos = 4; pos < end;)
            {
                var number = Encoding.ASCII.GetString(packet, pos + 1, packet[pos]);
                pos += packet[pos] + 1;
                var bytes = new byte[packet[pos]];
                Array.Copy(packet, pos + 1, bytes, 0, bytes.Length);
                pos += bytes.Length + 1;
                // The iterator is lazy, so a malformed record throws only when the sequence is
                // enumerated, as the ToList and ToArray callers do.
                yield return new ParamModel { number = number, byteArray = bytes };
            }
        }
    }
}
