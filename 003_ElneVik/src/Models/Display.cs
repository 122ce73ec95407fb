/*
 * Mutable data holder for one display snapshot: message, value text, number and type, multiplier,
 * menu, potentiometer reading, reverse flag, state, alarm state, active setup, answer type and
 * error code. It has no logic of its own.
 */
using System;
using ElneVik.Packet;

namespace ElneVik.Models
{
    public class Display
    {
        public SpecialMessage Message { get; set; }
        public string ValueNumber { get; set; }
        public string Value { get; set; }
        public ValueType ValueType { get; set; }
        public double Mux { get; set; }
        public bool IsValueChanging { get; set; }
        public Menu Menu { get; set; }
        public double Potenciometr { get; set; }
        public bool IsHavePotencioInfo { get; set; }
        public bool Reverse { get; set; }
        public State State { get; set; }
        public AlarmState AlarmState { get; set; }
        public Setup ActiveSetup { get; set; }
        public AnswerType AnswerType { get; set; }
        public int ErrorCode { get; set; }
    }
}
