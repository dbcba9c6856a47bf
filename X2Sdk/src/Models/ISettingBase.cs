namespace X2Sdk.Models
{
    /// <summary>
    /// Common to all settings, whatever their value type.
    /// </summary>
    public interface ISettingBase
    {
    }
}
