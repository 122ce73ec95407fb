/*
 * Declares how replies from the drive are read: a status packet becomes a Display, replies are
 * classified by answer type and checked for special messages, and parameter packets convert to and
 * from ParamModel arrays and XML for a given setup.
 */
using System;
using System.Collections.Generic;
using ElneVik.Models;
using System.Xml.Linq;
namespace ElneVik.Packet
{
    public interface IParser
    {
        FVCtype FVCtype { get;}
        Display ParseStandartPacket(byte[] response);
        AnswerType getAnswerType(byte[] response);
        (SpecialMessage, int) CheckSpecialMessage(byte[] response, AnswerType type);
        int getPacketNumber(byte[] response);
        List<ParamModel> ReadPackets_ToParamModels(List<byte[]> packets);
        void ParamModels_ToXML(ParamModel[] Params, ref XDocument doc, Setup setupNumber);
        ParamModel[] WritePacket_toParamModel(byte[] response);

    }
    public enum SpecialMessage
    {
        /// <summary>
        /// None is the first member, so a SpecialMessage that is never assigned holds None.
        /// </summary>
        None,
        Done,
        Error,
        Alarm,
        Warning,
        NoRun
    }
    
    public enum Paramtype
    {
        Uint8,
        Uint16,
        Uint32,
        Int8,
        Int16,
        Int32
    }
}
