/*
 * WCF message contract that sends a file's name and length as headers the receiver must
 * understand, and its bytes as the streamed body; Dispose closes the stream and clears it, so a
 * second call does nothing.
 */
using System;
using System.IO;
using System.ServiceModel;

namespace SolvoZo.Goldfish.Client.Transferring
{
    [MessageContract]
    public class RemoteTransfer : IDisposable
    {
        [MessageHeader(MustUnderstand=true)]
        public string FileName;

        [MessageHeader(MustUnderstand = true)]
        public long Length;

        [MessageBodyMember(Order=1)]
        public Stream FileByteStream;

        public void Dispose()
        {
            if (FileByteStream != null)
            {
                FileByteStream.Close();
                FileByteStream = null;
            }
        }
    }
}
