using System;
using System.Collections.Generic;

namespace SolvoZo.Betta.Database
{
    /// <summary>
    /// A statement for a DBConnection: its text and its named parameters (names start with '@').
    /// </summary>
    public class DBCommand
    {
        public DBCommand()
            : this("")
        {
        }

        public DBCommand(string commandText)
        {
            this.CommandText = commandText;
            this.Parameters = new DBParameterCollection();
        }

        public string CommandText { get; set; }

        /// <summary>
        /// The parameters by name. A statement binds those of its names that it holds, so one
        /// collection can be handed on to several commands.
        /// </summary>
        public DBParameterCollection Parameters { get; set; }

        /// <summary>
        /// Sets the value of a parameter; null stands for a database NULL. Setting a name again
        /// replaces its value.
        /// </summary>
        public void AddParameter(string name, object value)
        {
            this.Parameters[name] = value;
        }
    }

    /// <summary>
    /// Parameter values by name; names match without regard to case.
    /// </summary>
    public class DBParameterCollection : Dictionary<string, object>
    {
        public DBParameterCollection()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public bool Contains(string name)
        {
            return this.ContainsKey(name);
        }
    }
}
