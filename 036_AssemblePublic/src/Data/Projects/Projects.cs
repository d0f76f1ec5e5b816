/*
 * Defines the public project record and two small types beside it. Project maps its inherited Id
 * onto ProjectId, so both read and write one value. Id is hidden from JSON so the number is
 * written once, as "id". Most scalar fields become XML attributes, while the image URL,
 * organization and BIM 360 data are XML-ignored. SharedViewsProject adds a shared-view count and a
 * last-activity time, and ConfigurationSetting is a bare key/value pair.
 */
using System;
using System.Xml.Serialization;
// Ignore Spelling: Admins Validations

using Newtonsoft.Json;
using Assemble.Public.Data.Converters;

namespace Assemble.Public.Data.Projects
{
    /// <summary>
    /// Public v1 project class.
    /// </summary>
    [Serializable]
    [XmlRoot("Project")]
    public class Project : PublicDataObject
    {
        [JsonIgnore]
        public override int Id { get => ProjectId; set => ProjectId = value; }

        [JsonProperty(PropertyName = "id")]
        [XmlAttribute]
        public virtual int ProjectId { get; set; }

        [JsonProperty(PropertyName = "name")]
        [XmlAttribute]
        public virtual string ProjectName { get; set; }

        [XmlAttribute]
        public virtual string Description { get; set; }

        [XmlAttribute]
        public virtual string JobCode { get; set; }

        [XmlAttribute]
        public virtual string CardColorCode { get; set; }

        [XmlAttribute]
        public virtual bool IsArchived { get; set; }

        [XmlAttribute]
        public virtual string UnitType { get; set; }

        [XmlAttribute]
        public virtual Alignment UserPublishAlignment { get; set; }

        [XmlAttribute]
        public virtual bool IsValidation { get; set; }

        [XmlAttribute]
        public virtual bool IsApproved { get; set; }

        [XmlAttribute]
        public virtual int ModelCount { get; set; }

        [XmlAttribute]
        public virtual int ViewCount { get; set; }

        /// <summary>
        /// Written to JSON through DateFormatConverter, which is passed an empty string as its
        /// argument.
        /// </summary>
        [JsonConverter(typeof(DateFormatConverter), "")]
        [XmlAttribute]
        public virtual DateTime? LastActivityTime { get; set; }

        [XmlAnyAttribute]
        public virtual Guid? ImageAttachmentId { get; set; }

        [XmlIgnore]
        [JsonProperty(PropertyName = "imgUrl")]
        public string ImageUrl { get; set; }

        [XmlIgnore]
        public int OrganizationId { get; set; }

        [XmlIgnore]
        public string Organization { get; set; }

        /// <summary>
        /// Unlike the nullable name, ApprovedByDate cannot be null, so an unapproved project
        /// carries DateTime.MinValue unless it is set.
        /// </summary>
        public string? ApprovedByName { get; set; }
        public DateTime ApprovedByDate { get; set; }

        [XmlIgnore]
        public string? ReferencedBIM360ProjectData { get; set; }
    }

    public class ConfigurationSetting
    {
        public string? Key { get; set; }
        public string? Value { get; set; }
    }

    public class SharedViewsProject : Project
    {
        public int NumSharedViews { get; set; }
        /// <summary>
        /// Separate from the inherited LastActivityTime and lacks its DateFormatConverter, so JSON
        /// writes it with the serializer's default date handling.
        /// </summary>
        public DateTime? LastActivity { get; set; }
    }
}
