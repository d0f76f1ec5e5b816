namespace FenleNo.Interfaces
{
    /// <summary>   Kenesto API user information. </summary>
    public class KenestoApiUserInfo
    {
        /// <summary>   Identifier for the kenesto application organization. </summary>
        ///
        /// <value> The kenesto application organization identifier. </value>
        public long KenestoAppOrgId { get; set; }

        /// <summary>   The kenesto user token. </summary>
        ///
        /// <value> The kenesto user token. </value>
        public string KenestoUserToken { get; set; }

        /// <summary>   The kenesto org admin token. </summary>
        ///
        /// <value> The kenesto org admin token. </value>
        public string KenestoOrgAdminToken { get; set; }
    }
}
