/*
 * Defines the public model view, which ties a view to a project, model and model version, plus the
 * grouping applied to it. Scalar fields are written as XML attributes. Grouping and
 * AdditionalColumns are XML-ignored, so they appear only in other formats such as JSON. Grouping's
 * attributes require a name and at least one property, with no duplicates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Assemble.Public.Data.Converters;
using Assemble.Public.Validations;

#nullable enable

namespace Assemble.Public.Data.Projects
{
    /// <summary>
    /// Public v1 view class.
    /// </summary>
    [Serializable]
    [XmlRoot("ModelView")]
    public class ModelView : PublicDataObject
    {
        #region Serializable/settable properties

        /// <summary>
        /// JSON uses the short names "id" and "name" here, while XML keeps the property names
        /// ViewId and ViewName.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        [XmlAttribute]
        public virtual int ViewId { get; set; }

        [JsonProperty(PropertyName = "name")]
        [XmlAttribute]
        public virtual string ViewName { get; set; }

        [XmlAttribute]
        public virtual string Description { get; set; }

        [XmlAttribute]
        public virtual int ProjectId { get; set; }

        [XmlAttribute]
        public virtual string ProjectName { get; set; }

        [XmlAttribute]
        public virtual int ModelId { get; set; }

        [XmlAttribute]
        public virtual string ModelName { get; set; }

        [XmlAttribute]
        public virtual int ModelVersionId { get; set; }

        [XmlAttribute]
        public virtual string ModelVersionName { get; set; }

        [XmlAttribute]
        public virtual int ExpandLevel { get; set; }

        #endregion /Serializable/settable properties

        #region XML Serialization Resistant

        [XmlIgnore]
        public Grouping? Grouping { get; set; }

        [XmlIgnore]
        public IList<string>? AdditionalColumns { get; set; }

        #endregion /XML Serialization Resistant
    }

    public class Grouping
    {
        public int Id { get; set; }

        /// <summary>
        /// null! only silences the nullable warning. The value stays null until set, and Required
        /// reports that when the object is validated.
        /// </summary>
        [Required]
        public string Name { get; set; } = null!;

        public bool AllowEditing { get; set; }

        /// <summary>
        /// MinCount(1) rejects an empty list, and NoDuplicates rejects a list naming the same
        /// property twice.
        /// </summary>
        [Required]
        [MinCount(1, ErrorMessage = "Grouping must specify at least one property.")]
        [NoDuplicates(ErrorMessage = "Grouping cannot have duplicate properties.")]
        public IList<string> Properties { get; set; } = null!;
    }
}
