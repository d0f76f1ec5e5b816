/*
 * Holds two data holders: MergeStatement groups a temp table name, its creation and version SQL, a
 * list of Instance objects and a merged flag, while SourceCodeBean describes a source code entry.
 * The bean's ExtendedProperties dictionary backs the read-only UnitCost and TakeoffQuantity
 * properties and round-trips through JSON via ExtendedPropertiesJson, so storing that text and
 * assigning it back restores the same keys.
 */
using System;
using System.Collections.Generic;
using Assemble.Domain.BusinessObjects;

namespace Assemble.Data.Repositories
{
    public class MergeStatement
    {
        public string TempTableName { get; set; }
        public string CreateTableSql { get; set; }
        public string VersionSql { get; set; }
        public List<Instance> Instances { get; set; }
        public bool Merged { get; set; }
    }

    public class SourceCodeBean
    {
        public long SourceId { get; set; }

        public long SourceDocumentId { get; set; }
        public string Code { get; set; }
        public string CategoryName { get; set; }
        public string FamilyName { get; set; }
        public string TypeName { get; set; }

        public string SchemaName { get; set; }

        public SourceCodeBean()
        {
            ExtendedProperties = new Dictionary<string, dynamic>();
        }

        public double? UnitCost
        {
            get
            {
                // TryGetValue leaves output null when the key is missing, so an absent "UnitCost"
                // yields null; a present value goes through the runtime's dynamic conversion to
                // double?.
                dynamic output = null;

                ExtendedProperties.TryGetValue("UnitCost", out output);

                return output;
            }
        }

        public string TakeoffQuantity
        {
            get
            {
                dynamic output = null;

                ExtendedProperties.TryGetValue("TakeoffQuantity", out output);

                // "as string" yields null both when the key is missing and when the stored value
                // is not a string.
                return output as string;
            }
        }

        public override string ToString()
        {
            // The family part is skipped when blank: Category "Walls", Family "", Type "Basic",
            // Code "W1" gives "Walls : Basic (W1)"; with Family "Generic" it gives "Walls :
            // Generic : Basic (W1)".
            return $"{CategoryName} : " + (String.IsNullOrWhiteSpace(FamilyName) ? String.Empty : $"{FamilyName} : ") + $"{TypeName} ({Code})";
        }

        public virtual Dictionary<string, dynamic> ExtendedProperties { get; set; }

        public virtual string ExtendedPropertiesJson
        {
            get
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(this.ExtendedProperties);
            }
            set
            {
                if (String.IsNullOrWhiteSpace(value))
                {
                    this.ExtendedProperties = new Dictionary<string, dynamic>();
                }
                else
                {
                    // Blank text and the JSON literal null both end as an empty dictionary, so
                    // this setter never leaves ExtendedProperties null.
                    this.ExtendedProperties = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(value) ?? new Dictionary<string, dynamic>();
                }
            }


        }
    }
}
