namespace Shared.Client.App
{
    /// <summary>
    /// Ordered from lowest to highest, with Show first.
    /// </summary>
    public enum AttentionLevelSetting
    {
        Show,
        Low,
        Medium,
        High
    }
}
