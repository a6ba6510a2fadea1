/*
 * Checks an XML file against an XSD schema file for COM callers, returning success as a bool and
 * keeping any failure message for a later GetLastErrorMessage call. ValidateXmlXsd loads the XML
 * into a document, then re-reads its text through a schema-validating reader.
 */
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Threading;
using System.Globalization;
using System;
using System.Runtime.InteropServices;

//<arguments>
//<argument name="XmlFile" dataType="string">path</argument>
//<argument name="XsdFile" dataType="string">path</argument>
//</arguments>

namespace eXmlXsdLibrary
{
    [ComVisible(true)]
    [Guid("F5D3AC06-FBDB-4173-97CF-E9D95D45EBFE")]
    [ClassInterface(ClassInterfaceType.None)]
    public class eXmlXsdLibraryClass : IeXmlXsdLibrary
    {
        private string LastError { get; set; }

        public string GetLastErrorMessage() { return this.LastError; }
        
        public bool ValidateXmlXsd(string XmlFile, string XsdFile)
        {
            //try some xml validation that returns true for success 
            bool lResult = false;
            // Cleared first, so after a successful call GetLastErrorMessage returns an empty
            // string.
            this.LastError = string.Empty;
            try
            {
                // Framework exception messages follow this UI culture, which stays set on the
                // calling thread after return.
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-GB");

                XmlReaderSettings lXsd = new XmlReaderSettings();
                lXsd.Schemas.Add(null, XsdFile);
                lXsd.ValidationType = ValidationType.Schema;

                XmlDocument lXml = new XmlDocument();
                lXml.XmlResolver = null;
                lXml.Load(XmlFile);

                XmlReader lReader = XmlReader.Create(new StringReader(lXml.InnerXml), lXsd);
                while (lReader.Read()) ;
                lResult = true;
            }
            catch (Exception ex)
            {
                this.LastError = ex.Message;
            }
            return lResult;
       }

    }
}
