/*
 * Mirrors UpdateItemList, but holds UpdateItemRest entries under a category id and name. Both
 * constructors forward to the base list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Assemble.Common.Dto.Utility;

namespace Assemble.Dto.Contracts
{
    [Serializable]
    [DataContract]
    public class UpdateItemListRest : List<UpdateItemRest>
    {
        [DataMember]
        public int CategoryId { get; set; }

        [DataMember()]
        public string CategoryName { get; set; }

        public UpdateItemListRest() : base()
        {
        }

        public UpdateItemListRest(IEnumerable<UpdateItemRest> collection) : base(collection)
        {
        }
    }
}
