/*
 * Shows a caller-owned Dictionary<string, ParameterDto> as an IDictionary<string, IParameter>
 * without copying it, so every read and write lands in that same dictionary. Reads upcast each
 * ParameterDto to IParameter. Writes downcast, and any IParameter that is not a ParameterDto is
 * dropped without error. Enumeration goes through the nested CovarianceEnumerator, which converts
 * the dictionary's own pairs one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assemble.Domain.Interfaces;

namespace Assemble.Dto.Contracts
{
    [Serializable]
    public class ParameterCovarianceDictionaryFacade : IDictionary<string, IParameter>
    {
        private readonly Dictionary<string, ParameterDto> _parameterDtos;

        public ParameterCovarianceDictionaryFacade(Dictionary<string, ParameterDto> parameterDtos)
        {
            _parameterDtos = parameterDtos;
        }

        public void Add(string key, IParameter value)
        {
            // A value of any other IParameter type is ignored. A ParameterDto under an existing
            // key throws ArgumentException from Dictionary.Add.
            var parameterDto = value as ParameterDto;
            if (parameterDto != null)
            {
                _parameterDtos.Add(key, parameterDto);
            }
        }

        public bool ContainsKey(string key)
        {
            return _parameterDtos.ContainsKey(key);
        }

        public ICollection<string> Keys => _parameterDtos.Keys;

        public bool Remove(string key)
        {
            return _parameterDtos.Remove(key);
        }

        public bool TryGetValue(string key, out IParameter value)
        {
            ParameterDto p;
            var result = _parameterDtos.TryGetValue(key, out p);

            value = p;

            return result;
        }

        /// <summary>
        /// Builds a fresh list on every read, so edits to it never reach the wrapped dictionary.
        /// Keys, by contrast, is the dictionary's live key collection.
        /// </summary>
        public ICollection<IParameter> Values => _parameterDtos.Values.Cast<IParameter>().ToList();

        public IParameter this[string key] 
        { 
            get => _parameterDtos[key];
            set
            {
                // As with Add, a value that is not a ParameterDto leaves the entry unchanged
                // rather than replacing or removing it.
                var parameterDto = value as ParameterDto;
                if (parameterDto != null)
                {
                    _parameterDtos[key] = parameterDto;
                }
            }
        }

        public void Add(KeyValuePair<string, IParameter> item)
        {
            // Uses the indexer, so unlike Add(key, value) an existing key is overwritten instead
            // of throwing.
            var parameterDto = item.Value as ParameterDto;
            if (parameterDto != null)
            {
                _parameterDtos[item.Key] = parameterDto;
            }
        }

        public void Clear()
        {
            _parameterDtos.Clear();
        }

        public bool Contains(KeyValuePair<string, IParameter> item)
        {
            // A value that is not a ParameterDto becomes null here. ParameterDto does not override
            // Equals, so a match needs the same key and the very same instance.
            return _parameterDtos.Contains(new KeyValuePair<string, ParameterDto>(item.Key, item.Value as ParameterDto));
        }

        public void CopyTo(KeyValuePair<string, IParameter>[] array, int arrayIndex)
        {
            // A null array returns quietly. An array that is too short still throws
            // IndexOutOfRangeException from the write below.
            if (array == null)
            {
                return;
            }

            foreach (var pair in _parameterDtos)
            {
                array[arrayIndex++] = new KeyValuePair<string, IParameter>(pair.Key, pair.Value);
            }
        }

        public int Count => _parameterDtos.Count;
        public bool IsReadOnly => false;

        public bool Remove(KeyValuePair<string, IParameter> item)
        {
            // Removes by key alone; the value in item is never compared.
            return _parameterDtos.Remove(item.Key);
        }

        public IEnumerator<KeyValuePair<string, IParameter>> GetEnumerator()
        {
            return new CovarianceEnumerator(this._parameterDtos);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new CovarianceEnumerator(this._parameterDtos);
        }

        /// <summary>
        /// Adapts the dictionary's struct enumerator by building a KeyValuePair&lt;string,
        /// IParameter&gt; for each entry. Changing the dictionary during enumeration makes the
        /// inner MoveNext throw.
        /// </summary>
        public class CovarianceEnumerator : IEnumerator<KeyValuePair<string, IParameter>>
        {
            /// <summary>
            /// This must stay a mutable field: MoveNext advances the struct in place, which a
            /// readonly field or a local copy would not do.
            /// </summary>
            private Dictionary<string, ParameterDto>.Enumerator _enumerator;
            
            public CovarianceEnumerator(Dictionary<string, ParameterDto> parameterDtos)
            {
                _enumerator = parameterDtos.GetEnumerator();
            }

            public KeyValuePair<string, IParameter> Current => new(_enumerator.Current.Key, _enumerator.Current.Value);

            public void Dispose()
            {
                _enumerator.Dispose();
            }

            object IEnumerator.Current => new KeyValuePair<string, IParameter>(_enumerator.Current.Key, _enumerator.Current.Value);

            public bool MoveNext()
            {
                return _enumerator.MoveNext();
            }

            public void Reset()
            {
            }
        }
    }
}
