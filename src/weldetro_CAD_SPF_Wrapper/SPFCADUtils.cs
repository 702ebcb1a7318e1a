/*
 * Wraps an SPF client session for CAD data. It turns local files into SPF file objects linked to a
 * file type, and turns a product's assembly line from the server into a tree of CADAssembly and
 * CADPart objects. It also builds XML part nodes, downloads files, commits changes and works out
 * two-digit version strings. Only the session constructor creates the parts container that the
 * parameterless CommitTransaction uses. ConvertAssembly recurses through structured-object
 * children, using IsAssemblyPart to pick between a sub-part and a nested assembly and
 * ConvertStructuredObjectToPart for each node. Most server calls turn exceptions into null, false
 * or an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using SPF.Client.Schema.Collection;
using SPF.Client.Schema.Model;
using SPF.Server.Common;
using SPF.Utilities.Types;
using SPF.Client.Schema;
using SPF.Utilities;

internal class SPFCADUtils
{
    #region Fields

    private WeldetroSPFInterface bufproject;
    public readonly SPFMMSSettings settings;

    /// <summary>
    /// Set only by the session constructor, so it stays null when the parameterless constructor is
    /// used.
    /// </summary>
    public SPF.Client.Schema.Collection.ObjectDictionary mobjPartsContainer;
    /// <summary>
    /// Neither constructor assigns this, so UploadAssocCADFile does nothing until a caller sets it.
    /// </summary>
    public SPF.Client.Schema.Interface.IObject mobjVault;

    #endregion

    #region Constructors

    public SPFCADUtils(SPF.Client.Administration.SPFSession session)
    {
        settings = new SPFMMSSettings();
        mobjPartsContainer = null;
        mobjVault = null;

        settings.checkSettings();

        // The parts container is bound to the session passed in here, and the parameterless
        // CommitTransaction commits it.
        mobjPartsContainer = new SPF.Client.Schema.Collection.ObjectDictionary(ref session);
    }

    /// <summary>
    /// Leaves the parts container null, so the parameterless CommitTransaction returns false for an
    /// instance built this way.
    /// </summary>
    public SPFCADUtils()
    {
        settings = new SPFMMSSettings();
        mobjPartsContainer = null;
        mobjVault = null;
        
        settings.checkSettings();
    }
    #endregion

    #region Methods

    /// <summary>
    /// Maps an extension without its dot, in any case, to a file-type UID looked up in the ADMIN
    /// domain, for example "cad" gives "FT_CAD" and "txt" gives "FT_Default". Returns null when the
    /// found object lacks ISPFFileType.
    /// </summary>
    public SPF.Client.Schema.Interface.ISPFFileType GetFileTypeFromExtension(SPF.Client.Administration.SPFSession pobjSPFSession, string pstrExtension)
    {
        string lstrFileType = "FT_Default";
        if (pstrExtension.ToUpper().Equals("XML"))
            lstrFileType = "FT_xml";
        else if (pstrExtension.ToUpper().Equals("IP"))
            lstrFileType = "FT_ip";
        else if (pstrExtension.ToUpper().Equals("PRG"))
            lstrFileType = "FT_PRG";
        else if (pstrExtension.ToUpper().Equals("CAD"))
            lstrFileType = "FT_CAD";

        SPF.Client.Schema.Interface.IObject lobjFileType = pobjSPFSession.GetObjectByUIDAndDomain(lstrFileType, "ADMIN");

        if (lobjFileType.Interfaces.Contains("ISPFFileType"))
            return ((SPF.Client.Schema.Interface.ISPFFileType)lobjFileType.Interfaces["ISPFFileType"]);

        return null;
    }

    public SPF.Client.Schema.Interface.IObject CreateConfigurationItem(SPF.Client.Administration.SPFSession mobjSPFSession)
    {
        if (mobjSPFSession.ConfigurationCreate != null && mobjSPFSession.ConfigurationCreate.Levels.Plant != null)
            return mobjSPFSession.ConfigurationCreate.Levels.Plant.ConfigItem;

        return null;
    }

    /// <summary>
    /// The extension is stripped of its dot and upper-cased, so "part.Cad" looks up "CAD". The type
    /// lookup must succeed, because its IObject is dereferenced when the relationship is created.
    /// </summary>
    public SPF.Client.Schema.FileCreationResult CreateFileObject(SPF.Client.Administration.SPFSession pobjSPFSession, string pstrClassDefinitionUID, FileInfo pnodFileInfo)
    {

        string lstrName = pnodFileInfo.Extension.Replace(".", "").Trim().ToUpper();
        var  lobjFileType = GetFileTypeFromExtension(pobjSPFSession, lstrName);

        // Instantiates an object of the given class definition and fills in its local directory,
        // file name and host from the FileInfo before attaching the file info itself.
        SPF.Client.Schema.Interface.IObject lobjFile = pobjSPFSession.ClientSchema.Item(pstrClassDefinitionUID).Instantiate(true);
        lobjFile.Name = pnodFileInfo.Name;

        SPF.Client.Schema.Interface.ISPFFile lobjSPFFile = (SPF.Client.Schema.Interface.ISPFFile)(lobjFile.Interfaces["ISPFFile"]);

        lobjSPFFile.SPFLocalDirectory = pnodFileInfo.Directory.FullName;
        lobjSPFFile.SPFLocalFileName = pnodFileInfo.Name;
        lobjSPFFile.SPFLocalHostName = Environment.MachineName;

        ((SPF.Client.Schema.Interface.ISPFFile)(lobjFile.Interfaces["ISPFFile"])).SetFileInfo(pnodFileInfo);

        // Contains rather than equality, so an extension such as ".cadx" also matches. The indexer
        // result is discarded, so only the side effect of requesting IMMSCADFile with the flag set
        // matters.
        if (pnodFileInfo.Extension.ToUpper().Contains(".CAD"))
               _ = lobjFile.Interfaces["IMMSCADFile", true];
       

        // Links the new file to its file type, and this relationship is returned along with both
        // objects.
        SPF.Client.Schema.Interface.IRel lobjRelReference = SPF.Client.Schema.Utilities.CreateRel(pobjSPFSession, "SPFFileFileType", lobjFile, lobjFileType.IObject);

        return new FileCreationResult(lobjFile, lobjFileType, lobjRelReference);
    }

    /// <summary>
    /// Builds the same file, file-type link and CAD interface as CreateFileObject, but from a path
    /// string. Here Name is the whole path given, not just the file name, and only the ISPFFile is
    /// returned.
    /// </summary>
    public SPF.Client.Schema.Interface.ISPFFile createSPFFile(SPF.Client.Administration.SPFSession session, string pstrClassDefinitionUID, string pathName)
    {
        SPF.Client.Schema.Interface.IObject lobjFile = session.ClientSchema.Item(pstrClassDefinitionUID).Instantiate(true);

        lobjFile.Name = pathName;

        FileInfo nodFileInfo = new FileInfo((pathName));

        SPF.Client.Schema.Interface.ISPFFile lobjSPFFile;

        SPF.Client.Schema.Interface.ISPFFileType lobjFileType = GetFileTypeFromExtension(session, nodFileInfo.Extension.Replace(".", "").ToUpper());

        lobjSPFFile = (SPF.Client.Schema.Interface.ISPFFile)(lobjFile.Interfaces["ISPFFile"]);

        lobjSPFFile.SPFLocalDirectory = nodFileInfo.Directory.FullName;
        lobjSPFFile.SPFLocalFileName = nodFileInfo.Name;
        lobjSPFFile.SPFLocalHostName = Environment.MachineName;

        ((SPF.Client.Schema.Interface.ISPFFile)(lobjFile.Interfaces["ISPFFile"])).SetFileInfo(nodFileInfo);

        if (nodFileInfo.Extension.ToUpper().Contains(".CAD"))
            _ = lobjFile.Interfaces["IMMSCADFile", true];

        SPF.Client.Schema.Utilities.CreateRel(session, "SPFFileFileType", lobjFile, lobjFileType.IObject);


        return lobjSPFFile;
    }

    /// <summary>
    /// Unlike the parameterless overload, exceptions from Commit reach the caller.
    /// </summary>
    public void CommitTransaction(ObjectDictionary dictionary)
    {
        dictionary.Commit();
    }

    
    /// <summary>
    /// Any exception, including one from a null parts container, is turned into false.
    /// </summary>
    public bool CommitTransaction()
    {
        try
        {
            mobjPartsContainer.Commit();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Does nothing when no vault is set or the part's complex document has no file.
    /// </summary>
    public void UploadAssocCADFile(WeldetroCadPart part)
    {
        if (mobjVault != null && part._complexDocument.File != null)
        {
            part._complexDocument.File.UploadToLocalFileService(mobjVault);
        }
    }

    /// <summary>
    /// Wraps the object in an SPFComplexDocument and builds a part from the login user, product ID
    /// and object name.
    /// </summary>
    public WeldetroCadPart ConvertStructuredObjectToPart(WeldetroSPFInterface project, SPF.Client.Schema.Model.StructuredObject pobjStructuredObject)
    {
        SPFComplexDocument doc = new SPFComplexDocument(pobjStructuredObject.IObject);
        WeldetroCadPart part = new WeldetroCadPart(project.getLoginUser(), doc.ProductID, pobjStructuredObject.IObject.Name);
        part._complexDocument = doc;

        // The file name is only exactly the CAD File name when this CAD-Part is no assembly.
        // If the CAD-Part is an assembly the relevant child must be determined.
        if (pobjStructuredObject.Children.Count > 0)
        {
            // Path comes from the first child with the IMMSCADFile interface. When no child has
            // it, Path keeps whatever the part constructor set.
            foreach (StructuredObject child in pobjStructuredObject.Children)
            {
                if (child.IObject.Interfaces.Contains("IMMSCADFile"))
                {
                    part.Path = ((SPF.Client.Schema.Interface.ISPFFile)child.IObject.Interfaces["ISPFFile"]).SPFLocalFileName;
                    break;
                }
            }
        }
        return part;
    }

    /// <summary>
    /// A node counts as an assembly when any direct child is a design document version or master.
    /// File children alone leave it a single part.
    /// </summary>
    public bool IsAssemblyPart(SPF.Client.Schema.Model.StructuredObject pobjStructuredObject)
    {
        if (pobjStructuredObject.Children.Count > 0)
        {
            foreach (SPF.Client.Schema.Model.StructuredObject child in pobjStructuredObject.Children)
            {
                if (child.IObject.ClassDefinitionUID == "SPFDesignDocVersion" ||
                    child.IObject.ClassDefinitionUID == "SPFDesignDocMaster")
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Recursively fills the given assembly. Child lists are created lazily, so they stay null when
    /// no child of that kind exists. For example, children [MMSFile, A with no design-doc children,
    /// B with an SPFDesignDocVersion child] give SubComponents [A] and SubAssemblies [B].
    /// </summary>
    public void ConvertAssembly(WeldetroSPFInterface project, StructuredObject pobjStructuredObject, CADAssembly pobjCADAssembly)
    {
        pobjCADAssembly.CADPart = ConvertStructuredObjectToPart(project, pobjStructuredObject);
        // Back-reference from the part to the assembly that owns it.
        pobjCADAssembly.CADPart.Assembly = pobjCADAssembly;

        if (pobjStructuredObject.Children.Count > 0)
        {
            foreach (SPF.Client.Schema.Model.StructuredObject child in pobjStructuredObject.Children)
            {
                if (child.IObject.ClassDefinitionUID == "MMSFile")
                {
                    continue; // Skip File file
                }

                if (!IsAssemblyPart(child))
                {
                    // Is a single part
                    if (pobjCADAssembly.SubComponents == null)
                    {
                        pobjCADAssembly.SubComponents = new List<CADPart>();
                    }
                    CADPart subPart = ConvertStructuredObjectToPart(project, child);
                    subPart.Parent = pobjCADAssembly.CADPart;
                    pobjCADAssembly.SubComponents.Add(subPart);
                }
                else
                {
                    // Is a assembly
                    if (pobjCADAssembly.SubAssemblies == null)
                    {
                        pobjCADAssembly.SubAssemblies = new List<CADAssembly>();
                    }
                    CADAssembly subAssembly = new CADAssembly();
                    pobjCADAssembly.SubAssemblies.Add(subAssembly);
                    ConvertAssembly(project, child, subAssembly);
                    // Set only after the recursive call, because the sub-assembly's CADPart is
                    // created inside that call.
                    subAssembly.CADPart.Parent = pobjCADAssembly.CADPart;
                }
            }
        }
    }

    /// <summary>
    /// Asks the server for the product's assembly line with files included, then builds a structure
    /// from the first Container element of the response. Returns null when the structure is empty
    /// or when any step throws.
    /// </summary>
    public CADAssembly GetCADAssemblyForProduct(WeldetroSPFInterface project, string productID)
    {
        try
        {

            SPF.Client.Administration.ServerRequest assemblyLineRequest = project.SpfAdapter.SPFSession.CreateRequest("MMSGetAssemblyLine");

            assemblyLineRequest.AddQueryElement("IncludeFiles", "True");
            assemblyLineRequest.AddQueryElement("ProductId", productID);

            assemblyLineRequest.Execute();

            StructuredObjectCollection structuredObjects = project.SpfAdapter.SPFSession.InstantiateContainer(assemblyLineRequest.Response.GetElementsByTagName("Container")[0]).GetStructure();

            CADAssembly retVal = null;
            if (structuredObjects.Count > 0)
            {
                SPF.Client.Schema.Model.StructuredObject cadFile = null;
                // Takes the first non-null structured object as the root. If every entry were
                // null, ConvertAssembly would throw and the method would return null.
                foreach (SPF.Client.Schema.Model.StructuredObject cad in structuredObjects)
                {
                    cadFile = cad;
                    if (cadFile != null)
                        break;
                }

                retVal = new CADAssembly();
                ConvertAssembly(project, cadFile, retVal);
                retVal.CADPart.IsTopLine = true;
                // AllParts starts empty here and is not filled by this method.
                retVal.AllParts = new List<CADPart>();
            }

            return retVal;


        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates an element with ProductID, ProductRevision, Name and GUID attributes, the last two
    /// taken from the document revision object. The node is not appended, so the caller must insert
    /// it into the document.
    /// </summary>
    public XmlNode CreatePartNode(XmlDocument pdomProductsFormResult, string pstrNodeName, SPFComplexDocument pobjPartComplexDocument)
    {
        XmlNode lnodProductsFormRequest = pdomProductsFormResult.CreateElement(pstrNodeName);

        XmlAttribute lnodAttribute = pdomProductsFormResult.CreateAttribute("ProductID");
        lnodAttribute.InnerText = pobjPartComplexDocument.ProductID;
        lnodProductsFormRequest.Attributes.SetNamedItem(lnodAttribute);

        XmlAttribute lnodAttributeProductRevision = pdomProductsFormResult.CreateAttribute("ProductRevision");
        lnodAttributeProductRevision.InnerText = pobjPartComplexDocument.ProductRevision;
        lnodProductsFormRequest.Attributes.SetNamedItem(lnodAttributeProductRevision);

        XmlAttribute lnodAttribName = pdomProductsFormResult.CreateAttribute("Name");
        lnodAttribName.InnerText = pobjPartComplexDocument.DocumentRevision.IObject.Name;
        lnodProductsFormRequest.Attributes.SetNamedItem(lnodAttribName);

        XmlAttribute lnodAttribGUID = pdomProductsFormResult.CreateAttribute("GUID");
        lnodAttribGUID.InnerText = pobjPartComplexDocument.DocumentRevision.IObject.UID;
        lnodProductsFormRequest.Attributes.SetNamedItem(lnodAttribGUID);


        return lnodProductsFormRequest;
    }

    /// <summary>
    /// A null or empty target path downloads into a temp directory and discards the returned
    /// location. Otherwise it downloads to the given path with the flag false.
    /// </summary>
    public void OnDownloadURLFile(string urlFile, string fileFullPath)
    {
        if (string.IsNullOrEmpty(fileFullPath))
            FileUtilities.DownloadFileToTempDir(urlFile);
        else
            FileUtilities.DownloadFile(urlFile, fileFullPath, false);
    }

    /// <summary>
    /// IgnoreConfig is turned on only around the download and set back to false on both the success
    /// and failure paths. The result is the path returned by Download, or an empty string when it
    /// throws.
    /// </summary>
    public string DownloadFile(SPF.Client.Schema.Interface.ISPFFile file, string lstrFolderForFile)
    {
        string lstrRetVal = "";
     
        try
        {
            file.IObject.SPFSession.IgnoreConfig = true;
            lstrRetVal = file.Download(lstrFolderForFile);
            file.IObject.SPFSession.IgnoreConfig = false;
        }
        catch (System.Exception lexpException)
        {
            file.IObject.SPFSession.IgnoreConfig = false;
            lstrRetVal = "";
        }
        
        return lstrRetVal;
    }

    /// <summary>
    /// Sends only the changed nodes of the dictionary to the WizardProcessor request. Returns false
    /// on any exception and true otherwise.
    /// </summary>
    public bool CommitChanges(WeldetroSPFInterface proj,ContainerObjectDictionary dictionary)
    {
        try
        {
            SPF.Client.Administration.ServerRequest lobjWizardProcessorParameter = proj.SpfAdapter.SPFSession.CreateRequest("WizardProcessor");

            lobjWizardProcessorParameter.AddQueryElement(dictionary.GetNode(NodeOutputTypes.OnlyChanged));
            lobjWizardProcessorParameter.Execute();
        }
        catch (System.Exception lexpException)
        {
            return false;
        }
        return true;

    }

    /// <summary>
    /// A null object gives "01". Otherwise the last-version property, or when it is missing the
    /// count of version relationships, is incremented and padded to two digits. For example, last
    /// version 7 gives "08", three relationships give "04", and 100 gives "101". An unrecognised
    /// type gives "01".
    /// </summary>
    public string NextVersion(SPF.Client.Schema.Interface.IObject versionResultObj, string versiontype)
    {
        int lintBufResult = 0;

        string lstrVersion = string.Empty;

        if (string.IsNullOrEmpty(lstrVersion))
        {
            if (versionResultObj == null)
            {
                lstrVersion = "01";
            }
            else
            {
                lintBufResult = 0;
                if (versiontype == "MMSProgramVersions")
                {
                    if (versionResultObj.Interfaces["IMMSProgramVersions"].Properties["MMSProgramVersionsLastVersion"] == null)
                    {
                        lintBufResult = versionResultObj.GetEnd1Relationships().GetRels("MMSProgramVersionsProgram").Count;
                    }
                    else
                    {
                        lintBufResult = versionResultObj.Interfaces["IMMSProgramVersions"].Properties["MMSProgramVersionsLastVersion"].ToInteger();
                    }
                }
                else if (versiontype == "MMSInspectionPlanVersions")
                {
                    if (versionResultObj.Interfaces["IMMSInspectionPlanVersions"].Properties["MMSIPVersionsLastVersion"] == null)
                    {
                        lintBufResult = versionResultObj.GetEnd1Relationships().GetRels("MMSInspectionPlanVersionsPlan").Count;
                    }
                    else
                    {
                        lintBufResult = versionResultObj.Interfaces["IMMSInspectionPlanVersions"].Properties["MMSIPVersionsLastVersion"].ToInteger();
                    }
                }
                lintBufResult++;
                lstrVersion = lintBufResult.ToString("D2");
            }



        }
        return lstrVersion;
    }

    #endregion
}
