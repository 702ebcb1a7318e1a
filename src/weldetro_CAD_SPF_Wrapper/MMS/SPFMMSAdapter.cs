using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using SPF.Client.Administration;
using SPF.Client.Schema.Collection;
using SPF.Client.Schema.Interface;

/// <summary>
/// the user logged in to SPF
/// </summary>
internal class MMSLoginUser
{
    public readonly SPFSession SPFSession;

    public MMSLoginUser(SPFSession session)
    {
        SPFSession = session;
    }

    public IObject IObject
    {
        get { return SPFSession.User; }
    }

    /// <summary>
    /// the factories (plants) the user works in
    /// </summary>
    public IObjectDictionary AccessibleFactories
    {
        get { return IObject.GetEnd1Relationships().GetRels("SPFUserPlant").GetEnd2s(); }
    }

    /// <summary>
    /// the general vault named in the settings
    /// </summary>
    public IObject GetVaultGeneral()
    {
        return SPFSession.GetObjectByUIDAndDomain(new MMSSettings().GetMMSSettingsKey(".//GeneralVault"), "ADMIN");
    }
}

/// <summary>
/// MMS adapter of an SPF client: its login, the products form and its sessions
/// </summary>
internal class SPFMMSAdapter
{
    private class ProductsFormSession
    {
        public string Action;
        public XmlElement Product;
        public List<string> FilesToSave = new List<string>();
    }

    private readonly Dictionary<string, ProductsFormSession> formSessions = new Dictionary<string, ProductsFormSession>();

    public MMSLoginUser LoginUser;

    /// <summary>
    /// logs in to the SPF server as the user of the settings
    /// </summary>
    public SPFMMSAdapter(string clientName)
    {
        MMSSettings settings = new MMSSettings();
        // the server setting is read as a path relative to the settings file; the user as plain
        // text.
        LoginUser = new MMSLoginUser(new SPFSession(settings.GetMMSSettingsPath(".//SPFServer"), settings.GetMMSSettingsKey(".//SPFUser")));
    }

    public SPFSession SPFSession
    {
        // null after Logout.
        get { return LoginUser == null ? null : LoginUser.SPFSession; }
    }

    public void Logout()
    {
        // dropping the sessions makes any earlier session id throw in FormSession.
        LoginUser = null;
        formSessions.Clear();
    }

    public string DisplayProductsForPlan()
    {
        return DisplayProducts("Plan");
    }

    public string DisplayProductsForRoutine()
    {
        return DisplayProducts("Routine");
    }

    /// <summary>
    /// shows the products of the user's factories; returns the id of a new products-form session, "" when cancelled
    /// </summary>
    private string DisplayProducts(string action)
    {
        ServerRequest request = new ServerRequest(SPFSession, "MMSGetProductsFiltered");
        IObjectEnumerator factories = LoginUser.AccessibleFactories.GetEnumerator();
        while (factories.MoveNext())
            request.AddQueryElement("PlantUID", factories.Value.UID);
        request.Execute();
        if (request.HasFailures())
            throw request.GetFailureException();

        using (ProductsForm form = new ProductsForm(action, request.Response.SelectNodes(".//Product").Cast<XmlElement>()))
        {
            if (form.ShowDialog() != DialogResult.OK || form.Product == null)
                return "";
            // a fresh GUID per pick keeps sessions apart; it also names the session's import
            // subfolder.
            string sessionId = Guid.NewGuid().ToString();
            formSessions[sessionId] = new ProductsFormSession { Action = action, Product = form.Product };
            return sessionId;
        }
    }

    /// <summary>
    /// the action (Plan or Routine) of a products-form session, "" for none
    /// </summary>
    public string ProductsFormAction(string sessionId)
    {
        ProductsFormSession session;
        // a null id is treated as ""; an unknown id gives "" rather than throwing.
        return formSessions.TryGetValue(sessionId ?? "", out session) ? session.Action : "";
    }

    private ProductsFormSession FormSession(string sessionId)
    {
        ProductsFormSession session;
        // unknown ids, including all ids after Logout, throw.
        if (!formSessions.TryGetValue(sessionId ?? "", out session))
            throw new ArgumentException("Unknown products-form session: " + sessionId);
        return session;
    }

    private SPFComplexDocument PickedProduct(ProductsFormSession session)
    {
        // read again from the server on every call, by the element's UID attribute in the empty
        // domain, so the version taken is the current one at that moment.
        return new SPFComplexDocument(SPFSession.GetObjectByUIDAndDomain(session.Product.GetAttribute("UID"), ""));
    }

    /// <summary>
    /// downloads the picked product's CAD file into the import folder; returns its path, "" where it has none
    /// </summary>
    public string GetCADFileToImport(string sessionId)
    {
        SPFComplexDocument product = PickedProduct(FormSession(sessionId));
        if (product.File == null)
            return "";
        // each session downloads into its own subfolder of the import folder.
        string folder = Path.Combine(new MMSSettings().GetMMSSettingsPath(".//CADImportFolder"), sessionId);
        Directory.CreateDirectory(folder);
        return product.File.Download(folder);
    }

    public void ProductsFormAddFileToSave(string sessionId, string path)
    {
        FormSession(sessionId).FilesToSave.Add(path);
    }

    /// <summary>
    /// uploads the files to save and this one, those that exist, as MMS files on the picked product's current version
    /// </summary>
    public void CADInterfaceSaveFile(string sessionId, string path)
    {
        ProductsFormSession session = FormSession(sessionId);
        session.FilesToSave.Add(path);
        // only files that exist are kept, each path once; the list is cleared before the upload,
        // so a failed upload does not keep them for the next call.
        List<string> files = session.FilesToSave.Where(File.Exists).Distinct().ToList();
        session.FilesToSave.Clear();

        SPFSession spfSession = SPFSession;
        ContainerObjectDictionary container = new ContainerObjectDictionary(ref spfSession);
        Module1.AttachPartFiles(LoginUser, container, PickedProduct(session).Version, files);
        container.Commit();
    }
}
