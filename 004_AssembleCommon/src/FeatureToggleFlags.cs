namespace Assemble.Common
{
    /// <summary>
    /// Each member name is the app setting key FeatureToggle.IsEnabled reads.
    /// </summary>
    public enum FeatureToggleFlags
    {
    }
}
