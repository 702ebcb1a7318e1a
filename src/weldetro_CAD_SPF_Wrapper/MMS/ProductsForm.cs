/*
 * Shows product elements as "name (revision r)" rows with OK and Cancel buttons. The caller shows
 * the form, checks its DialogResult and reads Product, which maps the selected row back to the
 * element at the same index.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

/// <summary>
/// the products form: the products listed, one picked, OK or Cancel
/// </summary>
internal class ProductsForm : Form
{
    internal readonly ListBox ProductList = new ListBox { Dock = DockStyle.Fill };
    private readonly List<XmlElement> products;

    public ProductsForm(string action, IEnumerable<XmlElement> products)
    {
        this.products = products.ToList();
        Text = "MMS products for " + action;
        foreach (XmlElement product in this.products)
            ProductList.Items.Add(product.GetAttribute("Name") + "  (revision " + product.GetAttribute("Revision") + ")");
        // The first row starts selected, so pressing OK alone picks it. An empty list keeps the
        // index at -1, which makes Product null.
        if (ProductList.Items.Count > 0)
            ProductList.SelectedIndex = 0;
        // Double-clicking a row sets DialogResult to OK, which closes a modal form just as the OK
        // button does.
        ProductList.DoubleClick += (sender, e) => DialogResult = DialogResult.OK;

        Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
        Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
        Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        Controls.Add(ProductList);
        Controls.Add(buttons);
        // Enter and Escape act as OK and Cancel.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// the picked product's element, null for none
    /// </summary>
    public XmlElement Product
    {
        // Rows were added in element order, so the selected index indexes products directly.
        get { return ProductList.SelectedIndex < 0 ? null : products[ProductList.SelectedIndex]; }
    }
}
