/*
 * Drives the sending side of a ZMODEM transfer of one file over a serial port, as a state machine
 * advanced by repeated calls to doTasks until it returns false. Each call moves through three
 * phases recorded in inTransfer and allDone. The first is the handshake: ZRQINIT, then the
 * receiver's ZRINIT, then ZSINIT until ZACK. The second is the file: a ZFILE header with the name,
 * then one data frame from sendFData each time the receiver acknowledges or repositions. The third
 * is the closing ZFIN exchange. Header framing, CRC subpackets and the shared Txhdr and Rxhdr
 * buffers come from the Zmodem base class.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.IO;
using Microsoft.SPOT;

namespace ELRARIO.FileTransfer
{
    /// <summary>
    /// This is currently a 1 way sender.
    /// Sends a single file to the remote side over a serial port.
    /// </summary>
    public class ZmodemSender : Zmodem
    {
        // Zrequest to send .. never more than 10 times
        private const int ZRQ_MAX = 10;
        /// <summary>
        /// ZRQ_TIMEOUT is a constant, so its value of 2 is already in place here although it is
        /// declared below; ZRQINITs are spaced at least two seconds apart.
        /// </summary>
        private static TimeSpan tsZRQTimeout = new TimeSpan(0, 0, ZRQ_TIMEOUT);
        private const int ZRQ_TIMEOUT = 2;
        private string fileName;
        private SerialPort sPort;
        private bool inTransfer;
        private bool allDone;
        /// <summary>
        /// Time of the last ZRQINIT, held as a TimeSpan of UtcNow ticks; it is set at construction,
        /// so the first ZRQINIT also waits two seconds.
        /// </summary>
        private TimeSpan tsStart;
        /// <summary>
        /// Counts ZRQINITs sent plus failed ZFILE and ZFIN rounds; doTasks gives up once this
        /// reaches ZRQ_MAX.
        /// </summary>
        private int zrqinits_sent;
        private ushort MAX_BLOCK = 8192;
        private ushort MAX_TXFRAME = 1024;
        /// <summary>
        /// sendFData reads at most Rxbuflen bytes into this buffer, and getZRInit caps Rxbuflen at
        /// MAX_TXFRAME, so a frame always fits.
        /// </summary>
        private byte[] txbuff;
        private byte[] rxbuff;
        private int count;
        private bool Wantfcs32;
        /// <summary>
        /// The receiver's buffer size after clamping in getZRInit; it also sets how many file bytes
        /// go into each data frame.
        /// </summary>
        private ushort Rxbuflen;
        private ushort Txwindow;
        private ushort Tframlen;
        private ushort blklen;
        private ushort blkopt;
        private byte Lzconv;
        private byte Lzmanag;
        private byte Lztrans;
        private byte Lskipnocor;
        private int Rxflags;
        private int Rxflags2;
        /// <summary>
        /// Set when the receiver's ZRINIT gave a nonzero buffer length; it makes sendFData end
        /// every full frame with ZCRCW.
        /// </summary>
        private bool rxBuffIsSet;
        private int errors;
        private FileStream fs;
        private bool fsOpen;
        /// <summary>
        /// File offset of the next data frame; it follows the position the receiver asks for and is
        /// the value carried in ZDATA and ZEOF headers.
        /// </summary>
        private uint bytes_sent;
        DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        public ZmodemSender(SerialPort port, string filename)
        {
            this.sPort = port;
            this.fileName = filename;

            this.inTransfer = false;
            this.allDone = false;

            this.zrqinits_sent = 0;

            this.txbuff = new byte[MAX_BLOCK];
            this.rxbuff = new byte[128];
            count = 0;
            tsStart = new TimeSpan(DateTime.UtcNow.Ticks);
            // getZRInit overwrites this with the receiver's clamped value before sendFData uses
            // it.
            Rxbuflen = 16384;
            Tframlen = MAX_TXFRAME;
            blklen = 128;
            blkopt = 0;
            // CRC-32 is only requested here; getZRInit enables it only if the receiver also
            // reports CANFC32.
            Wantfcs32 = true;
            Lzconv = 0;
            Lzmanag = 0;
            Lztrans = 0;
            Lskipnocor = 0;
            Init(false);
        }

        /// <summary>
        /// Advances the session by one step per call and returns true while the caller should call
        /// again. False means the session finished, gave up, or found the file missing. The phases
        /// run in order within one call, so a ZACK to ZSINIT leads straight into sending the file,
        /// and a finished file leads straight into ZFIN.
        /// </summary>
        public bool doTasks()
        {

            if (!this.inTransfer & (this.zrqinits_sent < ZRQ_MAX))
            {
                // sendZRQInit returns -1 until the two-second spacing has passed, so most calls
                // during the handshake do nothing and return true.
                if (sendZRQInit() > 0)
                    if (getZRInit())
                    {
                        Debug.Print("Got ZRINIT Message.");
                        // If the receiver does not answer this ZSINIT with ZACK, the handshake
                        // starts over with a new ZRQINIT on a later call.
                        byte[] attn = Encoding.UTF8.GetBytes("0");
                        if (sendZSInit(ref attn, (ushort)attn.Length) == 0)
                        {
                            this.inTransfer = true;
                            Debug.Print("Got ACK to our ZSINIT");
                        }
                    }
            }
            // This check comes after the handshake, so the reply to the tenth ZRQINIT is still
            // read; failed file and finish rounds below raise the same counter.
            if (this.zrqinits_sent >= ZRQ_MAX)
            {
                Debug.Print("Too Many Attempts, quitting.");
                if (fsOpen)
                {
                    fs.Close();
                    fsOpen = false;
                }
                return false;
            }
            if (this.inTransfer && !this.allDone)
            {
                if (!System.IO.File.Exists(this.fileName))
                {
                    Debug.Print("File Does Not Exist, exiting");
                    return false;
                }
                FileInfo fi = new FileInfo(this.fileName);
                // A nonzero result resets nothing: the file stays open, and the next call resends
                // ZFILE, after which sendFData seeks to whatever offset the receiver then asks
                // for.
                if (sendZFile(fi) == 0)
                    this.allDone = true;
                else
                    this.zrqinits_sent++;
            }
            if (this.allDone)
            {

                // ZFIN is resent on each later call until the receiver answers with ZFIN or the
                // attempt count runs out.
                if (sendZFIN() == 0)
                {
                    Debug.Print("OVER AND OUT");
                    return false;
                }
                else
                    this.zrqinits_sent++;

            }
            return true;
        }

        /// <summary>
        /// Returns -1 without sending when fewer than ZRQ_TIMEOUT seconds have passed since the
        /// last ZRQINIT or construction; otherwise it sends a hex ZRQINIT header and returns 1.
        /// </summary>
        private int sendZRQInit()
        {
            TimeSpan tsEnd = new TimeSpan(DateTime.UtcNow.Ticks);
            if (tsEnd - tsStart < tsZRQTimeout)
            {
                // we haven't waited long enough to retry another zRQ
                return -1;
            }
            tsStart = tsEnd;


            //write out our ZRqinit message 
            Debug.Print("Sending init...");
            // A ZRINIT the receiver sent before this ZRQINIT would be taken for the reply to it,
            // or for the end of the file later on, so waiting input is dropped first.
            purgeline(this.sPort);
            zshhdr(this.sPort, Zmodem.ZRQINIT, ref Zmodem.Txhdr);
            this.zrqinits_sent++;
            if (this.zrqinits_sent == ZRQ_MAX)
            {
                Debug.Print("Too Many ZRinits issued, aborting zmodem transfer");
            }
            return 1;

        }

        /// <summary>
        /// Check for ZrINIT...
        /// </summary>
        /// <returns></returns>
        private bool getZRInit()
        {
            // Reads one header, and only ZRINIT returns true. In that case the CRC mode,
            // control-character escaping, frame size and block length are first set from the
            // receiver's flags and buffer size.
            uint rxpos = 0;

            switch (zgethdr(this.sPort, ref Rxhdr, 0, ref rxpos))
            {
                default:
                    // Unexpected headers are answered with ZNAK; a timeout, ZRQINIT or ZCAN below
                    // gets no reply.
                    zshhdr(this.sPort, Zmodem.ZNAK, ref Zmodem.Txhdr);
                    return false;
                case Zmodem.ZCHALLENGE:
                    // ZCHALLENGE is answered by echoing its value back in a ZACK.
                    stohdr(rxpos);
                    zshhdr(this.sPort, Zmodem.ZACK, ref Zmodem.Txhdr);
                    return false;
                case Zmodem.ZCOMMAND:
                    return false;
                case Zmodem.ZRINIT:
                    // The receiver's capability flags are in byte 3 of the header and its extra
                    // flags in byte 2.
                    this.Rxflags = Zmodem.Rxhdr[3];
                    this.Rxflags2 = Zmodem.Rxhdr[2];
                    Zmodem.Txfcs32 = Wantfcs32 && (this.Rxflags & CANFC32) == CANFC32;

                    bool wasesc = Zmodem.Zctlesc;
                    Zmodem.Zctlesc = (Rxflags & Zmodem.TESCCTL) == Zmodem.TESCCTL;
                    // The line encoding is set up again only when the escaping mode actually
                    // changed.
                    if (Zmodem.Zctlesc != wasesc)
                        zsendline_init();
                    // The buffer size is little-endian over ZP0 and ZP1: ZP0=0x00 with ZP1=0x02
                    // gives 512.
                    Rxbuflen = (ushort)(Zmodem.Rxhdr[ZP0] + (Zmodem.Rxhdr[ZP1] << 8));
                    if (Rxbuflen > 0)
                        rxBuffIsSet = true;
                    if ((Rxflags & CANOVIO) != CANOVIO)
                        Txwindow = 0;			/* Disable Tx window */

                    // Zero or out-of-range sizes become MAX_BLOCK, and the next step caps that at
                    // Tframlen, so Rxbuflen ends between 32 and 1024. A receiver reporting 0 gets
                    // 1024-byte frames; one reporting 512 gets 512.
                    if (Rxbuflen < 32 || Rxbuflen > MAX_BLOCK)
                    {
                        /* Receiver has no buffer limit */
                        Rxbuflen = MAX_BLOCK;
                    }

                    if (Rxbuflen > Tframlen)
                    {
                        Rxbuflen = Tframlen;
                    }

                    if (Rxbuflen == 0)
                        Rxbuflen = MAX_TXFRAME;

                    Debug.Print("getZRinit(): Rxbuflen= " + Rxbuflen.ToString());
                    // blklen starts at 128 and rises with baud rate: above 300 it becomes 256,
                    // above 1200 it becomes 512, and above 2400 it becomes 1024. At 115200 baud it
                    // is 1024 before being capped at Rxbuflen.
                    if (blklen < 1024)
                    {		/* Command line override? */
                        if (this.sPort.BaudRate > 300)
                            blklen = 256;
                        if (this.sPort.BaudRate > 1200)
                            blklen = 512;
                        if (this.sPort.BaudRate > 2400)
                            blklen = 1024;
                    }
                    if (blklen > this.Rxbuflen)
                        blklen = this.Rxbuflen;
                    if (this.blkopt > 0 && this.blklen > this.blkopt)
                        blklen = this.blkopt;
                    Debug.Print("getZRinit(): blklen= " + blklen.ToString());
                    Debug.Print("getZRinit(): Txwindow=" + Txwindow.ToString());
                    return true;

                case Zmodem.TIMEOUT:
                case Zmodem.ZRQINIT:
                //This is normal we'll get these next to startup... need to keep going..
                case Zmodem.ZCAN:
                    return false;
            }
        }
        /// <summary>
        /// Sends ZSINIT with the attention string and waits for one header, repeating on
        /// unrecognized replies. It returns 0 on ZACK. It returns -1 on ZRINIT, on ZCAN, or after
        /// the sixth unrecognized reply, since errors must exceed 5 to leave the loop.
        /// </summary>
        private int sendZSInit(ref byte[] attn, ushort attn_len)
        {
            int status;
            uint rxpos = 0;
            this.errors = 0;
            do
            {
                stohdr(0);
                // When escaping was negotiated, TESCCTL is echoed in ZF0 and a hex header is used;
                // otherwise a binary header is sent with the negotiated CRC.
                if (Zctlesc)
                {
                    Txhdr[ZF0] |= TESCCTL;
                    zshhdr(this.sPort, Zmodem.ZSINIT, ref Txhdr);
                    // The data subpacket after a hex header carries a CRC-16.
                    zsdata(this.sPort, ref attn, attn_len, ZCRCW);
                }
                else
                {
                    zsbhdr(this.sPort, Zmodem.ZSINIT, ref Txhdr);
                    ZSDATA(ref attn, attn_len, ZCRCW);
                }

                status = zgethdr(this.sPort, ref Zmodem.Rxhdr, 0, ref rxpos);
                switch (status)
                {
                    default:
                        Debug.Print("sendZSInit(): IN DEFAULT" + status.ToString());
                        this.errors++;
                        break;
                    case ZACK:
                        Debug.Print("sendZSInit(): GOT ZACK");
                        return 0;
                    case ZRINIT:
                        Debug.Print("sendZSInit(): GOT ZRINIT");
                        return -1;
                    case ZCAN:
                        Debug.Print("sendZSInit(): GOT ZCAN");
                        return -1;
                }
            }
            while (this.errors <= 5);
            Debug.Print("sendZSInit(): GOT TOO MANY ERROR");
            return -1;
        }

        /// <summary>
        /// Uses the CRC-32 data subpacket when getZRInit enabled Txfcs32, and the CRC-16 form
        /// otherwise.
        /// </summary>
        private void ZSDATA(ref byte[] buff, ushort length, byte frameend)
        {
            if (Txfcs32)
            {
                zsda32(this.sPort, ref buff, length, frameend);
                return;
            }
            else
            {
                zsdata(this.sPort, ref buff, length, frameend);
            }
        }
        /// <summary>
        /// Builds the base-8 digits most significant first: each pass takes num % 8, divides num,
        /// then inserts the digit at the front. For 10 this inserts 2 and then 1, giving "12"; for
        /// 0 the loop never runs.
        /// </summary>
        private string makeOctalString(uint num)
        {
            StringBuilder sb = new StringBuilder();

            for (uint digit; num > 0; num /= 8, sb.Insert(0, digit.ToString(), 1))
                digit = num % 8;
            return sb.ToString();
        }

        /// <summary>
        /// Sends ZFILE with the name, then serves the receiver in an inner loop. Each ZACK or ZRPOS
        /// sends one frame from the offset it carries; any unrecognized header resends ZFILE.
        /// Returns 0 on ZRINIT or ZSKIP. Returns -1 on ZCAN, ZABORT, ZFIN, ZRQINIT, timeout, an
        /// overlong name, or a failed file open.
        /// </summary>
        private int sendZFile(FileInfo fi)
        {
            int status;
            uint rxpos = 0;
            StringBuilder sb = new StringBuilder();

            // Whole seconds since 1970 of the last write: the tick difference divided by
            // 10,000,000 ticks per second.
            long modtime = fi.LastWriteTimeUtc.Subtract(epoch).Ticks / TimeSpan.TicksPerSecond;

            do
            {

                //we have our filename/stats... now send it...
                stohdr(0);
                // ZF3 to ZF1 carry the conversion, management and transport options, all zero as
                // constructed; ZMSKNOLOC is added when Lskipnocor is set.
                Zmodem.Txhdr[ZF3] = Lzconv;
                Zmodem.Txhdr[ZF2] = Lzmanag;
                if (Lskipnocor > 0)
                    Zmodem.Txhdr[ZF2] |= ZMSKNOLOC;
                Zmodem.Txhdr[ZF1] = Lztrans;
                Zmodem.Txhdr[ZF0] = 0;
                zsbhdr(this.sPort, Zmodem.ZFILE, ref Zmodem.Txhdr);

                sb.Clear();
                // The name gets two NULs in the string and two more zero bytes from the larger
                // array, so "a.txt" becomes 5 name bytes plus four zeros, 9 bytes in all.
                sb.Append(fi.Name + "\0\0");
                byte[] tmp = Encoding.UTF8.GetBytes(sb.ToString());
                byte[] fname = new byte[tmp.Length + 2];
                Array.Copy(tmp, fname, tmp.Length);
                Debug.Print("Sending ZDATA with string: " + sb.ToString());
                if (fname.Length > MAX_TXFRAME)
                {
                    Debug.Print("sendZFile(): File string is too long. Aborting");
                    return -1;
                }
                ZSDATA(ref fname, (ushort)fname.Length, ZCRCW);
                bool resend = false;
                while (!resend)
                {
                    status = zgethdr(this.sPort, ref Zmodem.Rxhdr, 0, ref rxpos);
                    switch (status)
                    {
                        default:
                            resend = true;
                            break;
                        case ZCAN:
                            Debug.Print("sendZFile(): got ZCAN");
                            return -1;
                        case ZFIN:
                            Debug.Print("sendZFile(): got ZFIN");
                            return -1;
                        case ZACK:
                            Debug.Print("sendZFile(): got ZACK " + status.ToString() + " with offset " + rxpos.ToString());
                            if (this.sendFData(fi, rxpos, ZACK) != 0)
                            {
                                return -1;
                            }
                            break;
                        case ZRPOS:
                            Debug.Print("sendZFile(): got ZRPOS " + status.ToString() + " with offset " + rxpos.ToString());
                            if (this.sendFData(fi, rxpos, ZRPOS) != 0)
                            {
                                return -1;
                            }
                            break;
                        case ZABORT:
                            Debug.Print("sendZFile(): got ABORT");
                            return -1;
                        case ZSKIP:
                            Debug.Print("sendZFile(): got ZSKIP");
                            return 0;
                        case ZCRC:
                            Debug.Print("sendZFile(): got ZCRC");
                            break;
                        case ZRINIT:
                            Debug.Print("sendZFile(): got ZRINIT time to move on.");
                            try
                            {
                                // The receiver's ZRINIT ends the file, so it is closed here;
                                // fsOpen is cleared even if closing fails.
                                if (fs != null)
                                {
                                    this.fs.Close();
                                }
                            }
                            catch (IOException e)
                            {
                                Debug.Print("Problem Closing file after transfer. " + e.ToString());
                            }
                            fsOpen = false;
                            return 0;
                        case ZRQINIT:
                            Debug.Print("sendZFile(): got ZRQINIT remote site is sender!");
                            return -1;
                        case TIMEOUT:
                            Debug.Print("sendZFile(): got TIMEOUT");
                            return -1;
                    }
                }
            } while (true);
        }

        /// <summary>
        /// Sends one data frame of the file, starting at the offset the receiver asked for.
        /// At the end of the file a ZEOF header follows the frame.
        /// </summary>
        /// <param name="fi"></param>
        /// <param name="rxpos"></param>
        /// <param name="lastHdr"></param>
        /// <returns></returns>
        private int sendFData(FileInfo fi, uint rxpos, byte lastHdr)
        {
            int thisblklen;
            byte c;
            // The file is opened only for the first frame and stays open across calls; bytes_sent
            // restarts at 0 each time it is opened.
            if (!this.fsOpen)
            {
                try
                {
                    this.fs = File.OpenRead(fi.FullName);
                }
                catch (Exception e)
                {
                    fsOpen = false;
                    Debug.Print(e.ToString());
                    return -1;
                }
                fsOpen = true;
                bytes_sent = 0;




            }
            // Every frame seeks to the offset the receiver gave, so a ZRPOS after a lost frame
            // resends from that point.
            this.fs.Seek(rxpos, SeekOrigin.Begin);
            if (rxpos != bytes_sent)
            {
                Debug.Print("sendFData(): Jumping (missed pckt or resume)");
                this.bytes_sent = rxpos;
            }
            thisblklen = fs.Read(txbuff, 0, Rxbuflen);
            if (thisblklen == 0)
            {
                Debug.Print("N bytes returned.. is this an empty file?");
            }
            // A short read ends the frame with ZCRCE. A full frame ends with ZCRCW when the
            // receiver lacks full duplex or gave a buffer size, ZCRCQ when it can overlap I/O, and
            // ZCRCG otherwise. With Rxbuflen 1024, a 2500-byte file goes out as 1024, 1024 and 452
            // bytes, the last with ZCRCE. An exact multiple of 1024 ends with an empty ZCRCE
            // frame.
            if (thisblklen < Rxbuflen)
            {
                c = ZCRCE;		//send entire frame
                //now we can tell sender we are done
                Debug.Print("End of file seen");
            }
            else if ((this.Rxflags & Zmodem.CANFDX) != Zmodem.CANFDX || rxBuffIsSet)
            {
                c = ZCRCW;
            }
            else if ((this.Rxflags & Zmodem.CANOVIO) == Zmodem.CANOVIO)
            {
                c = ZCRCQ;
            }
            else
            {
                c = ZCRCG;
            }
            // A ZDATA header with the current offset precedes the frame, except when a ZCRCQ frame
            // follows a ZACK.
            if (c != ZCRCQ || lastHdr != ZACK)
            {
                stohdr(bytes_sent);
                zsbhdr(this.sPort, Zmodem.ZDATA, ref Zmodem.Txhdr);
            }
            ZSDATA(ref txbuff, (ushort)thisblklen, c);

            bytes_sent += (ushort)thisblklen;
            // After the last frame, ZEOF carries the final offset, which is the total number of
            // bytes read, such as 2500.
            if (c == ZCRCE)
            {
                stohdr(bytes_sent);
                zsbhdr(this.sPort, Zmodem.ZEOFZ, ref Zmodem.Txhdr);
            }
            return 0;
        }
        /// <summary>
        /// Sends a hex ZFIN header and reads a single reply. Only a ZFIN reply returns 0, after the
        /// two closing O characters are written; any other reply returns -1, which doTasks counts
        /// as a failed attempt.
        /// </summary>
        private int sendZFIN()
        {
            stohdr(0);
            zshhdr(this.sPort, Zmodem.ZFIN, ref Zmodem.Txhdr);
            uint rxpos = 0;
            int status = zgethdr(this.sPort, ref Zmodem.Rxhdr, 0, ref rxpos);
            switch (status)
            {

                case TIMEOUT:
                    Debug.Print("sendZFIN(): got TIMEOUT instead of zfin");
                    break;
                case ZCAN:
                    Debug.Print("sendZFIN(): got zcan instead of zfin");
                    break;

                case ZFIN:
                    // Send 2 Os and be done
                    sPort.Write("O");
                    sPort.Write("O");
                    return 0;
            }
            return -1;
        }
        /// <summary>
        /// fs is null when no frame was ever sent, so Close then throws; that exception is caught
        /// and logged like a failed close.
        /// </summary>
        ~ZmodemSender()
        {
            try
            {
                fs.Close();
            }
            catch (Exception)
            {
                Debug.Print("Closing object exception in File Close.");
            }
        }
    }
}
