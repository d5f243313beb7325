namespace FenriVia.Adb;

/// <summary>The result of one adb run, with both output streams kept separate.</summary>
public sealed record AdbResult(int ExitCode, string Stdout, string Stderr)
{
  /// <summary>
  /// Success is judged by the exit code alone, so text on standard error does not make a run fail.
  /// </summary>
  public bool Ok => ExitCode == 0;

  /// <summary>The stream that carries adb's own message, whichever of the two it uses.</summary>
  public string Message => (string.IsNullOrWhiteSpace(Stderr) ? Stdout : Stderr).Trim();
}

/// <summary>The result of an exchange whose answer is bytes rather than text.</summary>
/// <remarks>An answer such as a PNG would be corrupted if it were read as text. The standard error is still text, since
/// it is adb's own message and carries what went wrong.</remarks>
public sealed record AdbRaw(int ExitCode, byte[] Stdout, string Stderr);

/// <summary>Something went wrong while running adb.</summary>
public sealed class AdbException(string message) : Exception(message);
