using System.Collections.Generic;
using System.Xml;

partial class WeldetroSPFInterface
{
    /// <summary>
    /// a product from its Product element, with the products nested in it as its assemblies; kept in products
    /// </summary>
    private SPFProduct createOneProd(XmlNode node)
    {
        SPFProduct prod = new SPFProduct();
        prod.pNode = node;
        // All six attributes must be present; a missing one throws NullReferenceException.
        prod.name = node.Attributes["Name"].Value;
        prod.productId = node.Attributes["ID"].Value;
        prod.revision = node.Attributes["Revision"].Value;
        prod.UID = node.Attributes["UID"].Value;
        prod.createdBy = node.Attributes["CreatedBy"].Value;
        prod.createdDate = node.Attributes["CreatedDate"].Value;
        prod.childrenDoc = node.InnerXml;
        prod.assemblies = new List<SPFProduct>();
        // Only direct Product children are read. Each recursion adds itself to products first, so
        // products lists children before their parent.
        foreach (XmlNode child in node.SelectNodes("Product"))
        {
            SPFProduct childProd = createOneProd(child);
            childProd.isChild = true;
            prod.assemblies.Add(childProd);
        }
        if (products == null)
        {
            products = new List<SPFProduct>();
        }
        products.Add(prod);
        return prod;
    }

    /// <summary>
    /// the product's assembly lines: the products nested in its own element of the answer; products keeps none of them
    /// </summary>
    private void PopulateAssemblyLine(SPFProduct prod, XmlDocument doc)
    {
        XmlNode line = doc.SelectSingleNode(".//Product");
        if (line == null)
        {
            return;
        }
        // Example: products holds 3 and the line nests 2 more. createOneProd brings it to 6, and
        // RemoveRange(3, 3) restores 3. A null products is created and then emptied.
        int kept = products == null ? 0 : products.Count;
        SPFProduct assembly = createOneProd(line);
        products.RemoveRange(kept, products.Count - kept);
        // prod keeps its own name, ID and revision; only the nested lines and the inner XML come
        // from the answer.
        prod.assemblies = assembly.assemblies;
        prod.childrenDoc = assembly.childrenDoc;
    }
}
