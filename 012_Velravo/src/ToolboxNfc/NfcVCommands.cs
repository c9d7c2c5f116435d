/*
 * Sends ISO 15693 Read Single Block (0x20) and Write Single Block (0x21) frames through Android's
 * NfcV technology. The single-block methods each connect, transceive one frame, close, and return
 * the tag's raw reply, whose first byte is the status: 0x00 on success, 0x01 on error. The
 * multi-block methods call the single-block ones once per 4-byte block, step the block number up
 * from the start address, and retry any block that answers 0x01. Each method takes the start
 * address as two bytes, high byte first.
 */
using System;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Microsoft.Extensions.Logging;
using Android.Util;
using Android.Widget;
using Android.Nfc.Tech;
using Android.Nfc;

namespace ToolboxNfc
{
    public static class NfcVCommands
    {
        /// <summary>
        /// These are status-byte values. 0x01 is both the error that single-block calls return and
        /// the value the write loops test for, while 0xAE is set only by SendReadMultipleBlocks to
        /// mark that a block read failed.
        /// </summary>
        public static byte ErrorReadSingleBlock = 0x01;
        public static byte ErrorReadMultipleBlock = 0xAE;

        public static byte ErrorWriteSingleBlock = 0x01;
        public static byte ErrorWriteMultipleBlock = 0x01;

        public static string ConvertToHexString(byte[] bytes, string separator = " ")
        {
            return string.Join(separator, bytes.Select(x => x.ToString("X2")).ToArray());
        }

        public static byte[] SendReadSingleBlock(Android.Nfc.Tag tag, byte[] address, bool addressOnTwoBytes, ILogger logger = null)
        {
            /*
             * 
             * Read Single Block
             * --------------------
             * Command code = 20h
             * Request parameters
             * Request packet data: address (2-byte) specifies a block number to read. 
             
             */
            byte[] command;
            // In ISO 15693 request flags, 0x02 selects the high data rate and the added 0x08 is
            // the protocol-extension flag, which allows a two-byte block number sent low byte
            // first: block 0x0105 gives 0A 20 05 01. In one-byte mode only the low byte address[1]
            // is sent.
            if (addressOnTwoBytes)
            {
                command = new byte[]
                {
                        0x0A, // flags indicate addresssing
                        0x20, // command: Read Single Block
                        address[1], address[0] // address of block to read
                };
            }
            else
            {
                command = new byte[]
                {
                        0x02, // flags indicate addressing
                        0x20, // command: Read Single Block
                        address[1] // address of block to read
                };
            }

            byte[] response = new byte[] { 0x0A };

            // The count starts at 1, so the first exception raises it to 2 and the call returns at
            // once. The loop exits only on a reply whose status is 0x00 or 0x01.
            int nofretry = 1;
            while (nofretry != 0)
            {
                NfcV nfcvTag = null;
                try
                {
                    nfcvTag = NfcV.Get(tag);
                    if (!nfcvTag.IsConnected)
                        nfcvTag.Connect();

                    response = nfcvTag.Transceive(command);
                    nfcvTag.Close();

                    if (response[0] == 0x00 || response[0] == ErrorReadSingleBlock)
                    {
                        nofretry = 0;

                        if (logger != null)
                            logger.LogTrace("SendReadSingleBlock() frame = " + ConvertToHexString(command));
                        if (logger != null)
                            logger.LogTrace("                   response = " + ConvertToHexString(response));
                    }
                }
                catch (System.Exception except)
                {
                    nofretry++;
                    if (nofretry >= 2)
                    {
                        if (logger != null)
                            logger.LogWarning(except, "SendReadSingleBlock() failed; exception follows:");
                        if (nfcvTag != null)
                        {
                            if (nfcvTag.IsConnected)
                                nfcvTag.Close();
                        }
                        // If Transceive never returned, this rewrites the initial one-byte array,
                        // so the caller gets just { 0x01 }.
                        response[0] = NfcVCommands.ErrorReadSingleBlock;
                        return response;
                    }
                }
            }

            return response;
        }

        public static byte[] SendReadMultipleBlocks(Android.Nfc.Tag tag, byte[] address, int nblocks, bool addressOnTwoBytes, ILogger logger = null)
        {
            // Blocks are taken as 4 bytes each. The result holds one status byte followed by the
            // data. With nblocks 0 it is a single zero byte, which reads as success.
            int nbytes = nblocks * 4;
            byte[] response = new byte[nbytes + 1];

            for (int i = 0; i < nbytes; i += 4)
            {
                byte[] singleResponse = null;

                // The block index is added to the full 16-bit start address and split into high
                // and low bytes again: a start of 0x00FE plus block 3 gives 257, so high is 1 and
                // low is 1.
                int high = (address[0] * 256 + address[1] + (i / 4)) / 256;
                int low = (address[1] + (i / 4)) % 256;
                int nofretry = 0;
                // A 0x01 reply is retried, with sleeps of 10, 20 and 30 ms. This gives at most
                // three calls, because after the third failure nofretry is 3 and the loop
                // condition fails.
                while (singleResponse == null || (singleResponse[0] == 0x01 && nofretry <= 2))
                {
                    singleResponse = SendReadSingleBlock(tag, new byte[] { (byte)high, (byte)low }, addressOnTwoBytes, logger);
                    if (singleResponse[0] == 0x01)
                    {
                        nofretry++;
                        System.Threading.Thread.Sleep(10 * nofretry);
                    }
                }

                if (singleResponse[0] != 0x00)
                {
                    if (logger != null)
                        logger.LogWarning("SendReadMultipleBlocks() failed; see exception above");
                    // Blocks already copied stay in place and the rest stay zero, so the caller
                    // must check this status byte before using the data.
                    response[0] = NfcVCommands.ErrorReadMultipleBlock;  // signal error
                    break;
                }
                // The first block also copies its status byte into response[0]. Later blocks copy
                // only their four data bytes, to offset i+1.
                if (i == 0)
                {
                    for (int k = 0; k <= 4; k++)
                        response[k] = singleResponse[k];
                }
                else
                {
                    for (int k = 1; k <= 4; k++)
                        response[i + k] = singleResponse[k];
                }

            }

            return response;
        }

        public static byte[] SendWriteSingleBlock(Android.Nfc.Tag tag, byte[] address, byte[] data, bool addressOnTwoByte, ILogger logger = null)
        {
            // Only data[0..3] are sent, so data needs at least four bytes. The flags and address
            // layout are the same as in SendReadSingleBlock.
            byte[] command;
            if (addressOnTwoByte)
            {
                command = new byte[]
                {
                        0x0A, // flags indicate addresssing
                        0x21, // command: Write Single Block
                        address[1], address[0], // address of block to write
                        data[0], data[1], data[2], data[3]
                };
            }
            else
            {
                command = new byte[]
                {
                        0x02, // flags indicate addressing
                        0x21, // command: Write Single Block
                        address[1], // address of block to write
                        data[0], data[1], data[2], data[3]
                };
            }

            byte[] response = new byte[] { 0xFF };

            int nofretry = 1;
            while (nofretry != 0)
            {
                NfcV nfcvTag = null;
                try
                {
                    nfcvTag = NfcV.Get(tag);
                    if (!nfcvTag.IsConnected)
                        nfcvTag.Connect();

                    response = nfcvTag.Transceive(command);
                    nfcvTag.Close();

                    if (response[0] == 0x00 || response[0] == ErrorWriteSingleBlock)
                    {
                        nofretry = 0;
                        if (logger != null)
                            logger.LogTrace("SendWriteSingleBlock(): frame = " + ConvertToHexString(command));
                    }
                }
                catch (System.Exception except)
                {
                    nofretry++;
                    if (nofretry >= 2)
                    {
                        if (logger != null)
                            logger.LogWarning(except, "SendWriteSingleBlock() failed; exception follows:");
                        if (nfcvTag != null)
                        {
                            if (nfcvTag.IsConnected)
                                nfcvTag.Close();
                        }
                        response[0] = NfcVCommands.ErrorWriteSingleBlock;
                        return response;
                    }
                }
            }

            return response;
        }

        public static byte[] SendWriteMultipleBlocks(Android.Nfc.Tag tag, byte[] address, byte[] data, bool addressOnTwoBytes, ILogger logger = null)
        {
            int nbytes = data.Length;
            // The length is rounded up to whole blocks: 10 bytes become 12, and the last block is
            // filled with 0xFF after data[8] and data[9].
            while (nbytes % 4 != 0)
            {
                // pad to a multiple of 4 bytes
                nbytes++;
            }

            byte[] response = new byte[1];
            byte[] singleData = new byte[4];

            for (int i = 0; i < nbytes; i += 4)
            {

                int high = (address[0] * 256 + address[1] + (i / 4)) / 256;
                int low = (address[1] + (i / 4)) % 256;
                for (int j = 0; j < 4; j++)
                {
                    if (i + j < data.Length)
                        singleData[j] = data[i + j];
                    else
                        singleData[j] = 0xFF;
                }

                // ErrorWriteMultipleBlock is 0x01, so setting this byte makes the loop write each
                // block at least once. Retries then follow the same 10/20/30 ms pattern, up to
                // three calls per block.
                response[0] = 0x01;
                int nofretry = 0;
                while (response[0] == NfcVCommands.ErrorWriteMultipleBlock && nofretry <= 2)
                {
                    response = SendWriteSingleBlock(tag, new byte[] { (byte)high, (byte)low }, singleData, addressOnTwoBytes, logger);
                    if (response[0] == NfcVCommands.ErrorWriteMultipleBlock)
                    {
                        nofretry++;
                        System.Threading.Thread.Sleep(10 * nofretry);
                    }
                }
                if (response[0] == NfcVCommands.ErrorWriteMultipleBlock)
                {
                    break;
                }
            }

            // This returns the last block's reply, which is 0x00 when every block was written and
            // 0x01 when a block failed three times. Empty data skips the loop and returns { 0x00
            // }.
            return response;
        }

        public static byte[] SendWriteMultipleBlocksReverse(Android.Nfc.Tag tag, byte[] address, byte[] data, bool addressOnTwoBytes, ILogger logger = null)
        {
            int nbytes = data.Length;
            while (nbytes % 4 != 0)
            {
                // pad to a multiple of 4 bytes
                nbytes++;
            }

            byte[] response = new byte[1];
            byte[] singleData = new byte[4];

            // The same blocks are written from last to first: 10 bytes give offsets 8, 4, 0, which
            // are blocks 2, 1, 0. Empty data starts at -4 and writes nothing.
            for (int i = nbytes - 4; i >= 0; i -= 4)
            {

                int high = (address[0] * 256 + address[1] + (i / 4)) / 256;
                int low = (address[1] + (i / 4)) % 256;
                for (int j = 0; j < 4; j++)
                {
                    if (i + j < data.Length)
                        singleData[j] = data[i + j];
                    else
                        singleData[j] = 0xFF;
                }

                response[0] = 0x01;
                int nofretry = 0;
                while (response[0] == NfcVCommands.ErrorWriteMultipleBlock && nofretry <= 2)
                {
                    response = SendWriteSingleBlock(tag, new byte[] { (byte)high, (byte)low }, singleData, addressOnTwoBytes, logger);
                    if (response[0] == NfcVCommands.ErrorWriteMultipleBlock)
                    {
                        nofretry++;
                        System.Threading.Thread.Sleep(10 * nofretry);
                    }
                }
                if (response[0] == NfcVCommands.ErrorWriteMultipleBlock)
                {
                    break;
                }
            }

            return response;
        }


    }
}
