/*
 * Holds a computer name, which is set at construction and can be changed, together with a
 * connected flag that starts false.
 */
namespace SolvoZo.Goldfish.Client.Transferring
{
    class ComputerNames
    {
        string computerName;
        bool connected;

        public ComputerNames(string s)
        {
            computerName = s;
        }

        public string Name
        {
            get { return computerName; }
            set { computerName = value; }
        }
        public bool Connect
        {
            get { return connected; }
            set { connected = value; }
        }
    }
}
