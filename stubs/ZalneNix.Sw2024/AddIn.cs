// Stand-in for the SolidWorks add-in assembly that the installer carries as its payload. The
// real add-in is not part of this repository; this one only has the COM class that RegAsm
// registers under the installer's Guid, and does nothing when loaded.
using System.Runtime.InteropServices;

namespace ZalneNix.Sw2024
{
    [ComVisible(true)]
    [Guid("6D2A17F4-8B3C-4F71-9C2E-1A2B3C4D5E01")]
    public class AddIn
    {
    }
}
