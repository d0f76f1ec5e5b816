/*
 * Tests that audit events turn an XML-serialized target into activity text, and that ObjectCopier
 * round-trips and copies objects. Activity builds an AuditEvent from an event type and a target
 * passed through AuditHelper.ConvertObjectToXml, then returns GetActivityInfo's dictionary. Each
 * assertion checks one key of that dictionary for one event type.
 */
using System.Collections.Generic;
using Assemble.Common.Auditing;
using Assemble.Common.Dto.Auditing.ActionResults;
using Assemble.Common.Dto.Auditing.ObjectResults;
using Assemble.Common.Dto.Utility;
using Assemble.Public.Data;
using Xunit;

namespace Assemble.Tests.CommonDto
{
    public class AuditDtoTests
    {
        private static Dictionary<string, string> Activity(EventType type, object target) =>
            new AuditEvent { EventType = type, Target = AuditHelper.ConvertObjectToXml(target) }.GetActivityInfo();

        [Fact]
        public void AuditTargets_FeedTheActivityText()
        {
            var version = new ModelVersionDto { ProjectId = 5, ProjectName = "P", ModelId = 3, ModelName = "Tower", ModelVersionId = 9, VersionNumber = 2 };
            var published = Activity(EventType.CreateModelVersion, version);
            Assert.Equal("Tower", published["activityObjectValue"]);
            // The link is built from ProjectId 5 and ModelId 3, while <username> and <objectname>
            // stay as placeholders in the template.
            Assert.Equal("../projects/5#views/model/3", published["activityObjectLink"]);
            Assert.Equal("<username> published version 2 of model <objectname>", published["activityTemplate"]);

            var estimate = new CreateEstimateDto { ProjectId = 5, EstimateProperty = new EstimateProperty { PropertyName = "Cost" } };
            // An estimate's template ends with the name of its EstimateProperty.
            Assert.EndsWith("using property Cost", Activity(EventType.CreateEstimate, estimate)["activityTemplate"]);

            var import = new ImportToModelVersionDto { ProjectId = 5, ModelVersion = version, MessageCount = 1, WarningCount = 2, PropertyChangeCount = 4 };
            // The counts fill the sentence in this order: properties 4, warnings 2, messages 1.
            Assert.Equal("The import updated 4 properties and generated 2 warnings and 1 messages",
                Activity(EventType.BulkUpdateFromDepotModelVersion, import)["activityDetails"]);

            var update = new ModelVersionDataDto { ProjectId = 5, UpdatedProperties = new Dictionary<string, object> { ["Width"] = 2, ["Area"] = 1 } };
            var audit = new AuditEvent { EventType = EventType.UpdateModelVersionProperties, Target = AuditHelper.ConvertObjectToXml(update) };
            // Column names come back sorted, so Area comes before Width even though Width was
            // added first.
            Assert.Equal(new[] { "Area", "Width" }, audit.GetPropertyColumnNames());
        }

        [Fact]
        public void ObjectCopier_DeflatesInflatesAndCopies()
        {
            var maps = new Dictionary<string, Dictionary<int, string>> { ["Walls"] = new Dictionary<int, string> { [1] = "Basic", [2] = "Curtain" } };
            // A nested dictionary survives DeflateObject followed by InflateObject.
            var copy = ObjectCopier.InflateObject<Dictionary<string, Dictionary<int, string>>>(ObjectCopier.DeflateObject(maps));
            Assert.Equal("Curtain", copy["Walls"][2]);

            var target = new ModelVersionWithUserDto();
            // Members with matching names are copied across two different DTO types, so ModelName
            // and VersionNumber reach the target.
            ObjectCopier.CopyObjectValues(new ModelVersionDto { ModelName = "Tower", VersionNumber = 4 }, target);
            Assert.Equal(("Tower", 4), (target.ModelName, target.VersionNumber));
        }
    }
}
