/*
 * Builds command frames for a serially attached measuring instrument, sends them and decodes its
 * replies, and holds its channel and general settings in memory. Request frames start with 0x23,
 * then a command byte, two parameter bytes, a payload length byte and the payload;
 * RTMMetricsBlocks builds them and CalnoFenProtocol sends each through SendCmd. SendCmd expects a
 * reply whose 5-byte header starts with '*', carries a status in byte 3 and a payload length in
 * byte 4. Higher-level methods chain these calls: a channel read configures and then reads, a
 * checked write reads back, and the adjustment-area helpers share ReadAjuste and WriteAjuste at
 * fixed offsets. CalnoFenConfig and RTMChannelConfig hold settings, with each channel's options
 * packed into one Config byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GUI.Controllers;
using System.Threading;

namespace RtmFitter.CalnoFen
{
	/// <summary>
	/// One channel's settings: a two-character Canal code, a sensor type code and a Config byte
	/// whose bits the typed properties below read and write. Name is a display label only and takes
	/// no part in equality.
	/// </summary>
	public class RTMChannelConfig : IEquatable<RTMChannelConfig>
	{
		public RTMChannelConfig()
		{
		}
		/// <summary>
		/// Name is left null by this constructor.
		/// </summary>
		public RTMChannelConfig(string Canal, byte Sensor, byte Config)
		{
			this.Canal = Canal;
			this.Sensor = Sensor;
			this.Config = Config;
		}

		public string Name { get; set; }
		public string Canal { get; set; }
		public byte Sensor { get; set; }
		private byte _config = 0;
		public byte Config
		{
			get
			{
				return _config;
			}
			set
			{
				_config = value;
			}
		}


		/// <summary>
		/// Uses bits 0-1 (mask 3), and the setter keeps bits 2-7 (mask 252). Example: Config 0x90
		/// with value 2 gives 0x92; value 6 is masked to 2 first.
		/// </summary>
		public byte CJ_Config
		{
			get
			{
				return (byte)(Config & 3);
			}
			set
			{
				Config = (byte)((Config & 252) | (value & 3));
			}
		}
		/// <summary>
		/// Reads and writes the same bits 0-1 as CJ_Config, so setting either one changes what the
		/// other returns.
		/// </summary>
		public byte Wire_Config
		{
			get
			{
				return (byte)(Config & 3);
			}
			set
			{
				Config = (byte)((Config & 252) | (value & 3));
			}
		}
		/// <summary>
		/// Bit 4 (16); 239 clears only that bit before it is set again. Example: Config 0x03 set to
		/// true gives 0x13.
		/// </summary>
		public bool Electric_Config
		{
			get
			{
				return (Config & 16) != 0;
			}
			set
			{
				Config = (byte)((Config & 239) | (value ? 16 : 0));
			}
		}
		/// <summary>
		/// Bit 6 (64); 191 clears only that bit.
		/// </summary>
		public bool Intensity_Config
		{
			get
			{
				return (Config & 64) != 0;
			}
			set
			{
				Config = (byte)((Config & 191) | (value ? 64 : 0));
			}
		}
		/// <summary>
		/// Bit 7 (128); 127 clears only that bit.
		/// </summary>
		public bool Resistence_Config
		{
			get
			{
				return (Config & 128) != 0;
			}
			set
			{
				Config = (byte)((Config & 127) | (value ? 128 : 0));
			}
		}

		/// <summary>
		/// Routes to the object overload so both paths compare the same three fields.
		/// </summary>
		public bool Equals(RTMChannelConfig obj)
		{
			return Equals((object)obj);
		}
		/// <summary>
		/// Canal, Sensor and Config are compared; two channels that differ only in Name are equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (!(obj is RTMChannelConfig)) return false;
			RTMChannelConfig ins = (RTMChannelConfig)obj;
			if (ins.Canal != Canal) return false;
			if (ins.Sensor != Sensor) return false;
			if (ins.Config != Config) return false;
			return true;
		}

		/// <summary>
		/// Sensor fills the low byte and Config the next byte before both are XORed with the Canal
		/// hash; a null Canal hashes as the empty string.
		/// </summary>
		public override int GetHashCode()
		{
			// Built from the same fields as Equals, so equal configs give equal hashes.
			return (Canal ?? "").GetHashCode() ^ Sensor ^ (Config << 8);
		}

		/// <summary>
		/// Copies all four properties, Name included, into a new instance that shares nothing
		/// mutable with this one.
		/// </summary>
		public RTMChannelConfig Clone()
		{
			RTMChannelConfig res = new RTMChannelConfig(Canal, Sensor, Config);
			res.Name = Name;
			return res;
		}
	}
	/// <summary>
	/// Static frame builders. Each returns a new array with 0x23 in byte 0, the command byte in
	/// byte 1, two parameter bytes, and in byte 4 the payload length for the frames that carry a
	/// payload.
	/// </summary>
	public class RTMMetricsBlocks
	{
		//- Flags en el comando: configura
		public const byte CJ_TEMP = 0;
		/// <summary>
		/// Equals bit 4 of the channel Config byte, the bit that Electric_Config uses.
		/// </summary>
		public const byte CJ_ELEC = 16;

		/// <summary>
		/// Values 0-3 fit the two low bits that CJ_Config keeps.
		/// </summary>
		public const byte CJ_INTERN = 0;
		public const byte CJ_EXTERN = 1;
		public const byte CJ_MANUAL = 2;
		public const byte CJ_SINCOMP = 3;

		/// <summary>
		/// Only canal[0] and canal[1] are sent, so canal must have at least two characters; each
		/// char is cast to byte, keeping its low 8 bits.
		/// </summary>
		public static byte[] ConfiguraBlock(char[] canal, byte tipoSensor, byte CJFlags)
		{

			//Seleccionar unidades

			// <STX> <C> 0x00 0x00 <NB=4> <CanalH> <CanalL> <TipoSensor> <Config CJ>
			byte[] b = new byte[9];


			b[0] = 0x23;
			b[1] = 0x43;
			b[2] = 0x00;
			b[3] = 0x00;
			b[4] = 0x04;

			b[5] = (byte)canal[0];
			b[6] = (byte)canal[1];
			b[7] = tipoSensor;
			b[8] = CJFlags;

			return b;

		}
		/// <summary>
		/// intervalo goes into byte 2; the length byte is 0, so the frame has no payload.
		/// </summary>
		public static byte[] LeerCanalBlock(byte intervalo)
		{
			// <STX> <Q> <IH> 0x00 0x00
			byte[] b = new byte[5];

			b[0] = 0x23;
			b[1] = 0x51;
			b[2] = intervalo;
			b[3] = 0x00;
			b[4] = 0x00;

			return b;

		}

		/// <summary>
		/// Same frame as ConfiguraBlock except byte 2, which holds 0x51 (the command byte of
		/// LeerCanalBlock) instead of 0x00.
		/// </summary>
		public static byte[] Leer_and_ConfiguraBlock(char[] canal, byte tipoSensor, byte CJFlags)
		{
			byte[] b = new byte[9];

			b[0] = 0x23;
			b[1] = 0x43;
			b[2] = 0x51;
			b[3] = 0x00;
			b[4] = 0x04;

			b[5] = (byte)canal[0];
			b[6] = (byte)canal[1];
			b[7] = tipoSensor;
			b[8] = CJFlags;

			return b;
		}


		/// <summary>
		/// Consulta información del equipo
		///  '0' - Descrição Multi LOGGER
		///  '1' - S/N:
		///  '2' - S/N Multi Bank:   
		///  '3' - 
		///  '4' - Temperatura
		/// </summary>
		/// <param name="numInfo"></param>
		/// <returns></returns>
		public static byte[] ConsultaInfoEquipoBlock(Char numInfo)
		{
			// <STX> <X> num <LOW> <HIGH>
			byte[] b = new byte[5];

			// numInfo is sent as its raw character code; this code passes '0' to '3' from
			// ReadGeneralInfo callers and '4' from ReadTemperature.
			b[0] = 0x23;
			b[1] = 0x58;
			b[2] = (byte)numInfo;
			b[3] = 0x00;
			b[4] = 0x00;

			return b;
		}

		public static byte[] ConfiguraSensorEspecialReadBlock(byte sensor, byte offset, byte len)
		{
			// <STX> <S> sensor <POSICION=0x00> <LEN=0x39>
			byte[] b = new byte[5];
			b[0] = 0x23;
			b[1] = 0x53;
			// Sensor numbers are offset by 205, so sensor 1 is sent as 206; the byte cast wraps,
			// and sensor 51 gives 0.
			b[2] = (byte)(205 + sensor);
			b[3] = offset;
			b[4] = len;

			return b;
		}

		/// <summary>
		/// The frame is 5 + len bytes, and len bytes are copied from data, so data must hold at
		/// least len bytes or Array.Copy throws.
		/// </summary>
		public static byte[] ConfiguraSensorEspecialWriteBlock(byte sensor, byte offset, byte len, byte[] data)
		{
			// <STX> <s> sensor <POSICION=0x00> <LEN=0x39> 57Bytes Data
			byte[] b = new byte[5 + len];
			b[0] = 0x23;
			b[1] = 0x73;
			b[2] = (byte)(205 + sensor);
			b[3] = offset;
			b[4] = len;
			Array.Copy(data, 0, b, 5, len);

			return b;

		}

		public static byte[] ConfiguraGeneralReadBlock()
		{
			// Fixed read-request frame. The same bytes are also used by TestCalnoFen as a
			// connection test.
			string sb = "#G0!!123456789012345678901234567890123";
			// Each character is cast to one byte, so the frame is exactly as long as the string.
			byte[] res = new byte[sb.Length];
			for (int i = 0; i < sb.Length; ++i)
			{
				res[i] = (byte)sb[i];
			}
			return res;
		}

		/// <summary>
		/// Raw general-config write; the caller supplies the whole payload, and data must hold at
		/// least len bytes.
		/// </summary>
		public static byte[] ConfiguraGeneralWriteBlock(byte len, byte[] data)
		{
			byte[] b = new byte[5 + len];
			b[0] = 0x23;
			b[1] = 0x67;
			b[2] = 0x00;
			b[3] = 0x00;
			b[4] = len;
			Array.Copy(data, 0, b, 5, len);
			return b;
		}

		/// <summary>
		/// Fixed 6-byte payload: the flag byte, decimales as one byte, then the 4 bytes of CJManual
		/// in BitConverter order, which follows the host's endianness.
		/// </summary>
		public static byte[] ConfiguraGeneralWriteBlock(byte config, short decimales, float CJManual)
		{
			byte[] b = new byte[5 + 6];
			b[0] = 0x23;
			b[1] = 0x67;
			b[2] = 0x00;
			b[3] = 0x00;
			b[4] = 6;
			b[5] = config;
			// Negative values are stored in two's complement, so -2 becomes 254.
			b[6] = decimales >= 0 ? (byte)decimales : (byte)(256 + decimales);
			byte[] tmpl = BitConverter.GetBytes(CJManual);
			Array.Copy(tmpl, 0, b, 7, 4);
			return b;
		}
		

		/// <summary>
		/// Reads len bytes of the adjustment area starting at offset; because both are single
		/// bytes, only addresses 0-255 can be reached.
		/// </summary>
		public static byte[] AjusteCalnoFenReadBlock(byte offset, byte len)
		{
			byte[] b = new byte[5];
			b[0] = 0x23;
			b[1] = 0x41;
			b[2] = 0x00;
			b[3] = offset;
			b[4] = len;
			return b;
		}

		/// <summary>
		/// Write counterpart of the adjustment read; data must hold at least len bytes.
		/// </summary>
		public static byte[] AjusteCalnoFenWriteBlock(byte offset, byte len, byte[] data)
		{
			byte[] b = new byte[5 + len];
			b[0] = 0x23;
			b[1] = 0x61;
			b[2] = 0x00;
			b[3] = offset;
			b[4] = len;
			Array.Copy(data, 0, b, 5, len);
			return b;
		}

		/// <summary>
		/// The puerto character becomes the command byte and the ASCII bytes of data the payload;
		/// ASCIIEncoding gives one byte per char, replacing non-ASCII characters with '?', so tmp
		/// has data.Length bytes.
		/// </summary>
		public static byte[] SendComExtStr(char puerto, string data)
		{
			byte[] b = new byte[5 + data.Length];
			b[0] = 0x23;
			b[1] = (byte)puerto;
			b[2] = 0x00;
			b[3] = 0x00;
			b[4] = (byte)data.Length;
			ASCIIEncoding enc = new ASCIIEncoding();
			byte[] tmp = enc.GetBytes(data);
			Array.Copy(tmp, 0, b, 5, data.Length);
			return b;
		}

		/// <summary>
		/// One-byte payload carrying config, with 'C' in the first parameter byte.
		/// </summary>
		public static byte[] SetConfigComExt(char puerto, byte config)
		{
			byte[] b = new byte[6];
			b[0]=0x23;
			b[1]=(byte)puerto;
			b[2]=(byte)'C';
			b[3]=0x00;
			b[4]=0x01;
			b[5]=config;

			return b;
		}
		/// <summary>
		/// Matching ignores case through ToUpper, so "k" gives 4; null or an unknown name gives 0.
		/// </summary>
		public static byte GetTipoSensorCode(string sensorName)
		{
			if (sensorName == null) return 0;

			switch (sensorName.ToUpper())
			{
				case "B":
					return 1;
				case "E":
					return 2;
				case "J":
					return 3;
				case "K":
					return 4;
				case "N":
					return 5;
				case "R":
					return 7;
				case "S":
					return 8;
				case "T":
					return 9;
				case "C":
					return 17;
				case "L":
					return 18;
				case "U":
					return 19;
				case "XK":
					return 27;
				case "NICONIMO":
					return 28;
				case "PALLAPLT":
					return 35;
				case "BP-1":
					return 36;
				case "D":
					return 50;
				case "G":
					return 87;
				case "K+/AU0.07FE":
					return 117;
				case "AU/PT":
					return 118;
			}
			return 0;
		}
	}
	/// <summary>
	/// Whole-device settings: a general config plus 18 channels, together with per-tab UI selection
	/// indices that take no part in equality or cloning.
	/// </summary>
	public class CalnoFenConfig : IEquatable<CalnoFenConfig>
	{
		/// <summary>
		/// 8 + 8 + 2 names, one per channel, used in order by the constructor.
		/// </summary>
		string[] Names = new string[]{"TC1", "TC2", "TC3", "TC4", "TC5", "TC6", "TC7", "TC8",
			"R1", "R2", "R3", "R4", "R5", "R6", "R7", "R8", "PRT1", "PRT2"};

		private RTMGeneralConfig _GeneralConfig = null;
		public RTMGeneralConfig GeneralConfig
		{
			get { return _GeneralConfig; }
			set { _GeneralConfig = value; }
		}

		public RTMChannelConfig[] Channels { get; internal set; }


		/// <summary>
		/// Five slots each, indexed by tab number; a tabIndex of 5 or more throws
		/// IndexOutOfRangeException in the get and set methods below.
		/// </summary>
		private int[] _GroupIndex = new int[5];
		private int[] _ChannelIndex = new int[5];
		public int TabIndex { get; set; }
		public int GetGroupIndex(byte tabIndex)
		{
			return _GroupIndex[tabIndex];
		}
		public void SetGroupIndex(byte tabIndex, int value)
		{
			_GroupIndex[tabIndex] = value;
		}
		public int GetChannelIndex(byte tabIndex)
		{
			return _ChannelIndex[tabIndex];
		}
		public void SetChannelIndex(byte tabIndex, int value)
		{
			_ChannelIndex[tabIndex] = value;
		}

		/// <summary>
		/// Canal is formatted with two digits ("01" to "18") so ConfiguraBlock always gets two
		/// characters; Sensor and Config start at 0.
		/// </summary>
		public CalnoFenConfig()
		{
			GeneralConfig = new RTMGeneralConfig();
			Channels = new RTMChannelConfig[18];
			for (int i = 1; i <= 18; i++)
			{
				RTMChannelConfig r = new RTMChannelConfig();
				r.Canal = i.ToString("00");
				r.Name = Names[i - 1];
				Channels[i - 1] = r;
			}
		}

		public bool Equals(CalnoFenConfig obj)
		{
			return Equals((object) obj);
		}
		/// <summary>
		/// Compares the general config and each channel in order; TabIndex and the group and
		/// channel indices are ignored.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (!(obj is CalnoFenConfig)) return false;
			CalnoFenConfig ins = (CalnoFenConfig)obj;
			if (GeneralConfig == null && ins.GeneralConfig != null) return false;
			if (!GeneralConfig.Equals(ins.GeneralConfig)) return false;
			if (Channels == null && ins.Channels != null) return false;
			if (Channels != null && (ins.Channels == null || Channels.Length != ins.Channels.Length)) return false;
			for (int i = 0; i < Channels.Length; i++)
			{
				if (Channels[i] == null)
				{
					if (ins.Channels[i] != null) return false;
				}
				else if (!Channels[i].Equals(ins.Channels[i])) return false;
			}
			return true;
		}
		public override int GetHashCode()
		{
 			return base.GetHashCode();
		}

		#region "Propiedades"
		/// <summary>
		/// These accessors clamp on a fixed bound of 18: getters return "", 0 or false past it, and
		/// setters do nothing.
		/// </summary>
		public string GetCanal(byte index)
		{
			return index < 18 ? Channels[index].Canal : "";
		}
		public void SetCanal(byte index, string value)
		{
			if (index < 18) Channels[index].Canal = value;
		}

		public byte GetSensor(byte index)
		{
			if (index < 18)
				return Channels[index].Sensor;
			else return 0;
		}

		public void SetSensor(byte index, byte value)
		{
			if (index < 18) Channels[index].Sensor = value;
		}

		public byte GetConfig(byte index)
		{
			return index < 18 ? Channels[index].Config : (byte)0;
		}

		public void SetConfig(byte index, byte value)
		{
			if (index < 18) Channels[index].Config = value;
		}

		public byte GetCJ_Config(byte index)
		{
			return index < 18 ? Channels[index].CJ_Config : (byte)0;
		}

		public void SetCJ_Config(byte index, byte value)
		{
			if (index < 18) Channels[index].CJ_Config = value;
		}

		public byte GetWire_Config(byte index)
		{
			return index < 18 ? Channels[index].Wire_Config : (byte)0;
		}

		public void SetWire_Config(byte index, byte value)
		{
			if (index < 18) Channels[index].Wire_Config = value;
		}

		public bool GetElectric_Config(byte index)
		{
			return index < 18 ? Channels[index].Electric_Config : false;
		}

		public void SetElectric_Config(byte index, bool value)
		{
			if (index < 18) Channels[index].Electric_Config = value;
		}

		public bool GetIntensity_Config(byte index)
		{
			return index < 18 ? Channels[index].Intensity_Config : false;
		}

		public void SetIntensity_Config(byte index, bool value)
		{
			if (index < 18) Channels[index].Intensity_Config = value;
		}

		public bool GetResistence_Config(byte index)
		{
			return index < 18 ? Channels[index].Resistence_Config : false;
		}

		public void SetResistence_Config(byte index, bool value)
		{
			if (index < 18) Channels[index].Resistence_Config = value;
		}
		#endregion

		/// <summary>
		/// The default channels built by the constructor are replaced by deep copies of this
		/// instance's channels, so the copy keeps the same channel count; TabIndex and the tab
		/// indices are not copied.
		/// </summary>
		public CalnoFenConfig Clone()
		{
			CalnoFenConfig config = new CalnoFenConfig();
			config.GeneralConfig = this.GeneralConfig.Clone();
			config.Channels = new RTMChannelConfig[this.Channels.Length];
			for (int i = 0; i < this.Channels.Length; i++) config.Channels[i] = this.Channels[i].Clone();
			return config;
		}
	}

	/// <summary>
	/// The switch matches exact values only, so a status with several bits set, such as 3, falls
	/// through to "General error". So do 31, which SendCmd returns for a bad reply header, and
	/// ERROR_GENERAL (255); 2 is what SendCmd returns when the attempts run out.
	/// </summary>
	public static class CalnoFenErrorCodes
	{
		public const int RTMERR_NONE = 0;

		public static string GetErrorMsg(int code)
		{
			switch (code)
			{
				case -1:
					return "CalnoFen not detected ";
				case 1:
					return "TimeOut DUT, inctivity COMx";
				case 2:
					return "Block is incomplete";
				case 4:
					return "Unknown Command";
				case 8:
					return "Unknown Channel";
				case 16:
					return "Unknown sensor";
				case 32:
					return "Data lose in EEP";
				case 64:
					return "Hardware error";
			}
			return "General error";
		}
	}

	/// <summary>
	/// Drives the instrument over the serial link. Every command goes through SendCmd, or SendCmdCQ
	/// for two-reply exchanges, and reports the device status byte as an int, with 0 meaning
	/// success.
	/// </summary>
	public class CalnoFenProtocol
	{
		public const int ERROR_GENERAL = 255;
		public const int DefaultTimeout = 25;
		public const int DefaultReintentosPorTimeout = 20;
		public const int DefaultReintentosPorError = 3;

		/// <summary>
		/// The serial link every command is written to and read from.
		/// </summary>
		SerialCommunication sc;

		public int Timeout { get; set; }
		public int ReintentosPorTimeout { get; set; }
		public int ReintentosPorError { get; set; }

		private ASCIIEncoding encoding = new ASCIIEncoding();

		public CalnoFenProtocol(SerialCommunication sc)
		{
			this.sc = sc;
			this.Timeout = DefaultTimeout;
			this.ReintentosPorTimeout = DefaultReintentosPorTimeout;
			this.ReintentosPorError = DefaultReintentosPorError;
		}

		public CalnoFenProtocol(SerialCommunication sc, int timeout, int reintentos)
		{
			this.sc = sc;
			this.Timeout = timeout;
			this.ReintentosPorTimeout = reintentos;
			this.ReintentosPorError = DefaultReintentosPorError;
		}

		#region CalnoFenCommands
		/// <summary>
		/// Test conexión
		/// </summary>
		/// <returns></returns>
		public int TestCalnoFen()
		{
			byte[] resp;
			byte[] cmd = RTMMetricsBlocks.ConfiguraGeneralReadBlock();

			// -10 flushes stale input first, then polls up to 10 times at 100 ms; the device
			// status is returned unchanged.
			int res = SendCmd(cmd, out resp, -10);
			if (res == 0 && resp != null)
			{
				return 0;
			}
			else if (res != 0) return res;
			return -1;
		}

		public int ReadGeneralInfo(char indice, out string info)
		{
			info = "";
			byte[] resp;
			byte[] cmd = RTMMetricsBlocks.ConsultaInfoEquipoBlock(indice);

			// The info text is the reply payload decoded as ASCII, without control-character
			// replacement.
			int res = SendCmd(cmd, out resp, -10);
			if (res == 0 && resp != null)
			{
				info = ExtractString(resp, false);
			}
			return res;
		}


		/// <summary>
		/// Lectura de la temperatura ambiental del Metrics (unidades en ºC)
		/// </summary>
		/// <param name="temperature">La temperatura en una cadena string</param>
		/// <returns>Código de error del estilo de los ReintentosPorTimeout</returns>
		public int ReadTemperature(out string temperature)
		{
			temperature = "";
			byte[] resp;
			// Same query as ReadGeneralInfo('4').
			byte[] cmd = RTMMetricsBlocks.ConsultaInfoEquipoBlock('4');

			int res = SendCmd(cmd, out resp, -10);
			if (res == 0 && resp != null)
			{
				temperature = ExtractString(resp, false);
			}
			return res;
		}

		/// <summary>
		/// Configuración general del Metrics
		/// </summary>
		/// <param name="config">Flags (bit0=CJ_EXTERN, bit1=CJ_MANUAL, bit4=ELEC, bit5=HOLD, bit6=INT, bit7=RES), decimales y valor manual de CJ</param>
		/// <returns>Código de error del estilo de los ReintentosPorTimeout</returns>
		public int WriteGeneralConf(RTMGeneralConfig config)
		{

			byte[] resp;
			byte[] cmd = RTMMetricsBlocks.ConfiguraGeneralWriteBlock(config.Flags, config.Decimales, config.CJManual);

			// Only the status is returned; WriteAndCheckGeneralConf adds the read-back check.
			int res = SendCmd(cmd, out resp, -10);

			return res;
		}

		/// <summary>
		/// Lectura de la configuración general del Metrics
		/// </summary>
		/// <param name="config">Flags (bit0=CJ_EXTERN, bit1=CJ_MANUAL, bit4=ELEC, bit5=HOLD, bit6=INT, bit7=RES), decimales y valor manual de CJ</param>
		/// <returns>Código de error del estilo de los ReintentosPorTimeout</returns>
		public int ReadGeneralConf(out RTMGeneralConfig config)
		{

			byte[] resp;
			byte[] cmd = RTMMetricsBlocks.ConfiguraGeneralReadBlock();

			int res = SendCmd(cmd, out resp, -10);
			// 11 bytes means the 5-byte header plus the 6-byte payload laid out as in
			// ConfiguraGeneralWriteBlock, which is parsed from offset 5. On failure or a short
			// reply, a default config is returned along with the status.
			if (res == 0 && resp != null && resp.Length >= 11)
			{
				config = new RTMGeneralConfig(resp, 5);
			}
			else config = new RTMGeneralConfig();
			return res;
		}

		/// <summary>
		/// Lectura de la configuración de un sensor especial del Metrics
		/// </summary>
		/// <param name="sensor">Entre 0 y 2, identifica el sensor</param>
		/// <param name="config">Configuración leída del sensor especial (57 bytes)</param>
		/// <returns>Código de error del estilo de los ReintentosPorTimeout</returns>
		public int ReadSpecialSensorConf(byte sensor, out CalnoFenSpecialSensorConfig config)
		{

			byte[] resp;
			// Reads the 57-byte block from offset 0.
			byte[] cmd = RTMMetricsBlocks.ConfiguraSensorEspecialReadBlock(sensor, 0, 57);

			int res = SendCmd(cmd, out resp, -10);
			if (res == 0 && resp != null)
			{
				config = CalnoFenSpecialSensorConfig.ToSpecialSensorConfig(resp, 5);
			}
			else config = new CalnoFenSpecialSensorConfig();
			return res;
		}

		/// <summary>
		/// Escritura de la configuración de un sensor especial del Metrics
		/// </summary>
		/// <param name="sensor">Entre 0 y 2, identifica el sensor</param>
		/// <param name="config">Configuración a escribir (57 bytes)</param>
		/// <returns>Código de error del estilo de los ReintentosPorTimeout</returns>
		public int WriteSpecialSensorConf(byte sensor, CalnoFenSpecialSensorConfig config)
		{

			byte[] resp;
			// config.ToArray() must yield at least 57 bytes for the frame copy.
			byte[] cmd = RTMMetricsBlocks.ConfiguraSensorEspecialWriteBlock(sensor, 0, 57, config.ToArray());

			int res = SendCmd(cmd, out resp, -10);

			return res;
		}

		/// <summary>
		/// Escritura y verificación de la configuración general del Metrics
		/// </summary>
		/// <param name="config">Flags (bit0=CJ_EXTERN, bit1=CJ_MANUAL, bit4=ELEC, bit5=HOLD, bit6=INT, bit7=RES), decimales y valor manual de CJ</param>
		/// <returns>Código de error del estilo de los ReintentosPorTimeout</returns>
		public int WriteAndCheckGeneralConf(RTMGeneralConfig config)
		{
			int res = WriteGeneralConf(config);
			if (res == 0)
			{
				RTMGeneralConfig r1;
				res = ReadGeneralConf(out r1);

				if (res == 0)
				{
					// Only Flags and CJManual are compared, and a mismatch yields 255
					// (ERROR_GENERAL). The float comparison is exact because both sides come from
					// the same 4 bytes.
					if (config.Flags != r1.Flags) res = ERROR_GENERAL;
					else if (config.CJManual != r1.CJManual) res = ERROR_GENERAL;
				}
			}
			return res;
		}

		/// <summary>
		/// Configures the channel (flushing stale input first), then sends the read with numLec as
		/// the attempt count. A positive numLec skips the flush before the read. Any failure
		/// returns 0, so a failed read looks like a zero reading.
		/// </summary>
		public decimal ReadChanel(string canal, byte sensor, byte config, int numLec)
		{
			decimal val = 0;

			byte[] resp = null;
			byte[] cmd;
			int res = 0;

			//ConfiguraCanal
			cmd = RTMMetricsBlocks.ConfiguraBlock(canal.ToCharArray(), sensor, config);
			res = SendCmd(cmd, out resp, -10);

			//Lectura
			if (res == 0)
			{
				cmd = RTMMetricsBlocks.LeerCanalBlock(0);
				res = SendCmd(cmd, out resp, numLec);
			}

			// Se extrae el valor
			if (res == 0 && resp != null)
			{
				string str = ExtractString(resp);
				if (str != null && str.Length > 14)
				{
					// The value is the 8 characters starting at index 6, trimmed; " 123.45 "
					// parses as 123.45. Non-numeric text makes Decimal.Parse throw
					// FormatException.
					val = Decimal.Parse(str.Substring(6, 8).Trim(), System.Globalization.CultureInfo.InvariantCulture);
				}

			}
			return val;
		}
		/// <summary>
		/// Same steps as the decimal overload, but it returns the status. respuestaStr is set only
		/// when a value was parsed.
		/// </summary>
		public int ReadChanel(string canal, byte sensor, byte config, out decimal reading, out string respuestaStr, int numLec)
		{
			byte[] resp = null;
			byte[] cmd;
			int res = 0;
			reading = 0;
			respuestaStr = "";
			//ConfiguraCanal
			cmd = RTMMetricsBlocks.ConfiguraBlock(canal.ToCharArray(), sensor, config);
			res = SendCmd(cmd, out resp, -10);

			//Lectura
			if (res == 0)
			{
				cmd = RTMMetricsBlocks.LeerCanalBlock(0);
				res = SendCmd(cmd, out resp, numLec);
			}

			// Se extrae el valor
			if (res == 0 && resp != null)
			{
				// Normalizing replaces control bytes with spaces in resp itself before decoding.
				string str = ExtractString(resp, true);
				if (str != null && str.Length > 14)
				{
					reading = Decimal.Parse(str.Substring(6, 8).Trim(), System.Globalization.CultureInfo.InvariantCulture);
					respuestaStr = str;
				}
			}
			return res;
		}

		/// <summary>
		/// The adjustment area starts with a 16-byte lab name at 0x00 and an 8-character date at
		/// 0x10 in day, month and four-digit-year order. A date that fails to parse leaves
		/// calibrationDate at today.
		/// </summary>
		public int ReadAjuste_Lab(out string lab, out DateTime calibrationDate)
		{
			lab = "";
			calibrationDate = DateTime.Today;
			byte[] b = new byte[24];

			int res = ReadAjuste(b, 0x00, 24);
			if (res == 0)
			{
				lab = (encoding.GetString(b, 0, 16) ?? "").Trim();
				string fecha = (encoding.GetString(b, 16, 8) ?? "").Trim();
				try
				{
					int d = int.Parse(fecha.Substring(0, 2));
					int m = int.Parse(fecha.Substring(2, 2));
					int a = int.Parse(fecha.Substring(4, 4));
					calibrationDate = new DateTime(a, m, d);
				}
				catch { };
			}
			return res;
		}
		/// <summary>
		/// The name is padded or cut to exactly 16 characters so the date lands at 0x10 right after
		/// it. Two writes are sent, and the date write is skipped if the name write fails.
		/// </summary>
		public int WriteAjuste_Lab(string lab, DateTime calibrationDate)
		{
			if (lab == null) lab = "";
			if (lab != null)
			{
				if (lab.Length > 16) lab = lab.Substring(0, 16);
				if (lab.Length < 16) lab = lab.PadRight(16);
			}
			byte[] b = encoding.GetBytes(lab.ToCharArray());

			int res = WriteAjuste(b,0x00,(byte)lab.Length);
			if (res == 0)
			{
				string fecha = calibrationDate.ToString("ddMMyyyy");

				b = encoding.GetBytes(fecha.ToCharArray());
				res = WriteAjuste(b, 0x10, 8);
			}
			return res;
		}
		/// <summary>
		/// Each 8-byte coefficient pair stores B in bytes 0-3 and A in bytes 4-7. The pairs sit at
		/// 0x18 (R400), 0x20 (R4K) and 0x28 (mV), right after the 24-byte lab block.
		/// </summary>
		public int ReadAjuste_mV(out float A, out float B)
		{
			A = 0;
			B = 0;
			byte[] b = new byte[8];

			int res = ReadAjuste(b, 0x28, 8);
			if (res == 0)
			{
				B = BitConverter.ToSingle(b, 0);
				A = BitConverter.ToSingle(b, 4);
			}
			return res;
		}
		public int WriteAjuste_mV(float A, float B)
		{

			byte[] b = new byte[8];
			byte[] bb = BitConverter.GetBytes(A);
			byte[] bb1 = BitConverter.GetBytes(B);

			Array.Copy(bb1, 0, b, 0, 4);
			Array.Copy(bb, 0, b, 4, 4);

			int res = WriteAjuste(b, 0x28, 8);

			return res;
		}
		public int ReadAjuste_R400(out float A, out float B)
		{
			A = 0;
			B = 0;
			byte[] b = new byte[8];

			int res = ReadAjuste(b, 0x18, 8);
			if (res == 0)
			{
				B = BitConverter.ToSingle(b, 0);
				A = BitConverter.ToSingle(b, 4);
			}
			return res;
		}
		public int WriteAjuste_R400(float A, float B)
		{

			byte[] b = new byte[8];
			byte[] bb = BitConverter.GetBytes(A);
			byte[] bb1 = BitConverter.GetBytes(B);

			// This overload copies to index 0, as the mV writer does explicitly.
			Array.Copy(bb1, b, 4);
			Array.Copy(bb, 0, b, 4, 4);

			int res = WriteAjuste(b, 0x18, 8);

			return res;
		}
		public int ReadAjuste_R4K(out float A, out float B)
		{
			A = 0;
			B = 0;
			byte[] b = new byte[8];

			int res = ReadAjuste(b, 0x20, 8);
			if (res == 0)
			{
				B = BitConverter.ToSingle(b, 0);
				A = BitConverter.ToSingle(b, 4);
			}
			return res;
		}
		public int WriteAjuste_R4K(float A, float B)
		{

			byte[] b = new byte[8];
			byte[] bb = BitConverter.GetBytes(A);
			byte[] bb1 = BitConverter.GetBytes(B);

			Array.Copy(bb1, b, 4);
			Array.Copy(bb, 0, b, 4, 4);

			int res = WriteAjuste(b, 0x20, 8);

			return res;
		}

		public int ReadAjuste(byte[] data, byte RTMoffset, byte len)
		{
			return ReadAjuste(data, 0, RTMoffset, len);
		}
		/// <summary>
		/// Copies at most len payload bytes, fewer if the reply is shorter, into data at dataOffset
		/// and leaves the rest of data untouched; data needs room for dataOffset + len bytes. Uses
		/// the default -10 attempts.
		/// </summary>
		public int ReadAjuste(byte[] data, byte dataOffset, byte RTMoffset, byte len)
		{
			byte[] resp = null;
			byte[] cmd;

			//Lectura Bloque 3: Datos de Ajuste
			cmd = RTMMetricsBlocks.AjusteCalnoFenReadBlock(RTMoffset, len);

			int res = SendCmd(cmd, out resp);
			if (res == 0 && resp != null && resp.Length > 5)
			{
				Array.Copy(resp, 5, data, dataOffset, Math.Min(len, resp.Length - 5));
			}

			return res;
		}

		public int WriteAjuste(byte[] data, byte RTMoffset, byte len)
		{
			return WriteAjuste(data, 0, RTMoffset, len);
		}
		public int WriteAjuste(byte[] data, byte dataOffset, byte RTMoffset, byte len)
		{
			byte[] resp = null;
			byte[] cmd;

			//Escritura Bloque 3: Datos de Ajuste
			cmd = RTMMetricsBlocks.AjusteCalnoFenWriteBlock(RTMoffset, len, data.Skip(dataOffset).ToArray());

			int res = SendCmd(cmd, out resp);

			return res;
		}

		/// <summary>
		/// Reads in this order: the serial number (a uint at 0xC0), bit 0 of the flag byte at 0xC4,
		/// info strings '0' to '3', then 8 cold-junction records of 14 bytes from 0x50.
		/// </summary>
		public int ReadConfig(out uint serial, out byte gb,
			out string x0, out string x1, out string x2, out string x3,List<CJProperty> cjs)
		{
			int res = 0;
			serial = 0;
			gb = 0;
			string info;
			x0=x1=x2=x3="";
			byte[] data = new byte[4];
			res = ReadAjuste(data, 0xC0, 4);//Número de serie
			if (res == 0)
			{
				serial = BitConverter.ToUInt32(data, 0);
			}
			else return res;
			// A failed serial, flag or info step ends the read with its status.
			data = new byte[1];// flags
			res = ReadAjuste(data, 0xC4, 1);
			if (res == 0)
			{
				gb = (byte)(data[0] & 0x01);
			}
			else return res;

			res = ReadGeneralInfo('0', out info);
			if (res == 0) x0 = info.Trim();
			else return res;
		
			res = ReadGeneralInfo('1', out info);
			if (res == 0) x1 = info.Trim();
			else return res;
				

			res = ReadGeneralInfo('2', out info);
			if (res == 0) x2 = info.Trim();
			else return res;

	
			res=ReadGeneralInfo('3', out info);
			if (res == 0) x3 = info.Trim();
			else return res;


			// cjs must be non-null. Record i sits at 0x50 + i*14, so the last one (i=7) starts at
			// 0xB2 and ends at 0xBF, just below the serial number. A failed record is skipped and
			// the loop goes on, so the result is the status of the last record only.
			cjs.Clear();
			for (int i = 0; i < 8; i++)
			{
				data = new byte[14];
				res = ReadAjuste(data, (byte)(0x50 + i * 14), 14);
				if (res == 0)
				{
					CJProperty prop = new CJProperty();
					prop.CJNumber = i + 1;
					// Record layout: a ushort serial at 0, then the floats R0 at 2, A at 6 and B
					// at 10.
					prop.SerialNumber = BitConverter.ToUInt16(data, 0);
					prop.R0 = BitConverter.ToSingle(data, 2);
					prop.A = BitConverter.ToSingle(data, 6);
					prop.B = BitConverter.ToSingle(data, 10);
					cjs.Add(prop);
				}
			}

			return res;
		}
		/// <summary>
		/// Writes the serial number, updates bit 0 of the flag byte, then writes each present CJ
		/// record with the layout ReadConfig reads; the first failure stops the sequence.
		/// </summary>
		public int WriteConfig(uint serial, byte gb, List<CJProperty> cjs)
		{
			int res = 0;
			byte[] data = BitConverter.GetBytes(serial);
			res = WriteAjuste(data, 0xC0, 4);//Número de serie
			if (res != 0) return res;
			data = new byte[1];
			res = ReadAjuste(data, 0xC4, 1);
			if (res == 0)
			{
				// Read-modify-write keeps bits 1-7; a stored 0x06 with gb 1 becomes 0x07.
				data[0] = (byte)((data[0] & 0xFE) | (gb & 0x01));
				res = WriteAjuste(data, 0xC4, 1);
			}
			if (res != 0) return res;
			for (int i = 0; i < 8; i++)
			{
				// Only the first 8 non-null entries are written; absent entries leave the device's
				// records as they are.
				if (cjs != null && cjs.Count > i && cjs[i] != null)
				{
					data = new byte[14];
					byte[] tmp;
					tmp = BitConverter.GetBytes(cjs[i].SerialNumber);
					Array.Copy(tmp, 0, data, 0, 2);
					tmp = BitConverter.GetBytes(cjs[i].R0);
					Array.Copy(tmp, 0, data, 2, 4);
					tmp = BitConverter.GetBytes(cjs[i].A);
					Array.Copy(tmp, 0, data, 6, 4);
					tmp = BitConverter.GetBytes(cjs[i].B);
					Array.Copy(tmp, 0, data, 10, 4);
					res = WriteAjuste(data, (byte)(0x50 + i * 14), 14);
					if (res != 0) return res;
				}
			}
			return res;
		}
		/// <summary>
		/// Sends a text string through an external port and returns the reply payload as text. The
		/// timeout properties are swapped for the call and restored in finally.
		/// </summary>
		public int SendToCom(char puerto, string datos, out string respuestaStr)
		{
			int res = 0;
			respuestaStr = "";
			byte[] resp = null;

			int tempTimeout = Timeout;
			int tempReintentos = ReintentosPorTimeout;
			// SendCmd's loop sleeps 100 ms per attempt, so these two become its attempt count.
			Timeout = 2100;
			ReintentosPorTimeout = 2;
			try
			{
				byte[] cmd = RTMMetricsBlocks.SendComExtStr(puerto, datos);

				// 2100 * 2 / 100 gives -42: flush first, then up to 42 polls, about 4.2 s.
				res = SendCmd(cmd, out resp, -(Timeout * ReintentosPorTimeout / 100));

				if (res == 0 && resp != null && resp.Length > 5)
				{
					respuestaStr = ExtractString(resp);
				}
			}
			finally
			{
				Timeout = tempTimeout;
				ReintentosPorTimeout = tempReintentos;
			}
			return res;
		}
		#endregion
		#region private Signals
		/// <summary>
		/// Negative numIntentos flushes pending input before writing, and its absolute value is the
		/// number of 100 ms polls. The budget is shared between waiting for the 5-byte header and
		/// waiting for the payload. Byte 3 of the reply is returned as the status.
		/// </summary>
		public int SendCmd(byte[] cmd, out byte[] respuesta, int numIntentos=-10)
		{
			byte[] buff = null;
			int len = 0;

			//Borrar lo que se haya quedado
			while (numIntentos < 0 && sc.bytesToRead() > 0)
			{
				sc.readComm();
				Thread.Sleep(100);
			}

			if (cmd != null && cmd.Length > 0) sc.writeComm(cmd);

			// A zero count still runs the loop once, since it is a do-while.
			int num = Math.Abs(numIntentos);
			do
			{
				//Espera
				Thread.Sleep(100);

				if (buff == null && sc.bytesToRead() < 5)
				{
					num--;
					continue;
				}

				if (buff == null)
				{
					// Encabezado
					buff = new byte[5];
					sc.readCommMC5(ref buff, 0, 5);

					// A header that does not start with '*' gets status 31 written into byte 3,
					// which GetErrorMsg reports as "General error".
					if (buff[0] != '*')
					{
						buff[3] = 31;
						buff[4] = 0;
						respuesta = buff;
						return buff[3];
					}
					// The payload length comes from one byte, so it is at most 255.
					len = buff[4];
				}

				if (len > 0)
				{
					if (sc.bytesToRead() < len)
					{
						num--;
						continue;
					}
					// Growing the buffer keeps the 5 header bytes and reads the payload after
					// them.
					Array.Resize<byte>(ref buff, 5 + len);
					sc.readCommMC5(ref buff, 5, len);
				}
				respuesta = buff;
				return respuesta[3];
			} while (num > 0);

			// Reached when the attempts run out. Status 2 ("Block is incomplete") is returned if
			// no full header or not all of its payload came.
			respuesta = buff;
			if (buff == null || buff.Length < 5 + len) return 2;
			return buff[3];
		}

		/// <summary>
		/// Like SendCmd, but a first reply with status 0 is discarded and the next reply is read
		/// within the same poll budget. A nonzero first status is returned at once.
		/// </summary>
		public int SendCmdCQ(byte[] cmd, out byte[] respuesta, int numIntentos=-10)
		{

			byte[] buff = null;
			int len = 0;

			int stage = 1;

			//Borrar lo que se haya quedado
			while (numIntentos < 0 && sc.bytesToRead() > 0)
			{
				sc.readComm();
				Thread.Sleep(100);
			}

			if (cmd != null && cmd.Length > 0) sc.writeComm(cmd);

			int num = Math.Abs(numIntentos);
			do
			{
				//Espera
				Thread.Sleep(100);

				if (buff == null && sc.bytesToRead() < 5)
				{
					num--;
					continue;
				}

				if (buff == null)
				{
					// Encabezado
					buff = new byte[5];
					sc.readCommMC5(ref buff, 0, 5);

					if (buff[0] != '*')
					{
						buff[3] = 31;
						buff[4] = 0;
						respuesta = buff;
						return buff[3];
					}
					len = buff[4];
				}

				if (sc.bytesToRead() < len)
				{
					num--;
					continue;
				}

				Array.Resize<byte>(ref buff, 5 + len);
				sc.readCommMC5(ref buff, 5, len);
				respuesta = buff;

				if (respuesta[3] == 0 && stage == 1)
				{
					stage++;
					// Clearing buff makes the next poll read a fresh header.
					buff = null;
					continue;
				}
				return respuesta[3];
			} while (num > 0);

			respuesta = buff;
			if (buff == null || buff.Length < 5 + len) return 2;
			return buff[3];
		}

		/// <summary>
		/// Decodes as ASCII the payload after the 5-byte header, limited by byte 4 and the bytes
		/// present. A null block or one of 4 bytes or fewer gives null; a 5-byte block gives "".
		/// </summary>
		public string ExtractString(byte[] bloque,bool Normalize=false)
		{
			if (bloque != null && bloque.Length > 4)
			{
				if (Normalize)
				{
					for (int i = 5; i < bloque.Length; i++)
					{
						// Normalizing overwrites the caller's array, so CR LF in the payload
						// becomes two spaces there too.
						if (bloque[i] < 32) bloque[i] = 32;
					}
	
				}
				return encoding.GetString(bloque, 5, Math.Min(bloque[4], bloque.Length - 5));
			}
			return null;
		}
		#endregion

	}
}
