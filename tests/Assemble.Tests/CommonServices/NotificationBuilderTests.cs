/*
 * Tests NotificationBuilder, which turns a NotificationRequestDto with named payload entries into
 * a typed notification model for each action, and UniqueEventIdHandler's ID parsing. The Request
 * helper fills a request with a fixed triggering user and one recipient, then appends each
 * name/object pair to Payload. Payload values are plain strings or JSON text. The tests check that
 * the builder reads both kinds, builds tracking links, and throws when entries an action needs are
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Assemble.Common.Dto.Notifications;
using Assemble.Common.Services.Events;
using Assemble.Common.Services.Services;
using Xunit;

namespace Assemble.Tests.CommonServices
{
    public class NotificationBuilderTests
    {
        private static NotificationRequestDto Request(NotificationActionDtoEnum action, params (string Name, object Object)[] payload)
        {
            // Recipient Bob has AccountId 9, which later shows up as recipientId in the built
            // links.
            var request = new NotificationRequestDto
            {
                NotificationAction = action,
                RequiredDeliveryType = DeliveryTypeDtoEnum.Email,
                TriggeredBy = new NotificationUserDto { Name = "Ann", Email = "ann@site.example" },
                Recipients = new List<NotificationUserDto> { new NotificationUserDto { Name = "Bob", Email = "bob@site.example", AccountId = 9 } }
            };
            // Entries are appended in the order given; Payload must already exist on a new
            // request.
            foreach (var (name, value) in payload)
                request.Payload.Add(new NotificationPayloadDto { Name = name, Object = value });
            return request;
        }

        [Fact]
        public void BuildNotificationRequest_FillsTheTemplateFromThePayload()
        {
            var notification = new NotificationBuilder().BuildNotificationRequest(Request(NotificationActionDtoEnum.CreateVersion,
                ("AssembleUrl", "https://app.example"),
                ("OrganizationName", "Acme"),
                ("Project", "{\"Id\":3,\"Name\":\"Tower\"}"),
                ("Model", "{\"Id\":5,\"Name\":\"Arch\"}"),
                ("ModelVersion", "{\"VersionNumber\":2}")));

            var model = Assert.IsType<NotificationCreateModelVersion>(notification.Model);
            Assert.Equal("Tower", model.ProjectName);
            Assert.Equal("Arch", model.ModelName);
            Assert.Equal("Acme", model.Layout.OrganizationName);
            Assert.Equal("Ann", model.RequestingUser.Name);
            // From must be the shared SYSTEM_USER instance itself, not an equal copy.
            Assert.Same(NotificationBuilder.SYSTEM_USER, model.From);
            Assert.Equal("bob@site.example", Assert.Single(notification.Recipients).Email);
            // The link is a tracking URL: AssembleUrl, then a medium taken from
            // RequiredDeliveryType and a campaign taken from the action, then recipientId, and
            // last the real target, URL-encoded, as redirect. That target is built from Project Id
            // 3, Model Id 5 and VersionNumber 2.
            Assert.StartsWith("https://app.example/tc?skipBrowser_NameCheck&source=notification&medium=Email&campaign=CreateVersion", model.ModelVersionLink);
            Assert.Contains("&recipientId=9", model.ModelVersionLink);
            Assert.EndsWith("&redirect=" + WebUtility.UrlEncode("https://app.example/Projects/3/#Models/5/Versions/2"), model.ModelVersionLink);
            Assert.Contains("utm_campaign=CreateVersion", model.Layout.AssembleSupportLink);
        }

        [Fact]
        public void BuildNotificationRequest_ReadsJsonEntriesAndFailsOnMissingOnes()
        {
            var reset = Assert.IsType<NotificationResetPassword>(new NotificationBuilder().BuildNotificationRequest(Request(NotificationActionDtoEnum.ResetPassword,
                ("AssembleUrl", "https://app.example"), ("HubUrl", "https://hub.example"), ("ResetToken", "t0k"), ("AccountConfirmed", "True"))).Model);
            // The reset link joins HubUrl and ResetToken, and the string "True" for
            // AccountConfirmed becomes a bool.
            Assert.Equal("https://hub.example/Accounts/ResetPassword/t0k?skipBrowser_NameCheck", reset.ResetPasswordUrl);
            Assert.True(reset.IsModelConfirmed);

            var confirm = Assert.IsType<NotificationAcceptInvitationConfirm>(new NotificationBuilder().BuildNotificationRequest(Request(NotificationActionDtoEnum.ConfirmAccept,
                ("User", "{\"Name\":\"Cy\",\"Email\":\"cy@site.example\"}"))).Model);
            // A payload entry holding JSON is deserialized into the model's nested User object.
            Assert.Equal("cy@site.example", confirm.User.Email);

            var missingProject = Assert.Throws<Exception>(() => new NotificationBuilder().BuildNotificationRequest(Request(NotificationActionDtoEnum.AddProjectUser, ("OrganizationName", "Acme"))));
            // Missing payload entries surface as a plain Exception whose message names the action.
            Assert.Equal("The model for AddProjectUser was not able to be constructed.", missingProject.Message);
            // VerifyEmail with an empty payload throws as well.
            Assert.Throws<Exception>(() => new NotificationBuilder().BuildNotificationRequest(Request(NotificationActionDtoEnum.VerifyEmail)));
        }

        [Fact]
        public void UniqueEventIds_ParseAndAdvance()
        {
            // Prefix "p" and number 12 give the upper-cased prefix P12 seen in the IDs below,
            // which have the form prefix, dash, counter.
            var handler = new UniqueEventIdHandler("p", 12);

            // The counter goes up by one: P12-345 becomes P12-346. A bare "345" takes the
            // handler's own P12 prefix, and another prefix such as u4 is kept but upper-cased.
            Assert.Equal("P12-346", handler.GetNextUniqueId("P12-345"));
            Assert.Equal("P12-346", handler.GetNextUniqueId("345"));
            Assert.Equal("U4-8", handler.GetNextUniqueId("u4-7"));
            // With no previous ID, the counter starts at 0.
            Assert.Equal("P12-0", handler.GetUniqueEventIdentifier(null).UniqueId);
            // Text that does not fit the form, such as AB3-4 or abc, gives null rather than an
            // identifier.
            Assert.Null(handler.GetUniqueEventIdentifier("AB3-4"));
            Assert.Null(handler.GetUniqueEventIdentifier("abc"));
        }
    }
}
