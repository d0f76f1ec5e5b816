/*
 * Untyped model data payload paired with a Uri named NextLink.
 */
using System;

namespace Assemble.Public.Data
{
    public class ModelDataResponse
    {
        public object Data { get; set; }

        public Uri NextLink { get; set; }
    }
}
