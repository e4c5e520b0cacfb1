// Stand-in for SolidWorks' SLDWORKS.exe: it carries the FileVersion of the year it is built for
// and, started, stays running until it is ended, so that the installer sees a SLDWORKS process.
using System.Threading;

static class Sldworks
{
    static void Main() { Thread.Sleep(Timeout.Infinite); }
}
