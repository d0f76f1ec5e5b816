namespace Assemble.Common.Dto.Notifications
{
    /// <summary>
    /// Members without explicit values are numbered 0 to 14 in declaration order. Inserting a
    /// member before the end renumbers every member after it.
    /// </summary>
    public enum NotificationActionDtoEnum
    {
        AddProjectUser,
        CreateVersion,
        CreateUser,
        CreateProject,
        InviteUser,
        WelcomeUser,
        AcceptInvitation,
        ResetPassword,
        VerifyEmail,
        RequestInvitation,
        WelcomeRegistration,
        NotifyAssemble,
        UpdateGlobalAssembleProperty,
        UpdateProjectAssembleProperty,
        ConfirmAccept,

        /// <summary>
        /// TestTls is fixed at 1000, so adding regular members does not move it.
        /// </summary>
        TestTls=1000
    }
}
