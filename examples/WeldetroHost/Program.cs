// The WELDETRO CAD program's part, which is not here: it loads the wrapper, calls init(), then reads one command
// a line from standard input, calls the wrapper for it as the CAD program would, and prints what came back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using msclr.interop;
using SPF.Client.Administration;
using SPF.Client.Schema;
using SPF.Client.Schema.Collection;
using SPF.Client.Schema.Interface;

static class Program
{
    [STAThread]
    static void Main()
    {
        WeldetroSPFInterface wrapper = new WeldetroSPFInterface();
        Console.WriteLine("init: " + wrapper.init());
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Splits the line into arguments: a double-quoted run becomes one argument without its
            // quotes, and anything else splits on whitespace. For example, asset "Cell 2" m1 gives
            // asset, Cell 2 and m1, and "" gives one empty argument.
            string[] args = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
            // Blank lines and lines whose first argument starts with # are skipped without an
            // echo.
            if (args.Length == 0 || args[0].StartsWith("#"))
                continue;
            // Each command is echoed before its output, so every answer in the transcript follows
            // the line that caused it.
            Console.WriteLine("> " + line);
            // A failing command only prints its exception type and message, and the loop goes on
            // with the next line. A missing required argument (IndexOutOfRangeException) or a bad
            // number ends nothing.
            try
            {
                Run(wrapper, args);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }

    /// <summary>
    /// For optional arguments, a missing one becomes "" instead of throwing. Commands that index
    /// args directly need that argument and fail through Main's catch without it.
    /// </summary>
    static string Arg(string[] args, int index)
    {
        return args.Length > index ? args[index] : "";
    }

    /// <summary>
    /// Dispatches one parsed command on its first argument. It is unsafe because of the raw
    /// pointers in the native command. The session is read once up front for the commands that
    /// query SPF directly.
    /// </summary>
    internal static unsafe void Run(WeldetroSPFInterface wrapper, string[] args)
    {
        SPFSession session = wrapper.SpfAdapter.SPFSession;
        switch (args[0])
        {
            case "factories":
                // getFactories runs before wrapper.factories is read. Each factory is listed with
                // its index, name and UID, with its machines beneath it.
                wrapper.getFactories();
                for (int i = 0; i < wrapper.factories.Count; i++)
                {
                    Console.WriteLine("factory {0}: {1} ({2})", i, wrapper.factories[i].IObject.Name, wrapper.factories[i].IObject.UID);
                    foreach (MMSMachine machine in wrapper.factories[i].Machines)
                        Console.WriteLine("  machine {0} ({1})", machine.IObject.Name, machine.IObject.UID);
                }
                break;
            case "machines":
                // args[1] is parsed as a number; a non-numeric value throws FormatException, which
                // Main reports. A null machines list is printed as having no asset login.
                wrapper.getMachines(int.Parse(args[1]));
                Console.WriteLine(wrapper.machines == null ? "no machines (no asset login)" : string.Join(", ", wrapper.machines.Select(m => m.IObject.Name)));
                break;
            case "asset":
                Console.WriteLine(wrapper.MMSAssetLoginFromClient(Arg(args, 1), Arg(args, 2), Arg(args, 3)));
                break;
            case "busy":
                Console.WriteLine(wrapper.SetBusy(Arg(args, 1), Arg(args, 2), Arg(args, 3)));
                break;
            case "exception":
                // The message is every argument from the fourth on, joined with single spaces. It
                // needs no quotes, but runs of spaces inside it collapse to one.
                Console.WriteLine(wrapper.StartException(Arg(args, 1), Arg(args, 2), string.Join(" ", args.Skip(3))));
                break;
            case "endexception":
                Console.WriteLine(wrapper.endException(Arg(args, 1)));
                break;
            case "idle":
                Console.WriteLine(wrapper.SetIdle(Arg(args, 1)));
                break;
            case "report":
                Console.WriteLine(wrapper.SetIdleReport(Arg(args, 1), Arg(args, 2), Arg(args, 3), Arg(args, 4), Arg(args, 5), Arg(args, 6)));
                break;
            case "alive":
                Console.WriteLine(wrapper.keepAlive());
                break;
            case "relogin":
                Console.WriteLine(wrapper.restartAssetManagement(Arg(args, 1), Arg(args, 2)));
                break;
            case "disconnect":
                Console.WriteLine(wrapper.Disconnect(Arg(args, 1)));
                break;
            case "product":
                // Prints the product's first eight properties by index, or "no product" when the
                // lookup returns null.
                SPFProduct product = wrapper.getSingleProduct(Arg(args, 1), Arg(args, 2));
                if (product == null)
                    Console.WriteLine("no product");
                else
                    for (int i = 0; i < 8; i++)
                        Console.WriteLine("  {0}: {1}", i, product.getProperty(i));
                break;
            case "guid":
                Console.WriteLine(wrapper.getProductGuidFromProductName(Arg(args, 1)));
                break;
            case "assembly":
                // loadAssemblyForProduct runs, and its result is printed, before PrintAssembly
                // reads top's assemblies.
                SPFProduct top = wrapper.getSingleProduct(Arg(args, 1), "");
                Console.WriteLine(wrapper.loadAssemblyForProduct(top));
                PrintAssembly(top, top, "");
                break;
            case "parts":
                SPFProduct part = wrapper.getSingleProduct(Arg(args, 1), "");
                // part is passed by ref, so everything printed below reads the product as
                // FillpartLists left it.
                wrapper.FillpartLists(ref part);
                Console.WriteLine("revision {0}, CAD files: {1}", part.revision, string.Join(", ", part.cadFiles.Select(f => f.getProperty(0) + " by " + f.getProperty(4))));
                for (int i = 0; i < part.revisions.Count; i++)
                {
                    SPFProduct revision = part.revisions[i];
                    // For each revision, property 1 is printed before property 0, followed by its
                    // active workflow and CAD file names; its attached inspection plans follow,
                    // one line each.
                    Console.WriteLine("  revision {0} {1}, workflow {2}, CAD files: {3}", part.getPropertyFromRevision(i, 1), part.getPropertyFromRevision(i, 0),
                        revision.activeWorkflow, string.Join(", ", revision.cadFiles.Select(f => f.getProperty(0))));
                    foreach (SPFInspectionPlan plan in revision.attachedInspectionPlans)
                        Console.WriteLine("    plan {0} version {1} by {2}, file {3}", plan.getProperty(0), plan.getProperty(1), plan.getProperty(2), plan.getProperty(4));
                }
                break;
            case "plan":
                Console.WriteLine("session: " + wrapper.DisplayProductsForPlan());
                break;
            case "routine":
                Console.WriteLine("session: " + wrapper.DisplayProductsForRoutine());
                break;
            case "action":
                Console.WriteLine(wrapper.ProductsFormAction(Arg(args, 1)));
                break;
            case "savecad":
                // the CAD program's own work on the imported model: its part program beside it, and its model export when asked
                string imported = wrapper.SpfAdapter.GetCADFileToImport(args[1]);
                if (Arg(args, 2) == "export")
                    File.WriteAllText(Path.ChangeExtension(imported, ".XML"), "<Model Source=\"" + Path.GetFileName(imported) + "\" />");
                File.WriteAllText(Path.ChangeExtension(imported, ".PRG"), "PROGRAM " + Path.GetFileNameWithoutExtension(imported) + "\nWELD\nEND\n");
                wrapper.handleCADSave(args[1]);
                Console.WriteLine("saved " + Path.GetFileNameWithoutExtension(imported) + (File.Exists(Path.ChangeExtension(imported, ".XML")) ? ".XML" : ".CAD") + " and .PRG");
                break;
            case "convert":
                wrapper.cADConversion();
                Console.WriteLine("converted");
                break;
            case "workflows":
                // WorkflowTask is called directly, in the shape of a BackgroundWorker DoWork
                // handler, with a null sender and a null argument. Whatever it stores in
                // work.Result is printed ahead of wrapper.workflows.
                System.ComponentModel.DoWorkEventArgs work = new System.ComponentModel.DoWorkEventArgs(null);
                wrapper.WorkflowTask(null, work);
                Console.WriteLine("{0} workflows: {1}", work.Result, string.Join(", ", wrapper.workflows.Select(w => w.name + " (" + w.description + ")")));
                break;
            case "logout":
                Console.WriteLine(wrapper.logout());
                break;
            case "steps":
                // args[1] is a workflow step's UID, looked up in the empty domain; its
                // ISPFWorkflowStep interface seeds the task.
                IObject step = session.GetObjectByUIDAndDomain(args[1], "");
                SPFTask task = new SPFTask { SPFWFStep = (ISPFWorkflowStep)step.Interfaces["ISPFWorkflowStep"] };
                Console.WriteLine("check list: " + string.Join(", ", task.CheckListItems().Select(i => i.Name)));
                // A second task on the same step is used for checkUploadRequired. Its
                // internalSteps are then listed with index, name, type and upload flag.
                SPFTask uploads = new SPFTask { SPFWFStep = task.SPFWFStep };
                uploads.checkUploadRequired();
                foreach (SPFTaskStep s in uploads.internalSteps)
                    Console.WriteLine("  step {0} {1} ({2}): needs upload {3}", s.index, s.name, s.stepType, s.needsUpload);
                Console.WriteLine("assigned: {0}, needs claim: {1}", Module1.getAssignedUser(task.SPFWFStep), Module1.StepNeedsClaim(step));
                // The workflows that own the step are the end-1 objects of its SPFWorkflowSteps
                // relationships. Each one's description is checked against wrapper.workflows as it
                // stands, for instance after a workflows command.
                IObjectEnumerator owners = step.GetEnd2Relationships().GetRels("SPFWorkflowSteps").GetEnd1s().GetEnumerator();
                while (owners.MoveNext())
                    Console.WriteLine("workflow {0} listed: {1}", owners.Value.Description, Module1.isWFInList(owners.Value.Description, wrapper.workflows));
                break;
            case "attach":
                // The form is attach, then plan or another word, then product, then name, then
                // files. Only the word plan picks an inspection plan; any other word picks a part
                // program. Every argument after the fourth is a file path.
                Attach(wrapper, session, args[1] == "plan", args[2], args[3], args.Skip(4).ToList());
                break;
            case "download":
                // The product's UID leads to its master, which SPFComplexDocument resolves to the
                // current revision and latest version. Each file composing that version is passed
                // to DownloadFileForPart with args[2] and the product revision.
                IObject master = session.GetObjectByUIDAndDomain(wrapper.getSingleProduct(args[1], "").UID, "");
                SPFComplexDocument current = new SPFComplexDocument(master);
                IObjectEnumerator files = current.Version.GetEnd2Relationships().GetRels("SPFFileComposition").GetEnd1s().GetEnumerator();
                while (files.MoveNext())
                    Console.WriteLine("downloaded " + Module1.DownloadFileForPart("", files.Value, args[2], current.ProductRevision));
                break;
            case "url":
                new SPFCADUtils().OnDownloadURLFile(args[1], Arg(args, 2));
                Console.WriteLine("downloaded " + args[1]);
                break;
            case "cadtree":
                // A null result means no CAD assembly was built for the product named in args[1].
                CADAssembly tree = new SPFCADUtils().GetCADAssemblyForProduct(wrapper, args[1]);
                if (tree == null)
                    Console.WriteLine("no assembly");
                else
                    PrintCADAssembly(tree, "");
                break;
            case "files":
                // Every argument after the product name is a local file to add.
                Files(wrapper, session, args[1], args.Skip(2).ToList());
                break;
            case "native":
                string text = string.Join(" ", args.Skip(1));
                using (marshal_context context = new marshal_context())
                {
                    // The holder gets the address of wide. Taking &wide lets the compiler treat
                    // wide as assigned, so the string read below is whatever pointer the holder
                    // stored there.
                    char* wide;
                    context._clean_up_list.AddLast(new HGlobalStringHolder(&wide, text));
                    context._clean_up_list.AddLast(new NativePointerHolder());
                    Console.WriteLine("native copy: " + new string(wide));
                }
                // An ANSI copy of the same text is passed as sbyte* to the helpers. All three
                // helper calls run before FreeHGlobal, because the arguments are evaluated before
                // WriteLine and the free comes after it.
                IntPtr ansi = Marshal.StringToHGlobalAnsi(text);
                Console.WriteLine("ANSI: {0}, converted CAD model file: {1}, NVL: {2}", Module1.CharPtrToSysStr((sbyte*)ansi),
                    Module1.isConvertedCADModelFile((sbyte*)ansi), Module1.NVL(null, text));
                Marshal.FreeHGlobal(ansi);
                break;
            default:
                Console.WriteLine("unknown command");
                break;
        }
    }

    static void PrintAssembly(SPFProduct top, SPFProduct product, string indent)
    {
        // Each line also reports whether the product can be found inside the top product: by name
        // through getProductByName, and through inherits by name and by product ID. The top
        // product's own line is checked against itself.
        Console.WriteLine("{0}{1} {2} rev {3}: found by name {4}, in {5} by name {6}, by id {7}", indent, product.name, product.productId, product.revision,
            Module1.getProductByName(product.name, top, false) != null, top.name, top.inherits(product.name, SEARCHBY.PRODUCTNAME), top.inherits(product.productId, SEARCHBY.PRODUCTID));
        // Depth-first: each child prints right after its parent, two more spaces in per level.
        foreach (SPFProduct child in product.assemblies)
            PrintAssembly(top, child, indent + "  ");
    }

    /// <summary>a new inspection plan or part program version, with its files, on the product's part revision</summary>
    static void Attach(WeldetroSPFInterface wrapper, SPFSession session, bool plan, string productName, string name, List<string> files)
    {
        SPFProduct product = wrapper.getSingleProduct(productName, "");
        // The master is stored on the wrapper as mobjPartMasterToBeRevised, and the part revision
        // is taken from it. The walk below also goes through this stored master.
        wrapper.mobjPartMasterToBeRevised = (ISPFDocumentMaster)session.GetObjectByUIDAndDomain(product.UID, "").Interfaces["ISPFDocumentMaster"];
        ISPFDocumentRevision revision = Module1.GetPartRevision(wrapper.mobjPartMasterToBeRevised);
        SPFComplexDocument part = new SPFComplexDocument(revision.IObject);
        string classDef = plan ? "MMSInspectionPlan" : "MMSProgram";
        // Searches the plans or programs attached to every revision of the master for a version
        // container with the same name. With several matches the last one enumerated wins; with
        // none, versions stays null.
        IObject versions = null;
        IObjectEnumerator revisions = wrapper.mobjPartMasterToBeRevised.GetDocumentRevisions().GetEnumerator();
        while (revisions.MoveNext())
        {
            IObjectEnumerator attached = revisions.Value.GetEnd1Relationships().GetRels(plan ? "MMSProductRevisionInspectionPlan" : "MMSProductRevisionPartProgram").GetEnd2s().GetEnumerator();
            while (attached.MoveNext())
            {
                IObjectEnumerator containers = attached.Value.GetEnd2Relationships().GetRels(plan ? "MMSInspectionPlanVersionsPlan" : "MMSProgramVersionsProgram").GetEnd1s().GetEnumerator();
                while (containers.MoveNext())
                    if (containers.Value.Name == name)
                        versions = containers.Value;
            }
        }
        SPFCADUtils utils = new SPFCADUtils();
        // The next version comes from the found container, or from null when there is none, under
        // the class name plus Versions, for example MMSInspectionPlanVersions.
        string version = utils.NextVersion(versions, classDef + "Versions");
        ContainerObjectDictionary container = new ContainerObjectDictionary(ref session);
        IObject newObject = Module1.CreateNewAttachedObject(container, classDef, name, part.ProductRevision, version, "attached by WELDETRO");
        // Without a container, a new one is made from the part's product ID and revision.
        // Otherwise the found container joins the transaction before the new object is added to
        // it.
        if (versions == null)
            Module1.AddToNewVersionContainer(container, newObject, part.ProductID, part.ProductRevision);
        else
        {
            container.Add(versions);
            Module1.AddToExistingVersionContainer(container, versions, newObject);
        }
        Module1.AttachPartFiles(wrapper.getLoginUser(), container, newObject, files);
        Module1.ConnectNewObjectToPart(container, revision.IObject, newObject);
        // A part with no version gets no active workflow. The same workflow object fills both
        // workflow parameters.
        IObject workflow = part.Version == null ? null : wrapper.workflowManager.GetActiveWorkflow(part.Version);
        Module1.HandleResultOfToDoListItem(container, workflow, workflow, newObject);
        // Arguments are evaluated left to right, so the new object's revision and version are read
        // before CommitChanges commits the container; the commit result ends the line.
        Console.WriteLine("{0} {1} revision {2} version {3} on {4}, {5} files: committed {6}", classDef, name, Module1.GetObjectRevision(newObject),
            Module1.GetObjectVersion(newObject), revision.IObject.Name, files.Count, utils.CommitChanges(wrapper, container));
    }

    /// <summary>local files as SPF file objects on the product's current version, in a parts transaction</summary>
    static void Files(WeldetroSPFInterface wrapper, SPFSession session, string productName, List<string> files)
    {
        // The master is resolved as in the download command: SPFComplexDocument picks its current
        // revision and latest version.
        IObject master = session.GetObjectByUIDAndDomain(wrapper.getSingleProduct(productName, "").UID, "");
        SPFComplexDocument part = new SPFComplexDocument(master);
        SPFCADUtils utils = new SPFCADUtils(session);
        // The vault must be set before the loop, which uploads each file to it and relates each
        // file to it.
        utils.mobjVault = wrapper.getLoginUser().GetVaultGeneral();
        Console.WriteLine("settings: document state {0}, revision state {1}, owning group {2}; configuration {3}", utils.settings.mstrSPFDocState,
            utils.settings.mstrSPFRevState, utils.settings.mstrOwningGroup, utils.CreateConfigurationItem(session).Name);
        // The master joins the parts transaction only when EnsureParentPart returns true.
        if (Module1.EnsureParentPart(master))
            utils.mobjPartsContainer.Add(master);
        foreach (string path in files)
        {
            // For each file: create an MMSFile object, upload it to the local file service, then
            // queue the file, its file-type relationship and new SPFFileComposition and
            // SPFFileVault relationships to the part's version and the vault. Nothing is committed
            // yet.
            FileCreationResult created = utils.CreateFileObject(session, "MMSFile", new FileInfo(path));
            ISPFFile file = (ISPFFile)created.File.Interfaces["ISPFFile"];
            file.UploadToLocalFileService(utils.mobjVault);
            utils.mobjPartsContainer.Add(created.File);
            utils.mobjPartsContainer.Add(created.RelFileFileType.IObject);
            utils.mobjPartsContainer.Add(Utilities.CreateRel(session, "SPFFileComposition", created.File, part.Version).IObject);
            utils.mobjPartsContainer.Add(Utilities.CreateRel(session, "SPFFileVault", created.File, utils.mobjVault).IObject);
            // The file type is looked up from the extension without its dot, in upper case:
            // weld.prg gives PRG.
            Console.WriteLine("file {0}: type {1}", file.SPFLocalFileName, utils.GetFileTypeFromExtension(session, Path.GetExtension(path).TrimStart('.').ToUpper()).IObject.Name);
        }
        // One commit covers the master and every file, and the part's XML node is built after it.
        Console.WriteLine("committed: " + utils.CommitTransaction());
        Console.WriteLine(utils.CreatePartNode(new XmlDocument(), "Part", part).OuterXml);
    }

    static void PrintCADAssembly(CADAssembly assembly, string indent)
    {
        // The top line gets a different label, and the parent is named only when one is set.
        Console.WriteLine("{0}{1} {2}: {3}{4}", indent, assembly.CADPart.IsTopLine ? "top assembly" : "assembly", assembly.CADPart.PartName, assembly.CADPart.Path,
            assembly.CADPart.Parent == null ? "" : " in " + assembly.CADPart.Parent.PartName);
        // Null SubComponents or SubAssemblies count as empty. Parts print one level deeper than
        // their assembly, and sub-assemblies recurse two more spaces in.
        foreach (CADPart part in assembly.SubComponents ?? new List<CADPart>())
            Console.WriteLine("{0}  part {1}: {2} in {3}", indent, part.PartName, part.Path, part.Parent.PartName);
        foreach (CADAssembly sub in assembly.SubAssemblies ?? new List<CADAssembly>())
            PrintCADAssembly(sub, indent + "  ");
    }
}
