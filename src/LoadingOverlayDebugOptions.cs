/*
 * Holds a process-wide delay in milliseconds that callers can set and read.
 */
namespace FirstInfoView;

internal static class LoadingOverlayDebugOptions
{
    public static int TestDelayMs { get; set; }
}
