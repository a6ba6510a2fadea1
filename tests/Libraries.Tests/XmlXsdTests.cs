/*
 * Checks XML validation against an XSD that requires a Trip element holding one integer Days. It
 * covers a valid file, a type error and a missing file, together with the error message each one
 * leaves.
 */
using System.IO;
using eXmlXsdLibrary;
using Xunit;

public class XmlXsdTests
{
    const string Xsd = "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='Trip'><xs:complexType><xs:sequence>"
        + "<xs:element name='Days' type='xs:int'/></xs:sequence></xs:complexType></xs:element></xs:schema>";

    /// <summary>
    /// Writes text to a new temporary file and returns its path.
    /// </summary>
    static string write(string text)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ValidateXmlXsd_reports_valid_invalid_and_missing_files()
    {
        IeXmlXsdLibrary library = new eXmlXsdLibraryClass();
        string xsd = write(Xsd);

        Assert.True(library.ValidateXmlXsd(write("<Trip><Days>3</Days></Trip>"), xsd));
        Assert.Equal(string.Empty, library.GetLastErrorMessage());

        Assert.False(library.ValidateXmlXsd(write("<Trip><Days>three</Days></Trip>"), xsd));
        // "three" is not an xs:int, so the error names the Days element.
        Assert.Contains("Days", library.GetLastErrorMessage());

        Assert.False(library.ValidateXmlXsd(Path.Combine(Path.GetTempPath(), "no-such-file.xml"), xsd));
        Assert.Contains("no-such-file.xml", library.GetLastErrorMessage());
    }
}
