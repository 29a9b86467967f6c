/*
 * Plain holder of three strings, database name, size and path, each exposed both as a public field
 * and as a property over that field.
 */
namespace SolvoZo.Goldfish.Client.Transferring
{
    class Databazes
    {
        public string database;
        public string size;
        public string path;

        public string Database
        {
            set { database = value; }
            get{ return database;}
        }
        public string Size
        {
            set { size = value; }
            get { return size; }
        }
        public string Path
        {
            set { path = value; }
            get { return path; }
        }
        public Databazes()
        { }
    }
}
