/*
 * Serializable data holders: a sonda entry with a byte code, a name and an enabled flag, and a
 * container that keeps two separate lists of such entries.
 */
using System;
using System.Collections.Generic;

namespace RtmFitter.CalnoFen
{
    [Serializable]
    public class RTMSonda
    {
        public Byte RTMCode { get; set; }
        public string Name { get; set; }
        public bool IsEnabled { get; set; }

        public RTMSonda()
        {
        }
    }

    [Serializable]
    public class RTMSondas
    {
        public List<RTMSonda> TCList { set; get; }
        public List<RTMSonda> RList { set; get; }

        public RTMSondas()
        {
        }
    }
}
