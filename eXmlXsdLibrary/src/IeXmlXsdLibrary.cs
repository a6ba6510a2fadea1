/*
 * Declared as a dual interface, so COM clients can call these two members by early binding or
 * through IDispatch.
 */
using System.Runtime.InteropServices;

namespace eXmlXsdLibrary
{
    /// <summary>
    /// Dual COM interface of eXmlXsdLibraryClass.
    /// </summary>
    [Guid("3B0F6E2A-7C41-4E8B-9A55-2D6C1F0B8E47")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IeXmlXsdLibrary
    {
        bool ValidateXmlXsd(string XmlFile, string XsdFile);
        string GetLastErrorMessage();
    }
}
