/*
 * Tests WeldetroSPFInterface against the sample data. Each test gets a freshly copied data set and
 * an initialised wrapper from the base class, so state left by one test, such as an asset login,
 * is never seen by another. Results are checked either through the wrapper's own lists or by
 * rereading the server's data file with Stored and StoredFiles. Tests that show the products form
 * start a Pick timer before the call, so the timer can select or cancel once the form shows while
 * that call is running.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using SPF;
using SPF.Client.Administration;
using Xunit;

public class WrapperTests : SampleServer
{
    /// <summary>
    /// The ID of the Bracket product in the sample data.
    /// </summary>
    const string BracketID = "9b8e7d6c-1a2b-4c3d-8e4f-5a6b7c8d9e02";

    [Fact]
    public void ConnectsAsTheUserOfTheSettingsAndLogsOut()
    {
        Assert.Equal("weldetro", Wrapper.getLoginUser().IObject.Name);
        Assert.True(Wrapper.logout());
        // After logout there is no login user.
        Assert.Null(Wrapper.getLoginUser());
    }

    [Fact]
    public void FactoriesOfTheUserAndMachinesAfterTheAssetLogin()
    {
        Wrapper.getFactories();
        Assert.Equal(new[] { "Plant North", "Plant South" }, Wrapper.factories.Select(f => f.IObject.Name));
        Wrapper.getMachines(0);
        // Before the asset login the factories are listed, but getMachines for index 0 leaves
        // machines null.
        Assert.Null(Wrapper.machines);

        Assert.True(Wrapper.MMSAssetLoginFromClient("LOGIN-1", "PLT_North", "MCH_N1"));
        Wrapper.getFactories();
        Wrapper.getMachines(0);
        // After logging in with machine MCH_N1 of PLT_North, index 0 lists both welders of that
        // plant.
        Assert.Equal(new[] { "Welder N1", "Welder N2" }, Wrapper.machines.Select(m => m.IObject.Name));
    }

    [Fact]
    public void MachineStatesAreRecordedOnTheServer()
    {
        Assert.True(Wrapper.MMSAssetLoginFromClient("LOGIN-1", "PLT_North", "MCH_N1"));
        // Each state call names the records it starts: an execution ties to the login, and an
        // exception ties to the execution.
        Assert.True(Wrapper.SetBusy("EXEC-1", "LOGIN-1", "Bracket.PRG"));
        Assert.True(Wrapper.StartException("EXC-1", "EXEC-1", "wire feed stalled"));
        // While an exception is open, the machine's stored state is Exception.
        Assert.Equal("Exception", Value(Stored("MCH_N1"), "MMSMachineState"));
        Assert.True(Wrapper.endException("EXC-1"));
        Assert.True(Wrapper.SetIdle("EXEC-1"));
        Assert.True(Wrapper.SetBusy("EXEC-2", "LOGIN-1", "Bracket.PRG"));
        Assert.True(Wrapper.SetIdleReport("EXEC-2", "report.xml", "SN-42", "12", "1", "0"));
        Assert.True(Wrapper.keepAlive());
        // Restarting moves the asset session from LOGIN-1 to LOGIN-2, so the disconnect has to
        // name LOGIN-2.
        Assert.True(Wrapper.restartAssetManagement("LOGIN-1", "LOGIN-2"));
        Assert.True(Wrapper.Disconnect("LOGIN-2"));

        Assert.Equal("wire feed stalled", Stored("EXC-1").Name);
        Assert.NotNull(Value(Stored("EXC-1"), "MMSEnd"));
        Assert.Equal("SN-42", Value(Stored("EXEC-2"), "MMSSerialNumber"));
        Assert.NotNull(Value(Stored("LOGIN-1"), "MMSEnd"));
        // After the disconnect the machine is stored as Offline, with the end of LOGIN-1 and a
        // last-alive value recorded.
        Assert.Equal("Offline", Value(Stored("MCH_N1"), "MMSMachineState"));
        Assert.NotNull(Value(Stored("MCH_N1"), "MMSLastAlive"));
    }

    [Fact]
    public void StateCallsFailBeforeTheAssetLoginAndForUnknownRecords()
    {
        // Without an asset login both SetBusy and keepAlive return false.
        Assert.False(Wrapper.SetBusy("EXEC-1", "LOGIN-1", "Bracket.PRG"));
        Assert.False(Wrapper.keepAlive());
        Assert.False(Wrapper.MMSAssetLoginFromClient("LOGIN-1", "PLT_North", "NO-MACHINE"));
        Assert.True(Wrapper.MMSAssetLoginFromClient("LOGIN-1", "PLT_North", "MCH_N1"));
        // Even after a valid login, unknown login or execution IDs make the calls return false.
        Assert.False(Wrapper.SetBusy("EXEC-1", "NO-LOGIN", "Bracket.PRG"));
        Assert.False(Wrapper.SetIdle("NO-EXEC"));
    }

    [Fact]
    public void FindsAProductByNameAndByGuid()
    {
        SPFProduct bracket = Wrapper.getSingleProduct("Bracket", "");
        // Property indexes 0, 1, 2 and 4 hold the name, the latest revision C, the user name and
        // the ID, and index 5 holds XML for the product.
        Assert.Equal(new[] { "Bracket", "C", "weldetro", BracketID }, new[] { 0, 1, 2, 4 }.Select(bracket.getProperty));
        Assert.Contains("Name=\"Bracket\"", bracket.getProperty(5));
        Assert.Equal(BracketID, Wrapper.getProductGuidFromProductName("Bracket"));
        // A lookup by the upper-case GUID returns the very same object as the lookup by name.
        Assert.Same(bracket, Wrapper.getSingleProduct("", BracketID.ToUpper()));

        Assert.Null(Wrapper.getSingleProduct("Nothing", ""));
        // An unknown name gives null from the lookup and an empty string as the GUID.
        Assert.Equal("", Wrapper.getProductGuidFromProductName("Nothing"));
    }

    [Fact]
    public void AssemblyLinesOfAProduct()
    {
        SPFProduct frame = Wrapper.getSingleProduct("Frame", "");
        Assert.Contains("Name=\"Plate\"", Wrapper.loadAssemblyForProduct(frame));
        // Loading the assembly fills the frame's assemblies with its two parts, while
        // Wrapper.products holds only the frame.
        Assert.Equal(new[] { "Bracket", "Plate" }, frame.assemblies.Select(p => p.name));
        Assert.Equal(new[] { "Frame" }, Wrapper.products.Select(p => p.name));
        Assert.True(frame.inherits("Plate", SEARCHBY.PRODUCTNAME));
        Assert.True(frame.inherits(BracketID, SEARCHBY.PRODUCTID));
        // inherits searches the children by name or by ID, and Plate has no Bracket below it.
        Assert.False(frame.assemblies[1].inherits("Bracket", SEARCHBY.PRODUCTNAME));
        // With false, getProductByName finds the child object itself among the frame's assemblies.
        Assert.Same(frame.assemblies[1], Module1.getProductByName("Plate", frame, false));
        Assert.Null(Module1.getProductByName("Nothing", frame, false));
    }

    [Fact]
    public void RevisionsCadFilesAndPlansOfAProduct()
    {
        SPFProduct bracket = Wrapper.getSingleProduct("Bracket", "");
        Wrapper.FillpartLists(ref bracket);
        Assert.Equal(new[] { "Bracket.stp" }, bracket.cadFiles.Select(f => f.getProperty(0)));
        // Each CAD file carries the workflow object of its revision.
        Assert.Equal("OWF_Bracket_C", bracket.cadFiles[0].wfIObject.UID);
        Assert.Equal(new[] { "A", "B" }, bracket.revisions.Select((r, i) => bracket.getPropertyFromRevision(i, 1)));
        SPFInspectionPlan plan = bracket.revisions[1].attachedInspectionPlans.Single();
        Assert.Equal(new[] { "Bracket plan", "01", "anna", "Bracket.ip" }, new[] { 0, 1, 2, 4 }.Select(plan.getProperty));
        // Only revision B has an inspection plan; revision A's list is empty.
        Assert.Empty(bracket.revisions[0].attachedInspectionPlans);
    }

    [Fact]
    public void ProductsFormReturnsASessionWithItsAction()
    {
        using (Pick("Plate"))
        {
            // The returned session key records the action of the form that produced it.
            string session = Wrapper.DisplayProductsForRoutine();
            Assert.Equal("Routine", Wrapper.ProductsFormAction(session));
        }
        using (Pick(null))
            Assert.Equal("", Wrapper.DisplayProductsForPlan());
        Assert.Equal("", Wrapper.ProductsFormAction("unknown"));
    }

    [Fact]
    public void SavesTheModelExportOrElseTheConvertedCadFileWithThePartProgramOnTheProductsVersion()
    {
        string session;
        using (Pick("Bracket"))
            session = Wrapper.DisplayProductsForPlan();
        // The product's STEP model is written to a local file, and the part program is placed
        // beside it with a .PRG extension.
        string imported = Wrapper.SpfAdapter.GetCADFileToImport(session);
        Assert.Equal("STEP bracket model, Bracket rev C\n", File.ReadAllText(imported));
        File.WriteAllText(Path.ChangeExtension(imported, ".PRG"), "PROGRAM\n");

        // With no model export beside the import file, the save stores a converted CAD file and
        // the part program on version C.
        Wrapper.handleCADSave(session);

        var files = StoredFiles("V_Bracket_C");
        Assert.Equal(2, files.Count(f => f.Name == "Bracket.PRG"));
        string vaulted = Path.Combine(Folder, "General", files.Single(f => f.Name == "Bracket.CAD").UID);
        Assert.StartsWith("CAD converted from Bracket.stp", File.ReadAllText(vaulted));

        File.WriteAllText(Path.ChangeExtension(imported, ".XML"), "<Model />");
        // Once an XML model export exists, the save stores that export and no further Bracket.CAD.
        Wrapper.handleCADSave(session);
        files = StoredFiles("V_Bracket_C");
        Assert.Single(files, f => f.Name == "Bracket.CAD");
        Assert.Equal("<Model />", File.ReadAllText(Path.Combine(Folder, "General", files.Single(f => f.Name == "Bracket.XML").UID)));
        // An unknown session key throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Wrapper.handleCADSave("unknown"));
    }

    [Fact]
    public void WorkflowsForProductRevisions()
    {
        DoWorkEventArgs work = new DoWorkEventArgs(null);
        // WorkflowTask is a DoWork handler called here directly with a null sender; it puts the
        // count of workflows found in Result and fills Wrapper.workflows.
        Wrapper.WorkflowTask(null, work);
        Assert.Equal(2, work.Result);
        Assert.True(Module1.isWFInList("Engineering change", Wrapper.workflows));
        // Part of a workflow name does not match.
        Assert.False(Module1.isWFInList("Change", Wrapper.workflows));
    }

    [Fact]
    public void FailedRequestIsReportedByExecuteRequest()
    {
        // A request for an unknown class makes executeRequest throw SPFException.
        Wrapper.request = new ServerRequest(Wrapper.SpfAdapter.SPFSession, "MMSUnknownRequest");
        Assert.Throws<SPFException>(() => Wrapper.executeRequest());
    }
}
