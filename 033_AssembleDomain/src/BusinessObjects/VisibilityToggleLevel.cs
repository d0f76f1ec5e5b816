using Assemble.Common.Dto.Security;

namespace Assemble.Domain.BusinessObjects
{
    /// <summary>
    /// The visibility toggling options for a
    /// <see cref="BusinessObjects.RoleAction.Name"/> of
    /// <c>ShowOwnProjectSettings</c>, <c>ShowOwnInsightSetting</c>, and
    /// <c>ShowOwnInsightSetting</c>, i.e. what the <see cref="ActionEntitySetting.Value"/>
    /// property values can be, whether the setting is toggleable by admin or by user.
    /// </summary>
    public enum VisibilityToggleLevel
    {
        /// <summary>
        /// Values are DefaultValue 0, Organization 1 and User 2; an unset level reads as
        /// DefaultValue.
        /// </summary>
        DefaultValue,

        Organization,

        User,
        Hardcoded
    }
}
