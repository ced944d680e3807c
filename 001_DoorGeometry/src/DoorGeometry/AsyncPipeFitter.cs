/*
 * Holds a ten-second timeout and the factor for turning seconds into milliseconds.
 */
namespace DoorGeometry;

public static class AsyncPipeFitter
{
  private const double TimeoutSeconds = 10.0;

  private const double MillisecondsPerSecond = 1000.0;
}
