/*
 * Holds a client's address, name, type and version as strings, with a one-line text form.
 */
using System;

namespace Assemble.Common.Articles
{
    public class ClientInfo
    {
        public string Address { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public String Version { get; set; }

        public override string ToString()
        {
            // Null properties print as empty text.
            return string.Format("Address:{0} Type:{1} Name:{2} Version:{3}", Address, Type, Name, Version);
        }
    }
}
