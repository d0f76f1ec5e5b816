/*
 * Turns a notification request into a hub-service notification DTO. BuildNotificationRequest reads
 * the optional AssembleUrl payload item. When there is exactly one recipient, it also reads that
 * recipient's account id, and it hands both values to a NotificationLinkBuilder that every later
 * step shares. GetTemplateData picks a template type from the request's NotificationAction and
 * fills it from named payload items, each of which may arrive as a JSON string or as an object
 * that is already built. The builder then sets the requesting user, a fallback sender and the
 * layout links on that template, and wraps it together with the recipients' names and emails.
 */
using Assemble.Common.Dto.Notifications;
using Assemble.Common.Services.Interfaces;
using System;
using System.Linq;

namespace Assemble.Common.Services.Services
{
    public class NotificationBuilder : INotificationBuilder
    {
        /// <summary>
        /// Assigned as the sender whenever the built template leaves From null.
        /// </summary>
        public static readonly HubServiceNotificationUser SYSTEM_USER = new HubServiceNotificationUser("Assemble", "do-not-reply@mailer.example");

        /// <summary>
        /// Recipients is read for its count, its first entry and its full list, so it must not be
        /// null; an empty list gives a notification with no recipients and no account id.
        /// </summary>
        public HubServiceNotificationDto BuildNotificationRequest(NotificationRequestDto request)
        {
            // Yields null when the payload has no item named AssembleUrl; if several items share
            // that name, the first one wins.
            string assembleUrl = request.Payload.FirstOrDefault(x => x.Name == "AssembleUrl")?.Object.ToString();
            int? accountId = null;
            // The account id reaches the link builder only for exactly one recipient; with two
            // recipients it stays null, so the links are built without an account.
            if (request.Recipients.Count == 1) accountId = request.Recipients.First().AccountId;

            var linkBuilder = new NotificationLinkBuilder(request.NotificationAction, request.RequiredDeliveryType, assembleUrl, accountId);

            // The template is built first so that the lines below overwrite whatever it set for
            // the requesting user and the layout links; any failure inside it comes back wrapped
            // with the action name.
            var modelToRender = GetTemplateData(request, linkBuilder);
            modelToRender.RequestingUser = new HubServiceNotificationUser(request.TriggeredBy.Name, request.TriggeredBy.Email);
            if (modelToRender.From == null) modelToRender.From = SYSTEM_USER;
            // Layout links are copied from the same link builder for every action, so they reflect
            // the AssembleUrl and account id found above.
            modelToRender.Layout.SignInLink = linkBuilder.SignInLink;
            modelToRender.Layout.AssembleProductsForumLink = linkBuilder.AssembleProductsForumLink;
            modelToRender.Layout.AssembleSupportLink = linkBuilder.AssembleSupportLink;
            modelToRender.Layout.UserProfileLink = linkBuilder.UserProfileLink;
            modelToRender.Layout.AssembleTwitterLink = linkBuilder.AssembleTwitterLink;
            modelToRender.Layout.AssembleFacebookLink = linkBuilder.AssembleFacebookLink;
            modelToRender.Layout.AssembleWebsiteLink = linkBuilder.AssembleWebsiteLink;

            var notification = new HubServiceNotificationDto(modelToRender);
            // Recipients are reduced to name and email; AccountId is not carried into the
            // notification.
            notification.Recipients = request.Recipients.Select(x => new HubServiceNotificationUser(x.Name, x.Email)).ToList();
            return notification;
        }

        /// <summary>
        /// Each case walks all payload items and reacts only to the names it knows, so a later item
        /// with the same name overwrites an earlier one.
        /// </summary>
        private static NotificationTemplateBase GetTemplateData(NotificationRequestDto request, NotificationLinkBuilder linkBuilder)
        {
            try
            {
                // Looked up again here because only the WelcomeUser case uses it directly.
                string assembleUrl = request.Payload.FirstOrDefault(x => x.Name == "AssembleUrl")?.Object.ToString();

                // Declared dynamic so that members such as Name and Id are bound at run time,
                // which lets the same code read deserialized JSON and plain objects.
                dynamic project = null, modelVersion = null, model = null;
                switch (request.NotificationAction)
                {
                    case NotificationActionDtoEnum.AddProjectUser:
                        var response = new NotificationAddProjectUser();
                        foreach (var item in request.Payload)
                        {
                            switch (item.Name)
                            {
                                case "OrganizationName":
                                    response.Layout.OrganizationName = item.Object.ToString();
                                    break;

                                case "Project":
                                    // A string payload is parsed as JSON, and any other object is
                                    // used as it stands; for example, {"Name":"Alpha","Id":7}
                                    // gives ProjectName Alpha and, below, BuildProjectLink(7).
                                    project = item.Object is string ? Newtonsoft.Json.JsonConvert.DeserializeObject(item.Object.ToString()) : item.Object;
                                    response.ProjectName = project.Name;
                                    break;

                                default: break;
                            }
                        }
                        // Runs after the loop, so a request without a Project item fails here at
                        // run time and surfaces through the catch below.
                        response.ProjectLink = linkBuilder.BuildProjectLink((int)project.Id);
                        // The project, version and confirmation templates set these three flags
                        // alike; the invitation, welcome and reset templates leave them untouched.
                        response.Layout.NeedsOrganizationContext = true;
                        response.Layout.HasAccount = true;
                        response.Layout.ShowSupportLink = true;
                        return response;

                    case NotificationActionDtoEnum.CreateVersion:
                        var versionDto = new NotificationCreateModelVersion();
                        foreach (var item in request.Payload)
                        {
                            switch (item.Name)
                            {
                                case "OrganizationName":
                                    versionDto.Layout.OrganizationName = item.Object.ToString();
                                    break;

                                case "ModelVersion":
                                    // Only VersionNumber is read from the model version, and only
                                    // after the loop.
                                    modelVersion = item.Object is string ? Newtonsoft.Json.JsonConvert.DeserializeObject(item.Object.ToString()) : item.Object;
                                    break;

                                case "Model":
                                    model = item.Object is string ? Newtonsoft.Json.JsonConvert.DeserializeObject(item.Object.ToString()) : item.Object;
                                    versionDto.ModelName = model.Name;
                                    break;
                                case "Project":
                                    project = item.Object is string ? Newtonsoft.Json.JsonConvert.DeserializeObject(item.Object.ToString()) : item.Object;
                                    versionDto.ProjectName = project.Name;
                                    break;

                                default: break;
                            }
                        }
                        versionDto.ProjectLink = linkBuilder.BuildProjectLink((int)project.Id);
                        // Needs all three of Project, Model and ModelVersion; their order in the
                        // payload does not matter, because the link is built after every item has
                        // been read.
                        versionDto.ModelVersionLink = linkBuilder.BuildModelVersionLink((int)project.Id, (int)model.Id, (int)modelVersion.VersionNumber);
                        versionDto.Layout.NeedsOrganizationContext = true;
                        versionDto.Layout.HasAccount = true;
                        versionDto.Layout.ShowSupportLink = true;
                        return versionDto;

                    case NotificationActionDtoEnum.CreateProject:
                        var addProject = new NotificationAddProject();
                        foreach (var item in request.Payload)
                        {
                            switch (item.Name)
                            {
                                case "OrganizationName":
                                    addProject.Layout.OrganizationName = item.Object.ToString();
                                    break;

                                case "Project":
                                    project = item.Object is string ? Newtonsoft.Json.JsonConvert.DeserializeObject(item.Object.ToString()) : item.Object;
                                    addProject.ProjectName = project.Name;
                                    break;

                                default: break;
                            }
                        }
                        addProject.ProjectLink = linkBuilder.BuildProjectLink((int)project.Id);
                        addProject.Layout.NeedsOrganizationContext = true;
                        addProject.Layout.HasAccount = true;
                        addProject.Layout.ShowSupportLink = true;
                        return addProject;

                    case NotificationActionDtoEnum.AcceptInvitation:
                        var accept = new NotificationAcceptInvitation();
                        foreach (var item in request.Payload)
                        {
                            switch (item.Name)
                            {
                                case "OrganizationName":
                                    accept.Layout.OrganizationName = item.Object.ToString();
                                    break;

                                case "Invitation":
                                    dynamic invitation = item.Object is string ? Newtonsoft.Json.JsonConvert.DeserializeObject(item.Object.ToString()) : item.Object;
                                    // The token is cast to string before the call; without an
                                    // Invitation item, AcceptInvitationLink is left unset rather
                                    // than causing a failure.
                                    accept.AcceptInvitationLink = linkBuilder.BuildAcceptInvitationLink((string)invitation.Token);
                                    break;

                                default: break;
                            }
                        }

                        accept.AssembleProductsPageLink = linkBuilder.AssembleProductsPageLink;

                        return accept;

                    case NotificationActionDtoEnum.WelcomeUser:
                        var welcome = new NotificationWelcomeUser();
                        // Takes the raw AssembleUrl, which is null when the payload lacks it.
                        welcome.AssembleSiteUrl = assembleUrl;
                        // Only OrganizationName is read here; other items fall through, since this
                        // switch has no default case.
                        foreach (var item in request.Payload)
                        {
                            switch (item.Name)
                            {
                                case "OrganizationName":
                                    welcome.Layout.OrganizationName = item.Object.ToString();
                                    break;
                            }
                        }
                        welcome.AssembleDownloadsLink = linkBuilder.AssembleDownloadsLink;
                        welcome.AssembleProductsPageLink = linkBuilder.AssembleProductsPageLink;

                        return welcome;

                    case NotificationActionDtoEnum.ConfirmAccept:
                        var confirm = new NotificationAcceptInvitationConfirm();
                        foreach (var item in request.Payload)
                        {
                            switch (item.Name)
                            {
                                case "OrganizationName":
                                    confirm.Layout.OrganizationName = item.Object.ToString();
                                    break;

                                case "User":
                                    dynamic user = item.Object is string ? Newtonsoft.Json.JsonConvert.DeserializeObject(item.Object.ToString()) : item.Object;
                                    // Name and Email are cast to string before the user is built.
                                    confirm.User = new HubServiceNotificationUser((string)user.Name, (string)user.Email);
                                    break;

                                default: break;
                            }
                        }

                        confirm.Layout.NeedsOrganizationContext = true;
                        confirm.Layout.HasAccount = true;
                        confirm.Layout.ShowSupportLink = true;
                        return confirm;
                    case NotificationActionDtoEnum.ResetPassword:
                        var password = new NotificationResetPassword();

                        // Both stay null when their items are missing, and are passed on as null
                        // to BuildResetPasswordLink.
                        string hubUrl = null, resetToken = null;
                        foreach (var item in request.Payload)
                        {
                            switch (item.Name)
                            {
                                case "OrganizationName":
                                    password.Layout.OrganizationName = item.Object.ToString();
                                    break;
                                case "ResetToken":
                                    resetToken = item.Object.ToString();
                                    break;
                                case "HubUrl":
                                    hubUrl = item.Object.ToString();
                                    break;
                                case "AccountConfirmed":
                                    // Convert.ToBoolean accepts text such as "true" or "False" in
                                    // any case; any other text throws FormatException, which the
                                    // catch wraps.
                                    password.IsModelConfirmed = Convert.ToBoolean(item.Object.ToString());
                                    break;
                            }
                        }

                        password.ResetPasswordUrl = linkBuilder.BuildResetPasswordLink(hubUrl, resetToken);

                        return password;
                    default:
                        // Actions without a case end here; the catch below wraps this exception
                        // too.
                        throw new NotImplementedException($"Unhandled NotificationAction: `{request.NotificationAction}`");
                }
            }
            catch (Exception ex)
            {
                // Every failure, from a missing payload item to a bad cast, is rethrown as a plain
                // Exception naming the action, with the original kept as InnerException.
                throw new Exception($"The model for {request.NotificationAction} was not able to be constructed.", ex);
            }
        }

    }
}
