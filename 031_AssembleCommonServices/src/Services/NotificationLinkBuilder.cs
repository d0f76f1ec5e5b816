/*
 * Builds URLs for notification messages. Links into the app can be wrapped in a tracking redirect
 * on AssembleUrl's "/tc" path. The redirect carries the delivery medium, the action as campaign, a
 * target label, the recipient id, an optional link id and the real URL encoded as "redirect".
 * External links get Google Analytics "utm_" parameters instead. Callers passing isRedirect false
 * get the URL back unwrapped.
 */
using System.Net;
using System.Text;
using Assemble.Common.Dto.Notifications;

namespace Assemble.Common.Services.Services;

public class NotificationLinkBuilder {
    public string AssembleUrl { get; set; }
    public DeliveryTypeDtoEnum? DeliveryType { get; set; }
    public NotificationActionDtoEnum NotificationAction { get; set; }
    public int? ToUserAccountId { get; set; }

    public NotificationLinkBuilder(
        NotificationActionDtoEnum notificationAction,
        DeliveryTypeDtoEnum? deliveryType,
        string assembleUrl,
        int? toUserAccountId)
    {
        NotificationAction = notificationAction;
        DeliveryType = deliveryType;
        AssembleUrl = assembleUrl ?? "";
        // A missing recipient becomes 0, so a builder made here always appends recipientId, with 0
        // when none was given.
        ToUserAccountId = toUserAccountId ?? 0;
    }

    public string BuildTrackingLink(string url, string targetAction, string linkId = null, bool isRedirect = true) {
        // The constructor turns a null AssembleUrl into "", which also lands here and returns the
        // plain URL.
        if (!isRedirect || string.IsNullOrWhiteSpace(AssembleUrl)) {
            return url;
        }
        var trackingLink = new StringBuilder(AssembleUrl);
        trackingLink.Append("/tc?skipBrowser_NameCheck&source=notification");
        if (DeliveryType.HasValue) {
            trackingLink.Append($"&medium={DeliveryType}");
        }
        trackingLink.AppendFormat($"&campaign={NotificationAction}", NotificationAction);
        if (!string.IsNullOrEmpty(targetAction)) {
            // WebUtility.UrlEncode writes spaces as '+', so "Model version" becomes
            // "Model+version".
            trackingLink.Append($"&target={WebUtility.UrlEncode(targetAction)}");
        }
        if (ToUserAccountId.HasValue) {
            trackingLink.Append($"&recipientId={ToUserAccountId}");
        }
        if (!string.IsNullOrEmpty(linkId)) {
            trackingLink.Append($"&linkId={WebUtility.UrlEncode(linkId)}");
        }
        // The real URL goes last and fully encoded, so its own '?' and '&' stay inside the
        // redirect value.
        trackingLink.Append($"&redirect={WebUtility.UrlEncode(url)}");
        return trackingLink.ToString();
    }

    public string BuildAcceptInvitationLink(string token) {
        return BuildTrackingLink(GetAcceptInvitationUrl(token), "Accept invitation");
    }

    public string BuildProjectLink(int projectId) {
        return BuildTrackingLink(GetProjectLink(projectId), "Project");
    }

    public string BuildModelLink(int projectId, int modelId) {
        return BuildTrackingLink(GetModelLink(projectId, modelId), "Model");
    }

    public string BuildModelVersionLink(int projectId, int modelId, int versionNumber) {
        return BuildTrackingLink(GetModelVersionLink(projectId, modelId, versionNumber), "Model version");
    }

    /// <summary>
    /// Unlike the other Build methods, this returns the plain reset URL, built on hubUrl rather
    /// than AssembleUrl.
    /// </summary>
    public string BuildResetPasswordLink(string hubUrl, string passwordResetToken) {
        return BuildTrackingLink(GetResetPasswordLink(hubUrl, passwordResetToken), "Reset password", null, false);
    }

    public string GetAcceptInvitationUrl(string token) {
        return AssembleUrl + "/Users/Accept/" + token + "?skipBrowser_NameCheck";
    }

    public string GetProjectLink(int projectId) {
        return $"{AssembleUrl}/Projects/{projectId}";
    }

    public string GetModelLink(int projectId, int modelId) {
        // Models sit in a '#' fragment after the project path. For example, project 7, model 3,
        // version 2 gives "{AssembleUrl}/Projects/7/#Models/3/Versions/2".
        return $"{GetProjectLink(projectId)}/#Models/{modelId}";
    }

    public string GetModelVersionLink(int projectId, int modelId, int versionNumber) {
        return $"{GetModelLink(projectId, modelId)}/Versions/{versionNumber}";
    }

    public string GetResetPasswordLink(string hubUrl, string passwordResetToken) {
        return hubUrl + "/Accounts/ResetPassword/" + passwordResetToken + "?skipBrowser_NameCheck";
    }


    #region Email links

    public string AssembleLink => BuildTrackingLink(AssembleUrl, "Home", null, false);

    /// <summary>
    /// With isRedirect false, the "SignIn" link id is never used and this returns AssembleUrl as
    /// is.
    /// </summary>
    public virtual string SignInLink => BuildTrackingLink(AssembleUrl, "Home", "SignIn", false);

    /// <summary>
    /// Only the utm parameters are added, because BuildTrackingLink with isRedirect false returns
    /// its input unchanged.
    /// </summary>
    public string AssembleWebsiteLink => BuildTrackingLink(BuildGoogleAnalyticsLink("https://www.vendor.example/products/app"), "Assemble website", null, false);

    public string AssembleDownloadsLink => BuildTrackingLink(BuildGoogleAnalyticsLink("https://help.vendor.example/view/PRODUCTS/ENU/?guid=Addin_Link"), "Assemble downloads page", null, false);

    public string AssembleSupportLink => BuildTrackingLink(BuildGoogleAnalyticsLink("https://knowledge.vendor.example/contact-support"), "Assemble support", null, false);

    public string AssembleProductsForumLink => BuildTrackingLink(BuildGoogleAnalyticsLink("https://forums.vendor.example/t5/products-forum/bd-p/6038"), "Assemble products forum", null, false);

    public string AssembleProductsPageLink => BuildTrackingLink(BuildGoogleAnalyticsLink("https://help.vendor.example/view/PRODUCTS/ENU/"), "Assemble products page", null, false);

    public string AssembleTwitterLink => BuildTrackingLink("https://twitter.com/examplevendor", "Assemble Twitter page", null, false);

    public string AssembleFacebookLink => BuildTrackingLink("https://www.facebook.com/ExampleVendor", "Assemble Facebook page", null, false);

    // ReSharper disable once StringLiteralTypo
    public string AssembleGoogleLink => BuildTrackingLink("https://plus.google.com/000000000000000000000", "Assemble Google+ page", null, false);

    public string UserProfileLink => BuildTrackingLink(AssembleUrl + "/Users/Profile", "Profile", null, false);

    /// <summary>
    /// Always starts with '&amp;'. Medium appears only when a delivery type is set.
    /// </summary>
    private string GoogleTrackingValues {
        get {
            var sb = new StringBuilder($"&utm_source=notification");
            if (DeliveryType.HasValue) {
                sb.Append($"&utm_medium={DeliveryType}");
            }
            sb.Append($"&utm_campaign={NotificationAction}");
            return sb.ToString();
        }
    }

    public string BuildGoogleAnalyticsLink(string link) {
        if (link.Contains("?")) {
            if (link.Contains("#")) {
                //put utm before the hash so that it gets read by Google
                return link.Insert(link.IndexOf("#", StringComparison.Ordinal), GoogleTrackingValues);
            }
            return link + GoogleTrackingValues;
        }
        var tracking = "?" + GoogleTrackingValues.Substring(1);

        if (link.Contains("#")) {
            //put utm before the hash so that it gets read by Google
            return link.Insert(link.IndexOf("#", StringComparison.Ordinal), tracking);
        }
        return link + tracking;
    }

    #endregion
}
