/*
 * Reads the scan settings from the command line into a ScanPerm and runs one scan.
 */
namespace TordaTor
{
    class Program
    {
        static void Main(string[] args)
        {
            ScanPerm objScanPerm = new ScanPerm();
            objScanPerm.SetParams(args);
            objScanPerm.StartScan();
        }
    }
}
