/*
 * Demonstrates both libraries, chosen by the first argument. validate runs one XML check and exits
 * 0 or 1. vms drives a terminal through a fixed sequence: open, wait for firmware, refresh status,
 * upload, poll the send, receive and close. Any other argument list prints the usage and exits 2.
 */
using System;
using System.IO;
using System.Threading;
using eVMSLibrary;
using eXmlXsdLibrary;

// How a host calls the libraries:
//   validate XMLFILE XSDFILE
//   vms PORT FILE INFOLDER      (the terminal, through Vms)
if( args.Length == 3 && args[0] == "validate" )
{
    IeXmlXsdLibrary validator = new eXmlXsdLibraryClass();
    bool valid = validator.ValidateXmlXsd(args[1], args[2]);
    Console.WriteLine("valid: " + valid);
    Console.WriteLine("message: " + validator.GetLastErrorMessage());
    return valid ? 0 : 1;
}
if( args.Length == 4 && args[0] == "vms" )
{
    IeVMSLibrary vms = new Vms();
    vms.OpenCommunication(args[1], 115200);
    // An empty firmware string is taken as not yet known, so this waits with no time limit until
    // the terminal answers.
    while( vms.GetFirmwareVersion() == string.Empty )
        Thread.Sleep(500);
    Console.WriteLine("firmware: " + vms.GetFirmwareVersion());
    Console.WriteLine("position: " + vms.GetCurrentPosition());
    vms.RefreshStatus();
    do Thread.Sleep(500); while( vms.IsRefreshingStatus() );
    Console.WriteLine("GSM: " + vms.GetGSMNetworkStatus() + ", level " + vms.GetGSMSignalLevel() + "; GPRS: " + vms.GetGPRSNetworkStatus()
        + "; satellite level " + vms.GetSatelliteSignalLevel() + "; external power " + vms.GetExternalPower() + "; backup battery " + vms.GetBackupBattery());

    string file = Path.GetFullPath(args[2]);
    vms.SendFile(Path.GetFileName(file), Path.GetDirectoryName(file), "authority@example.org", "report");
    do Thread.Sleep(500); while( vms.IsUploadingFile() );
    ulong key = vms.GetUploadedKey();
    Console.WriteLine("uploaded, key " + key);
    int state;
    // The send state is polled while it is 3, and the final check counts only 2 as sent. A key of
    // 0 skips the polling and reports false.
    while( key != 0 && ( state = vms.SendFileInformation(key, Path.GetFileName(file)) ) == 3 )
        Thread.Sleep(500);
    Console.WriteLine("sent: " + ( key != 0 && vms.SendFileInformation(key, Path.GetFileName(file)) == 2 ));

    Console.WriteLine("received: " + vms.ReceiveFile(Path.GetFullPath(args[3])));
    Console.WriteLine(vms.GetLastMessage());
    vms.CloseCommunication();
    return 0;
}
Console.Error.WriteLine("usage: validate XMLFILE XSDFILE | vms PORT FILE INFOLDER");
return 2;
