/*
 * Tests helper routines of the wrapper, of Module1 and of SPFCADUtils, and commands of the host
 * example, each against the fresh sample data that the base constructor copies in before every
 * test. Command tests go through Host, which captures what the host example prints, and look for
 * substrings in that text. The other tests call the helpers directly, on objects read from the
 * session or on new in-memory objects. LocalFile writes input files beside the test assembly, and
 * Stored and StoredFiles reread the server's data file to see what a command committed.
 */
using System.IO;
using System.Linq;
using SPF.Client.Administration;
using SPF.Client.Schema.Interface;
using SPF.Client.Schema.Model;
using Xunit;

public class HelperTests : SampleServer
{
    /// <summary>
    /// Read through the wrapper's adapter on every access, so it is the session that the wrapper's
    /// init opened in the base constructor.
    /// </summary>
    SPFSession Session { get { return Wrapper.SpfAdapter.SPFSession; } }

    /// <summary>
    /// Creates the "local" folder first, because File.WriteAllText does not create missing
    /// directories; a file of the same name is overwritten, and the full path is returned for use
    /// as a command argument.
    /// </summary>
    static string LocalFile(string name, string contents)
    {
        string path = Path.Combine(Folder, "local", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, contents);
        return path;
    }

    [Fact]
    public void TaskStepsOfAWorkflowStep()
    {
        // The output of the workflows command is discarded; only the text printed by the steps
        // command is checked.
        Host("workflows");
        string steps = Host("steps", "STEP_Check");
        Assert.Contains("check list: Upload report, Sign off", steps);
        // Checklist items are printed with their index in list order, and only item 0 needs an
        // upload.
        Assert.Contains("step 0 Upload report (SPFWorkflowStepChkLstItem): needs upload True", steps);
        Assert.Contains("step 1 Sign off (SPFWorkflowStepChkLstItem): needs upload False", steps);
        Assert.Contains("assigned: anna, needs claim: True", steps);
        Assert.Contains("workflow Product release listed: True", steps);
    }

    [Fact]
    public void StepNeedsClaimByGroupAssignmentWhileUnclaimed()
    {
        IObject step = new IObject(Session, "SPFObjectWorkflowStep");
        // A new step with neither property set does not need a claim.
        Assert.False(Module1.StepNeedsClaim(step));
        step.Interfaces["ISPFObjectWorkflowStep", true].Properties["SPFStepClaimedInd"].SetValue("False");
        // While the step is unclaimed, e1OneUserPerStep and e1OneUserPerRole make it need a claim
        // and e1AllUsers does not.
        step.Interfaces["ISPFWorkflowStep", true].Properties["SPFStepGroupAssignInd"].SetValue("e1OneUserPerStep");
        Assert.True(Module1.StepNeedsClaim(step));
        step.Interfaces["ISPFWorkflowStep"].Properties["SPFStepGroupAssignInd"].SetValue("e1AllUsers");
        Assert.False(Module1.StepNeedsClaim(step));
        step.Interfaces["ISPFWorkflowStep"].Properties["SPFStepGroupAssignInd"].SetValue("e1OneUserPerRole");
        Assert.True(Module1.StepNeedsClaim(step));
        // Once SPFStepClaimedInd is True, no claim is needed even though the group assignment is
        // still one user per role.
        step.Interfaces["ISPFObjectWorkflowStep"].Properties["SPFStepClaimedInd"].SetValue("True");
        Assert.False(Module1.StepNeedsClaim(step));
    }

    [Fact]
    public void PlanAndProgramVersionsWithTheirFilesOnThePartRevision()
    {
        string plan = LocalFile("Seams.ip", "PLAN seams\n");
        // The first attach of Seams gives version 01 on revision Bracket B with one file, and each
        // repeat attach of the same file gives the next version, so the loop expects 02, 03 and
        // 04.
        Assert.Contains("MMSInspectionPlan Seams revision B version 01 on Bracket B, 1 files: committed True", Host("attach", "plan", "Bracket", "Seams", plan));
        foreach (string version in new[] { "02", "03", "04" })
            Assert.Contains("version " + version + " on Bracket B", Host("attach", "plan", "Bracket", "Seams", plan));
        // A program attach takes two files and lands on Plate A as version 01.
        Assert.Contains("MMSProgram Weld revision A version 01 on Plate A", Host("attach", "program", "Plate", "Weld", LocalFile("Weld.PRG", "PROGRAM\n"), LocalFile("Weld.CAD", "CAD model\n")));

        SPFProduct bracket = Wrapper.getSingleProduct("Bracket", "");
        Wrapper.FillpartLists(ref bracket);
        // Revision index 1 lists the sample data's own plan first and then the four Seams versions
        // in order, so index 2 is Seams 02, which carries the attached file's name.
        Assert.Equal(new[] { "Bracket plan 01", "Seams 01", "Seams 02", "Seams 03", "Seams 04" }, bracket.revisions[1].attachedInspectionPlans.Select(p => p.name + " " + p.revision));
        Assert.Equal("Seams.ip", bracket.revisions[1].attachedInspectionPlans[2].fileName);
        SPFProduct plate = Wrapper.getSingleProduct("Plate", "");
        Wrapper.FillpartLists(ref plate);
        // The CAD file from the program attach is listed before the sample data's Plate.stp.
        Assert.Equal(new[] { "Weld.CAD", "Plate.stp" }, plate.cadFiles.Select(f => f.getProperty(0)));
    }

    [Fact]
    public void NextVersionFollowsTheLastVersionOrTheVersionsCount()
    {
        SPFCADUtils utils = new SPFCADUtils();
        // With no versions object the first version is 01.
        Assert.Equal("01", utils.NextVersion(null, "MMSInspectionPlanVersions"));
        IObject versions = Session.GetObjectByUIDAndDomain("IPV_Bracket", "");
        Assert.Equal("02", utils.NextVersion(versions, "MMSInspectionPlanVersions"));
        versions.Interfaces["IMMSInspectionPlanVersions"].Properties["MMSIPVersionsLastVersion"].SetValue("04");
        // After the last version is set to 04 the result is one past it, still two digits.
        Assert.Equal("05", utils.NextVersion(versions, "MMSInspectionPlanVersions"));
    }

    [Fact]
    public void PartRevisionIsTheFirstThatIsNotSuperseded()
    {
        IObject bracket = Session.GetObjectByUIDAndDomain("M_Bracket", "");
        Assert.Equal("Bracket B", Module1.GetPartRevision((ISPFDocumentMaster)bracket.Interfaces["ISPFDocumentMaster"]).IObject.Name);
        IObject noRevisions = new IObject(Session, "SPFDesignDocMaster");
        // A master with no revisions yields null rather than throwing.
        Assert.Null(Module1.GetPartRevision((ISPFDocumentMaster)noRevisions.Interfaces["ISPFDocumentMaster"]));
    }

    [Fact]
    public void DownloadsThePartsFiles()
    {
        string folder = Path.Combine(Folder, "downloads");
        // Downloads go into a subfolder named after the revision, here C, so Bracket.PRG ends up
        // in downloads/C.
        string output = Host("download", "Bracket", folder);
        Assert.Contains("downloaded " + Path.Combine(folder, "C", "Bracket.PRG"), output);
        Assert.Equal("STEP bracket model, Bracket rev C\n", File.ReadAllText(Path.Combine(folder, "C", "Bracket.stp")));

        ISPFFile notInVault = (ISPFFile)new IObject(Session, "MMSFile").Interfaces["ISPFFile"];
        notInVault.SPFLocalFileName = "missing.stp";
        // A file object that is not in the vault makes DownloadFile return an empty string, and
        // the session's IgnoreConfig is false afterwards.
        Assert.Equal("", new SPFCADUtils().DownloadFile(notInVault, folder));
        Assert.False(Session.IgnoreConfig);

        string copy = Path.Combine(folder, "copy.PRG");
        // Reads the downloaded program back through a file URI and writes it to the copy path.
        Host("url", new System.Uri(Path.Combine(folder, "C", "Bracket.PRG")).AbsoluteUri, copy);
        Assert.StartsWith("PROGRAM Bracket C", File.ReadAllText(copy));
    }

    [Fact]
    public void CadAssemblyTreeOfAProduct()
    {
        // Parts are printed indented by two spaces under the top assembly, and an ID that matches
        // no product prints "no assembly".
        string tree = Host("cadtree", "6d1f3c2a-5b7e-4c9d-8a1f-0e2d3c4b5a61");
        Assert.Contains("top assembly Frame: Frame.stp", tree);
        Assert.Contains("  part Bracket: Bracket.stp in Frame", tree);
        Assert.Contains("  part Plate: Plate.stp in Frame", tree);
        Assert.Contains("no assembly", Host("cadtree", "unknown"));
    }

    [Fact]
    public void IsAssemblyPartWhenAChildIsADocument()
    {
        SPFCADUtils utils = new SPFCADUtils();
        StructuredObject part = new StructuredObject { IObject = new IObject(Session, "SPFDesignDocMaster") };
        Assert.False(utils.IsAssemblyPart(part));
        part.Children.Add(new StructuredObject { IObject = new IObject(Session, "MMSFile") });
        // A child that is only a file does not make the part an assembly; a document version child
        // does.
        Assert.False(utils.IsAssemblyPart(part));
        part.Children.Add(new StructuredObject { IObject = new IObject(Session, "SPFDesignDocVersion") });
        Assert.True(utils.IsAssemblyPart(part));
    }

    [Fact]
    public void LocalFilesCommittedAsFileObjectsInAPartsTransaction()
    {
        string output = Host("files", "Plate", LocalFile("New.CAD", "CAD model\n"), LocalFile("New.xml", "<x/>"));
        // The command first prints the settings it used and then one line per file with the type
        // taken from its extension, followed by a Part element for the revision the files went to.
        Assert.Contains("settings: document state RESERVED, revision state e1WORKING, owning group Engineering; configuration Plant North", output);
        Assert.Contains("file New.CAD: type CAD", output);
        Assert.Contains("file New.xml: type xml", output);
        Assert.Contains("<Part ProductID=\"2c4e6a8b-3d5f-4a7b-9c1e-2f4a6b8c0d03\" ProductRevision=\"A\" Name=\"Plate A\" GUID=\"R_Plate_A\" />", output);

        IObject cad = StoredFiles("V_Plate_A").Single(f => f.Name == "New.CAD");
        Assert.True(cad.Interfaces.Contains("IMMSCADFile"));
        // The committed file's content is stored in the General folder under the file object's
        // UID.
        Assert.Equal("CAD model\n", File.ReadAllText(Path.Combine(Folder, "General", cad.UID)));
        Assert.True(Stored("M_Plate").Interfaces.Contains("IMMSAssembly"));
        // For the STP extension the type returned is FT_Default.
        Assert.Equal("FT_Default", new SPFCADUtils().GetFileTypeFromExtension(Session, "STP").IObject.UID);
    }

    [Fact]
    public void NativeStrings()
    {
        string output = Host("native", "Model.CAD");
        Assert.Contains("native copy: Model.CAD", output);
        Assert.Contains("ANSI: Model.CAD, converted CAD model file: True, NVL: Model.CAD", output);
        // Of the two names, only the one with the CAD extension counts as a converted CAD model
        // file.
        Assert.Contains("converted CAD model file: False", Host("native", "Model.stp"));
    }
}
