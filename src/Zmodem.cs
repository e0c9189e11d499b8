using System;
using System.IO;
using System.IO.Ports;

namespace ELRARIO.FileTransfer
{
	/// <summary>
	/// The ZMODEM protocol layer shared by ZmodemSender and ZmodemReceiver: frame types and
	/// flags, header and data subpacket framing with ZDLE escaping, CRC-16 and CRC-32, and
	/// reading from the serial port with timeouts.
	/// </summary>
	public class Zmodem
	{
		#region frame types
		public const int ZRQINIT = 0;		/* Request receive init */
		public const int ZRINIT = 1;		/* Receive init */
		public const int ZSINIT = 2;		/* Send init sequence (optional) */
		public const int ZACK = 3;			/* ACK to above */
		public const int ZFILE = 4;			/* File name from sender */
		public const int ZSKIP = 5;			/* To sender: skip this file */
		public const int ZNAK = 6;			/* Last packet was garbled */
		public const int ZABORT = 7;		/* Abort batch transfers */
		public const int ZFIN = 8;			/* Finish session */
		public const int ZRPOS = 9;			/* Resume data trans at this position */
		public const int ZDATA = 10;		/* Data packet(s) follow */
		public const int ZEOF = 11;			/* End of file */
		public const int ZEOFZ = ZEOF;		/* the sender's name for ZEOF */
		public const int ZFERR = 12;		/* Fatal Read or Write error Detected */
		public const int ZCRC = 13;			/* Request for file CRC and response */
		public const int ZCHALLENGE = 14;	/* Receiver's Challenge */
		public const int ZCOMPL = 15;		/* Request is complete */
		public const int ZCAN = 16;			/* Other end canned session with CAN*5 */
		public const int ZFREECNT = 17;		/* Request for free bytes on filesystem */
		public const int ZCOMMAND = 18;		/* Command from sending program */
		#endregion

		#region header bytes and flags
		// Positions in a header: ZF0..ZF3 for flags, ZP0..ZP3 for a little-endian number.
		public const int ZF0 = 3;
		public const int ZF1 = 2;
		public const int ZF2 = 1;
		public const int ZF3 = 0;
		public const int ZP0 = 0;
		public const int ZP1 = 1;
		public const int ZP2 = 2;
		public const int ZP3 = 3;

		// ZRINIT flags (ZF0)
		public const int CANFDX = 0x01;		/* Rx can send and receive true FDX */
		public const int CANOVIO = 0x02;	/* Rx can receive data during disk I/O */
		public const int CANFC32 = 0x20;	/* Receiver can use 32 bit Frame Check */
		public const int TESCCTL = 0x40;	/* Receiver expects ctl chars to be escaped */

		// ZFILE conversion options (ZF0)
		public const int ZCBIN = 1;			/* Binary transfer - inhibit conversion */
		public const int ZCNL = 2;			/* Convert NL to local end of line convention */
		public const int ZCRESUM = 3;		/* Resume interrupted file transfer */

		// ZFILE management options (ZF1)
		public const int ZMSKNOLOC = 0x80;	/* Skip file if not present at rx */
		public const int ZF1_ZMNEWL = 1;	/* Transfer if source newer or longer */
		public const int ZF1_ZMCRC = 2;		/* Transfer if different file CRC or length */
		public const int ZF1_ZMAPND = 3;	/* Append contents to existing file (if any) */
		public const int ZF1_ZMCLOB = 4;	/* Replace existing file */
		public const int ZF1_ZMNEW = 5;		/* Transfer if source newer */
		public const int ZF1_ZMCHNG = 8;	/* Change filename if destination exists */

		public const uint UNIXFILE = 0x8000;	/* mode bits of a regular file */
		public const int CPMEOF = 0x1A;		/* ^Z, end of a text file */
		#endregion

		#region framing
		private const int ZPAD = '*';		/* Padding character begins frames */
		private const int ZDLE = 0x18;		/* Ctrl-X ZMODEM escape */
		private const int ZBIN = 'A';		/* Binary frame indicator (CRC-16) */
		private const int ZHEX = 'B';		/* HEX frame indicator */
		private const int ZBIN32 = 'C';		/* Binary frame with 32 bit FCS */
		private const int ZRUB0 = 'l';		/* Translate to rubout 0x7f */
		private const int ZRUB1 = 'm';		/* Translate to rubout 0xff */
		private const int XON = 0x11;
		private const int XOFF = 0x13;
		private const int DLE = 0x10;

		// Data subpacket ends
		public const int ZCRCE = 'h';		/* CRC next, frame ends, header packet follows */
		public const int ZCRCG = 'i';		/* CRC next, frame continues nonstop */
		public const int ZCRCQ = 'j';		/* CRC next, frame continues, ZACK expected */
		public const int ZCRCW = 'k';		/* CRC next, ZACK expected, end of frame */

		// What zdlread and zrdata return besides a data byte
		private const int GOTOR = 0x100;
		public const int GOTCRCE = ZCRCE | GOTOR;
		public const int GOTCRCG = ZCRCG | GOTOR;
		public const int GOTCRCQ = ZCRCQ | GOTOR;
		public const int GOTCRCW = ZCRCW | GOTOR;
		private const int GOTCAN = GOTOR | ZDLE;

		public const int ERROR = -1;
		public const int TIMEOUT = -2;
		public const int RCDO = -3;			/* the port was closed or lost */

		private const uint CRC32_RESIDUE = 0xDEBB20E3;	/* CRC-32 of good data followed by its CRC */
		private const int ZATTNLEN = 32;	/* Max length of attention string */
		// How many bytes that cannot start a header zgethdr skips before it gives up: a
		// whole subpacket of the largest block, escaped, fits.
		private const int MAX_GARBAGE = 2 * 8192 + 64;
		#endregion

		#region state
		/// <summary>Header to send; stohdr fills its position bytes.</summary>
		public static byte[] Txhdr = new byte[4];
		/// <summary>The last header received.</summary>
		public static byte[] Rxhdr = new byte[4];
		/// <summary>Binary headers and data go out with CRC-32 when set.</summary>
		public static bool Txfcs32 = false;
		/// <summary>All control characters are escaped on output when set.</summary>
		public static bool Zctlesc = false;

		/// <summary>The attention string the sender gave in its ZSINIT.</summary>
		protected byte[] Attn = new byte[ZATTNLEN];

		/// <summary>How long zgethdr and zrdata wait for a byte, in tenths of a second; negative waits for ever.</summary>
		protected int Rxtimeout = 100;

		// Frame indicator of the last header received; its data subpackets carry the same CRC.
		private int Rxframeind = ZHEX;

		// What each byte needs on output: 0 as it is, 1 escaped, 2 escaped after an '@'.
		private static byte[] zsendline_tab = new byte[256];
		private int lastsent;
		private MemoryStream outq = new MemoryStream();

		// Bytes read from the port and not yet taken.
		private byte[] inbuf = new byte[4096];
		private int inhead, intail;
		#endregion

		/// <summary>
		/// Sets whether every control character is escaped, for both ends in this process.
		/// </summary>
		protected static void Init(bool zctlesc)
		{
			Zctlesc = zctlesc;
			zsendline_init();
		}

		/// <summary>
		/// Builds the output escape table for the current Zctlesc.
		/// </summary>
		protected static void zsendline_init()
		{
			for (int i = 0; i < 256; i++)
			{
				switch (i & 0x7f)
				{
					case ZDLE:
					case DLE:
					case XON:
					case XOFF:
						zsendline_tab[i] = 1;
						break;
					case '\r':
						zsendline_tab[i] = (byte)(Zctlesc ? 1 : 2);
						break;
					default:
						zsendline_tab[i] = (byte)(Zctlesc && (i & 0x60) == 0 ? 1 : 0);
						break;
				}
			}
		}

		#region headers
		/// <summary>
		/// Stores a position in the ZP0..ZP3 bytes of Txhdr, low byte first.
		/// </summary>
		protected static void stohdr(uint pos)
		{
			Txhdr[ZP0] = (byte)pos;
			Txhdr[ZP1] = (byte)(pos >> 8);
			Txhdr[ZP2] = (byte)(pos >> 16);
			Txhdr[ZP3] = (byte)(pos >> 24);
		}

		/// <summary>
		/// The position held in a header's ZP0..ZP3 bytes.
		/// </summary>
		protected static long rclhdr(ref byte[] hdr)
		{
			return (uint)(hdr[ZP0] | hdr[ZP1] << 8 | hdr[ZP2] << 16 | hdr[ZP3] << 24);
		}

		/// <summary>
		/// Sends a hex header: readable characters with a CRC-16, ended by CR LF and, but for
		/// ZFIN and ZACK, an XON. Only the low seven bits of the type go out.
		/// </summary>
		protected void zshhdr(SerialPort port, int type, ref byte[] hdr)
		{
			type &= 0x7f;
			outq.WriteByte(ZPAD);
			outq.WriteByte(ZPAD);
			outq.WriteByte(ZDLE);
			outq.WriteByte(ZHEX);
			ushort crc = CRC.UPDC16((byte)type, 0);
			zputhex(type);
			for (int i = 0; i < 4; i++)
			{
				crc = CRC.UPDC16(hdr[i], crc);
				zputhex(hdr[i]);
			}
			zputhex(crc >> 8);
			zputhex(crc & 0xff);
			outq.WriteByte((byte)'\r');
			outq.WriteByte((byte)'\n' | 0x80);
			if (type != ZFIN && type != ZACK)
				outq.WriteByte(XON);
			flushq(port);
		}

		private void zputhex(int c)
		{
			const string digits = "0123456789abcdef";
			outq.WriteByte((byte)digits[(c >> 4) & 0x0f]);
			outq.WriteByte((byte)digits[c & 0x0f]);
		}

		/// <summary>
		/// Sends a binary header, with a CRC-32 when Txfcs32 is set and a CRC-16 otherwise.
		/// </summary>
		protected void zsbhdr(SerialPort port, int type, ref byte[] hdr)
		{
			outq.WriteByte(ZPAD);
			outq.WriteByte(ZDLE);
			outq.WriteByte((byte)(Txfcs32 ? ZBIN32 : ZBIN));
			byte[] frame = new byte[5];
			frame[0] = (byte)type;
			Array.Copy(hdr, 0, frame, 1, 4);
			uint c32 = 0xFFFFFFFF;
			ushort c16 = 0;
			zsendbytes(frame, frame.Length, ref c16, ref c32);
			zsendcrc(c16, c32, Txfcs32);
			flushq(port);
		}

		/// <summary>
		/// Sends a data subpacket with a CRC-16, ended by frameend (ZCRCE, ZCRCG, ZCRCQ or ZCRCW).
		/// </summary>
		protected void zsdata(SerialPort port, ref byte[] buf, ushort length, byte frameend)
		{
			zsendsub(port, buf, length, frameend, false);
		}

		/// <summary>
		/// Sends a data subpacket with a CRC-32.
		/// </summary>
		protected void zsda32(SerialPort port, ref byte[] buf, ushort length, byte frameend)
		{
			zsendsub(port, buf, length, frameend, true);
		}

		private void zsendsub(SerialPort port, byte[] buf, int length, byte frameend, bool crc32)
		{
			uint c32 = 0xFFFFFFFF;
			ushort c16 = 0;
			zsendbytes(buf, length, ref c16, ref c32);
			outq.WriteByte(ZDLE);
			outq.WriteByte(frameend);
			zsendcrc(CRC.UPDC16(frameend, c16), CRC.UPDC32(frameend, c32), crc32);
			// The receiver answers a ZCRCW subpacket, so flow control is released for it.
			if (frameend == ZCRCW)
				outq.WriteByte(XON);
			flushq(port);
		}

		// Escapes the bytes and adds them to both CRCs.
		private void zsendbytes(byte[] buf, int length, ref ushort c16, ref uint c32)
		{
			for (int i = 0; i < length; i++)
			{
				zsendline(buf[i]);
				c32 = CRC.UPDC32(buf[i], c32);
				c16 = CRC.UPDC16(buf[i], c16);
			}
		}

		// Sends the chosen CRC: CRC-16 high byte first, CRC-32 complemented and low byte first.
		private void zsendcrc(ushort c16, uint c32, bool crc32)
		{
			if (crc32)
			{
				c32 = ~c32;
				for (int i = 0; i < 4; i++, c32 >>= 8)
					zsendline((byte)c32);
			}
			else
			{
				zsendline((byte)(c16 >> 8));
				zsendline((byte)c16);
			}
		}

		private void zsendline(byte c)
		{
			switch (zsendline_tab[c])
			{
				case 1:
					outq.WriteByte(ZDLE);
					c ^= 0x40;
					break;
				case 2:
					// CR after '@' is escaped, as some networks read "@CR" as a command.
					if ((lastsent & 0x7f) == '@')
					{
						outq.WriteByte(ZDLE);
						c ^= 0x40;
					}
					break;
			}
			outq.WriteByte(c);
			lastsent = c;
		}

		private void flushq(SerialPort port)
		{
			port.Write(outq.GetBuffer(), 0, (int)outq.Length);
			outq.SetLength(0);
		}

		/// <summary>
		/// Reads a header of any of the three kinds into hdr and its position into rxpos.
		/// Returns its type, TIMEOUT when nothing arrives within Rxtimeout, ZCAN for five CANs,
		/// RCDO when the port is gone, and ERROR for a bad CRC or too much garbage.
		/// eflag is not used.
		/// </summary>
		protected int zgethdr(SerialPort port, ref byte[] hdr, int eflag, ref uint rxpos)
		{
			int c, garbage = 0, cancount = 0;
			bool pad = false;
			for (;;)
			{
				if ((c = readline(port, Rxtimeout)) < 0)
					return c;
				switch (c & 0x7f)
				{
					case ZPAD:
						pad = true;
						cancount = 0;
						continue;
					case ZDLE:
						if (++cancount >= 5)
							return ZCAN;
						if (!pad)
							continue;
						pad = false;
						if ((c = readline(port, Rxtimeout)) < 0)
							return c;
						if (c == ZBIN || c == ZBIN32 || c == ZHEX)
							break;
						// Not a frame: the byte is looked at again, as it may be a CAN.
						inhead--;
						continue;
					default:
						pad = false;
						cancount = 0;
						if (++garbage > MAX_GARBAGE)
							return ERROR;
						continue;
				}
				Rxframeind = c;
				c = c == ZHEX ? zrhhdr(port, hdr) : zrbhdr(port, hdr, c == ZBIN32);
				if (c >= 0)
					rxpos = (uint)rclhdr(ref hdr);
				return c;
			}
		}

		// Reads the rest of a binary header: type, four bytes and the CRC.
		private int zrbhdr(SerialPort port, byte[] hdr, bool crc32)
		{
			uint c32 = 0xFFFFFFFF;
			ushort c16 = 0;
			byte[] frame = new byte[crc32 ? 9 : 7];
			for (int i = 0; i < frame.Length; i++)
			{
				int c = zdlreadcrc(port, ref c16, ref c32);
				if (c < 0)
					return c;
				if (c > 0xff)
					return c == GOTCAN ? ZCAN : ERROR;
				frame[i] = (byte)c;
			}
			if (crc32 ? c32 != CRC32_RESIDUE : c16 != 0)
				return ERROR;
			Array.Copy(frame, 1, hdr, 0, 4);
			return frame[0];
		}

		// Reads the rest of a hex header: type, four bytes and the CRC-16 as hex digits, then
		// the CR LF after them, so that they do not reach a data subpacket that follows.
		private int zrhhdr(SerialPort port, byte[] hdr)
		{
			ushort crc = 0;
			byte[] frame = new byte[7];
			for (int i = 0; i < frame.Length; i++)
			{
				int hi = zgethex(port), lo = hi < 0 ? hi : zgethex(port);
				if (lo < 0)
					return lo;
				frame[i] = (byte)(hi << 4 | lo);
				crc = CRC.UPDC16(frame[i], crc);
			}
			if (crc != 0)
				return ERROR;
			if (zskip(port, '\r'))
				zskip(port, '\n');
			Array.Copy(frame, 1, hdr, 0, 4);
			return frame[0];
		}

		private int zgethex(SerialPort port)
		{
			int c = readline(port, Rxtimeout);
			if (c < 0)
				return c;
			c &= 0x7f;
			if (c >= '0' && c <= '9')
				return c - '0';
			if (c >= 'a' && c <= 'f')
				return c - 'a' + 10;
			return ERROR;
		}

		// Takes the next byte if it is ch (parity aside) and leaves it otherwise.
		private bool zskip(SerialPort port, int ch)
		{
			int c = readline(port, 1);
			if (c >= 0 && (c & 0x7f) != ch)
				inhead--;
			return c >= 0 && (c & 0x7f) == ch;
		}
		#endregion

		#region data
		/// <summary>
		/// Reads a data subpacket into buf and its length into nbytes, checked with the CRC of
		/// the last header's kind. Returns GOTCRCE, GOTCRCG, GOTCRCQ or GOTCRCW by how it ended,
		/// ERROR for a bad CRC or more data than buf holds, ZCAN, TIMEOUT or RCDO.
		/// </summary>
		protected int zrdata(SerialPort port, ref byte[] buf, ref ushort nbytes)
		{
			bool crc32 = Rxframeind == ZBIN32;
			uint c32 = 0xFFFFFFFF;
			ushort c16 = 0;
			int c, end;
			nbytes = 0;
			while ((end = zdlreadcrc(port, ref c16, ref c32)) <= 0xff)
			{
				if (end < 0)
					return end;
				if (nbytes >= buf.Length)
					return ERROR;
				buf[nbytes++] = (byte)end;
			}
			if (end == GOTCAN)
				return ZCAN;
			for (int i = crc32 ? 4 : 2; i > 0; i--)
			{
				if ((c = zdlreadcrc(port, ref c16, ref c32)) < 0)
					return c;
				if (c > 0xff)
					return c == GOTCAN ? ZCAN : ERROR;
			}
			return (crc32 ? c32 == CRC32_RESIDUE : c16 == 0) ? end : ERROR;
		}

		// zdlread that adds what it read (a frame end as its ZCRCx) to both CRCs.
		private int zdlreadcrc(SerialPort port, ref ushort c16, ref uint c32)
		{
			int c = zdlread(port);
			if (c >= 0)
			{
				c16 = CRC.UPDC16((byte)c, c16);
				c32 = CRC.UPDC32((byte)c, c32);
			}
			return c;
		}

		// Reads one byte of a frame and undoes its escape. Returns the byte, GOTOR with the
		// ZCRCx that ended a subpacket, GOTCAN for five CANs, or ERROR, TIMEOUT or RCDO.
		private int zdlread(SerialPort port)
		{
			int c;
			for (;;)
			{
				if ((c = readline(port, Rxtimeout)) < 0)
					return c;
				if (c == ZDLE)
					break;
				// XON and XOFF are always sent escaped, so bare ones are flow control.
				if ((c & 0x7f) != XON && (c & 0x7f) != XOFF)
					return c;
			}
			for (int cancount = 1; ; )
			{
				if ((c = readline(port, Rxtimeout)) < 0)
					return c;
				switch (c)
				{
					case ZDLE:
						if (++cancount >= 5)
							return GOTCAN;
						continue;
					case ZCRCE:
					case ZCRCG:
					case ZCRCQ:
					case ZCRCW:
						return c | GOTOR;
					case ZRUB0:
						return 0x7f;
					case ZRUB1:
						return 0xff;
					case XON:
					case XOFF:
					case XON | 0x80:
					case XOFF | 0x80:
						continue;
				}
				return (c & 0x60) == 0x40 ? c ^ 0x40 : ERROR;
			}
		}
		#endregion

		#region line
		/// <summary>
		/// Returns the next byte from the port, waiting up to timeout tenths of a second
		/// (for ever when negative); TIMEOUT when none came, RCDO when the port is gone.
		/// What is waiting is read in one call and handed out byte by byte.
		/// </summary>
		protected int readline(SerialPort port, int timeout)
		{
			if (inhead < intail)
				return inbuf[inhead++];
			inhead = intail = 0;
			try
			{
				int ms = timeout < 0 ? SerialPort.InfiniteTimeout : timeout * 100;
				if (port.ReadTimeout != ms)
					port.ReadTimeout = ms;
				intail = port.Read(inbuf, 0, inbuf.Length);
			}
			catch (TimeoutException)
			{
				return TIMEOUT;
			}
			catch (Exception)
			{
				return RCDO;
			}
			if (intail <= 0)
				return RCDO;
			return inbuf[inhead++];
		}

		/// <summary>
		/// Drops all input waiting, both what the port holds and what readline has read.
		/// </summary>
		protected void purgeline(SerialPort port)
		{
			inhead = intail = 0;
			port.DiscardInBuffer();
		}
		#endregion
	}
}
