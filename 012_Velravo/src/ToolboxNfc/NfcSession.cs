/*
 * Wraps blocking NFC tag access in tasks for one connection at a time. StartSession returns a task
 * that SetTag completes when a tag is delivered, and SetTag also marks the session active.
 * ReadAsync and WriteAsync each create a fresh tcs and call the subclass Read or Write
 * synchronously under the lock. Read or Write completes tcs with data; on failure it either
 * completes it with null or calls StopSession, which deactivates the session and completes tcs
 * with null. NfcFinderSession uses NfcV multiple-block commands on 4-byte blocks. Nfc7MSession
 * reads NDEF external records and writes Mifare Ultralight pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Nfc;
using Android.Webkit;
using Android.OS;
using Android.Nfc.Tech;
using ToolboxNfc.Model;
using Velravo.WebApp;
using Microsoft.Extensions.Logging;
using Java.Lang;
using GarlaVia;

namespace ToolboxNfc
{
    #region nfc sessions

    /// <summary>
    /// Base class for NFC session operation household
    /// </summary>
    public abstract class NfcSession
    {
        protected SemaphoreSlim sem;
        protected int writeOffset;
        /// <summary>
        /// Result of the current read or write, replaced by each ReadAsync and WriteAsync call.
        /// </summary>
        protected TaskCompletionSource<NfcDeviceData> tcs;
        protected bool isActive;
        protected byte[] config;
        /// <summary>
        /// Guards the start, stop, read and write paths. C# lock can be re-entered by the same
        /// thread, so a Read or Write that calls StopSession while ReadAsync or WriteAsync holds
        /// the lock does not deadlock.
        /// </summary>
        protected object mutex;
        protected Tag tag; // tag associated with the session.
        private readonly ILogger<NfcSession> logger;

        /// <summary>
        /// Completed by SetTag, which turns a pending StartSession into true.
        /// </summary>
        private TaskCompletionSource<bool> tcsActive;

        protected abstract void Read(int readOffset, int readSize);
        protected abstract void Write();

        public NfcSession(ILoggerFactory loggerFactory)
        {
            if (loggerFactory is null)
            {
                throw new ArgumentNullException(nameof(loggerFactory));
            }
            logger = loggerFactory.CreateLogger<NfcSession>();
            mutex = new object();
        }

        public Task<bool> StartSession()
        {
            lock (mutex)
            {
                logger.LogDebug("StartSession");
                // isActive is not set here; only SetTag sets it.
                if (isActive)
                {
                    logger.LogWarning("Error: session is already active.");
                    return Task.FromResult(false);
                }
                sem = new SemaphoreSlim(0);
                tcsActive = new TaskCompletionSource<bool>();
                return tcsActive.Task;
            }
        }

        public Task<bool> StopSession()
        {
            lock (mutex)
            {
                logger.LogDebug("StopSession");
                // SetTag sets isActive and this method clears it, so a second stop fails this
                // check.
                if (!isActive)
                {
                    logger.LogWarning("Error: session is not active.");
                    return Task.FromResult(false);
                }

                // isActive is cleared before tcs completes, so continuations that run inline
                // already see the session as stopped.
                isActive = false;
                TaskCompletionSource<bool> res = new TaskCompletionSource<bool>();
                res.TrySetResult(true);                               // never fails, since there is only one stop.
                // Read and Write failures come through here, so a failed read or write completes
                // with null rather than faulting.
                tcs?.TrySetResult(null);                              // fails at the second and subsequent call. ignore the failure.
                sem.Release();                                        // unblocks Read operation
                return res.Task;
            }
        }

        public Task<NfcDeviceData> ReadAsync(int offset, int size)
        {
            lock (mutex)
            {
                if (!isActive)
                {
                    // Returns a null Task, not a completed one, when no tag is active.
                    return null;
                }
                logger.LogDebug("ReadAsync");
                sem.Release();                                        // unblocks Read operation
                tcs = new TaskCompletionSource<NfcDeviceData>();      // establish connection between thread and continuation
                // Read runs on the calling thread while holding mutex, so the returned task is
                // normally complete already. A concurrent call from another thread waits at the
                // lock.
                Read(offset, size);                                   // performs blocking device operation
                return tcs.Task;
            }
        }

        public void SetTag(Tag tag)
        {
            // A second call replaces the tag and leaves the session active.
            this.tag = tag ?? throw new ArgumentNullException(nameof(tag));
            isActive = true;
            logger.LogDebug("ACTIVE");
            // Before the session is started, tcsActive is null.
            tcsActive?.TrySetResult(true);
        }

        public Task<NfcDeviceData> WriteAsync(byte[] config, int writeOffset)
        {
            lock (mutex)
            {
                if (!isActive)
                {
                    return null;
                }
                logger.LogDebug("WriteAsync");
                this.writeOffset = writeOffset;
                this.config = config;                               // data to be written is cached here

                tcs = new TaskCompletionSource<NfcDeviceData>();    // establish connection between thread and continuation
                sem.Release();                                      // unblocks Write operation
                Write();                                            // performs blocking device operation
                return tcs.Task;
            }
        }

        protected string BigEndianToString(byte[] identifier)
        {
            // Reverses the ID bytes and formats them as upper-case hex pairs joined by hyphens,
            // e.g. {0x04, 0xA1, 0x2B} becomes "2B-A1-04".
            return System.BitConverter.ToString(identifier.AsEnumerable().Reverse().ToArray());
        }

    }

    /// <summary>
    /// PrisaTo session
    /// </summary>
    public class NfcFinderSession : NfcSession
    {
        private readonly ILogger<NfcFinderSession> logger;

        public NfcFinderSession(ILoggerFactory loggerFactory) 
            : base(loggerFactory)
        {
            if (loggerFactory is null)
            {
                throw new ArgumentNullException(nameof(loggerFactory));
            }
            logger = loggerFactory.CreateLogger<NfcFinderSession>();
        }

        protected override void Read(int readOffset, int readSize)
        {
            logger.LogDebug("Start reading...");

            byte[] readCmdRes;
            try
            {
                // The start block is readOffset/4, so an offset of 6 starts at byte 4. The block
                // count rounds up: readSize 10 gives (10+3)/4 = 3 blocks, which is 12 bytes.
                readCmdRes = NfcVCommands.SendReadMultipleBlocks(tag,
                                new byte[] { 0x00, (byte)(readOffset / 4) },
                                (readSize + 3) / 4,
                                false,
                                logger);
            }
            catch(System.Exception ex)
            {
                logger.LogWarning(ex, "Error executing write operation.");
                readCmdRes = null;
            }

            // The first response byte is a status byte and the data starts at index 1, so
            // readSize+1 bytes are needed. Any failure stops the session, which completes tcs with
            // null.
            if (readCmdRes == null || readCmdRes.Count() < (readSize + 1) || readCmdRes[0] == NfcVCommands.ErrorReadMultipleBlock)
            {
                StopSession();
                return;
            }

            logger.LogInformation("NFC read completed.");
            // Only readSize bytes after the status byte are kept, which drops the bytes added by
            // rounding up to whole blocks. The serial number here is the tag ID in Base64, while
            // the 7M session uses reversed hex.
            tcs.TrySetResult(new NfcDeviceData() { Config = new Span<byte>(readCmdRes, 1, readSize).ToArray() , SerialNumber = System.Convert.ToBase64String(tag.GetId())});
        }

        protected override void Write()
        {
            logger.LogDebug("Start Writing...");

            byte[] writeCmdRes;
            try
            {
                // Writes config as given, starting at block writeOffset/4.
                writeCmdRes = NfcVCommands.SendWriteMultipleBlocks(tag,
                                new byte[] { 0x0, (byte)(writeOffset / 4) },
                                config,
                                false,
                                logger);
            }
            catch(System.Exception ex)
            {
                logger.LogWarning(ex, "Error executing write operation.");
                writeCmdRes = null;
            }

            // A write response needs at least its status byte to be checked.
            if (writeCmdRes == null || writeCmdRes.Count() < 1 || writeCmdRes[0] == NfcVCommands.ErrorWriteMultipleBlock)
            {
                StopSession();
                return;
            }

            logger.LogInformation("NFC write completed.");
            // The result echoes the data sent; nothing is read back from the tag.
            tcs.TrySetResult(new NfcDeviceData() { Config = config, SerialNumber = Convert.ToBase64String(tag.GetId())});
        }
    }

    /// <summary>
    /// 7M NFC session
    /// </summary>
    public class Nfc7MSession : NfcSession
    {
        private readonly ILogger<Nfc7MSession> logger;

        public Nfc7MSession(ILoggerFactory loggerFactory) 
            : base(loggerFactory)
        {
            if (loggerFactory is null)
            {
                throw new ArgumentNullException(nameof(loggerFactory));
            }
            logger = loggerFactory.CreateLogger<Nfc7MSession>();
        }

        protected override void Read(int readOffset, int readSize)
        {
            byte[] ndefPayload = null;
            List<byte> ndefData = new List<byte>();

            // Ndef.Get returns null when the tag does not support NDEF. These early null results
            // leave the session active, unlike the failures that call StopSession.
            Ndef ndefTech = Ndef.Get(tag);
            if (ndefTech == null)
            {
                logger.LogWarning("Detected tag does not contain any NDEF formatted data.");
                tcs.TrySetResult(null);
                return;
            }

            try
            {
                ndefTech.Connect();
                var ndefMsg = ndefTech?.CachedNdefMessage;
                if (ndefMsg == null)
                {
                    logger.LogWarning("Detected tag does not contain any NDEF formatted data.");
                    tcs.TrySetResult(null);
                    return;
                }

                foreach (var record in ndefMsg.GetRecords())
                {
                    // TNF 0x04 is the NFC Forum external type. Only the hdr, meas, cfg and cmd
                    // records are kept, appended in the order they appear in the message.
                    if (record.Tnf == 0x04) // External record type
                    {
                        string type = System.Text.Encoding.ASCII.GetString(record.GetTypeInfo());
                        if (type == "hdr" || type == "meas" || type == "cfg" || type == "cmd") 
                        {
                            ndefPayload = record.GetPayload();

                            // Each payload is preceded by a zero-filled gap sized by
                            // NdefExternalRecordHeaderBytes for its type. A new byte array is
                            // already all zeros, so only the payload is copied. For example, a
                            // 4-byte gap and a 10-byte payload give 14 bytes, with the payload at
                            // indices 4 to 13.
                            byte[] padding = new byte[Device7MSerializer.Offsets.NdefExternalRecordHeaderBytes(type)];
                            byte[] paddedPayload = new byte[padding.Length + ndefPayload.Length];
                            System.Array.Copy(ndefPayload, 0, paddedPayload, padding.Length, ndefPayload.Length);
                            ndefData.AddRange(paddedPayload);
                        }
                    }
                }
                ndefTech.Close();
            }
            catch (System.Exception ex)
            {
                logger.LogWarning(ex, "Error reading NDEF tag.");
                tcs.TrySetResult(null);
                return;
            }

            // ndefData consists of:
            //     (32 bytes of HDR +)
            //     2048 bytes of MEAS +
            //     864 bytes of CFG +
            //     16 bytes of CMD

            tcs.TrySetResult(new NfcDeviceData()
            {
                Config = ndefData.Skip(readOffset).Take(readSize).ToArray(),
                SerialNumber = BigEndianToString(tag.GetId())
            });
        }


        protected override void Write()
        {
            bool errorOccurred = false;

            // Page is 12 + byteOffs/4, so pages 100 to 103 match config bytes 352 to 367, which
            // are not written.
            int[] skipPages = { 100, 101, 102, 103 };
            byte[] pageData = new byte[4];

            MifareUltralight mifareTech = MifareUltralight.Get(tag);

            if (mifareTech == null)
            {
                errorOccurred = true;
            }
            else
            {
                try
                {
                    mifareTech.Connect();
                    // Writes from writeOffset to byte 839, i.e. from page 12 + writeOffset/4 up to
                    // page 221. If config is shorter than the indices reached, the index error is
                    // caught by the outer catch and reported as a failed write.
                    for (int byteOffs = writeOffset; byteOffs < 840; byteOffs += 4)
                    {
                        int page = 12 + byteOffs / 4;
                        if (skipPages.Contains(page))
                        {
                            Console.WriteLine("Skipping page {0:D2} because it belongs to MID counter settings", page);
                            continue;
                        }
                        
                        pageData[0] = config[byteOffs];
                        pageData[1] = config[byteOffs + 1];
                        pageData[2] = config[byteOffs + 2];
                        pageData[3] = config[byteOffs + 3];
                        logger.LogDebug("Writing page {0:D2}: {1:X} {2:X} {3:X} {4:X}", page, pageData[0], pageData[1], pageData[2], pageData[3]);
                        try
                        {
                            mifareTech.WritePage(page, pageData);
                        }
                        catch (System.Exception ex)
                        {
                            logger.LogWarning("Error while writing page {0}:\n{1}", page, ex);
                            errorOccurred = true;
                            // Stops at the first failed page. Pages already written keep their new
                            // data, and Close still runs.
                            break;
                        }
                    }
                    mifareTech.Close();
                }
                catch (System.Exception ex)
                {
                    logger.LogWarning(ex, "Error writing Mifare tag.");
                    errorOccurred = true;
                }
            }
            if (errorOccurred)
            {
                // Any error ends the session, so WriteAsync's task completes with null.
                StopSession();
                return;
            }

            logger.LogInformation("NFC write completed.");
            tcs.TrySetResult(new NfcDeviceData() { Config = config, SerialNumber = BigEndianToString(tag.GetId())});
        }
    }

    #endregion
}
