// The settings window (BepInEx's ConfigurationManager) finds this class by its name among a
// setting's tags; each plug-in carries its own copy with the members it sets.
internal sealed class ConfigurationManagerAttributes
{
    public bool? IsAdvanced;
}
