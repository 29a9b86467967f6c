
/*
 * Pairs a source DatabaseType with a destination DatabaseType for a transfer.
 */
namespace SolvoZo.Goldfish.Client.TransferWizard
{
    public class Transfer
    {
        public DatabaseType source;

        public DatabaseType Destination;
    }
}
