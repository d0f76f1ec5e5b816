/*
 * Makes Json.NET treat NHibernate proxy objects as their base type, so members and contract come
 * from the mapped class rather than the generated proxy subclass; other types pass through
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Assemble.Domain.Entities;
using Type = System.Type;
using NHibernate.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NHibernate.Proxy;

namespace FenleNo.Serialization
{
    public class NHibernateContractResolver:DefaultContractResolver
    {
        protected override List<MemberInfo> GetSerializableMembers(Type objectType)
        {
            return base.GetSerializableMembers(typeof(INHibernateProxy).IsAssignableFrom(objectType) ? objectType.BaseType : objectType);
        }
        /// <summary>
        /// Same substitution as above, so contract and member list agree.
        /// </summary>
        protected override JsonContract CreateContract(Type objectType)
        {
            return base.CreateContract(typeof(INHibernateProxy).IsAssignableFrom(objectType) ? objectType.BaseType : objectType);
        }
    }
}
