/*
 * A list of UpdateItem that also records the category the items belong to, by id and name. Both
 * constructors only forward to List<UpdateItem>.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Assemble.Common.Dto.Utility;

namespace Assemble.Dto.Contracts
{
    [Serializable]
    [DataContract]
    public class UpdateItemList : List<UpdateItem>
    {

        public UpdateItemList() : base()
        {
        }

        public UpdateItemList(IEnumerable<UpdateItem> collection) : base(collection)
        {
        }

        [DataMember]
        public int CategoryId { get; set; }

        [DataMember()]
        public string CategoryName { get; set; }
    }
}
