/*
 * Turns a packed resource stream into plain bytes. The first header byte, bitwise inverted, holds
 * flags: value 2 means the body is DES-encrypted with an IV and key stored after the header, and
 * value 8 means the body, after any decryption, is deflate-compressed. Intermediate output goes
 * into static MemoryStreams shared by all calls, so DecodeLocked serializes calls with a monitor.
 * DecodeWithFallback decodes without the lock when taking it raises HostProtectionException. With
 * neither flag set, the bytes after the header are returned unchanged.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Policy;
using System.Text;
using System.Globalization;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.IO.Compression;

namespace Embedded
{
    internal class ResourceDecoder
    {
        /// <summary>
        /// Monitor object guarding the shared decryptBuffer and inflateBuffer.
        /// </summary>
        static readonly object syncRoot;

        static int decryptCapacity;

        static int inflateCapacity;

        static MemoryStream decryptBuffer;

        static MemoryStream inflateBuffer;

        static ResourceDecoder()
        {
            decryptBuffer = null;
            inflateBuffer = null;
            decryptCapacity = int.MaxValue;
            inflateCapacity = int.MinValue;
            decryptBuffer = new MemoryStream(0);
            inflateBuffer = new MemoryStream(0);
            syncRoot = new Object();
        }

        private static string GetAssemblyShortName(Assembly assembly)
        {
            var text = assembly.FullName;
            var commaIndex = text.IndexOf(',');
            if (commaIndex >= 0)
            {
                text = text.Substring(0, commaIndex);
            }
            return text;
        }

        /// <summary>
        /// Skips the 15-character marker, in either spelling, and returns null for a "null" token.
        /// Otherwise it parses the next 16 hex digits as an Int64. Reversing the little-endian
        /// bytes from BitConverter restores the written order, so "0123456789abcdef" becomes 01 23
        /// 45 67 89 AB CD EF. Any exception, such as a string too short or a bad hex digit, yields
        /// null.
        /// </summary>
        private static byte[] GetPublicKeyToken(Assembly assembly)
        {
            try
            {
                var text = assembly.FullName;
                var tokenIndex = text.IndexOf("PublicKeyToken=");
                if (tokenIndex < 0)
                {
                    tokenIndex = text.IndexOf("publickeytoken=");
                }
                if (tokenIndex < 0)
                {
                    return null;
                }
                tokenIndex += 15;
                if (text[tokenIndex] == 'n' || text[tokenIndex] == 'N')
                {
                    return null;
                }
                var s = text.Substring(tokenIndex, 16);
                var value = Int64.Parse(s, System.Globalization.NumberStyles.HexNumber);
                var array = BitConverter.GetBytes(value);
                Array.Reverse(array);
                return array;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Holds syncRoot for the whole decode, because DecodeStream writes the shared static
        /// buffers; try/finally releases the monitor even when decoding throws.
        /// </summary>
        internal static byte[] DecodeLocked(Stream source)
        {
            byte[] result;
            System.Threading.Monitor.Enter(syncRoot);
            try
            {
                result = DecodeStream(0, source);
            }
            finally
            {
                System.Threading.Monitor.Exit(syncRoot);
            }
            return result;
        }

        /// <summary>
        /// On HostProtectionException from the locked path, decodes again without the monitor.
        /// </summary>
        internal static byte[] DecodeWithFallback(sbyte tag, Stream source)
        {
            try
            {
                return ResourceDecoder.DecodeLocked(source);
            }
            catch (HostProtectionException)
            {
                return ResourceDecoder.DecodeStream(0, source);
            }
        }

        internal static byte[] DecodeStream(sbyte tag, Stream source)
        {
            var stream = source;
            MemoryStream memoryStream = null;
            // An empty stream makes ReadByte return -1, which casts to 0xFFFF and inverts to 0, so
            // no flag is set.
            var flags = (ushort)source.ReadByte();
            flags = (ushort)~flags;

            // Consumes the other two bytes of the three-byte header.
            for (var i = 1; i < 3; i++)
            {
                source.ReadByte();
            }
            if ((flags & 2) != 0)
            {
                var dESCryptoServiceProvider = new DESCryptoServiceProvider();
                var iv = new byte[8];
                // DES uses 8-byte blocks, so the IV and the key each take 8 bytes right after the
                // header.
                source.Read(iv, 0, 8);
                dESCryptoServiceProvider.IV = iv;
                var key = new byte[8];
                source.Read(key, 0, 8);
                var keyIsEmpty = true;
                for (var j = 0; j < key.Length; j++)
                {
                    if (key[j] != 0)
                    {
                        keyIsEmpty = false;
                        break;
                    }
                }
                if (keyIsEmpty)
                {
                    // A key of all zero bytes is replaced with the executing assembly's public key
                    // token.
                    key = ResourceDecoder.GetPublicKeyToken(Assembly.GetExecutingAssembly());
                }
                dESCryptoServiceProvider.Key = key;
                if (ResourceDecoder.decryptBuffer == null)
                {
                    if (ResourceDecoder.decryptCapacity == int.MaxValue)
                    {
                        ResourceDecoder.decryptBuffer.Capacity = (int)source.Length;
                    }
                    else
                    {
                        ResourceDecoder.decryptBuffer.Capacity = ResourceDecoder.decryptCapacity;
                    }
                }
                ResourceDecoder.decryptBuffer.Position = 0L;
                var decryptor = dESCryptoServiceProvider.CreateDecryptor();
                var inputBlockSize = decryptor.InputBlockSize;
                var outputBlock = new byte[decryptor.OutputBlockSize];
                var inputBlock = new byte[decryptor.InputBlockSize];
                var position = (int)source.Position;
                byte[] transformFinalBlock;
                // Whole blocks are decrypted while more than one block's worth remains, and the
                // last block goes to TransformFinalBlock. For example, with the body starting at
                // position 19 and a length of 43, the loop runs at 19 and 27, stops at 35, and the
                // final 8 bytes are finished there.
                while (position + inputBlockSize < source.Length)
                {
                    source.Read(inputBlock, 0, inputBlockSize);
                    var count = decryptor.TransformBlock(inputBlock, 0, inputBlockSize, outputBlock, 0);
                    ResourceDecoder.decryptBuffer.Write(outputBlock, 0, count);
                    position += inputBlockSize;
                }
                source.Read(inputBlock, 0, (int)(source.Length - position));
                transformFinalBlock = decryptor.TransformFinalBlock(inputBlock, 0, (int)(source.Length - position));
                ResourceDecoder.decryptBuffer.Write(transformFinalBlock, 0, transformFinalBlock.Length);
                // The decrypted buffer is rewound so the inflate stage reads it from the start.
                stream = ResourceDecoder.decryptBuffer;
                stream.Position = 0L;

                memoryStream = ResourceDecoder.decryptBuffer;
            }
            // Input is the decrypted buffer, or the source itself positioned just after the header
            // when there is no encryption.
            if ((flags & 8) != 0)
            {
                try
                {
                    if (ResourceDecoder.inflateBuffer == null)
                    {
                        if (ResourceDecoder.inflateCapacity == int.MinValue)
                        {
                            ResourceDecoder.inflateBuffer.Capacity = (Int32)stream.Length * 2;
                        }
                        else
                        {
                            ResourceDecoder.inflateBuffer.Capacity = ResourceDecoder.inflateCapacity;
                        }
                    }
                    ResourceDecoder.inflateBuffer.Position = 0L;

                    var deflateStream = new DeflateStream(stream, CompressionMode.Decompress);
                    var chunkSize = 1000;
                    var chunk = new byte[chunkSize];
                    int bytesRead;
                    // Reads 1000-byte chunks and stops after the first read that returns fewer
                    // bytes.
                    do
                    {
                        bytesRead = deflateStream.Read(chunk, 0, chunkSize);
                        if (bytesRead > 0)
                        {
                            ResourceDecoder.inflateBuffer.Write(chunk, 0, bytesRead);
                        }
                    }
                    while (bytesRead >= chunkSize);

                    memoryStream = ResourceDecoder.inflateBuffer;
                }
                catch (Exception)
                {
                }
            }

            // memoryStream names the last stage that produced output, and ToArray copies that
            // buffer's whole contents.
            if (memoryStream != null)
            {
                return memoryStream.ToArray();
            }

            // Neither stage ran, so the bytes after the header are copied as they are.
            var remaining = new byte[source.Length - source.Position];
            source.Read(remaining, 0, remaining.Length);

            return remaining;
        }
    }
}
