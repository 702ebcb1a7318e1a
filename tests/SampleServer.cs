using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SPF.Client.Administration;
using SPF.Client.Schema.Collection;
using SPF.Client.Schema.Interface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts on a fresh copy of the SPF stand-in's sample data, where the wrapper's settings point.</summary>
public abstract class SampleServer
{
    /// <summary>
    /// The test assembly's output folder doubles as the server's folder. The settings and
    /// SPFServer.xml are read from here.
    /// </summary>
    protected static readonly string Folder = Path.GetDirectoryName(typeof(SampleServer).Assembly.Location);
    internal readonly WeldetroSPFInterface Wrapper;

    protected SampleServer()
    {
        // Overwrites the server's files with the sample copies. Files created by earlier tests but
        // absent from sample are not removed.
        foreach (string file in Directory.GetFiles(Path.Combine(Folder, "sample"), "*", SearchOption.AllDirectories))
        {
            // Strips the sample folder and its separator: Folder\sample\General\x becomes
            // Folder\General\x.
            string target = Path.Combine(Folder, file.Substring(Path.Combine(Folder, "sample").Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
        Wrapper = new WeldetroSPFInterface();
        // Every test needs a connected wrapper, so a failed init fails the test here.
        Assert.True(Wrapper.init());
    }

    /// <summary>What the host example prints for a command.</summary>
    protected string Host(params string[] command)
    {
        // Console.Out is process-wide, which is why tests must not run in parallel.
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Program.Run(Wrapper, command);
        }
        finally
        {
            // Restored in finally, so a command that throws does not leave later output going to
            // this writer.
            Console.SetOut(console);
        }
        return output.ToString();
    }

    /// <summary>An object as the server's data file now holds it.</summary>
    protected static IObject Stored(string uid)
    {
        // A new session reads the data file as written, not the wrapper's in-memory objects.
        return new SPFSession(Path.Combine(Folder, "SPFServer.xml"), "weldetro").GetObjectByUIDAndDomain(uid, "");
    }

    /// <summary>The files on an object, as the server's data file now holds them.</summary>
    protected static List<IObject> StoredFiles(string uid)
    {
        var files = new List<IObject>();
        // Files are End1 of SPFFileComposition relations whose End2 is the object.
        IObjectEnumerator e = Stored(uid).GetEnd2Relationships().GetRels("SPFFileComposition").GetEnd1s().GetEnumerator();
        while (e.MoveNext())
            files.Add(e.Value);
        return files;
    }

    protected static string Value(IObject obj, string property)
    {
        // The interface is named after the class: class MMSFile gives IMMSFile.
        return obj.Interfaces["I" + obj.ClassDefinitionUID].Properties[property].DisplayValue;
    }

    /// <summary>Picks the named product in the products form once it shows, or cancels it.</summary>
    protected static Timer Pick(string productName)
    {
        // A WinForms timer ticks on the UI thread, so it fires inside the products form's modal
        // loop.
        Timer timer = new Timer { Interval = 200 };
        timer.Tick += (sender, e) =>
        {
            foreach (ProductsForm form in Application.OpenForms.OfType<ProductsForm>().ToList())
            {
                // Stopped before clicking, so a form still open on the next tick is not clicked
                // twice.
                timer.Stop();
                // A null name cancels the form instead of picking.
                if (productName == null)
                {
                    form.CancelButton.PerformClick();
                    return;
                }
                form.ProductList.SelectedIndex = form.ProductList.FindString(productName);
                form.AcceptButton.PerformClick();
            }
        };
        timer.Start();
        // Returned so the caller can dispose it with using once the form call returns.
        return timer;
    }
}
