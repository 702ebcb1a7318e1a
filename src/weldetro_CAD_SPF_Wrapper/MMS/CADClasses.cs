/*
 * Wraps SPF documents and CAD data for the wrapper. SPFComplexDocument turns a product master or
 * revision into its current revision, that revision's latest version and the version's CAD file,
 * and reads the external product ID and revision when the revision carries them. CADPart and
 * CADAssembly are plain holders for a CAD assembly tree, linked through Parent, Assembly and the
 * two sub lists. CADConversion runs the converter named in the MMS settings as a child process and
 * then looks for a .CAD file beside the input. It can also ask the user to pick a file with an
 * open dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using SPF.Client.Schema.Collection;
using SPF.Client.Schema.Interface;
using SPF.Client.Schema.Model;

/// <summary>
/// a product's master, current revision and version seen as one
/// </summary>
internal class SPFComplexDocument
{
    public ISPFDocumentRevision DocumentRevision;
    public IObject Version;
    public ISPFFile File;
    public string ProductID = "";
    public string ProductRevision = "";

    /// <summary>
    /// Takes the object behind the structured object and resolves it like any other document.
    /// </summary>
    public SPFComplexDocument(StructuredObject structuredObject) : this(structuredObject.IObject)
    {
    }

    /// <summary>
    /// a revision, or a master seen through its current revision: its last one that is not superseded
    /// </summary>
    public SPFComplexDocument(IObject document)
    {
        // A master is replaced by its current revision: after Sort, the last revision enumerated
        // whose state is not e1SUPERSEDED. Any other object is used as the revision itself.
        IObject revision = document;
        if (document.Interfaces.Contains("ISPFDocumentMaster"))
        {
            revision = null;
            IObjectDictionary revisions = ((ISPFDocumentMaster)document.Interfaces["ISPFDocumentMaster"]).GetDocumentRevisions();
            revisions.Sort();
            IObjectEnumerator e = revisions.GetEnumerator();
            while (e.MoveNext())
            {
                if (((ISPFDocumentRevision)e.Value.Interfaces["ISPFDocumentRevision"]).SPFRevState != "e1SUPERSEDED")
                    revision = e.Value;
            }
        }
        // With no usable revision, such as a master whose revisions are all superseded, the
        // strings stay "" and the other fields stay null.
        if (revision == null)
            return;

        DocumentRevision = (ISPFDocumentRevision)revision.Interfaces["ISPFDocumentRevision"];
        if (revision.Interfaces.Contains("IMMSExternalProductRevision"))
        {
            PropertyDictionary product = revision.Interfaces["IMMSExternalProductRevision"].Properties;
            // Product ID and revision are read only from IMMSExternalProductRevision, and a null
            // display value becomes "".
            ProductID = product["MMSProductID"].DisplayValue ?? "";
            ProductRevision = product["MMSProductRevision"].DisplayValue ?? "";
        }

        // Version is the last of the sorted SPFRevisionVersions objects. It is null when there are
        // none, and then File stays null too.
        IObjectDictionary versions = revision.GetEnd1Relationships().GetRels("SPFRevisionVersions").GetEnd2s();
        versions.Sort();
        IObjectEnumerator v = versions.GetEnumerator();
        while (v.MoveNext())
            Version = v.Value;
        if (Version == null)
            return;
        IObjectEnumerator files = Version.GetEnd2Relationships().GetRels("SPFFileComposition").GetEnd1s().GetEnumerator();
        // File is the last composing file that carries IMMSCADFile.
        while (files.MoveNext())
        {
            if (files.Value.Interfaces.Contains("IMMSCADFile"))
                File = (ISPFFile)files.Value.Interfaces["ISPFFile"];
        }
    }
}

internal class CADPart
{
    public string ProductID;
    public string PartName;
    public string Path;
    public CADAssembly Assembly;
    public CADPart Parent;
    public bool IsTopLine;

    public CADPart(MMSLoginUser loginUser, string productID, string partName)
    {
        ProductID = productID;
        PartName = partName;
    }
}

internal class CADAssembly
{
    public CADPart CADPart;
    public List<CADPart> SubComponents;
    public List<CADAssembly> SubAssemblies;
    public List<CADPart> AllParts;
}

internal class CADRevision
{
}

/// <summary>
/// the external CAD conversion tool named in the settings
/// </summary>
internal class CADConversion
{
    public string CADConversionTool
    {
        // The setting is read from the settings file again on every access and resolved relative
        // to that file's folder. It is "" when unset.
        get { return new MMSSettings().GetMMSSettingsPath(".//CADConversionTool"); }
    }

    /// <summary>
    /// runs the tool on the file; returns the converted .CAD file's path, "" when it failed
    /// </summary>
    public string ConvertCADFile(string tool, string file)
    {
        string arguments = "\"" + file + "\"";
        // Under Mono an .exe tool is started as an argument of mono; elsewhere the tool runs
        // itself. The file is always passed in quotes.
        bool onMono = Type.GetType("Mono.Runtime") != null && tool.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        ProcessStartInfo start = onMono ? new ProcessStartInfo("mono", "\"" + tool + "\" " + arguments) : new ProcessStartInfo(tool, arguments);
        // With shell execute off, the executable is started itself rather than through the shell.
        start.UseShellExecute = false;
        using (Process process = Process.Start(start))
        {
            // Waits for the tool to finish; a nonzero exit code counts as failure.
            process.WaitForExit();
            if (process.ExitCode != 0)
                return "";
        }
        // Success also needs the .CAD file beside the input: parts\a.stp must yield parts\a.CAD,
        // otherwise "" is returned.
        string converted = Path.ChangeExtension(file, ".CAD");
        return File.Exists(converted) ? converted : "";
    }

    public string BrowseCADFile()
    {
        using (OpenFileDialog dialog = new OpenFileDialog { Title = "CAD file to convert" })
        {
            // A cancelled dialog gives "".
            return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : "";
        }
    }
}
