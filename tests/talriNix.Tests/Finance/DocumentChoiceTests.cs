/*
 * Reads the chooser window's XAML and takes its Choose_Click buttons. Each button's Tag must match
 * exactly one type id of FinancialDocumentType.FinancialDocuments, and its Content must equal that
 * type's Name.
 */
using System.Xml.Linq;
using talriNix.Models;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Finance;

/// <summary>FinancialDocumentChoiceWindow → FinancialDocumentWindow: every type button leads to a document type.</summary>
public class DocumentChoiceTests
{
    [Fact]
    public void Each_type_button_of_the_chooser_opens_a_document_type_of_the_catalogue()
    {
        var xaml = Xaml.Load("005_talriNix/src/Views/FinancialDocumentChoiceWindow.xaml");
        var buttons = xaml.Descendants().Where(e => (string?)e.Attribute("Click") == "Choose_Click").ToList();

        var chosen = buttons.Select(b => FinancialDocumentType.FinancialDocuments.Single(t => t.TypeId == int.Parse((string)b.Attribute("Tag")!))).ToList();
        // Sorted ids ignore button order, but a missing or repeated type fails.
        Assert.Equal(FinancialDocumentType.FinancialDocuments.Select(t => t.TypeId).Order(), chosen.Select(t => t.TypeId).Order());
        Assert.All(buttons.Zip(chosen), x => Assert.Equal(x.Second.Name, (string?)x.First.Attribute("Content")));
    }
}
