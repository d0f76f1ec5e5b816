/*
 * Describes one property row in a details view. It holds the name and value, display and editing
 * hints such as label, mask, select values, validations, grid reload and read-only state, and the
 * source the property came from.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Assemble.Public.Data.Details
{
    public class DetailsProperty
    {
        /// <summary>
        /// Where a property's value originates; Source on each property holds one of these three
        /// kinds.
        /// </summary>
        public enum DetailsPropertySources
{
            Model,
            AssembleStatic,
            AssembleCustom
        }

        public DetailsProperty()
        {
            // Validations starts as an empty dictionary, so entries can be added without a null
            // check; SelectValues gets no such default and stays null until set.
            this.Validations = new Dictionary<string, string>();
        }

        public string Name { get; set; }
        public object Value { get; set; }
        public string Label { get; set; }
        public string Type { get; set; }
        public IEnumerable<object> SelectValues { get; set; }
        public string Context { get; set; }
        public Dictionary<string, string> Validations { get; set; }
        public bool ReloadGrid { get; set; }
        public bool MultipleValues { get; set; }
        public string Mask { get; set; }
        public bool IsPriority { get; set; }
        public string AdditionalData { get; set; }
        public bool IsTypeProperty { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsAssemble { get; set; }
        public string ParameterGroup { get; set; }
        public bool IsNumeric { get; set; }
        public bool IsDateTime { get; set; }
        public DetailsPropertySources Source { get; set; }
    }
}
