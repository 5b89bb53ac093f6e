// Stand-in for WPF's PresentationCore, which Mono lacks: only the wait cursor that WorkingState
// (src/ModelerUtilities.cs) sets and restores. It is put beside the programs that run under Mono.
namespace System.Windows.Input
{
    public sealed class Cursor
    {
    }

    public static class Cursors
    {
        public static Cursor Wait { get; } = new Cursor();
    }

    public static class Mouse
    {
        public static Cursor OverrideCursor { get; set; }
    }
}
