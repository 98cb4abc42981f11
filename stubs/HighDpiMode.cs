// Stand-in for Application.SetHighDpiMode, which Mono lacks: it does nothing.
namespace System.Windows.Forms;

enum HighDpiMode{PerMonitorV2}
static class HighDpi{extension(Application){internal static bool SetHighDpiMode(HighDpiMode mode)=>false;}}
