using System;
using RtmFitter;

namespace RtmFitter.CalnoFen
{
    [Serializable]
    public class RTMGeneralConfig : IEquatable<RTMGeneralConfig>
    {
        /*  Byte que contiene varios flags:
         *  Bits 4-6: Ajuste Filtro (filtro de ruido)
         *  Bit 3:    Aislado/No aislado la Entrada TC
         *  Bit 2:    Alimentacion permanente (0 = activa)
         *  Bits 0-1: Unidades ºC/K/ºF/R
         */
        private byte _Flags;
        public byte Flags
        {
            get { return _Flags; }
            set { _Flags = value; }
        }
        public Int16 Decimales { get; set; }
        public float CJManual { get; set; }

        public byte Filter_Flags
        {
            // Bits 4-6 give the filter setting, 0 to 7.
            get { return (byte)((Flags >> 4) & 0x07); }
            // Mask 0x8F keeps bit 7 and bits 0-3, then ORs in the new filter value.
            set { Flags = (byte)((Flags & 0x8F) | (value << 4)); }
        }

        public bool Isolated_TC_Flag
        {
            get { return (Flags & 0b00001000) != 0; }
            set { Flags = (byte)(Flags & ~0b00001000 | (value ? 0b00001000 : 0)); }
        }


        /// <summary>
        /// Inverted bit: a cleared bit 2 means permanent power is on.
        /// </summary>
        public bool Permanent_Power_Flag
        {
            get { return (Flags & 0b00000100) == 0; }
            set { Flags = (byte)(Flags & ~0b00000100 | (value ? 0b00000000 : 0b00000100)); }
        }

        /// <summary>
        /// Bits 0-1 select the unit, as mapped in GetUnidadTemp.
        /// </summary>
        public byte Units_Flags
        {
            get { return (byte)(Flags & 0b00000011); }
            set { Flags = (byte)(Flags & ~0b00000011 | value); }
        }

        public RTMGeneralConfig() { }

        public RTMGeneralConfig(byte flags, Int16 Decimales, float CJManual): this()
        {
            this.Flags = flags;
            this.Decimales = Decimales;
            this.CJManual = CJManual;
        }

        /// <summary>
        /// Reads 6 bytes: flags, signed decimals, then a 4-byte float at offset + 2.
        /// </summary>
        public RTMGeneralConfig(byte[] data, int offset) : this()
        {
            this.Flags = data[offset];
            // Treats the byte as signed. For example, 0xFE (254) gives -(256 - 254) = -2.
            this.Decimales = (data[offset + 1] < 128) ? (Int16)(data[offset + 1]) : (Int16)(-(256 - data[offset + 1]));
            this.CJManual = BitConverter.ToSingle(data, offset + 2);
        }

        public string GetUnidadTemp()
        {
            switch ( this.Flags & 0x03 )
            {
                case 0x00: return "°C";
                case 0x01: return "K";
                case 0x02: return "°F";
                case 0x03: return "R";
            }
            return null;
        }


        public bool Equals(RTMGeneralConfig obj)
        {
            return Equals((object)obj);
        }

        /// <summary>
        /// Compares by value. CJManual uses float ==, so two configs holding NaN are never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj != null && 
                obj is RTMGeneralConfig &&
                ((RTMGeneralConfig)obj).Flags == this.Flags && ((RTMGeneralConfig)obj).Decimales == this.Decimales &&
                ((RTMGeneralConfig)obj).CJManual == this.CJManual;
        }

        public RTMGeneralConfig Clone()
        {
            return new RTMGeneralConfig(this.Flags, this.Decimales, this.CJManual);
        }
 
        public override int GetHashCode() {
            return Flags ^ (Decimales << 8) ^ CJManual.GetHashCode();
        }

        /// <summary>
        /// Intentionally does nothing. The flags shown in the interface are not replaced by values
        /// read from the device.
        /// </summary>
        public void ActualizarFlags() {
            // Los flags se deben actualizar en la interfaz según los datos leídos (desde la interfaz de pruebas)
            // Por lo que este metodo no hace nada, ya que no consideramos necesario cambiar estos datos por los leídos en el dispositivo
        }
    }
}
