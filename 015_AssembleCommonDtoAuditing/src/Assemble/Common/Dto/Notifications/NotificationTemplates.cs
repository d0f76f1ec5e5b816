/*
 * Data models for notification templates. Every template derives from NotificationTemplateBase,
 * which carries the requesting user, the sender and a NotificationLayout of shared links and
 * display flags. Each derived type adds the fields for one kind of message.
 * NotificationAddProjectUser and NotificationCreateModelVersion inherit the project name and link
 * from NotificationAddProject.
 */
namespace Assemble.Common.Dto.Notifications
{
    public class NotificationLayout
    {
        public string SignInLink { get; set; }
        public string AssembleProductsForumLink { get; set; }
        public string AssembleSupportLink { get; set; }
        public string UserProfileLink { get; set; }
        public string AssembleTwitterLink { get; set; }
        public string AssembleFacebookLink { get; set; }
        public string AssembleWebsiteLink { get; set; }
        public string OrganizationName { get; set; }
        public bool NeedsOrganizationContext { get; set; }
        public bool HasAccount { get; set; }
        public bool ShowSupportLink { get; set; }
    }

    public abstract class NotificationTemplateBase
    {
        public HubServiceNotificationUser RequestingUser { get; set; }
        public HubServiceNotificationUser From { get; set; }
        /// <summary>
        /// Created together with the template, so code filling a template can set layout fields
        /// directly without creating the layout first.
        /// </summary>
        public NotificationLayout Layout { get; set; } = new NotificationLayout();
    }

    public class NotificationAddProject : NotificationTemplateBase
    {
        public string ProjectName { get; set; }
        public string ProjectLink { get; set; }
    }

    /// <summary>
    /// Adds nothing to NotificationAddProject; it carries the same project name and link under a
    /// separate type.
    /// </summary>
    public class NotificationAddProjectUser : NotificationAddProject
    {
    }

    public class NotificationCreateModelVersion : NotificationAddProject
    {
        public string ModelName { get; set; }
        public string ModelVersionLink { get; set; }
    }

    public class NotificationAcceptInvitation : NotificationTemplateBase
    {
        public string AcceptInvitationLink { get; set; }
        public string AssembleProductsPageLink { get; set; }
    }

    public class NotificationWelcomeUser : NotificationTemplateBase
    {
        public string AssembleSiteUrl { get; set; }
        public string AssembleDownloadsLink { get; set; }
        public string AssembleProductsPageLink { get; set; }
    }

    public class NotificationAcceptInvitationConfirm : NotificationTemplateBase
    {
        public HubServiceNotificationUser User { get; set; }
    }

    public class NotificationResetPassword : NotificationTemplateBase
    {
        public bool IsModelConfirmed { get; set; }
        public string ResetPasswordUrl { get; set; }
    }
}
