/*
 * String keys for activity fields. As const fields, their values are copied into each compiled
 * caller, so changing one needs those callers rebuilt.
 */
namespace Assemble.Public.Data
{
    public static class ActivityConstants
    {
        public const string ActivityName = "activityName";
        public const string ActivityObjectType = "activityObjectType";
        public const string ActivityObjectValue = "activityObjectValue";
        public const string ActivityObjectLink = "activityObjectLink";
        public const string ActivityTemplate = "activityTemplate";
        public const string ActivityDetails = "activityDetails";
    }
}
