/// <summary>
/// Holds the data objects that carry CAD part, workflow, task and checklist-step state between the
/// SPF client schema and the wrapper. An SPFWorkflow keeps a list of SPFTask entries. Each SPFTask
/// points at its SPF workflow step. CheckListItems and checkUploadRequired turn every checklist
/// item of that step into an SPFTaskStep through doStep, which also updates the owning task's
/// needsReport. WeldetroCadPart extends CADPart with the login user and SPF document, assembly and
/// revision references.
/// </summary>
internal class WeldetroCadPart : CADPart {
    public MMSLoginUser _mmsLoginUsr = null;
    public SPFComplexDocument _complexDocument = null;
    public CADAssembly _assembly = null;
    public System.Collections.Generic.List<CADRevision> _cadRevisions = null;
    public SPF.Client.Schema.Collection.StructuredObjectCollection _partInfoCol = null;
    public WeldetroCadPart correlatedPart = null;
    public WeldetroCadPart(MMSLoginUser usr, string prodId, string partName) : base(usr, prodId, partName) {
        _mmsLoginUsr = usr;
        base.ProductID = prodId;
        base.PartName = partName;
    }
}

internal class SPFTaskStep {
    public int index;
    public string name;
    public string description;
    public SPF.Client.Schema.Interface.IObject Iobject;
    /// <summary>
    /// Boxed bool so that null can mean not yet determined; doStep stores a boxed true or false
    /// here.
    /// </summary>
    public System.ValueType needsUpload;
    public System.ValueType @checked;
    public string stepType;
    public SPFTaskStep() {
    }
}

internal class SPFTask {
    public int Todotype;
    public string description;
    public string itemdescription;
    public string type;
    public string targetDate;
    public string revision;
    public string sourceObject;
    public string resultObject;
    public string commentText;
    public string assignedPartGuid;
    public string attendedUserRole;
    public System.Collections.Generic.List<SPF.Client.Schema.Interface.IObject> availUsers;
    public System.Collections.Generic.List<SPF.Client.Schema.Interface.IObject> availRoles;
    public System.Collections.Generic.List<SPFTaskStep> internalSteps;
    public System.ValueType isCurrentActive;
    public System.ValueType needsReport;
    public string checkListName;
    public string UID;
    public SPF.Client.Schema.Interface.ISPFWorkflowStep SPFWFStep;
    public SPF.Client.Schema.Interface.IObject SPFworkflowItem;
    public unsafe TaskState* state;

    /// <summary>
    /// Copies the name, description, type display name and the object itself from one checklist
    /// item into a new step, whose index is the caller's running counter.
    /// </summary>
    private SPFTaskStep doStep(SPF.Client.Schema.Interface.IObject wf, int count) {
        SPFTaskStep step = new SPFTaskStep();
        step.index = count;
        step.name = wf.Name;
        step.description = wf.Description;
        step.Iobject = wf;
        step.stepType = wf.Type.DisplayName;

        // True when the lookup of the file-upload-extensions property on the checklist-item
        // interface yields a non-null object; the property's value itself is not inspected.
        bool hasUploadExtensions = (object)wf.Interfaces["ISPFWorkflowStepChkLstItem"].Properties["MMSWFChkLstItemFileUploadExts"] != null;

        step.needsUpload = hasUploadExtensions;
        // Overwrites the task-wide flag on every call, so after a loop it holds the result for the
        // last checklist item processed.
        needsReport = hasUploadExtensions;
        return step;
    }

    /// <summary>
    /// Returns the step's checklist items, or null when the step object lacks the
    /// ISPFObjectWorkflowStep interface. A fresh internalSteps list is built only when there is at
    /// least one item; with zero items internalSteps keeps whatever it held before.
    /// </summary>
    public System.Collections.Generic.List<SPF.Client.Schema.Interface.IObject> CheckListItems() {
        if (SPFWFStep.IObject.Interfaces.Contains("ISPFObjectWorkflowStep")) {
            SPF.Client.Schema.Interface.ISPFObjectWorkflowStep workflowStep = (SPF.Client.Schema.Interface.ISPFObjectWorkflowStep)SPFWFStep.IObject.Interfaces["ISPFObjectWorkflowStep"];
            if (workflowStep.CheckListItems.Count > 0) {
                internalSteps = new System.Collections.Generic.List<SPFTaskStep>();
                int stepIndex = 0;
                foreach (SPF.Client.Schema.Interface.IObject item in workflowStep.CheckListItems) {
                    internalSteps.Add(doStep(item, stepIndex));
                    stepIndex = stepIndex + 1;
                }
            }
            return workflowStep.CheckListItems;
        }
        return null;
    }

    public void checkUploadRequired() {
        if (SPFWFStep.IObject.Interfaces.Contains("ISPFObjectWorkflowStep")) {
            SPF.Client.Schema.Interface.ISPFObjectWorkflowStep workflowStep = (SPF.Client.Schema.Interface.ISPFObjectWorkflowStep)SPFWFStep.IObject.Interfaces["ISPFObjectWorkflowStep"];
            // The list is created only when it is missing and items exist; an existing list is
            // appended to, not replaced.
            if (internalSteps == null && workflowStep.CheckListItems.Count > 0) {
                internalSteps = new System.Collections.Generic.List<SPFTaskStep>();
            }
            int stepIndex = 0;
            foreach (SPF.Client.Schema.Interface.IObject item in workflowStep.CheckListItems) {
                internalSteps.Add(doStep(item, stepIndex));
                stepIndex = stepIndex + 1;
            }
        }
    }

    /// <summary>
    /// Returns the workflow item, not the SPFWFStep object.
    /// </summary>
    public SPF.Client.Schema.Interface.IObject getIObject() {
        return SPFworkflowItem;
    }
}

internal class SPFWorkflow {
    public string name;
    public string description;
    public string user;
    public string attendedUserRole;
    public SPF.Client.Schema.Interface.IObject @object;
    public System.Collections.Generic.List<SPFTask> tasks;
    public bool active;
    public bool assigned;

    public SPFWorkflow() {
    }
}
