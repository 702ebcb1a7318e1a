using SPF.Client.Administration;
using SPF.Client.Schema.Collection;
using SPF.Client.Schema.Interface;
using SPF.Client.Schema.Model;

/// <summary>
/// MMS workflows: those defined for an interface, and the one active on an object
/// </summary>
internal class MMSWorkflowManager
{
    private SPFSession session;

    public MMSWorkflowManager(SPFSession session)
    {
        this.session = session;
    }

    public IObjectDictionary GetWorkflowsForInterface(string interfaceName)
    {
        // interface definitions are looked up in the ADMIN domain.
        IObject interfaceDef = session.GetObjectByUIDAndDomain(interfaceName, "ADMIN");
        if (interfaceDef == null)
            return new ObjectDictionary(ref session);
        return interfaceDef.GetEnd1Relationships().GetRels("SPFInterfaceDefWorkflow").GetEnd2s();
    }

    /// <summary>
    /// the object's workflow whose status is Active, null for none
    /// </summary>
    public IObject GetActiveWorkflow(IObject obj)
    {
        IObjectEnumerator workflows = obj.GetEnd1Relationships().GetRels("SPFObjectWorkflow").GetEnd2s().GetEnumerator();
        while (workflows.MoveNext())
        {
            // a workflow without the status property is skipped.
            Property status = workflows.Value.Interfaces["ISPFObjectWorkflow"].Properties["SPFWorkflowStatus"];
            // the first Active workflow enumerated is returned; later ones are not looked at.
            if (status != null && status.DisplayValue == "Active")
                return workflows.Value;
        }
        return null;
    }
}
