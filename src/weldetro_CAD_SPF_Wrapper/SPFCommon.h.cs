/// <summary>
/// Defines the row objects for CAD files, inspection plans and products read from SPF, plus the
/// settings reader for the CAD loader. Each row class exposes its fields by column position through
/// getProperty, returning an empty string for any index outside its mapped range, so callers can
/// fill a table by looping over indexes. SPFProduct forms a tree through its assemblies list, which
/// inherits walks depth first to find a product by name or by product id. SPFMMSSettings holds
/// configured values only after checkSettings has run; initialized records that it has.
/// </summary>
internal class SPFCadFile {
    public string name;
    public string filePath;
    public string extension;
    public string revision;
    public string creationUser;
    public string creationDate;
    public string UID;
    public string ClassDefinitionUID;
    public SPFTask attachedTask;
    public SPF.Client.Schema.Model.StructuredObject structObj;
    public SPF.Client.Schema.Interface.IObject wfIObject;

    /// <summary>
    /// Every overload chains to the parameterless constructor first, so string fields it does not
    /// set stay empty rather than null; creationDate uses the date's default ToString formatting.
    /// </summary>
    public SPFCadFile(SPF.Client.Schema.Interface.ISPFFile file, SPF.Client.Schema.Interface.IObject wfObj, SPF.Client.Schema.Model.StructuredObject structObj) : this() {
        this.name = file.SPFLocalFileName;
        this.creationUser = file.IObject.CreationUser;
        this.creationDate = file.IObject.CreationDate.ToString();
        this.wfIObject = wfObj;
        this.structObj = structObj;
    }

    public SPFCadFile(SPF.Client.Schema.Interface.ISPFFile file, SPF.Client.Schema.Interface.IObject wfObj) : this() {
        this.name = file.SPFLocalFileName;
        this.creationUser = file.IObject.CreationUser;
        this.creationDate = file.IObject.CreationDate.ToString();
        this.wfIObject = wfObj;
    }

    public SPFCadFile(SPF.Client.Schema.Interface.ISPFFile file) : this() {
        this.name = file.SPFLocalFileName;
        this.creationUser = file.IObject.CreationUser;
        this.creationDate = file.IObject.CreationDate.ToString();
    }

    /// <summary>
    /// ClassDefinitionUID is not assigned here and stays null.
    /// </summary>
    public SPFCadFile() {
        name = string.Empty;
        filePath = string.Empty;
        extension = string.Empty;
        revision = string.Empty;
        creationUser = string.Empty;
        creationDate = string.Empty;
        UID = string.Empty;
        attachedTask = null;
        structObj = null;
        wfIObject = null;
    }

    /// <summary>
    /// Index maps to columns in the order name, revision, filePath, extension, creationUser,
    /// creationDate, UID; for example 4 gives creationUser, and 7 or -1 gives an empty string.
    /// </summary>
    public string getProperty(int index) {
        switch (index) {
            case 0:
                return name;
            case 1:
                return revision;
            case 2:
                return filePath;
            case 3:
                return extension;
            case 4:
                return creationUser;
            case 5:
                return creationDate;
            case 6:
                return UID;
            default:
                return "";
        }
    }
};

internal class SPFInspectionPlan {
    public string name;
    public string revision;
    public string createdBy;
    public string createdDate;
    public SPF.Client.Schema.Interface.IObject self;
    public SPF.Client.Schema.Model.StructuredObject structObj;
    public string fileName;

    /// <summary>
    /// Inspection plan columns: 0 name, 1 revision, 2 createdBy, 3 createdDate, 4 fileName; other
    /// indexes give an empty string.
    /// </summary>
    public string getProperty(int index) {
        switch (index) {
            case 0:
                return name;
            case 1:
                return revision;
            case 2:
                return createdBy;
            case 3:
                return createdDate;
            case 4:
                return fileName;
            default:
                return "";
        }
    }
};

internal class SPFProduct {
    public string name;
    public string revision;
    public string createdBy;
    public string createdDate;
    public string productId;
    public string childrenDoc;
    public System.Xml.XmlNode pNode;
    public string UID;
    public SPF.Client.Schema.Interface.IObject self;
    public string activeWorkflow;
    public SPFTask attachedTask;
    public System.Collections.Generic.List<SPFCadFile> cadFiles;
    public System.Collections.Generic.List<SPFProduct> assemblies;
    public System.Collections.Generic.List<SPFProduct> revisions;
    public System.Collections.Generic.List<SPFInspectionPlan> attachedInspectionPlans;

    public string getProperty(int index) {
        switch (index) {
            case 0:
                return name;
            case 1:
                return revision;
            case 2:
                return createdBy;
            case 3:
                return createdDate;
            case 4: {
                    return productId;
                }
            case 5:
                // Serialises the whole XML node; an OuterXml of null is returned as an empty
                // string.
                return pNode.OuterXml ?? string.Empty;
            case 6:
                return childrenDoc;
            case 7:
                return activeWorkflow;
            default:
                return "";
        }
    }

    /// <summary>
    /// Looks up a column on one entry of revisions; revisionIndex must lie within the list,
    /// otherwise the list indexer throws.
    /// </summary>
    public string getPropertyFromRevision(int revisionIndex, int attrIdx) {
        return revisions[revisionIndex].getProperty(attrIdx);
    }

    /// <summary>
    /// Returns true if this product or any product below it in the assemblies tree matches name,
    /// checking the node itself before recursing into its children in list order. PRODUCTNAME
    /// compares against name; every other SEARCHBY value compares against productId. The comparison
    /// is case-sensitive string equality. For example, with tree A having child B and grandchild C,
    /// inherits("C", PRODUCTNAME) on A returns true after descending through B.
    /// </summary>
    public bool inherits(string name, SEARCHBY type) {
        if (type == SEARCHBY.PRODUCTNAME) {
            if( this.name.Equals( name ) ) {
                return true;
            }
            if (assemblies != null && assemblies.Count > 0) {
                foreach (SPFProduct child in assemblies) {
                    if( child.inherits( name, SEARCHBY.PRODUCTNAME ) ) {
                        return true;
                    }
                }
            }
            return false;
        } else {
            if( productId.Equals( name ) ) {
                return true;
            }
            if( assemblies != null && assemblies.Count > 0 ) {
                foreach (SPFProduct child in assemblies) {
                    if( child.inherits( name, type ) ) {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    public bool isChild = false;
};

/// <summary>
/// PRODUCTNAME is 0, so it is also the default value of an uninitialised SEARCHBY.
/// </summary>
public enum SEARCHBY {
    PRODUCTID = 1,
    PRODUCTNAME = 0
};

internal class SPFMMSSettings {
    private MMSSettings mmsSetting;
    public string mstrSPFDocState;
    public string mstrRevisionScheme;
    public string mstrOwningGroup;
    public string mstrSPFRevState;
    public string mstrSPFClassifiedLevel1;
    public string mstrSPFClassifiedLevel2;
    public string mstrSPFPrimaryClassification;

    /// <summary>
    /// Builds a new MMSSettings on each call and reads seven keys under CADLoaderSettings,
    /// replacing any earlier values, then sets initialized.
    /// </summary>
    public void checkSettings() {
        MMSSettings settings = new MMSSettings();
        mmsSetting = settings;
        this.mstrSPFDocState = settings.GetMMSSettingsKey(".//CADLoaderSettings/SPFDocState");
        this.mstrRevisionScheme = this.mmsSetting.GetMMSSettingsKey(".//CADLoaderSettings/RevisionScheme");
        this.mstrOwningGroup = this.mmsSetting.GetMMSSettingsKey(".//CADLoaderSettings/OwningGroup");
        this.mstrSPFRevState = this.mmsSetting.GetMMSSettingsKey(".//CADLoaderSettings/SPFRevState");
        this.mstrSPFClassifiedLevel1 = this.mmsSetting.GetMMSSettingsKey(".//CADLoaderSettings/SPFClassifiedLevel1");
        this.mstrSPFClassifiedLevel2 = this.mmsSetting.GetMMSSettingsKey(".//CADLoaderSettings/SPFClassifiedLevel2");
        this.mstrSPFPrimaryClassification = this.mmsSetting.GetMMSSettingsKey(".//CADLoaderSettings/SPFPrimaryClassification");
        initialized = true;
    }

    /// <summary>
    /// Not filled by checkSettings; these keep their empty default unless a caller assigns them.
    /// </summary>
    public string mstrSPFMajorRevision = string.Empty;
    public string mstrSPFMinorRevision = string.Empty;
    public bool initialized = false;
};
