using System;

namespace Assemble.Hub.Dto
{
    /// <summary>
    /// A user's profile as held by the hub (identity) service.
    /// </summary>
    public class ProfileDto
    {
        public int Id { get; set; }
        public int? AccountId { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public bool IsOrphaned { get; set; }
        public bool HasExternalIdp { get; set; }
        public bool IsCloudAdministrator { get; set; }
        public DateTime? LastLogonDate { get; set; }
        public DateTime? InvitationLastSentDate { get; set; }
    }

    /// <summary>
    /// Validation result returned by the hub service.
    /// </summary>
    public class ModelStateDto
    {
        public string Message { get; set; }
    }
}
