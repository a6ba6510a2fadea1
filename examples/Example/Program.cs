using System;
using eXmlXsdLibrary;

// How a host calls the libraries:
//   validate XMLFILE XSDFILE
if( args.Length == 3 && args[0] == "validate" )
{
    IeXmlXsdLibrary validator = new eXmlXsdLibraryClass();
    bool valid = validator.ValidateXmlXsd(args[1], args[2]);
    Console.WriteLine("valid: " + valid);
    Console.WriteLine("message: " + validator.GetLastErrorMessage());
    return valid ? 0 : 1;
}
Console.Error.WriteLine("usage: validate XMLFILE XSDFILE");
return 2;
