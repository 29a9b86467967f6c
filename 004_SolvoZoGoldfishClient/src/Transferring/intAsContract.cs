/*
 * Message contract carrying one measurement id as a header the receiver must understand.
 */
using System.ServiceModel;

namespace SolvoZo.Goldfish.Client.Transferring
{
    [MessageContract]
    public class intAsContract
    {
        [MessageHeader(MustUnderstand = true)]
        public int measId;
    }
}
