/*
 * Static helpers for an SPF client wrapper. They convert native char pointers to strings, read
 * version and revision display values from inspection plans and programs, list a workflow step's
 * recipients, decide whether a step needs claiming, and download part files. The creation methods
 * work on a ContainerObjectDictionary that the caller supplies. CreateNewAttachedObject makes a
 * plan or program, AttachPartFile(s) add and upload its files, and ConnectNewObjectToPart and the
 * version-container methods relate it to other objects. Only the class definitions
 * MMSInspectionPlan and MMSProgram are handled; other classes give empty, unchanged or null
 * results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SPF.Client.Schema;
using SPF.Client.Schema.Collection;
using SPF.Client.Schema.Interface;

/// <summary>
/// Holds no fields, so every member works only on its arguments.
/// </summary>
internal static class Module1
{
    /// <summary>
    /// Returns a CLR string whose contents are a copy of what is pointed to by 'input'.
    /// </summary>
    internal static unsafe string CharPtrToSysStr(sbyte* input)
    {
        // Reads bytes up to the first zero byte, so the pointer must reference a null-terminated
        // buffer.
        return new string(input);
    }

    /// <summary>
    /// Returns 'quelle' if it is not null, otherwise, returns 'ersatz'.
    /// </summary>
    internal static string NVL(string quelle, string ersatz)
    {
        // Only null is replaced; an empty quelle is returned as it is.
        if (quelle != null)
            return quelle;
        else
            return ersatz;
    }

    /// <summary>
    /// Returns true only when IMMSAssembly was missing on entry, after touching it through the
    /// two-argument indexer whose result is discarded; returns false when the interface was already
    /// there. A null parentPart throws on the Interfaces access.
    /// </summary>
    internal static bool EnsureParentPart(IObject parentPart)
    {
        if (!parentPart.Interfaces.Contains("IMMSAssembly"))
        {
            _ = parentPart.Interfaces["IMMSAssembly", true];
            return true;
        }
        return false;
    }

    /// <summary>
    /// Plans take the value from MMSPlannerRevision and programs from MMSProgramVersion. A null
    /// object, any other class or a missing property gives an empty string.
    /// </summary>
    internal static string GetObjectVersion(IObject pobjIObject)
    {
        string version = "";
        if (pobjIObject != null)
        {
            if (pobjIObject.ClassDefinitionUID == "MMSInspectionPlan")
            {
                if (pobjIObject.Interfaces["IMMSInspectionPlan"].Properties["MMSPlannerRevision"] != null)
                {
                    version = pobjIObject.Interfaces["IMMSInspectionPlan"].Properties["MMSPlannerRevision"].DisplayValue;
                }
            }
            else if (pobjIObject.ClassDefinitionUID == "MMSProgram" && pobjIObject.Interfaces["IMMSProgram"].Properties["MMSProgramVersion"] != null)
            {
                version = pobjIObject.Interfaces["IMMSProgram"].Properties["MMSProgramVersion"].DisplayValue;
            }
        }
        return version;
    }

    /// <summary>
    /// Same shape as GetObjectVersion, but reads MMSInspectionPlanRevision for plans and
    /// MMSProgramRevision for programs.
    /// </summary>
    internal static string GetObjectRevision(IObject pobjIObject)
    {
        string revision = "";
        if (pobjIObject != null)
        {
            if (pobjIObject.ClassDefinitionUID == "MMSInspectionPlan")
            {
                if (pobjIObject.Interfaces["IMMSInspectionPlan"].Properties["MMSInspectionPlanRevision"] != null)
                {
                    revision = pobjIObject.Interfaces["IMMSInspectionPlan"].Properties["MMSInspectionPlanRevision"].DisplayValue;
                }
            }
            else if (pobjIObject.ClassDefinitionUID == "MMSProgram" && pobjIObject.Interfaces["IMMSProgram"].Properties["MMSProgramRevision"] != null)
            {
                revision = pobjIObject.Interfaces["IMMSProgram"].Properties["MMSProgramRevision"].DisplayValue;
            }
        }
        return revision;
    }

    internal static void LoadWorkflowDetails(int handle, int wfIdx)
    {
    }

    /// <summary>
    /// Builds a comma-separated list of names. For each recipient of the step its users are
    /// appended, and its roles are read only while the list is still empty. Example: recipient A
    /// has no users but roles R1 and R2, giving "R1,R2"; a later recipient with user U makes it
    /// "R1,R2,U". A null step gives an empty string.
    /// </summary>
    internal static string getAssignedUser(ISPFWorkflowStep wfStep)
    {
        string assigned = string.Empty;
        if (wfStep != null)
        {
            // Recipients are expanded from the server; the user and role lookups below pass no
            // expand source.
            IObjectEnumerator recipients = wfStep.IObject.GetEnd1Relationships().GetRels("SPFWorkflowStepStepRecipient", ExpandRelationSource.Server).GetEnd2s().GetEnumerator();
            while (recipients.MoveNext())
            {
                IObject recipient = recipients.Value;
                IObjectEnumerator users = recipient.GetEnd1Relationships().GetRels("SPFRecipientUser").GetEnd2s().GetEnumerator();
                while (users.MoveNext())
                {
                    if (string.IsNullOrEmpty(assigned))
                        assigned = users.Value.Name;
                    else
                        assigned = assigned + "," + users.Value.Name;
                }
                // Because assigned accumulates across recipients, this check is not per recipient:
                // once any name has been found, later recipients contribute only users.
                if (string.IsNullOrEmpty(assigned))
                {
                    IObjectEnumerator roles = recipient.GetEnd1Relationships().GetRels("SPFRecipientRole").GetEnd2s().GetEnumerator();
                    while (roles.MoveNext())
                    {
                        if (string.IsNullOrEmpty(assigned))
                            assigned = roles.Value.Name;
                        else
                            assigned = assigned + "," + roles.Value.Name;
                    }
                }
            }
        }
        return assigned;
    }

    /// <summary>
    /// Compares name with each workflow's description using ordinal equality. A null list gives
    /// false, while a null name throws as soon as the list has an item.
    /// </summary>
    internal static bool isWFInList(string name, List<SPFWorkflow> list)
    {
        if (list != null)
        {
            foreach (SPFWorkflow workflow in list)
            {
                if (name.Equals(workflow.description))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only an unclaimed step can need a claim; a missing SPFStepClaimedInd property counts as not
    /// needing one. The display string of SPFStepGroupAssignInd picks the result: e1OneUserPerStep
    /// and e1OneUserPerRole give true, and any other value or a missing property gives false.
    /// </summary>
    internal static bool StepNeedsClaim(IObject pobjWFStep)
    {
        if (pobjWFStep.Interfaces["ISPFObjectWorkflowStep"].Properties["SPFStepClaimedInd"] != null && !pobjWFStep.Interfaces["ISPFObjectWorkflowStep"].Properties["SPFStepClaimedInd"].ToBoolean())
        {
            string groupAssign = string.Empty;
            if (pobjWFStep.Interfaces["ISPFWorkflowStep"].Properties["SPFStepGroupAssignInd"] != null)
            {
                groupAssign = pobjWFStep.Interfaces["ISPFWorkflowStep"].Properties["SPFStepGroupAssignInd"].ToDisplayString();
            }
            if (groupAssign == "e1OneUserPerStep")
                return true;
            if (groupAssign == "e1OneUserPerRole")
            {
                IObjectEnumerator participants = pobjWFStep.GetEnd1Relationships().GetRels("EDG_SPFWFStepParticipant").GetEnd2s().GetEnumerator();
                while (participants.MoveNext())
                {
                    if (participants.Value.ClassDefinitionUID == "SPFRole")
                        return true;
                }
                return true;
            }
        }
        return false;
    }

    internal static void showTaskDetails(int handle, int workflowItem)
    {
    }

    /// <summary>
    /// A null pointer or an empty name gives false. Otherwise the extension is compared without its
    /// dot and in upper case, so "part.cad" and "part.Cad" match while "part.cadx" does not.
    /// </summary>
    internal static unsafe bool isConvertedCADModelFile(sbyte* fileName)
    {
        if (fileName != null && new string(fileName).Length > 0)
        {
            return new FileInfo(new string(fileName)).Extension.Replace(".", "").ToUpper().Equals("CAD");
        }
        return false;
    }

    /// <summary>
    /// The result is whatever SPFCADUtils.DownloadFile returns, or an empty string when the object
    /// has no ISPFFile interface.
    /// </summary>
    internal static string DownloadFileForPart(string pstrMessage, IObject pobjFile, string pstrPartFolder, string pstrSubFolder)
    {
        string targetFolder = pstrPartFolder;
        SPFCADUtils cadUtils = new SPFCADUtils();
        string downloaded = string.Empty;
        if (!string.IsNullOrEmpty(pstrSubFolder))
        {
            // Path.Combine replaces the part folder entirely if pstrSubFolder is rooted. The
            // folder is created only when it is missing, and it then becomes the download target.
            targetFolder = Path.Combine(pstrPartFolder, pstrSubFolder);
            if (!Directory.Exists(targetFolder))
                Directory.CreateDirectory(targetFolder);
        }
        if (pobjFile.Interfaces.Contains("ISPFFile"))
        {
            ISPFFile file = (ISPFFile)pobjFile.Interfaces["ISPFFile"];
            downloaded = cadUtils.DownloadFile(file, targetFolder);
        }
        return downloaded;
    }

    /// <summary>
    /// The new object's class selects the relationship, versions class, interface and last-version
    /// property. For any other class relDef stays empty and the container comes back unchanged. The
    /// last version is stored as a two-digit string: a stored value that reads as 5 becomes "06",
    /// and 9 becomes "10".
    /// </summary>
    internal static ContainerObjectDictionary AddToExistingVersionContainer(ContainerObjectDictionary pobjContainer, IObject pobjVersionResult, IObject pobjNewAttachedObject)
    {
        string relDef = string.Empty;
        string versionsClass = string.Empty;
        string versionsInterface = string.Empty;
        string lastVersionProperty = string.Empty;
        if (pobjNewAttachedObject.ClassDefinitionUID.Equals("MMSInspectionPlan"))
        {
            relDef = "MMSInspectionPlanVersionsPlan";
            versionsClass = "MMSInspectionPlanVersions";
            versionsInterface = "IMMSInspectionPlanVersions";
            lastVersionProperty = "MMSIPVersionsLastVersion";
        }
        else if (pobjNewAttachedObject.ClassDefinitionUID.Equals("MMSProgram"))
        {
            relDef = "MMSProgramVersionsProgram";
            versionsClass = "MMSProgramVersions";
            versionsInterface = "IMMSProgramVersions";
            lastVersionProperty = "MMSProgramVersionsLastVersion";
        }
        if (pobjVersionResult != null && !string.IsNullOrEmpty(relDef) && !string.IsNullOrEmpty(versionsClass))
        {
            if (pobjVersionResult.Interfaces[versionsInterface].Properties[lastVersionProperty] == null)
            {
                int lastVersion = 2;
                pobjVersionResult.Interfaces[versionsInterface].Properties[lastVersionProperty].SetValue(lastVersion.ToString("D2"));
            }
            else
            {
                int lastVersion = pobjVersionResult.Interfaces[versionsInterface].Properties[lastVersionProperty].ToInteger() + 1;
                pobjVersionResult.Interfaces[versionsInterface].Properties[lastVersionProperty].SetValue(lastVersion.ToString("D2"));
            }
            // The relationship runs from the existing versions object to the new plan or program.
            pobjContainer.CreateRel(relDef, pobjVersionResult, pobjNewAttachedObject);
        }
        return pobjContainer;
    }

    /// <summary>
    /// Creates a versions object with the new object's name and description, sets product ID and
    /// revision only when they are non-empty, and relates it to the object. For any other class it
    /// returns null rather than the container, so callers that chain on the result must check for
    /// null.
    /// </summary>
    internal static ContainerObjectDictionary AddToNewVersionContainer(ContainerObjectDictionary pobjContainer, IObject pobjNewAttachedObject, string pstrProductID, string pstrProductRevision)
    {
        if (pobjNewAttachedObject.ClassDefinitionUID.Equals("MMSInspectionPlan"))
        {
            IObject planVersions = pobjContainer.CreateObject("MMSInspectionPlanVersions", pobjNewAttachedObject.Name, pobjNewAttachedObject.Description);
            if (!string.IsNullOrEmpty(pstrProductID))
                planVersions.Interfaces["IMMSInspectionPlanVersions"].Properties["MMSInspectionPlanProductID"].SetValue(pstrProductID);
            if (!string.IsNullOrEmpty(pstrProductRevision))
                planVersions.Interfaces["IMMSInspectionPlanVersions"].Properties["MMSPlanVersionsRevision"].SetValue(pstrProductRevision);
            pobjContainer.CreateRel("MMSInspectionPlanVersionsPlan", planVersions, pobjNewAttachedObject);
            return pobjContainer;
        }
        if (pobjNewAttachedObject.ClassDefinitionUID.Equals("MMSProgram"))
        {
            IObject programVersions = pobjContainer.CreateObject("MMSProgramVersions", pobjNewAttachedObject.Name, pobjNewAttachedObject.Description);
            if (!string.IsNullOrEmpty(pstrProductID))
                programVersions.Interfaces["IMMSProgramVersions"].Properties["MMSProgramProductID"].SetValue(pstrProductID);
            if (!string.IsNullOrEmpty(pstrProductRevision))
                programVersions.Interfaces["IMMSProgramVersions"].Properties["MMSProgramVersionsRevision"].SetValue(pstrProductRevision);
            pobjContainer.CreateRel("MMSProgramVersionsProgram", programVersions, pobjNewAttachedObject);
            return pobjContainer;
        }
        return null;
    }

    /// <summary>
    /// Stores the revision and the version in the class's own properties and adds
    /// ISPFFileComposition to the new object. Returns null for any other class, and nothing is
    /// created in the container in that case.
    /// </summary>
    internal static IObject CreateNewAttachedObject(ContainerObjectDictionary pobjContainer, string pstrClassDefinitionUID, string pstrName, string pstrRevision, string pstrVersion, string strDesc)
    {
        IObject attached = null;
        if (pstrClassDefinitionUID.Equals("MMSInspectionPlan"))
        {
            attached = pobjContainer.CreateObject("MMSInspectionPlan", pstrName, strDesc);
            attached.Interfaces["IMMSInspectionPlan"].Properties["MMSInspectionPlanRevision"].SetValue(pstrRevision);
            attached.Interfaces["IMMSInspectionPlan"].Properties["MMSPlannerRevision"].SetValue(pstrVersion);
            attached.Interfaces.Add("ISPFFileComposition");
        }
        else if (pstrClassDefinitionUID.Equals("MMSProgram"))
        {
            attached = pobjContainer.CreateObject("MMSProgram", pstrName, strDesc);
            attached.Interfaces["IMMSProgram"].Properties["MMSProgramRevision"].SetValue(pstrRevision);
            attached.Interfaces["IMMSProgram"].Properties["MMSProgramVersion"].SetValue(pstrVersion);
            attached.Interfaces.Add("ISPFFileComposition");
        }
        return attached;
    }

    /// <summary>
    /// Adds the attached object, the new MMSFile object and its file-type relationship to the
    /// container. It then uploads the file to the user's general vault and relates the file to the
    /// attached object through SPFFileComposition and to the vault through SPFFileVault, adding
    /// both relationships. Returns the new file object.
    /// </summary>
    internal static IObject AttachPartFile(MMSLoginUser pobjLoginUser, ContainerObjectDictionary pobjContainer, IObject pobjAttached, FileInfo pobjFileInfo)
    {
        SPFCADUtils cadUtils = new SPFCADUtils();
        pobjContainer.Add(pobjAttached);
        FileCreationResult creation = cadUtils.CreateFileObject(pobjLoginUser.SPFSession, "MMSFile", pobjFileInfo);
        pobjContainer.Add(creation.File);
        pobjContainer.Add(creation.RelFileFileType.IObject);
        IObject vault = pobjLoginUser.GetVaultGeneral();
        ISPFFile file = (ISPFFile)creation.File.Interfaces["ISPFFile"];
        file.UploadToLocalFileService(vault);
        IRel compositionRel = Utilities.CreateRel(pobjLoginUser.SPFSession, "SPFFileComposition", file.IObject, pobjAttached);
        pobjContainer.Add(compositionRel.IObject);
        IRel vaultRel = Utilities.CreateRel(pobjLoginUser.SPFSession, "SPFFileVault", file.IObject, vault);
        pobjContainer.Add(vaultRel.IObject);
        return creation.File;
    }

    /// <summary>
    /// Calls AttachPartFile once per path in list order, and each call adds pobjAttached to the
    /// container again. Returns the file objects in that same order; an empty list gives an empty
    /// result.
    /// </summary>
    internal static List<IObject> AttachPartFiles(MMSLoginUser pobjLoginUser, ContainerObjectDictionary pobjContainer, IObject pobjAttached, List<string> pobjFiles)
    {
        List<IObject> attachedFiles = new List<IObject>();
        foreach (string path in pobjFiles)
        {
            FileInfo fileInfo = new FileInfo(path);
            IObject file = AttachPartFile(pobjLoginUser, pobjContainer, pobjAttached, fileInfo);
            attachedFiles.Add(file);
        }
        return attachedFiles;
    }

    /// <summary>
    /// Chooses the relationship from the new object's class, with the part revision at the first
    /// end; other classes leave the container unchanged.
    /// </summary>
    internal static ContainerObjectDictionary ConnectNewObjectToPart(ContainerObjectDictionary pobjContainer, IObject pobjPartRev, IObject pobjNewAttachedObject)
    {
        if (pobjNewAttachedObject.ClassDefinitionUID.Equals("MMSInspectionPlan"))
            pobjContainer.CreateRel("MMSProductRevisionInspectionPlan", pobjPartRev, pobjNewAttachedObject);
        else if (pobjNewAttachedObject.ClassDefinitionUID.Equals("MMSProgram"))
            pobjContainer.CreateRel("MMSProductRevisionPartProgram", pobjPartRev, pobjNewAttachedObject);
        return pobjContainer;
    }

    /// <summary>
    /// Acts only when both workflow objects are given and the result object lacks IMMSWFResultItem,
    /// so an already marked result is not related a second time. The relationship runs from
    /// WFObject; WFObjectResult is only checked for null.
    /// </summary>
    internal static ContainerObjectDictionary HandleResultOfToDoListItem(ContainerObjectDictionary pobjContainer, IObject WFObjectResult, IObject WFObject, IObject pobjResultObject)
    {
        if (WFObjectResult != null && WFObject != null && !pobjResultObject.Interfaces.Contains("IMMSWFResultItem"))
        {
            _ = pobjResultObject.Interfaces["IMMSWFResultItem", true];
            pobjContainer.CreateRel("MMSWFResult", WFObject, pobjResultObject);
        }
        return pobjContainer;
    }

    /// <summary>
    /// Depth-first search of the product tree. It returns res when its name matches or abort is
    /// true; otherwise it searches the assemblies in order and returns the first match, or null.
    /// Recursive calls pass false, so abort only affects the root.
    /// </summary>
    internal static SPFProduct getProductByName(string name, SPFProduct res, bool abort)
    {
        if (!res.name.Equals(name) && !abort)
        {
            List<SPFProduct> assemblies = res.assemblies;
            if (assemblies != null)
            {
                foreach (SPFProduct assembly in assemblies)
                {
                    SPFProduct found = getProductByName(name, assembly, false);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }
        return res;
    }

    /// <summary>
    /// Sorts the revisions and returns the first whose SPFRevState is neither e1SUPERSEDED nor
    /// Superseded. Returns null when there are no revisions or all are superseded; which revision
    /// is chosen depends on the order Sort produces.
    /// </summary>
    internal static ISPFDocumentRevision GetPartRevision(ISPFDocumentMaster pobjPartMaster)
    {
        IObjectDictionary revisions = pobjPartMaster.GetDocumentRevisions();
        revisions.Sort();
        IObjectEnumerator enumerator = revisions.GetEnumerator();
        while (enumerator.MoveNext())
        {
            ISPFDocumentRevision revision = (ISPFDocumentRevision)enumerator.Value.Interfaces["ISPFDocumentRevision"];
            if (revision.SPFRevState != "e1SUPERSEDED" && revision.SPFRevState != "Superseded")
                return revision;
        }
        return null;
    }
}
