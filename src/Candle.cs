/*
 * A price bar: its start time, open, high, low and close, volume, and a flag for whether the bar
 * is complete.
 */
using System;

namespace OBNOVEX
{
    public class Candle
    {
        public DateTime time {get; set;}
        public double open {get; set;}
        public double high {get; set;}
        public double low {get; set;}
        public double close {get; set;}
        public int volume {get; set;}
        public bool complete {get; set;}
    }
}
