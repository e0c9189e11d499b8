using System;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.SPOT;

namespace ELRARIO.FileTransfer
{
	/// <summary>
	/// Receiver code for the zmodem file transfer.
	/// </summary>
	public class ZmodemReceiver: Zmodem
	{
		/// <summary>
		/// This member is used to control if file transfer should resume existing downloads.
		/// </summary>
		public bool ResumeEnable = false;

		/// <summary>
		/// Constructor for ZmodemReceiver
		/// </summary>
		/// <param name="sp">The serial port to use for the transfer.</param>
		/// <param name="tryResume">Tells whether or not to try to resume file transfers.</param>
		public ZmodemReceiver(System.IO.Ports.SerialPort sp, bool tryResume) : base()
		{
			Lzmanag = 0;
			CrcEnable = false;
			DisableTimeouts = false;
			RxBinary = false;
			RxASCII = false;
			ThisBinary = false;
			skipifnotfound = false;
			rxbuff = new byte[MAX_BLOCK];
			ZctlEsc = false;
			sPort = sp;
			state = STATES.INIT;
			ResumeEnable = tryResume;
		}
		
		public bool doTasks()
		{
			// Each wait for a header lasts Timeout seconds, or has no limit with DisableTimeouts.
			Rxtimeout = DisableTimeouts ? -1 : zrTimeout * 10;
			switch(state)
			{
				case STATES.INIT:
					// The session gives up, ending with false, once ZRQ_MAX polls have gone unanswered
					// by ZRQINIT, or once ZRQ_MAX ZRQINITs have been received, while waiting for one file.
					if (((init_loops - zrqinits_received) >= ZRQ_MAX) || (zrqinits_received >= ZRQ_MAX)) {
						return false;
					}

					if (pollOnNext) 
					{
						stohdr (MAX_TXFRAME);
						Txhdr[ZF0] |= CANFDX|CANOVIO|CANFC32;
						if (zctlEsc) 
							Txhdr[ZF0] |= TESCCTL;
						zshhdr(sPort, tryzhdrtype, ref Txhdr);	
						init_loops ++;
						// A ZSKIP reply is sent only once; the following polls go back to ZRINIT.
						if (tryzhdrtype == ZSKIP)	/*  Don't skip too far */
							tryzhdrtype = ZRINIT;
						pollOnNext = false;
					}

					int res = zgethdr (sPort, ref Rxhdr, 0, ref rxpos);
					switch (res) {
						case ZRQINIT:
							zrqinits_received ++;
							pollOnNext = true;
							return true;
						case ZEOF:
							Debug.Print ("GOT ZEOF");
							pollOnNext = true;
							return true;
						case TIMEOUT:
							pollOnNext = true;
							return true;
						case ZFILE:
							{
								zconv = Rxhdr[ZF0];
								// The high bit of ZF1 asks for the file to be skipped unless it
								// already exists locally; it is cleared so that zmanag holds only
								// the management option.
								if ((Rxhdr[ZF1] & 0x80) > 0) {
									Rxhdr[ZF1] = (byte)(Rxhdr[ZF1] & ~0x80);
									skipifnotfound = true;
								}
								zmanag = Rxhdr[ZF1];
								ztrans = Rxhdr[ZF2];
								tryzhdrtype = ZRINIT;
								// The buffer is cleared so that procheader's search for zero bytes
								// cannot find fields left over from an earlier, longer header.
								Array.Clear(rxbuff,0,rxbuff.Length);
								nbytes = 0;
								if (zrdata(sPort,ref rxbuff,ref nbytes) == GOTCRCW)
								{
									init_loops = zrqinits_received = 0;
									state = STATES.RECVFILE;
									return(true);
								}

								zshhdr(sPort,ZNAK, ref Txhdr);
								return(true);	/* Request retransmittal */
							}
						case ZSINIT:
							// Once the sender asks for control characters to be escaped, they stay
							// escaped for the rest of the session.
							zctlEsc |= ((TESCCTL & Rxhdr[ZF0]) > 0);

							nbytes = 0;
							if(zrdata(sPort, ref Attn, ref nbytes) == GOTCRCW)
							{
								stohdr(1);
								zshhdr(sPort,ZACK, ref Txhdr);
								return(true);
							}
							zshhdr(sPort,ZNAK, ref Txhdr);
							return(true);	/* Request retransmittal */
						case ZFREECNT:
							stohdr(getfree());
							zshhdr(sPort, ZACK, ref Txhdr);
							return(true);
						case ZCOMMAND:
							zshhdr(sPort, ZACK, ref Txhdr);
							state=STATES.DONE;
							return(true);				
						case ZCOMPL:
							return(true);				
						case ZFIN:
							ackbibi();
							state=STATES.DONE;
							return(true);				
						case ZRINIT:
							return(false);
						case ZCAN:
							return(false);

						default:
							return(true);

					}
				case STATES.RECVFILE:
					if(rzfiles(ref zi) == ERROR)
					{
						return(false);
					}
					return true;
				case STATES.DONE:					
					Debug.Print("Transfer Session Complete");
					return false;
				
				case STATES.TIMED_OUT:
				default:
					return true;
			}
		}
		
		private int rzfiles(ref zfileinfo zm)
		{			
			int c = rzfile(ref zm);
			switch(c)
			{
				case ERROR:
					// The session ends here, so the file is closed with what was written to it.
					if (zm.fs != null)
						zm.fs.Close();
					zm.fs = null;
					break;
				case ZSKIP:
					state=STATES.INIT;
					pollOnNext = true;
					return c;
				case ZEOF:
					state=STATES.INIT;
					pollOnNext = true;
					return c;
			}
			return c;
		}

		private int rzfile (ref zfileinfo zm) 
		{
			zm.eof_seen = false;
			int c, n = ZRQ_MAX;

			if (procheader (ref rxbuff, nbytes, ref zm)==-1) {
				tryzhdrtype = ZSKIP;
				return(ZSKIP);
			}

			if (processZFileInfo(ref zm) != 0) {
				tryzhdrtype = ZSKIP;
				return (ZSKIP);
			}
			
again:		
			/* Loop looking for file data and writing it to disk */
			stohdr(zm.bytes_received);	/* Get start pos from file pos */
			zshhdr (sPort, ZRPOS, ref Txhdr);

nxthdr:
			/* Non-zero offset includes donated bytes */
			switch(c = zgethdr(sPort, ref Rxhdr, 0, ref rxpos))
			{
				case TIMEOUT:
				case ZNAK:
					if (--n >= 0)
						goto again;
					Debug.Print("rzfile(): error: ZNAK or TIMEOUT");
					return ERROR;
				case ERROR:
					if (--n < 0) {
						return ERROR;
					}
					zmputs(ref Attn);
					goto again;
				case ZFILE:
					nbytes = 0;
					if (zrdata (sPort, ref rxbuff, ref nbytes) == ERROR)
						Debug.Print("rzfile(): error on zrdata from ZFILE header.");
					goto again;
				case ZEOF:
					// A ZEOF whose offset differs from the bytes written is ignored, and the loop
					// waits for the next header rather than closing a short file.
					if (rclhdr (ref Rxhdr) != zm.bytes_received) {
						errors = 0;
						goto nxthdr;
					}
					if (!closeit (ref zm))
						return ERROR;
					return (c);
				case ZSKIP:
					if (!closeit (ref zm))
						return ERROR;
					Debug.Print("rzfile(): sender skipped file\r\n");
					return (c);
				case ZDATA:
					// Data is only accepted at the offset already written; otherwise the Attn
					// sequence is sent and a new ZRPOS asks the sender to go back.
					if (rclhdr (ref Rxhdr) != zm.bytes_received) {
						if (--n < 0) {
							Debug.Print("rzfile(): out of sync\r\n");
							return ERROR;
						}
						zmputs(ref Attn);
						goto again;
					}
					for (; ; ) {
						Debug.Print("BYTES SO FAR: " + zm.bytes_received + " of " + zm.bytes_total);
						nbytes = 0;
						switch (c = zrdata (sPort, ref rxbuff, ref nbytes)) {	
						case GOTCRCE:
							// Each good subpacket resets the retry budget to 20, so only
							// consecutive failures can end the transfer.
							n=20;
							if (putsec (ref zm, ref rxbuff, nbytes) == 0) {
								zm.bytes_received += nbytes;
								stohdr(zm.bytes_received);
								zshhdr(sPort, ZACK, ref Txhdr);
								goto nxthdr;
							}
							return ERROR;

						// GOTCRCG means more data follows with no acknowledgement expected, so the
						// loop goes on reading subpackets without sending a header.
						case GOTCRCG:
							n=20;
							if (putsec (ref zm, ref rxbuff, nbytes) == 0) {
								zm.bytes_received += nbytes;
								continue;
							}
							return ERROR;
								
						// GOTCRCQ asks for a ZACK with the current offset, but more data follows
						// in the same frame.
						case GOTCRCQ:
							n=20;
							if (putsec (ref zm, ref rxbuff, nbytes) == 0) {
								zm.bytes_received += nbytes;
								stohdr(zm.bytes_received);
								zshhdr(sPort, ZACK, ref Txhdr);
								continue;
							}
							return ERROR;

						case ZCAN:
							Debug.Print("rzfile(): zrdata returned ZCAN\r\n");
							return ERROR;

						case ERROR:	/* CRC error */
							if (--n < 0) {
								Debug.Print("rzfile(): zrdata returned ERROR\r\n");
								return ERROR;
							}
							Debug.Print("rzfile(): dumping buffer and sending new ZRPOS.");
							// Drops what the port holds and what the base has already read of it.
							purgeline(sPort);
							zmputs(ref Attn);
							goto again;
							
						case TIMEOUT:
							if (--n < 0) {
								Debug.Print("rzfile(): zrdata returned TIMEOUT\r\n");
								return ERROR;
							}

							goto again;

						case GOTCRCW:
							n=20;
							if (putsec (ref zm, ref rxbuff, nbytes) == 0)
							{
								zm.bytes_received += nbytes;
								stohdr(zm.bytes_received);
								// The sender is acknowledged and the receiver then goes back to
								// reading headers, because a CRCW subpacket ends the frame.
								zshhdr(sPort, ZACK|0x80, ref Txhdr);
								goto nxthdr;
							}
							return(ERROR);

						default:
							Debug.Print("rzfile(): unhandled Reply");
							goto again;
						}
					}
				default:
					Debug.Print("rzfile(): zgethdr error");
					return ERROR;
			}
		}
		
		private int putsec(ref zfileinfo zm, ref byte[] buff, ushort nbytes)
		{		
			if (nbytes == 0) {
				return (0);
			}
			if (zm.fs == null)
			{
				Debug.Print("putsec(): File not open.\r\n");
				return ERROR;
			}
			int l=0;
			if (ThisBinary) {
				try
				{
					zm.fs.Write(buff, l, nbytes);
				}
				catch(Exception exc)
				{
					Debug.Print("Putsec(): writing binary data: " + exc.ToString ());
					return ERROR;
				}
			}
			else
			{
				if (zm.eof_seen) {
					return (0);
				}
				for (l = 0; l < nbytes; ++l) {
					// In ASCII mode CRs are dropped, and everything from the first CPMEOF byte
					// onward is discarded for the rest of the file.
					if (buff[l] != '\r') {
						if (buff[l] == CPMEOF) {
							zm.eof_seen = true;
							return (0);
						}
						
						try
						{
							zm.fs.WriteByte(buff[l]);
						}
						catch(Exception exc)
						{ 
							Debug.Print("Putsec(): writing ascii byte. " + exc.ToString ());
							return ERROR;
						}
					}
				}
			}
			return (0);

		}
		
		private void zmputs (ref byte[] s) {
			/*  Send character string, up to its zero byte, without padding or parity bit.
			 *   Each 222 is a pause of one second.
			 */

			for(int i=0;i<s.Length && s[i] != 0;i++)
				if (s[i] != 222){
					sPort.Write (s, i, 1);
				}
				else if (s[i] == 222)
					Thread.Sleep(1000);
			return;
		}
		
		private bool closeit(ref zfileinfo zm)
		{
			try
			{
				// The file ends where the received data ends, so a longer old file leaves no tail.
				zm.fs.SetLength(zm.fs.Position);
				zm.fs.Close();
				zm.fs = null;
			}
			catch
			{
				return (false);
			}
			Debug.Print("Closing File:"+zm.fname);
			return (true);
		}
		
		private void ackbibi() {
		/*
		 * Ack a ZFIN packet, let byegones be byegones
		 */

			int n;

			Readnum = 1;		/* Check frame alignment in zgethdr */
			stohdr (0);
			// ZFIN is sent up to three times, each followed by waiting for the sender's "OO"; a
			// timeout sends it again.
			for (n=3; --n >= 0; ) {
				zshhdr (sPort, ZFIN, ref Txhdr);
				switch(readline(sPort, 100))
				{
					case RCDO:
						break;
					case TIMEOUT:
					default:
						continue;
					case 'O':
						readline(sPort, 1);		/* Discard 2nd 'O' */
						break;
				}
				break;
			}
		}

		private int procheader (ref byte[] buff, uint nbytes, ref zfileinfo zm) {
			/* Process incoming file information into zm structure
			 */
			int l=Array.IndexOf(buff,(byte)0);
			// A zero at index 0, or no zero at all, means there is no file name, and the file is
			// skipped.
			if (l <= 0)
				return -1;

			string name = new string(Encoding.UTF8.GetChars(buff,0,l));
			// Names that are absolute, contain a drive colon or have a ".." part are rejected, so
			// the file stays inside filePrefix.
			if (!isRelativeName(name))
			{
				Debug.Print("Skipping: " + name + ", path leaves the receive folder.");
				return -1;
			}

			zm.fname = new StringBuilder().Append(filePrefix).Append(name).ToString();

			Debug.Print("Receiving File: " + zm.fname + "\r\n");

			int l2 = Array.IndexOf(buff,(byte)0, l+1);
			
			StringBuilder sb = new StringBuilder();
			sb.Append(Encoding.UTF8.GetChars(buff,l+1,l2-l-1));

			Debug.Print("GOT FLAGS: [" + sb.ToString()+"]\r\n");

			// With nothing between the name's zero byte and the next one only the name is known,
			// and the size and other fields keep their old values.
			if(l2 <= l + 1)
				return 0;

			try
			{
				int offset = l+1;
				int i =  bytesToNextSpace(buff,	offset);
				zm.bytes_total = uint.Parse(sb.Clear().Append(Encoding.UTF8.GetChars(buff,offset,i)).ToString());
				sb.Clear();
				offset = offset + i + 1;
				
				// Each optional field is read only while the offset stays before the second zero
				// byte, so a header may stop after any field.
				if (offset >= l2)
					return 0;
			
				i = bytesToNextSpace(buff,offset);
				// The modification time is sent in octal seconds since 1970; e.g. "17" gives 15
				// seconds.
				int lmodtimeoffset = convertOctalStringToDec(ref buff, offset, i);
				zm.modtime = UnixEpoch.AddSeconds(lmodtimeoffset);
				offset = offset + i + 1;
				
				if (offset >= l2)
					return 0;
				
				i = bytesToNextSpace(buff,offset);
				zm.mode = (uint)convertOctalStringToDec(ref buff, offset, i);
				offset = offset + i + 1;
				
				if (offset >= l2)
					return 0;
			
				i = bytesToNextSpace(buff,offset);
				zm.serial_number = uint.Parse(sb.Clear().Append(Encoding.UTF8.GetChars(buff,offset,i)).ToString());
				sb.Clear();
				offset = offset + i + 1;
				
				if (offset >= l2)
					return 0;
			
				i = bytesToNextSpace(buff,offset);
				zm.files_remaining = uint.Parse(sb.Clear().Append(Encoding.UTF8.GetChars(buff,offset,i)).ToString());
				sb.Clear();
				offset = offset + i + 1;
				
				if (offset >= l2)
					return 0;

				i = bytesToNextSpace(buff,offset);
				zm.bytes_remaining = uint.Parse(sb.Clear().Append(Encoding.UTF8.GetChars(buff,offset,i)).ToString());
				sb.Clear();

			}
			catch
			{
				return -1;
			}

			return 0;
		}

		private static bool isRelativeName(string name)
		{
			if (name.Length == 0 || name[0] == '/' || name[0] == '\\' || name.IndexOf(':') >= 0)
				return false;
			string[] parts = name.Split('/', '\\');
			for (int i = 0; i < parts.Length; i++)
			{
				if (parts[i].Trim() == "..")
					return false;
			}
			return true;
		}

		private int convertOctalStringToDec(ref byte[] buff, int offset, int len)
		{
			int retVal = 0;
			int exp = 0;
			StringBuilder sb = new StringBuilder();

			for(int i = len - 1; i >= 0; i--, exp++)
			{
				// Digits are weighted from the rightmost one upward; e.g. "755" is 7*64 + 5*8 + 5
				// = 493. A digit that is not a number throws, and procheader treats that as a bad
				// header.
				retVal += (int)Math.Pow(8,exp) * int.Parse(sb.Clear().Append(Encoding.UTF8.GetChars(buff,i+offset,1)).ToString());
			}
			
			return retVal;
		}

		private int processZFileInfo(ref zfileinfo zm)
		{
			openmode = FileMode.OpenOrCreate;
			zm.bytes_skipped = 0;
			ThisBinary = !RxASCII || RxBinary;
			if (Lzmanag > 0)
				zmanag = Lzmanag;
				
			/* Check for existing file and auto-ASCII night vs. binary */
			if (!RxBinary && zconv == ZCNL)
				ThisBinary = false;
			
			if (zconv == ZCBIN)
				ThisBinary = true;
				

			// Resume is only turned on for binary transfers; ASCII conversion drops CRs, so local
			// lengths would not match the sender's offsets.
			if (ThisBinary && zconv == ZCBIN && ResumeEnable)
				zconv = ZCRESUM;		/* Remote ZMODEM resume (not like YMODEM-g)*/

			if ((zmanag==ZF1_ZMAPND) && zconv != ZCRESUM) {
				openmode = FileMode.Append;
			}
			

			if (skipifnotfound)
			{
				openmode = FileMode.Open;
			}

			if ((zm.mode & UNIXFILE)!=0) {
				ThisBinary = true;
			}

			bool lAccept;
			long lLocalFileLength;
			
			// Existing-file rules are only applied when the file will not simply be resumed,
			// clobbered or appended to; the low five bits of zmanag hold the management option.
			if (zconv != ZCRESUM && !RxClob &&

					(zmanag & 31) != ZF1_ZMCLOB &&

					(zmanag & 31) != ZF1_ZMAPND && File.Exists(zm.fname)) 
			{
					switch (zmanag) 
					{

						case ZF1_ZMNEW:
						case ZF1_ZMNEWL:
							// lAccept is true when the local copy was written after the sender's
							// modification time.
							lAccept = new FileInfo(zm.fname).LastWriteTimeUtc > zm.modtime;
							
							if (zmanag==ZF1_ZMNEW)
							{
								if (lAccept)
								{
									Debug.Print("Skipping: " + zm.fname + ", newer file exists.");
									return -1;
								}
							}
							else // ZF1_ZMNEWL
							{
								lLocalFileLength = new FileInfo(zm.fname).Length;

								// With ZF1_ZMNEWL a file is skipped only when the local copy is
								// both newer and longer than the announced size.
								if (lAccept && lLocalFileLength > zm.bytes_total)
								{
									Debug.Print("Skipping: " + zm.fname + ", newer and longer file exists.");
									return -1;
								}
							}
							break;
						case ZF1_ZMCRC:
							switch(do_crc_check(ref zm, 0))
							{
								case ZCRC_EQUAL: //local and remote files are the same.
									Debug.Print("Skipping, CRC match on local and remote files.");
									return -1;
								case ZCRC_DIFFERS: //local and remote files are different.
									openmode = FileMode.Create;
									Debug.Print("CRC Mismatch, redownloading entire file.");
									break;
								case ERROR:
									return -1;
							}
							break;

						default:
							if ((zmanag & 31) != ZF1_ZMCHNG && !renameExistingFiles)
							{
								Debug.Print("Skipping: " + zm.fname + ", file exists");
								return (-1);
							}
							// Tries the suffixes 1 to 999 on the name; if all of them exist, the
							// name is unchanged and the check below skips the file.
							for (int i = 1; i < 1000; i++) 
							{	
								if(!File.Exists(zm.fname + i.ToString()))
								{
									zm.fname = zm.fname + i.ToString();
									break;
								}
							}
							if(File.Exists(zm.fname))
							{
								Debug.Print("Skipping: " + zm.fname + ", file could not be renamed.");
								return -1;
							}
							break;
					}

			} /* if Curfile exists */
			
			try
			{
				string f = Path.GetDirectoryName(zm.fname);
			
				// need to first test f. if f has a length of 0 then current dir is being used so don't try and create a new absolute path!

				if(f.Length > 0 && !Directory.Exists(f))
				{
					Directory.CreateDirectory(f);
				}
			}
			catch
			{
				Debug.Print("processZfileInfo(): Cannot Create Directory for file, "+zm.fname+ " \r \n");
			}
			
			try
			{
				// do_crc_check can leave fs open, so a stream that is already open is reused
				// rather than opened a second time.
				if(zm.fs == null)
					zm.fs = File.Open(zm.fname, openmode, openmode == FileMode.Append ? FileAccess.Write : FileAccess.ReadWrite);
			}
			catch
			{
				Debug.Print("processZFileInfo(): File open failed.\r\n");
			}

			if (ThisBinary && zconv == ZCRESUM)
			{
				if(zm.fs != null)
				{
					bool update=true;
					
					// With CRC management, the sender's CRC of the first fs.Length bytes must
					// match the local file before the resume offset is kept; on a mismatch the
					// transfer restarts at zero.
					if (zmanag == ZF1_ZMCRC)
					{
						switch(do_crc_check(ref zm,zm.fs.Length))
						{
							case ERROR:
								zm.fs.Close();
								zm.fs = null;
								return (0xc);
							case ZCRC_DIFFERS:	// CRCs don't match
								update = false;
								break;
							case ZCRC_EQUAL: // CRCs match
								break;
						}
					}

					// A local file longer than the announced size cannot be a prefix of it, so the
					// transfer restarts from zero instead of seeking.
					if (zm.fs.Length > zm.bytes_total)
						update = false;			/* File shrunk */

					// Resume restarts on a 1024-byte boundary below the local length, so a partly
					// written last block is sent again; e.g. a local length of 5000 resumes at
					// 4096 (5000 & ~1023).
					zm.bytes_skipped = (uint)(zm.fs.Length & ~1023L);
				
					if (update)
					{
						try
						{
							zm.fs.Seek(zm.bytes_skipped, SeekOrigin.Begin);
						}
						catch
						{
							zm.fs.Close();
							zm.fs = null;
							return (0xc);
						}
					}
					else
					{
						zm.bytes_skipped=0;
					}
					// bytes_received becomes the offset sent in the next ZRPOS, so it must be set
					// before rzfile sends its first header.
					zm.bytes_received = zm.bytes_skipped;
					return (0);
				}
				else
				{
					zm.bytes_skipped = 0;
				}
			}
			
			if (zm.fs == null)
			{
				Debug.Print("processZfileInfo(): Cannot open file, " + zm.fname + " \r \n");
				return ERROR;
			}

			zm.bytes_received = zm.bytes_skipped; 		/* Resuming some bytes? */

			return (0);
		}
		
		private int do_crc_check(ref zfileinfo zm, long check_bytes) 
		{
			uint rcrc, crc = 0xFFFFFFFF;
			long l;
			int lb;
			int n1 = 0, n = 0;
			bool openedFile;
			if(check_bytes > uint.MaxValue)
			{
				Debug.Print("do_crc_check(): filesize too big");
				return(ERROR);
			}
			long bytesTotal = new FileInfo(zm.fname).Length;

			// if caller did not specify how many bytes to test, test the entire file
			if (check_bytes == 0 && bytesTotal != zm.bytes_total) {
				return ZCRC_DIFFERS;		//for speed return immediately if not the same size
			}
			
			//check for readability
			try
			{
				if(zm.fs == null)
				{
					zm.fs = File.Open(zm.fname, FileMode.Open, FileAccess.ReadWrite);
					openedFile =  true;
				}
				else
					openedFile = false;
			}
			catch
			{
				return ERROR;
			}
			{
				l = check_bytes;
				if (l == 0)
					l = bytesTotal;
				while (l-- > 0) 
				{	
					if((lb = zm.fs.ReadByte()) == -1)
						break;
					crc=CRC.UPDC32((byte)lb,crc);
				}
				crc = ~crc;
				// The stream is rewound after hashing, so a caller that keeps it open writes from
				// the start unless it seeks again.
				zm.fs.Seek(0,SeekOrigin.Begin);	
				if (openedFile)
				{
					zm.fs.Close();
					zm.fs = null;
				}
				for (n = 3; --n >= 0; ) 
				{
					stohdr((uint)check_bytes);
					zshhdr(sPort, ZCRC, ref Txhdr);
					{
						while(n < 3)
						{
							rcrc = 0;
							n1 = zgethdr(sPort, ref Rxhdr, 0, ref rcrc);
							switch (n1)
							{
								case ZFIN:
									return ERROR;

								case ZRINIT:
									return (ERROR);

								case ZCAN:
									Debug.Print("do_crc_check(): got ZCAN\r\n");
									return ERROR;

								case ZCRC:
									if (rcrc != crc)
									{
										return (ZCRC_DIFFERS);	/* CRC's don't match, downloaded file needs to be updated */
									} else {
										return (ZCRC_EQUAL);
									}
							}
							// A timeout or any other header ends this wait, and the request is sent again.
							break;
						}
					}
				}
			}
			return (ERROR);
		}

		/// <summary>
		/// Does a strtok like search for the next space or null in a character array. This is primarily used for parsing Zmodem header information.
		/// This function is only aware of space and null 
		/// delimiters and will not keep track of other delimiters.
		/// </summary>
		/// <param name="buff">The bytes to search.</param>
		/// <param name="tokstart">The index in the buffer to start searching at.</param>
		/// <returns>The number of bytes to the next delimiter or a negative value if nothing is found.</returns>
		private static int bytesToNextSpace(byte[] buff, int tokstart)
		{
			// The result is the length of the token from tokstart; a negative value means that
			// neither a space nor a zero byte follows.
			int i = Array.IndexOf(buff,(byte)0x20, tokstart) - tokstart;

			// Search for null if space delim not found. The next token might be the last one.
			if(i < 0)
				i = Array.IndexOf(buff,(byte)0, tokstart) - tokstart;

			return i;
		}

		private ushort getfree() 
		{
			return 0xFFFF;
		}
		
		/// <summary>
		/// there is no need to use anything but zmodem. The original code had this function, this is not used or tested.
		/// </summary>
		int wcreceive()
		{
			return 0;
		}

		private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
		
		private const int ZRQ_MAX = 10;
		
		// Max transfer size
		private ushort MAX_TXFRAME = 1024;		


		// zmodem timeout is a little long. much longer on send than receive because of retries
		private int zrTimeout=2;	/* default receive timeout */

		private byte tryzhdrtype = ZRINIT;
		
		private const int ZCRC_DIFFERS = 0;
		private const int ZCRC_EQUAL = 1;
		
		
	
	#region public members
	
	public string filePrefix="";
	
	/// <summary>
	/// Lzmanag and zmanag are used to tell the modem how to handle local/remote
	/// file name collisions.
	/// </summary>
	private byte Lzmanag = 0;

	public bool CrcEnable = false;

	private bool rxClob = false;
	
	private bool rxBinary = false;

	private bool rxASCII = false;

	private bool ThisBinary = false;
	
	public enum ManageOpts
	{
		NEWORLONGER=1,
		CRC=2,
		APPEND=3,
		CLOBBER=4,
		NEWER=5
	}

	public bool RxClob
	{
		get { return rxClob; }

		// Enabling CLOB now always enables ResumeDownload
		set 
		{ 
			if (value)
				ResumeEnable = true;
			
			rxClob = value;
		}
	}

	public bool RxASCII 
	{
		get { return rxASCII; }
		set 
		{ 
			rxBinary = !value;
			rxASCII = value;
		}
	}

	public bool RxBinary 
	{ 
		get { return rxBinary; }
		set
		{
			rxASCII = !value;
			rxBinary = value;
		}
	}
	
	private bool renameExistingFiles = false;
	private bool zctlEsc = false;
	public bool ZctlEsc 
	{
		get { return zctlEsc; }
		set	
		{
			//inflict changes into global zmodem object
			zctlEsc = value;
			Zmodem.Init(zctlEsc);
		}
	}
	/// <summary>
	/// Set this to true to tell the receiver to rename instead of clobber when
	/// the remote filename already exists locally.
	/// </summary>
	public bool RenameExistingFiles
	{
		get { return renameExistingFiles; }
		set { 	renameExistingFiles = value;
				if(value) // want to rename existing files
					ResumeEnable = false;
		}
	}
	
	private bool skipifnotfound = false;
	
	/// <summary>
	/// Controls wait for first packet behavior
	/// </summary>
	public bool DisableTimeouts = false;
	
	public int Timeout
	{
		get {return zrTimeout;}
		set {
			if(value == 0)
				DisableTimeouts = true;
			zrTimeout = value;
		}
	}
	
	
	//zmrecver settings
	public ManageOpts LocalManagement
	{
		get { return (ManageOpts) Lzmanag; }
		set { Lzmanag = (byte)value;}
	}
	
	#endregion
	
	
	#region private members
	
	private STATES state;
	
	private enum STATES 
	{
		INIT,
		RECVFILE,
		DONE,
		TIMED_OUT
	}
	
	private FileMode openmode;

	private byte zconv = 0;
	private byte zmanag = 0;
	private byte ztrans = 0;

	private System.IO.Ports.SerialPort sPort;

	private bool pollOnNext = true;

	private ushort Readnum = 8192;	/* default packet size for reading */

	/// <summary>
	/// This object holds all zmodem incoming rx file info.
	/// </summary>
	internal struct zfileinfo
	{
			public string fname;
			public DateTime modtime;
			public uint mode;
			public uint bytes_total;
			public uint bytes_sent;
			public uint bytes_received;
			public uint bytes_skipped;
			public uint bytes_remaining;
			public uint files_remaining;
			public uint serial_number;
			public bool eof_seen;		/* true if ^Z/CPMEOF has been seen */
			public System.IO.FileStream fs;
	}

	private int buffersize = 32768;
	private byte[] rxbuff;
	private int zrqinits_received = 0;
	private int init_loops = 0;
	private uint rxpos = 0;
	private ushort nbytes= 0; 
	
	private int errors = 0;
	
	private const ushort MAX_BLOCK = 8192;
	
	private zfileinfo zi = new zfileinfo();
	
	#endregion
}
}
