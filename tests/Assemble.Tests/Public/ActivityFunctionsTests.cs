/*
 * Checks the dictionary of display fields built from an event's EventType and its XML Target. It
 * covers both the case where Target parses, through ActivityEvent.ActivityInfo, and the case where
 * it does not, through AuditEvent.GetActivityInfo.
 */
using Assemble.Public.Data;
using Xunit;

namespace Assemble.Tests.Public
{
    public class ActivityFunctionsTests
    {
        [Fact]
        public void ActivityInfo_IsBuiltFromTheAuditTarget()
        {
            var activity = new ActivityEvent
            {
                EventType = EventType.AddProjectUser,
                Target = "<ProjectUser><ProjectId>5</ProjectId><ProjectName>P</ProjectName><UserName>Ann</UserName><RoleName>Editor</RoleName></ProjectUser>"
            };

            // The UserName "Ann" is taken from the Target XML into the template, while
            // "<username>" is left as a placeholder for the acting user.
            var info = activity.ActivityInfo;

            Assert.Equal("Add Project User", info["activityName"]);
            Assert.Equal("User", info["activityObjectType"]);
            Assert.Equal("<username> added Ann to this project", info["activityTemplate"]);
        }

        [Fact]
        public void ActivityInfo_FallsBackWhenTargetIsNotXml()
        {
            // A Target that is not XML gives empty link and details, and the template ends after
            // "property " with nothing filled in.
            var info = new AuditEvent { EventType = EventType.CreateEstimate, Target = "not xml" }.GetActivityInfo();

            Assert.Equal("Estimate", info["activityObjectValue"]);
            Assert.Equal("", info["activityObjectLink"]);
            Assert.Equal("<username> ran an estimate using property ", info["activityTemplate"]);
            Assert.Equal("", info["activityDetails"]);
        }
    }
}
