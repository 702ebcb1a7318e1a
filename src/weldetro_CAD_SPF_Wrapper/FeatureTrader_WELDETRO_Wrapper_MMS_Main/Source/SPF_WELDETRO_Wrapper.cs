/*
 * Wraps an SPF adapter session for a machine client. It handles CAD file saving and conversion,
 * reports machine asset state, and reads products, their revisions and workflows from the server.
 * The constructor or init must run first, because nearly every method reaches the server through
 * SpfAdapter, its login user and its session. MMSAssetLoginFromClient creates mmsasset, which the
 * busy, idle, exception, keep-alive and disconnect calls all forward to. Product lookups build
 * ServerRequest queries, parse the XML that comes back into SPFProduct objects, and cache them in
 * the public lists.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using SPF;
using SPF.Client.Administration;
using SPF.Client.Schema.Collection;
using SPF.Client.Schema.Interface;
using SPF.Client.Schema.Model;

partial class WeldetroSPFInterface
{
    public ISPFDocumentMaster mobjPartMasterToBeRevised;
    /// <summary>
    /// Created with the fixed key "WELDETRO". The form, CAD and display methods return early, or
    /// return an empty string, when it is null. The other methods use it directly.
    /// </summary>
    public SPFMMSAdapter SpfAdapter;
    /// <summary>
    /// Set only by MMSAssetLoginFromClient. getFactories and getMachines check it for null. The
    /// state-reporting wrappers call into it, and if it is null the exception is caught and they
    /// return false.
    /// </summary>
    public MMSAssetManagement mmsasset;
    /// <summary>
    /// Replaced with a new CADConversion each time handleCADSave needs a conversion or
    /// cADConversion runs.
    /// </summary>
    public CADConversion conversion;
    public SPFSession session;
    
    public string tempCadPath = "";

    // communication unique identifiers 
    public string loginUUID = "";
    public string execUUID = "";
    public string routineUUID = "";

    public List<MMSFactory> factories; // and machines, containing routines for selection
    public List<MMSMachine> machines;
    public List<SPFTask> tasks;
    public List<SPFWorkflow> workflows;
    public List<SPFProduct> products;
    public MMSMachine currentMachine;
    /// <summary>
    /// Used only by executeRequest, so it must be assigned and prepared before that call.
    /// </summary>
    public ServerRequest request;
    /// <summary>
    /// Built by init from the adapter's session. FillpartLists and WorkflowTask both depend on it.
    /// </summary>
    public MMSWorkflowManager workflowManager;
    public List<IObject> usersList;

	public int cb = 0;
	public int error = 0;
	public int workflowItem = 0;
	public int product = 0;
	public int taskAsyDone = 0;    
	public int prodAsyDone = 0;
	public int WfAsyDone = 0;

    public Thread WorkerThread;
    public System.ComponentModel.BackgroundWorker PWorker;
    public System.ComponentModel.BackgroundWorker TaskWorker;
    public System.ComponentModel.BackgroundWorker WFWorker;
    public SPFProduct bufferProduct;  

    /// <summary>
    /// If creating the adapter throws, the exception is swallowed and the lists not yet assigned
    /// stay null. init later creates whatever is still missing.
    /// </summary>
    public WeldetroSPFInterface()
    {       
        try
        {
            /* create mmsadapter */
            SpfAdapter = new SPFMMSAdapter("WELDETRO");
            
            /* imp of task and workflows */
            tasks = new List<SPFTask>();
            workflows = new List<SPFWorkflow>();            
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Creates only the collaborators that are still null, so repeated calls keep the existing
    /// objects. The workflow manager comes last because it needs the adapter's session. Always
    /// returns true.
    /// </summary>
    public bool init()
    {
        if (SpfAdapter == null)
        {
            SpfAdapter = new SPFMMSAdapter("WELDETRO");
        }

        if (tasks == null)
        {
            tasks = new List<SPFTask>();
        }

        if (workflows == null)
        {
            workflows = new List<SPFWorkflow>();
        }

        if (workflowManager == null)
        {
            workflowManager = new MMSWorkflowManager(SpfAdapter.SPFSession);
        }

        return true;
    }

    /// <summary>
    /// With an asset session, its factory list is used as is. Otherwise one MMSFactory is wrapped
    /// for each factory the login user can access, in enumeration order.
    /// </summary>
    public void getFactories()
    {
        factories = new List<MMSFactory>();
        if (mmsasset != null)
        {
            factories = mmsasset.Factories;
        }
        else
        {
            IObjectEnumerator e = SpfAdapter.LoginUser.AccessibleFactories.GetEnumerator();
            while (e.MoveNext())
            {
                MMSFactory tmpFac = new MMSFactory(e.Value);
                factories.Add(tmpFac);
            }
        }
    }

    /// <summary>
    /// Takes the machines from the asset session's factory list, but checks the index against the
    /// cached factories count. With 3 factories, index 3 leaves machines unchanged.
    /// </summary>
    public void getMachines(int factoryIndex)
    {
        if (this.mmsasset == null)
            return;
        if (factories == null)
            return;

        if (factories.Count > factoryIndex)
        {
            this.machines = this.mmsasset.Factories[factoryIndex].Machines;
        }
    }

    public string ProductsFormAction(string sessionId)
    {
        if (SpfAdapter == null)
            return "";
        return SpfAdapter.ProductsFormAction(sessionId);
    }

    /// <summary>
    /// Sibling file names come from replacing the extension in the full path. For example,
    /// C:\parts\a.dwg gives C:\parts\a.XML and C:\parts\a.PRG.
    /// </summary>
    public void handleCADSave(string sessionId)
    {
        string mstrCadPFile;
        FileInfo cadFileLocalPath;
        string mstrCadXFile;

        if (SpfAdapter == null)
            return;
        string s = SpfAdapter.GetCADFileToImport(sessionId);
        cadFileLocalPath = new FileInfo(s);
        mstrCadXFile = cadFileLocalPath.FullName.Replace(cadFileLocalPath.Extension, ".XML");
        mstrCadPFile = cadFileLocalPath.FullName.Replace(cadFileLocalPath.Extension, ".PRG");

        // A program file lying next to the CAD file is added to the files saved with this session.
        if (File.Exists(mstrCadPFile))
        {
            SpfAdapter.ProductsFormAddFileToSave(sessionId, mstrCadPFile);
        }

        // An existing XML file is saved as is. Only when it is missing is the CAD file converted,
        // and with no conversion tool configured nothing reaches CADInterfaceSaveFile.
        string mstrCADConversionFile = mstrCadXFile;
        if (!File.Exists(mstrCadXFile))
        {
            mstrCADConversionFile = "";
            conversion = new CADConversion();
            string mstrCADConversionTool = conversion.CADConversionTool;
            if (!string.IsNullOrEmpty(mstrCADConversionTool))
            {
                mstrCADConversionFile = conversion.ConvertCADFile(mstrCADConversionTool, s);
            }
        }
        if (!string.IsNullOrEmpty(mstrCADConversionFile))
        {
            SpfAdapter.CADInterfaceSaveFile(sessionId, mstrCADConversionFile);
        }
    }

    /// <summary>
    /// Lets the user browse for a CAD file and converts it with the configured tool. Nothing
    /// happens when no tool is set or the browse returns empty, and the converted file name is
    /// discarded.
    /// </summary>
    public void cADConversion()
    {
        string inFilePath;
        conversion = new CADConversion();
        if (!string.IsNullOrEmpty(conversion.CADConversionTool))
        {
            inFilePath = conversion.BrowseCADFile();
            if (!string.IsNullOrEmpty(inFilePath))
            {
                conversion.ConvertCADFile(conversion.CADConversionTool, inFilePath);
            }
        }
    }

    public bool logout()
    {
        if (SpfAdapter == null)
        {
            return false;

        }
        SpfAdapter.Logout();
        return true;
    }

    public string DisplayProductsForPlan()
    {
        if (SpfAdapter == null)
            return "";
        return SpfAdapter.DisplayProductsForPlan();
    }

    public string DisplayProductsForRoutine()
    {
        if (SpfAdapter == null)
            return "";

        return SpfAdapter.DisplayProductsForRoutine();
    }

    /// <summary>
    /// Turns any failure the request reports into the exception the request itself builds, so
    /// callers see server failures as thrown errors.
    /// </summary>
    public void executeRequest()
    {
        request.Execute();

        if ( request.HasFailures() )
        {
            throw request.GetFailureException();
        }
    }

    public MMSLoginUser getLoginUser()
    {
        return SpfAdapter.LoginUser;
    }

    /// <summary>
    /// The asset session is tied to the factory, the machine and the login user's UID. It is
    /// assigned before StartLogin, so it stays set even when that call throws and false is
    /// returned.
    /// </summary>
    public bool MMSAssetLoginFromClient(string loginUID, string factoryUID, string machineUID)
    {
        try
        {
            this.mmsasset = new MMSAssetManagement(SpfAdapter.SPFSession, factoryUID, machineUID, SpfAdapter.LoginUser.IObject.UID);
            mmsasset.StartLogin(loginUID, "WELDETRO");
        }
        catch (Exception e)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// This wrapper and the ones below report success as true. Any exception, such as calling
    /// before MMSAssetLoginFromClient, is caught and becomes false with no detail.
    /// </summary>
    public bool SetBusy(string executionUID, string loginUID, string partProgramName)
    {
        try
        {
            mmsasset.StartExecuteLocal(executionUID, loginUID, partProgramName);
        }
        catch (Exception e)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Opens an exception record for a running execution. endException closes it again using the
    /// same exceptionUID.
    /// </summary>
    public bool StartException(string exceptionUID, string executionUID, string exceptionMsg)
    {
        try
        {
            mmsasset.StartExecuteException(exceptionUID, executionUID, exceptionMsg);
        }
        catch (Exception e)
        {
            return false;
        }
        return true;
    }

    public bool endException(string exceptionUID)
    {
        try
        {
            mmsasset.EndExecuteException(exceptionUID);
        }
        catch (Exception e)
        {
            return false;
        }
        return true;

    }

    public bool Disconnect(string loginUID)
    {
        try
        {
            mmsasset.EndLogin(loginUID);
        }
        catch (Exception e)
        {
            return false;
        }
        return true;    

    }

    /// <summary>
    /// Ends the execution that SetBusy started under the same executionUID. SetIdleReport ends it
    /// too, while also passing a report file and four further strings.
    /// </summary>
    public bool SetIdle(string executionUID)
    {
        try
        {
            mmsasset.EndExecute(executionUID);
        }
        catch (Exception e)
        {
            return false;
        }
        return true;    

    }

    /// <summary>
    /// Sends one alive message per call. False means the send threw.
    /// </summary>
    public bool keepAlive()
    {
        try
        {
            mmsasset.SendAliveMessage();
        }
        catch (Exception e)
        {
            return false;
        }
        return true;    

    }

    /// <summary>
    /// Ends the old login before starting the new one. If EndLogin throws, the new login is never
    /// started. If StartLogin throws, the old login is already gone.
    /// </summary>
    public bool restartAssetManagement(string loginUid_alt, string loginUid_neu)
    {
        try
        {
            mmsasset.EndLogin(loginUid_alt);
            mmsasset.StartLogin(loginUid_neu, "WELDETRO");
        }
        catch (Exception e)
        {
            return false;
        }
        return true;    

    }

    public bool SetIdleReport(string executionID, string repFile, string serial, string nTolC, 
                              string pTolC, string iTolC)
    {
        try
        {
            mmsasset.EndExecuteReport(executionID, repFile, serial, nTolC, pTolC, iTolC);
        }
        catch (Exception e)
        {
            return false;
        }
        return true;    

    }

    /// <summary>
    /// A valid GUID found in the cached products skips the server. Otherwise the query covers
    /// public and private data, filtered by name and ID when they are given. With both empty, the
    /// first product of the unfiltered query comes back. Only the first Product node is converted,
    /// and no match gives null.
    /// </summary>
    public SPFProduct getSingleProduct(string name, string guid)
    {
        ServerRequest request;
        if (!string.IsNullOrEmpty(guid) && this.products != null)
        {
            SPFProduct p = getProductByGuid(guid);
            if (p != null)
            {                
                return p;
            }
        }
        request = new ServerRequest(SpfAdapter.LoginUser.SPFSession, "MMSGetProductsFiltered");
        request.AddQueryElement("MMSDataScopeType", "BothPublicPrivateScope");
        request.AddQueryElement("MMSDataAccessType", "BothPublicPrivateAccess");

        if (!string.IsNullOrEmpty(name))
        {
            request.AddQueryElement("ProductName", name);
        }
        if (!string.IsNullOrEmpty(guid))
        {
          request.AddQueryElement("ProductID", guid);
        }

        // Adds one PlantUID element for each factory the user can access, so the query covers all
        // of them.
        IObjectEnumerator o = SpfAdapter.LoginUser.AccessibleFactories.GetEnumerator();
        while (o.MoveNext())
        {
            request.AddQueryElement("PlantUID", o.Value.UID);
        }

        request.Execute();

        XmlNodeList prodList = request.Response.SelectNodes(".//Product");

        if (prodList.Count > 0)
        {
            return createOneProd(prodList[0]);
        }
        return null;
    }

    /// <summary>
    /// PopulateAssemblyLine fills the product from the response, and the raw response XML is also
    /// returned to the caller.
    /// </summary>
    public string loadAssemblyForProduct(SPFProduct prod)
    {
        ServerRequest request = new ServerRequest(SpfAdapter.LoginUser.SPFSession, "MMSGetAssemblyLines");
        request.AddQueryElement("ProductID", prod.productId);
        request.Execute();
        XmlDocument response = request.Response;
        PopulateAssemblyLine(prod, response);
        return response.InnerXml;
    }

    /// <summary>
    /// Reads the first Container element of the response into a structured collection that
    /// FillpartLists walks.
    /// </summary>
    public StructuredObjectCollection getPartDetailList(SPFProduct prod)
    {
        ServerRequest request = new ServerRequest(SpfAdapter.LoginUser.SPFSession, "MMSGetPartDetailsInfo");
        request.AddQueryElement("ProductID", prod.productId);
        request.Execute();
        return SpfAdapter.LoginUser.SPFSession.InstantiateContainer(request.Response.GetElementsByTagName("Container")[0]).GetStructure();
    }

    /// <summary>
    /// Sorts part detail entries by comparing product ID and revision with prod, ignoring case. The
    /// same ID with another revision becomes a new entry in prod.revisions. The same ID and
    /// revision fills prod itself. Entries with other IDs are ignored. For example, with prod at
    /// revision B, entries A and C become revisions and B fills prod.
    /// </summary>
    public void FillpartLists(ref SPFProduct prod)
    {
        IObject wkf = null;
        StructuredObjectCollection rev = getPartDetailList(prod);
        prod.revisions = new List<SPFProduct>();
        foreach (StructuredObject s in rev)
        {
            SPFComplexDocument doc = new SPFComplexDocument(s);
            // Reset for each entry, so a workflow found for one entry never leaks into the next.
            wkf = null;
            
            
            if (!prod.revision.ToUpper().Equals(doc.ProductRevision.ToUpper()) && prod.productId.ToUpper().Equals(doc.ProductID.ToUpper()))
            {
                SPFProduct d = new SPFProduct();
                d.attachedInspectionPlans = new List<SPFInspectionPlan>();
                d.cadFiles = new List<SPFCadFile>();
                // Children are visited in order. A design version sets wkf, which a later
                // inspection plan child of the same entry then uses for d's workflow.
                foreach (StructuredObject ss in s.Children)
                {
                                                                                               
                    if (!string.IsNullOrEmpty(prod.activeWorkflow))
                    {
                        IObject wkf1 = workflowManager.GetActiveWorkflow(ss.IObject);
                        if (wkf1 != null)
                        {
                            prod.activeWorkflow = wkf1.Description;
                        }
                    }
                    
                    if (ss.IObject.ClassDefinitionUID.Equals("SPFDesignDocVersion"))
                    {
                        d.name = ss.IObject.Name;
                        d.productId = doc.ProductID;
                        d.self = ss.IObject;
                        d.revision = doc.ProductRevision;
                        d.UID = doc.DocumentRevision.IObject.UID;
                        wkf = workflowManager.GetActiveWorkflow(ss.IObject);
                        if (wkf != null)
                        {
                            d.activeWorkflow = wkf.Description;
                        }

                        foreach (StructuredObject f in ss.Children)
                        {
                            if (f.IObject.Interfaces.Contains("IMMSCADFile"))
                            {                                    
                                SPFCadFile cad = new SPFCadFile((ISPFFile)f.IObject.Interfaces["ISPFFile"], wkf, f);
                                d.cadFiles.Add(cad);
                            }
                        }                           

                        // d is a reference, so inspection plans found after this point still
                        // appear in the entry already added.
                        prod.revisions.Add(d);

                    }
                    else if (ss.IObject.ClassDefinitionUID.Equals("MMSInspectionPlan"))
                    {
                        if (wkf != null)
                        {
                            d.activeWorkflow = wkf.Description;                            
                        }
                        SPFInspectionPlan insp = new SPFInspectionPlan();

                        // Only the first child file becomes the plan's file. With no children,
                        // fileName and structObj stay unset.
                        foreach (StructuredObject f in ss.Children)
                        {
                            insp.fileName = f.IObject.Name;
                            insp.structObj = f;
                            break;
                        }                       
                        insp.name = ss.IObject.Name;
                        insp.revision = Module1.GetObjectVersion(ss.IObject);
                        insp.self = ss.IObject;
                        insp.createdBy = ss.IObject.CreationUser;
                        insp.createdDate = ss.IObject.CreationDate.ToString();
                        d.attachedInspectionPlans.Add(insp);
                    }
                }
            }
            
            // This test excludes the one above, so wkf is null here. It is looked up child by
            // child until one has an active workflow, and every later CAD file receives that
            // workflow.
            if( prod.revision.ToUpper().Equals(doc.ProductRevision.ToUpper()) && prod.productId.ToUpper().Equals(doc.ProductID.ToUpper()))
            {
                prod.UID = doc.DocumentRevision.IObject.UID;
                prod.cadFiles = new List<SPFCadFile>();
                foreach (StructuredObject s1 in s.Children)
                {
                    // Overwritten for each child, so self ends up as the last child's object.
                    prod.self = s1.IObject;
                    if (wkf == null)
                    {
                        wkf = workflowManager.GetActiveWorkflow(s1.IObject);                        
                    }
                    foreach (StructuredObject f in s1.Children)
                    {
                        if (f.IObject.Interfaces.Contains("IMMSCADFile"))
                        {
                            SPFCadFile cad = new SPFCadFile((ISPFFile)f.IObject.Interfaces["ISPFFile"], wkf, f);
                            prod.cadFiles.Add(cad);
                        }
                    }
                }
            }
            
        }
    }

    /// <summary>
    /// DoWork handler for a BackgroundWorker. It rebuilds the workflow list from the workflows
    /// offered for the IMMSExternalProductRevision interface and returns their count as the result.
    /// </summary>
    public void WorkflowTask(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
        IObjectDictionary wfms = workflowManager.GetWorkflowsForInterface("IMMSExternalProductRevision");
        workflows = new List<SPFWorkflow>();

        foreach (StructuredObject s in wfms.GetStructure())
        {
            SPFWorkflow w = new SPFWorkflow();
            w.name = s.IObject.Name;
            w.description = s.IObject.Description;
            w.@object = s.IObject;
            workflows.Add(w);
        }
        e.Result = workflows.Count;
    }

    public void WorkflowAsyncResult(Object UserState, System.ComponentModel.RunWorkerCompletedEventArgs e)
    {
        
    }

	public void productTaskAsyncResult(Object UserState, System.ComponentModel.RunWorkerCompletedEventArgs e)
	{
	}

    /// <summary>
    /// Runs the same filtered query as getSingleProduct, but only by name. An empty name returns an
    /// empty string without any server call, and so does a query with no match.
    /// </summary>
    public string getProductGuidFromProductName(string productName)
    {
        ServerRequest request = new ServerRequest(SpfAdapter.LoginUser.SPFSession, "MMSGetProductsFiltered");
        request.AddQueryElement("MMSDataScopeType", "BothPublicPrivateScope");
        request.AddQueryElement("MMSDataAccessType", "BothPublicPrivateAccess");
        if (!string.IsNullOrEmpty(productName))
        {
            request.AddQueryElement("ProductName", productName);

            IObjectEnumerator o = SpfAdapter.LoginUser.AccessibleFactories.GetEnumerator();
            while (o.MoveNext())
            {
                request.AddQueryElement("PlantUID", o.Value.UID);
            }

            request.Execute();
            XmlNodeList prodList = request.Response.SelectNodes(".//Product");

            if (prodList.Count > 0)
            {
                return prodList[0].Attributes.GetNamedItem("ID").Value;
            }
            return string.Empty;
        }
        return string.Empty;
    }

    /// <summary>
    /// Compares parsed Guid values, so differences in case or braces don't matter. An unparsable
    /// input returns null at once. Cached IDs that fail to parse throw inside the loop and are
    /// skipped.
    /// </summary>
    private SPFProduct getProductByGuid(string guid)
    {
        Guid d;
        if (!Guid.TryParse(guid, out d))
        {
            return null;
        }
        foreach (SPFProduct pr in this.products)
        {
            try
            {
                Guid ds = Guid.Parse(pr.productId);
                if (ds.Equals(d))
                {
                    return pr;
                }
            }
            catch (Exception)
            {
            }

        }
        return null;
    }

}
