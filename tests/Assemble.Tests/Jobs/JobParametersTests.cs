/*
 * Checks how CloudPublishParameters decodes semicolon-separated options packed into S3Container,
 * plus path and connection helpers on the inventory and sheet job parameters. Resolve sets the
 * container and then calls ResolveCloudPublishingOptions, and the option properties are read only
 * after that call.
 */
using System;
using System.Text;
using Assemble.Jobs.CloudPublish;
using Assemble.Jobs.Inventory;
using Assemble.Jobs.Sheets;
using Xunit;

namespace Assemble.Tests.Jobs
{
    public class JobParametersTests
    {
        private static CloudPublishParameters Resolve(string s3Container)
        {
            var parameters = new CloudPublishParameters { S3Container = s3Container };
            parameters.ResolveCloudPublishingOptions();
            return parameters;
        }

        [Fact]
        public void CloudPublishOptions_AreDecodedFromS3Container()
        {
            // By these cases, the fields are: skip linked elements, match inventory to view, view
            // id, Base64 view name, and is-phase flag. Here "view-7" is given, and
            // PublishDefaultView is expected to be false.
            var byViewId = Resolve("true;false;view-7;;");
            Assert.True(byViewId.SkipLinkedElements);
            Assert.False(byViewId.MatchInventoryToView);
            Assert.False(byViewId.PublishDefaultView);
            Assert.Equal("view-7", byViewId.SelectedViewIdToPublish);

            // The fourth field is "Level 1" in UTF-8 Base64, which is decoded into
            // PreviouslyPublishedViewName, and the empty third field leaves
            // SelectedViewIdToPublish null.
            var byName = Resolve("false;true;;" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Level 1")) + ";true");
            Assert.True(byName.MatchInventoryToView);
            Assert.Equal("Level 1", byName.PreviouslyPublishedViewName);
            Assert.True(byName.PreviouslyPublishedViewIsPhase);
            Assert.Null(byName.SelectedViewIdToPublish);
        }

        [Fact]
        public void CloudPublishOptions_KeepDefaultsOrRejectBadFlags()
        {
            // With only two fields present, PublishDefaultView keeps its default of true.
            Assert.True(Resolve("true;true").PublishDefaultView);
            Assert.True(Resolve("true;true").SkipLinkedElements);
            // A plain bucket name with no semicolons is not read as options, so SkipLinkedElements
            // stays false.
            Assert.False(Resolve("bucket-name").SkipLinkedElements);
            // "yes" is not a boolean literal, so decoding throws FormatException instead of
            // falling back to a default.
            Assert.Throws<FormatException>(() => Resolve("yes;false"));
        }

        [Fact]
        public void InventoryAndSheetParameters()
        {
            // A localhost server counts as a local database; another host or a missing connection
            // string does not.
            Assert.True(new LoadInventoryParameters { ConnectionString = "Server=localhost;Database=a" }.IsLocalDb);
            Assert.False(new LoadInventoryParameters { ConnectionString = "Server=db.example;Database=a" }.IsLocalDb);
            Assert.False(new LoadInventoryParameters().IsLocalDb);

            // Both paths drop the slashes around "/b/": "b/source/s1.dwfx.idmap" and "b/2d".
            var sheets = new ConvertSheetsParameters { S3BasePath = "/b/", SheetName = "s1" };
            Assert.Equal("b/source/s1.dwfx.idmap", sheets.GetIdMapPath());
            Assert.Equal("b/2d", sheets.GetTargetPath());
        }
    }
}
