/*
 * Constant labels naming notification targets: the product's own web pages, social media pages,
 * screens in the user's account, and project, model and model version objects.
 */
namespace Assemble.Common.Dto.Notifications
{
    /// <summary>
    /// Because these are const, assemblies that use them copy the values in at compile time, so
    /// changing a value means rebuilding those assemblies.
    /// </summary>
    public static class TargetStrings
    {
        public const string AssembleWebsite = "Assemble website";
        public const string AssembleDownloads = "Assemble downloads page";
        public const string AssembleSupport = "Assemble support";
        public const string AssembleProductsForum = "Assemble products forum";
        public const string AssembleProductsPage = "Assemble products page";
        public const string AssembleWhatIsAssemble = "What Is Assemble";
        public const string AssembleFacebook = "Assemble Facebook page";
        public const string AssembleTwitter = "Assemble Twitter page";
        public const string AssembleGoogle = "Assemble Google+ page";
        public const string MainPage = "Home";
        public const string User = "User account";
        public const string UserProfile = "Profile";
        public const string UserAcceptInvitation = "Accept invitation";
        public const string CreateInvitation = "Create invitation";
        public const string ResetPassword = "Reset password";
        public const string Project = "Project";
        public const string Model = "Model";
        public const string ModelVersion = "Model version";
        /// <summary>
        /// Unlike the other multi-word labels, this value has no space, and any text matching must
        /// use it exactly.
        /// </summary>
        public const string SignIn = "SignIn";
    }
}
