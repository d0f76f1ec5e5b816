/*
 * Project member record: Bim360 and Oxygen ids, name, email, photo link, company and roles.
 */
using System.Collections.Generic;

namespace Assemble.Public.Data.Issues
{
    public class Bim360Member
    {
        public Bim360Member()
        {
        }

        public string Bim360Id { get; set; }
        public string OxygenId { get; set; }
        public string Name { get; set; }

        public string Email { get; set; }
        public string PhotoUrl { get; set; }

        public Bim360Company Company { get; set; }
        public List<Bim360Role> Roles { get; set; }
    }
}
