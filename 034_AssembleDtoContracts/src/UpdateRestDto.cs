/*
 * Uncompressed counterpart of UpdateDto. It holds a plain query info and UpdateItemListRest lists,
 * with no serialization hooks.
 */
using System;
using System.Collections.Generic;

namespace Assemble.Dto.Contracts
{
    [Serializable]
    public class UpdateRestDto
    {
        public UpdateRestDto()
        {
        }

        public UpdateQueryInfo QueryInfo
        {
            get;
            set;
        }

        public List<UpdateItemListRest> DataItemLists
        {
            get;
            set;
        }
    }
}
