/*
 * Combines several transformers into one. The group is itself an IParameterTransformer and also a
 * mutable collection, and Transform runs every member in order of addition on the same parameter
 * collection. Each member therefore sees the additions, edits and deletions of those before it.
 * For example, a regex delete placed before an add cannot remove the parameter that the add
 * creates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assemble.Domain.Interfaces;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterTransformation
{
    public class ParameterTransformers : IParameterTransformer, ICollection<IParameterTransformer>
    {
        private List<IParameterTransformer> _transformers = new List<IParameterTransformer>();

        public ParameterTransformers()
        {
            
        }

        /// <summary>
        /// A null or empty argument list leaves the group empty.
        /// </summary>
        public ParameterTransformers(params IParameterTransformer[] transformers)
        {
            if (transformers != null && transformers.Length > 0)
            {
                _transformers.AddRange(transformers);
            }
        }

        public void Transform(ICollection<IParameter> parameters)
        {
            // The list is enumerated directly, so adding or removing transformers from inside a
            // member's Transform makes the enumerator throw InvalidOperationException.
            foreach(var transformer in this)
            {
                transformer.Transform(parameters);
            }
        }

        public IEnumerator<IParameterTransformer> GetEnumerator()
        {
            return _transformers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _transformers.GetEnumerator();
        }

        public void Add(IParameterTransformer item)
        {
            _transformers.Add(item);
        }

        public void Clear()
        {
            _transformers.Clear();
        }

        public bool Contains(IParameterTransformer item)
        {
            return _transformers.Contains(item);
        }

        public void CopyTo(IParameterTransformer[] array, int arrayIndex)
        {
            _transformers.CopyTo(array,arrayIndex);
        }

        public int Count
        {
            get { return _transformers.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(IParameterTransformer item)
        {
            return _transformers.Remove(item);
        }
    }
}
