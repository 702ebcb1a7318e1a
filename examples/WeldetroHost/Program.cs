// The WELDETRO CAD program's part, which is not here: it loads the wrapper, calls init(), then reads one command
// a line from standard input, calls the wrapper for it as the CAD program would, and prints what came back.
using System;
using System.IO;
using System.Linq;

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
            string[] args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0 || args[0].StartsWith("#"))
                continue;
            Console.WriteLine("> " + line);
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

    static string Arg(string[] args, int index)
    {
        return args.Length > index ? args[index] : "";
    }

    static void Run(WeldetroSPFInterface wrapper, string[] args)
    {
        switch (args[0])
        {
            case "factories":
                wrapper.getFactories();
                for (int i = 0; i < wrapper.factories.Count; i++)
                {
                    Console.WriteLine("factory {0}: {1} ({2})", i, wrapper.factories[i].IObject.Name, wrapper.factories[i].IObject.UID);
                    foreach (MMSMachine machine in wrapper.factories[i].Machines)
                        Console.WriteLine("  machine {0} ({1})", machine.IObject.Name, machine.IObject.UID);
                }
                break;
            case "machines":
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
                SPFProduct top = wrapper.getSingleProduct(Arg(args, 1), "");
                Console.WriteLine(wrapper.loadAssemblyForProduct(top));
                PrintAssembly(top, top, "");
                break;
            case "parts":
                SPFProduct part = wrapper.getSingleProduct(Arg(args, 1), "");
                wrapper.FillpartLists(ref part);
                Console.WriteLine("revision {0}, CAD files: {1}", part.revision, string.Join(", ", part.cadFiles.Select(f => f.getProperty(0) + " by " + f.getProperty(4))));
                for (int i = 0; i < part.revisions.Count; i++)
                {
                    SPFProduct revision = part.revisions[i];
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
                // the CAD program's own work on the imported model: its model export and its part program beside it
                string imported = wrapper.SpfAdapter.GetCADFileToImport(args[1]);
                File.WriteAllText(Path.ChangeExtension(imported, ".XML"), "<Model Source=\"" + Path.GetFileName(imported) + "\" />");
                File.WriteAllText(Path.ChangeExtension(imported, ".PRG"), "PROGRAM " + Path.GetFileNameWithoutExtension(imported) + "\nWELD\nEND\n");
                wrapper.handleCADSave(args[1]);
                Console.WriteLine("saved " + Path.GetFileNameWithoutExtension(imported) + ".CAD and .PRG");
                break;
            case "convert":
                wrapper.cADConversion();
                Console.WriteLine("converted");
                break;
            case "workflows":
                System.ComponentModel.DoWorkEventArgs work = new System.ComponentModel.DoWorkEventArgs(null);
                wrapper.WorkflowTask(null, work);
                Console.WriteLine("{0} workflows: {1}", work.Result, string.Join(", ", wrapper.workflows.Select(w => w.name + " (" + w.description + ")")));
                break;
            case "logout":
                Console.WriteLine(wrapper.logout());
                break;
            default:
                Console.WriteLine("unknown command");
                break;
        }
    }

    static void PrintAssembly(SPFProduct top, SPFProduct product, string indent)
    {
        Console.WriteLine("{0}{1} {2} rev {3}: found by name {4}, in {5} by name {6}, by id {7}", indent, product.name, product.productId, product.revision,
            Module1.getProductByName(product.name, top, false) != null, top.name, top.inherits(product.name, SEARCHBY.PRODUCTNAME), top.inherits(product.productId, SEARCHBY.PRODUCTID));
        foreach (SPFProduct child in product.assemblies)
            PrintAssembly(top, child, indent + "  ");
    }
}
