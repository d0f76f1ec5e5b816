/*
 * Same shape as UpdateItem but with no compression hooks or data contract attributes. It holds
 * ids, a type name, and an Updates map that the constructor starts empty.
 */
using System;
using System.Collections.Generic;

namespace Assemble.Dto.Contracts
{
    [Serializable]

    public class UpdateItemRest
    {
        public UpdateItemRest()
        {
            Updates = new Dictionary<string, List<UpdateValue>>();
        }


        public string UniqueId { get; set; }

        public long SourceId { get; set; }

        public Dictionary<string, List<UpdateValue>> Updates { get; set; }

        public string TypeName { get; set; }
    }
}
