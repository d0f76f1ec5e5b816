/*
 * Settings sent to a publisher: extraction options, category lists, enumeration mapping, user, API
 * version, supported feature ids and sync state. A constructed instance starts with feature ids
 * copied from Constants.SupportedServiceFeatures, an empty SyncInfo and API version "v1". A
 * deserialized instance skips the constructor, so its values come from the data; OnDeserializing
 * first makes sure the feature list is not null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using Assemble.Domain.Entities.Sync;

namespace Assemble.Dto.Contracts
{
    [DataContract]
    [KnownType(typeof(PublisherFeature))]
    public class PublisherConfiguration
    {
        public PublisherConfiguration()
        {
            // new List<int>(...) copies the ids, so changing this list leaves the constant's
            // contents untouched.
            SupportedFeatures = new List<int>(Constants.SupportedServiceFeatures);
            this.SyncInfo = new SyncInfo();
            this.AssembleApiVersion = "v1";
        }


        [DataMember]
        public bool ExtractGeometry { get; set; }

        [DataMember]
        public bool PublishWithRest { get; set; }

        [DataMember]
        public bool UseOriginalPropertyName { get; set; }

        [DataMember]
        public List<ApplicationCategory> CategoriesToExtract { get; set; }

        [DataMember]
        public List<ApplicationCategory> ReferenceCategories { get; set; }

        /// <summary>
        /// Included by the data contract serializer but skipped by Newtonsoft.Json.
        /// </summary>
        [DataMember]
        [Newtonsoft.Json.JsonIgnoreAttribute] 
        public Assemble.Domain.Entities.EnumerationMapper EnumerationMapper { get; set; }

        /// <summary>
        /// Has no DataMember, so the data contract serializer leaves it out entirely.
        /// </summary>
        public List<Assemble.Domain.Entities.EnumerationMap> EnumerationMaps { get; set; }

        [DataMember]
        public UserConfiguration UserConfiguration { get; set; }

        [DataMember]
        public string AssembleApiVersion { get; set; }

        /// <summary>
        /// The private setter stops outside code from replacing the list but not from changing its
        /// contents. The serializer can still assign it.
        /// </summary>
        [DataMember]
        public List<int> SupportedFeatures { get; private set; }

        [DataMember]
        public SyncInfo SyncInfo { get; set; }

        public bool IsFeatureSupported(PublisherFeature feature)
        {
            // Compares by the enum's integer value. A null list yields false rather than throwing.
            return SupportedFeatures != null && SupportedFeatures.Contains((int)feature);
        }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();

            stringBuilder.AppendLine("Publisher Configuration ----------------------------------");
            stringBuilder.AppendFormat("Extract Geometry: {0}", ExtractGeometry);
            stringBuilder.AppendLine();

            if (CategoriesToExtract != null)
            {
                stringBuilder.AppendLine("Categories to Extract:");

                foreach (var category in CategoriesToExtract)
                {
                    stringBuilder.AppendFormat("\t {0}", category);
                    stringBuilder.AppendLine();
                }
            }

            if (ReferenceCategories != null)
            {
                stringBuilder.AppendLine("Referenced Categories:");

                foreach (var category in ReferenceCategories)
                {
                    stringBuilder.AppendFormat("\t {0}", category);
                    stringBuilder.AppendLine();
                }
            }

            stringBuilder.AppendLine("Supported Features:");
            foreach (var feature in SupportedFeatures)
            {
                // Ids are cast back to PublisherFeature for printing. An id with no named member,
                // say 99, prints as 99.
                stringBuilder.AppendFormat("\t {0}", (PublisherFeature)feature);
                stringBuilder.AppendLine();
            }

            stringBuilder.AppendFormat("User Configuration: {0}", UserConfiguration);
            stringBuilder.AppendLine();


            return stringBuilder.ToString();
        }


        /// <summary>
        /// Runs before members are read, so the list exists even when the incoming data lacks it. A
        /// SupportedFeatures member that is present then replaces it.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            if (SupportedFeatures == null)
            {
                SupportedFeatures = new List<int>();
            }
        }
    }
}
