using System.IO;
using System.Xml;

/// <summary>
/// MMS settings: the settings XML that ships with the wrapper (MMSSettings.xml beside it)
/// </summary>
internal class MMSSettings
{
    /// <summary>
    /// resolved beside the assembly, not the current directory.
    /// </summary>
    public static readonly string SettingsFile = Path.Combine(Path.GetDirectoryName(typeof(MMSSettings).Assembly.Location), "MMSSettings.xml");

    private readonly XmlDocument document = new XmlDocument();

    public MMSSettings()
    {
        // every new instance re-reads the file; a missing or malformed file throws here.
        document.Load(SettingsFile);
    }

    /// <summary>
    /// the text of the node at xpath; "" where absent
    /// </summary>
    public string GetMMSSettingsKey(string xpath)
    {
        XmlNode node = document.SelectSingleNode(xpath);
        return node == null ? "" : node.InnerText;
    }

    /// <summary>
    /// a setting that names a file or folder, relative to the settings file; "" where absent
    /// </summary>
    public string GetMMSSettingsPath(string xpath)
    {
        string value = GetMMSSettingsKey(xpath);
        // e.g. "Import" with the settings in C:\app gives C:\app\Import; a rooted value comes back
        // unchanged from Path.Combine.
        return value == "" ? "" : Path.Combine(Path.GetDirectoryName(SettingsFile), value);
    }
}
